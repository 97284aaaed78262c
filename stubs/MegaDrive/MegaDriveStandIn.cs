// Stand-in for the console: a Mega Drive with a Mega Everdrive X7 on USB serial. The console is
// a device and is not rebuilt; this only answers DeviceManager's side of the line, so that the
// project's own code runs here. socat links two pseudo-terminals: DeviceManager opens AppPort,
// this opens the other end. Under Mono the process needs LD_PRELOAD of bin/libmodemlines.so
// (modemlines.c) for SerialPort.Open to work on a pseudo-terminal.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;

namespace MegaDrive
{
    public class MegaDriveStandIn : IDisposable
    {
        /// <summary>The path that DeviceManager opens as its serial port.</summary>
        public string AppPort { get; }

        /// <summary>
        /// The ROM that the cartridge's loader takes: null until `*g` and its size byte arrive,
        /// then that many 64 KiB units, filled as the data comes.
        /// </summary>
        public byte[] Rom { get; private set; }

        private readonly string folder;
        private readonly bool loader;
        private readonly string handshakeReply;
        private readonly Process socat;
        private readonly SerialPort line;
        private readonly BlockingCollection<byte> received = new BlockingCollection<byte>();
        private volatile bool disposed;

        /// <param name="loader">Answer as the cartridge's loader, which takes a ROM first.</param>
        /// <param name="handshakeReply">The answer to the handshake: its echo, as the display program gives.</param>
        public MegaDriveStandIn(bool loader = false, string handshakeReply = "Aseprite_Begin")
        {
            this.loader = loader;
            this.handshakeReply = handshakeReply;
            folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            AppPort = Path.Combine(folder, "app");
            string consolePort = Path.Combine(folder, "console");

            socat = Process.Start(new ProcessStartInfo("socat", "pty,raw,echo=0,link=" + AppPort + " pty,raw,echo=0,link=" + consolePort) { UseShellExecute = false });
            for (int i = 0; i < 100 && !(File.Exists(AppPort) && File.Exists(consolePort)); i++)
            {
                Thread.Sleep(50);
            }

            line = new SerialPort(consolePort) { ReadTimeout = 100, WriteTimeout = 1000 };
            line.Open();
            // Mono's ReadExisting throws when nothing waits, and DeviceManager calls it right
            // after opening its end: this byte is there for it. Where the byte is still on its
            // way, ReadExisting would wait for it and leave it unread, so it must have crossed.
            Answer("\0");
            for (int i = 0; i < 100 && line.BytesToWrite > 0; i++)
            {
                Thread.Sleep(10);
            }
            Thread.Sleep(50);
            new Thread(Run) { IsBackground = true }.Start();
        }

        /// <summary>
        /// The next count bytes received after the handshake, or fewer when none comes for 5 seconds.
        /// </summary>
        public byte[] Take(int count)
        {
            var bytes = new System.Collections.Generic.List<byte>();
            byte b;
            while (bytes.Count < count && received.TryTake(out b, 5000))
            {
                bytes.Add(b);
            }
            return bytes.ToArray();
        }

        private void Run()
        {
            try
            {
                WaitFor("    *T");
                if (loader)
                {
                    Answer("k");
                    WaitFor("*g");
                    Rom = new byte[Next() * 65536];
                    Answer("k");
                    for (int i = 0; i < Rom.Length; i++)
                    {
                        Rom[i] = Next();
                    }
                    Answer("d");
                    WaitFor("*rS");
                    Answer("k");
                }
                else
                {
                    // Two bytes, neither 'k': the first answers the probe, the second is for the
                    // ReadExisting that follows it.
                    Answer("??");
                }

                WaitFor("Aseprite_Begin");
                Answer(handshakeReply);
                while (true)
                {
                    received.Add(Next());
                }
            }
            catch (Exception e)
            {
                if (!disposed)
                {
                    Console.WriteLine("Console stand-in stopped: " + e);
                }
            }
        }

        private void WaitFor(string text)
        {
            byte[] expected = Encoding.ASCII.GetBytes(text);
            byte[] window = new byte[expected.Length];
            while (!window.SequenceEqual(expected))
            {
                Array.Copy(window, 1, window, 0, window.Length - 1);
                window[window.Length - 1] = Next();
            }
        }

        private byte Next()
        {
            while (true)
            {
                if (disposed)
                {
                    throw new ObjectDisposedException(nameof(MegaDriveStandIn));
                }
                try
                {
                    return (byte)line.ReadByte();
                }
                catch (TimeoutException)
                {
                }
            }
        }

        private void Answer(string text)
        {
            line.Write(text);
        }

        public void Dispose()
        {
            disposed = true;
            Thread.Sleep(200);
            line.Close();
            if (!socat.HasExited)
            {
                socat.Kill();
            }
            socat.WaitForExit();
            Directory.Delete(folder, true);
        }
    }
}
