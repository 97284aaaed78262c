/*
 * Checks, byte for byte, what DeviceManager writes on the serial line for each text command, using
 * a MegaDriveStandIn on a pseudo-terminal. Send connects a fresh DeviceManager, takes the two
 * bytes written on connecting, runs the commands and reads what arrives next. One theory pairs
 * each valid command with its expected bytes. The other puts an invalid command before a valid
 * one, so the only bytes seen must be the valid one's.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MegaDrive;
using Xunit;

namespace SystemTrayApp.Tests
{
    public class CommandTests
    {
        const string Palette = " 724 000 001 002 003 004 005 006 007 010 020 030 040 050 060 070";

        // Runs commands on a connected DeviceManager and returns the next count bytes the console got.
        internal static async Task<byte[]> Send(int count, params string[] commands)
        {
            using (var console = new MegaDriveStandIn())
            {
                var device = new DeviceManager();
                await device.Connect(console.AppPort);
                // Connecting writes 0, 0, the same bytes as setmode 0; taking them here keeps them
                // out of what the commands are checked against.
                Assert.Equal(new byte[] { 0, 0 }, console.Take(2));
                foreach (string command in commands)
                {
                    // Words are split on single spaces, so a double space would give an empty word
                    // here, unlike the socket listener, which drops empty words.
                    device.SendCommandToDevice(command.Split(' ').ToList());
                }
                byte[] received = console.Take(count);
                device.Disconnect();
                return received;
            }
        }

        public static IEnumerable<object[]> CommandBytes()
        {
            yield return new object[] { "setmode 0", new byte[] { 0, 0 } };
            // 0000BBB0GGG0RRR0, high byte first: "724" is 0x08, 0x4E.
            yield return new object[] { "updatepalette 2" + Palette, new byte[] { 1, 2, 0x08, 0x4E, 0, 0, 2, 0, 4, 0, 6, 0, 8, 0, 10, 0, 12, 0, 14, 0, 0, 0x20, 0, 0x40, 0, 0x60, 0, 0x80, 0, 0xA0, 0, 0xC0, 0, 0xE0 } };
            yield return new object[] { "setbackgroundcolour 63", new byte[] { 4, 63 } };
            yield return new object[] { "toggleanimation 1", new byte[] { 5, 1 } };
            yield return new object[] { "advanceframe 1 0", new byte[] { 6, 1, 0 } };
            yield return new object[] { "clear 1", new byte[] { 7, 1 } };
        }

        [Theory]
        [MemberData(nameof(CommandBytes))]
        public async Task Command_SendsItsBytes(string command, byte[] expected)
        {
            Assert.Equal(expected, await Send(expected.Length, command));
        }

        [Theory]
        [InlineData("setmode 1")]
        [InlineData("updatepalette 4" + Palette)]
        [InlineData("updatepalette 0 708" + " 000 000 000 000 000 000 000 000 000 000 000 000 000 000 000")]
        [InlineData("updatepalette 0 70" + " 000 000 000 000 000 000 000 000 000 000 000 000 000 000 000")]
        [InlineData("updatepalette 0 8" + " 000 000 000 000 000 000 000 000 000 000 000 000 000 000 000")]
        [InlineData("updatepalette 0 000")]
        [InlineData("setbackgroundcolour 64")]
        [InlineData("toggleanimation 2")]
        [InlineData("advanceframe 2 0")]
        [InlineData("advanceframe 0 2")]
        [InlineData("clear 2")]
        [InlineData("drawanimation missing.json 2 0 1")]
        [InlineData("drawanimation missing.json 0 2 1")]
        public async Task OutOfRangeValue_SendsNothing(string command)
        {
            // A refused command must write nothing, so the first two bytes must be those of
            // setbackgroundcolour 12; for example 63 is accepted above while 64 is refused, and a
            // colour digit 8, as in "708", is refused.
            Assert.Equal(new byte[] { 4, 12 }, await Send(2, command, "setbackgroundcolour 12"));
        }
    }
}
