/*
 * Starts AsynchronousSocketListener on its own thread and sends it text over TCP. The test checks
 * that a command reaches the console through the static _deviceManager and that the listener
 * echoes what it got. Exchange connects, writes the text and, unless closeEarly is set, reads
 * until the listener closes the connection.
 */
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MegaDrive;
using Xunit;

namespace SystemTrayApp.Tests
{
    public class ListenerTests
    {
        static string Exchange(string text, bool closeEarly = false)
        {
            using (var client = new TcpClient())
            {
                // Connecting is retried while the listener thread binds: up to 50 failures are
                // absorbed, 100 ms apart, and a failure on the 51st attempt propagates.
                for (int tries = 0; !client.Connected; tries++)
                {
                    try
                    {
                        client.Connect("127.0.0.1", 11000);
                    }
                    catch (SocketException) when (tries < 50)
                    {
                        Thread.Sleep(100);
                    }
                }
                NetworkStream stream = client.GetStream();
                byte[] bytes = Encoding.UTF8.GetBytes(text);
                stream.Write(bytes, 0, bytes.Length);
                if (closeEarly)
                {
                    // Leaving the using disposes the client, so the listener reads 0 bytes before
                    // any <EOF> and drops the text.
                    return null;
                }
                var reply = new System.IO.MemoryStream();
                stream.CopyTo(reply);
                return Encoding.UTF8.GetString(reply.ToArray());
            }
        }

        [Fact]
        public async Task CommandOnPort11000_ReachesTheConsole_AndComesBack()
        {
            using (var console = new MegaDriveStandIn())
            {
                var device = new DeviceManager();
                await device.Connect(console.AppPort);
                console.Take(2);
                STAApplicationContext._deviceManager = device;
                var listener = new Thread(new AsynchronousSocketListener().StartListening);
                listener.Start();
                try
                {
                    // A connection that closes before <EOF> hands nothing on.
                    Exchange("setbackgroundcolour 5", closeEarly: true);

                    // The double space gives an empty word that the listener drops, and the echo
                    // includes <EOF>.
                    Assert.Equal("advanceframe 1  0<EOF>", Exchange("advanceframe 1  0<EOF>"));
                    // Had the early-closed command been sent, its bytes 4, 5 would come first.
                    Assert.Equal(new byte[] { 6, 1, 0 }, console.Take(3));
                }
                finally
                {
                    listener.Abort();
                    listener.Join();
                    STAApplicationContext._deviceManager = null;
                    device.Disconnect();
                }
            }
        }
    }
}
