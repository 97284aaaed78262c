/*
 * Drives DeviceManager.Connect and Disconnect against a MegaDriveStandIn linked by socat. The
 * tests check the status, the OnStatusChange events, the bytes and ROM the console receives, and
 * whether the port stays open. They run one at a time because they share port 11000 and the static
 * _deviceManager. Two tests write rom.bin into a folder and name that folder in the
 * MegaDriveDrawSocketAppLocation environment variable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using MegaDrive;
using Xunit;

// The tests share port 11000 and STAApplicationContext._deviceManager.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SystemTrayApp.Tests
{
    public class ConnectTests
    {
        // Each OnStatusChange as "Status port", the way the tray's ViewManager receives it.
        static List<string> Events(DeviceManager device)
        {
            var events = new List<string>();
            // The status is read when the event fires rather than passed in, so each entry pairs
            // the given port with the status at that moment; a null port is written as "null".
            device.OnStatusChange += port => events.Add(device.Status + " " + (port ?? "null"));
            return events;
        }

        [Fact]
        public async Task ConnectToNamedPort_IsReady_AndSendsSpriteMode()
        {
            using (var console = new MegaDriveStandIn())
            {
                var device = new DeviceManager();
                var events = Events(device);

                await device.Connect(console.AppPort);

                Assert.Equal(DeviceStatus.Ready, device.Status);
                Assert.Equal(new[] { "Connecting " + console.AppPort, "Ready " + console.AppPort }, events);
                Assert.Equal(new byte[] { 0, 0 }, console.Take(2));
                device.Disconnect();
            }
        }

        [Fact]
        public async Task ConnectWhenLoaderAnswers_UploadsRomPaddedToWhole64KiB_ThenReady()
        {
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            // 70000 bytes is more than one 64 KiB unit (65536), so the loader must receive two
            // units, 131072 bytes, with zeros after the ROM.
            byte[] rom = new byte[70000];
            new Random(1).NextBytes(rom);
            File.WriteAllBytes(Path.Combine(folder, "rom.bin"), rom);
            Environment.SetEnvironmentVariable("MegaDriveDrawSocketAppLocation", folder);
            using (var console = new MegaDriveStandIn(loader: true))
            {
                var device = new DeviceManager();

                await device.Connect(console.AppPort);

                Assert.Equal(DeviceStatus.Ready, device.Status);
                byte[] expected = new byte[131072];
                rom.CopyTo(expected, 0);
                // MegaDriveStandIn sizes Rom from the byte after *g, so a match also shows that
                // this size byte was 2.
                Assert.Equal(expected, console.Rom);
                device.Disconnect();
            }
            Directory.Delete(folder, true);
        }

        [Fact]
        public async Task RomOver15MiB_SendsNothingToTheLoader()
        {
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            // 15728640 is 240 units of 64 KiB; one byte more needs a 241st, and the test expects
            // no upload at all.
            File.WriteAllBytes(Path.Combine(folder, "rom.bin"), new byte[15728640 + 1]);
            Environment.SetEnvironmentVariable("MegaDriveDrawSocketAppLocation", folder);
            using (var console = new MegaDriveStandIn(loader: true))
            {
                var device = new DeviceManager();

                // Mono's ReadExisting, in ConnectToPort's catch, throws where .NET returns "".
                await Record.ExceptionAsync(() => device.Connect(console.AppPort));

                Assert.NotEqual(DeviceStatus.Ready, device.Status);
                // Rom stays null unless the size byte after *g arrives, so this shows the loader
                // never got as far as the size.
                Assert.Null(console.Rom);
            }
            Directory.Delete(folder, true);
        }

        [Fact]
        public async Task AutoWithNoPortThatAnswers_IsNotConnected()
        {
            var device = new DeviceManager();
            var events = Events(device);

            // Null asks for auto-detection; with no port answering, the status ends as
            // NotConnected and WhichPort still reports AUTO.
            await device.Connect(null);

            Assert.Equal(DeviceStatus.NotConnected, device.Status);
            Assert.Equal("NotConnected null", events[events.Count - 1]);
            Assert.Equal("AUTO", device.WhichPort());
        }

        // Whether this process still holds the port open, as /proc/self/fd shows.
        static bool IsOpen(string port)
        {
            var target = new byte[256];
            // socat's link is a symlink, so readlink gives the pseudo-terminal it points to;
            // readlink returns -1 on failure and adds no terminating zero, hence the Math.Max and
            // the explicit length.
            string device = Encoding.ASCII.GetString(target, 0, Math.Max(0, readlink(port, target, 256)));
            // Each entry in /proc/self/fd links to the file that descriptor holds, so a match
            // means the process still has the device open.
            return Directory.GetFiles("/proc/self/fd").Any(fd => Encoding.ASCII.GetString(target, 0, Math.Max(0, readlink(fd, target, 256))) == device);
        }

        [DllImport("libc")]
        static extern int readlink(string path, byte[] buffer, int size);

        [Theory]
        [InlineData("")]
        [InlineData("Z")]
        public async Task ConsoleThatDoesNotEchoTheHandshake_IsNotConnected_AndThePortIsClosed(string reply)
        {
            using (var console = new MegaDriveStandIn(handshakeReply: reply))
            {
                var device = new DeviceManager();
                var events = Events(device);

                await device.Connect(console.AppPort);

                Assert.Equal(DeviceStatus.NotConnected, device.Status);
                Assert.Equal(new[] { "Connecting " + console.AppPort, "NotConnected null" }, events);
                Assert.False(IsOpen(console.AppPort));
            }
        }

        [Fact]
        public async Task Disconnect_SendsClose_AndIsNotConnected()
        {
            using (var console = new MegaDriveStandIn())
            {
                var device = new DeviceManager();
                await device.Connect(console.AppPort);
                console.Take(2);
                // Subscribing after Connect and taking the two connect bytes leaves only what
                // Disconnect causes: the byte 8 and one NotConnected event.
                var events = Events(device);

                device.Disconnect();

                Assert.Equal(new byte[] { 8 }, console.Take(1));
                Assert.Equal(DeviceStatus.NotConnected, device.Status);
                Assert.Equal(new[] { "NotConnected null" }, events);
            }
        }
    }
}
