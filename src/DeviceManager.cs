/*
 * Drives a display device over a serial port: it opens a port, checks that the device answers a
 * fixed handshake, and turns text commands into binary packets. If the device first replies to a
 * probe, a ROM image is uploaded before the handshake. Connect calls ConnectToPort for one named
 * port, or for each port in turn; on success it sends the sprite-mode packet and raises
 * OnStatusChange. SendCommandToDevice, SendAnimation and SendFrame all write to the shared
 * currentPort, so they need a port left open by a successful Connect. Status, currentPort and
 * connectedToPortName together hold the connection state, and Disconnect resets them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Ports;
using System.Threading.Tasks;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Automation;
using AsepriteSharp.Models;
using System.Windows;
using AsepriteSharp;
using System.Windows.Controls.Primitives;

namespace SystemTrayApp
{
    public class DeviceManager
    {
        System.Windows.Threading.DispatcherTimer _statusTimer = null;
        public string DeviceName { get; private set; }
        public DeviceStatus Status { get; private set; }
        public delegate void StatusChangeEvent(string attemptedPort);
        /// <summary>
        /// Listeners get a port name while connecting or once connected, and null after a failed
        /// connect or a disconnect.
        /// </summary>
        public event StatusChangeEvent OnStatusChange;

        Command[] allowedCommands = new Command[]{
            new Command(){commandName="setmode", numberOfParameters=1},
            new Command(){commandName="updatepalette", numberOfParameters=2},
            new Command(){commandName="drawsprite", numberOfParameters=2},
            new Command(){commandName="drawanimation", numberOfParameters=3},
            new Command(){commandName="setbackgroundcolour", numberOfParameters=1},
            new Command(){commandName="toggleanimation", numberOfParameters=0},
        };

        /// <summary>
        /// A new manager starts NotConnected, so the first Connect call is the one that does any
        /// work.
        /// </summary>
        public DeviceManager()
        {
            Status = DeviceStatus.NotConnected;
            DeviceName = "Mega Drive Digitizer";
        }
        /// <summary>
        /// Stops the timer and drops the reference, so a second call does nothing.
        /// </summary>
        void KillTimer()
        {
            if (_statusTimer != null)
            {
                _statusTimer.Stop();
                _statusTimer = null;
            }
        }

        /// <summary>
        /// Runs only from NotConnected; a call made while Connecting or Ready returns without doing
        /// anything. Listeners are first told the requested port, which is null for an automatic
        /// scan. They are then told the final port, or null on failure.
        /// </summary>
        public async Task Connect(string toPort)
        {
            if (Status == DeviceStatus.NotConnected)
            {
                Status = DeviceStatus.Connecting;

                connectedToPortName = toPort;
                if (OnStatusChange != null)
                    OnStatusChange(toPort);

                // A null port means scan every port. WhichPort reports "AUTO" until a port
                // answers.
                if (toPort == null) // Attempt to connect to all ports
                {
                    connectedToPortName = "AUTO";
                    // Determine port that the device is connected to
                    var availablePorts = SerialPort.GetPortNames();

                    bool foundPort = false;
                    // Ports are tried in the order GetPortNames returns them, and the first one
                    // that passes the handshake wins. For example, with COM1 and COM3, COM3 is
                    // tried only if COM1 fails.
                    for (int i = 0; i < availablePorts.Length; i++)
                    {
                        bool connected = await ConnectToPort(availablePorts[i]);

                        if (connected)
                        {
                            Status = DeviceStatus.Ready;

                            // Sprite mode is set before listeners hear of the connection, so the
                            // device is in a known mode before any command can arrive.
                            SetSpriteMode();
                            connectedToPortName = availablePorts[i];
                            if (OnStatusChange != null)
                                OnStatusChange(connectedToPortName);

                            foundPort = true;
                            break;
                        }
                    }
                    // After a failed scan the status goes back to NotConnected and listeners get
                    // null, as after a failed explicit port.
                    if (!foundPort)
                    {
                        Status = DeviceStatus.NotConnected;
                        if (OnStatusChange != null)
                            OnStatusChange(null);
                    }
                }
                else // Connect only to the selected port
                {
                    bool connected = await ConnectToPort(toPort);

                    if (connected)
                    {
                        Status = DeviceStatus.Ready;

                        SetSpriteMode();
                        if (OnStatusChange != null)
                            OnStatusChange(toPort);
                    }
                    else
                    {
                        Status = DeviceStatus.NotConnected;
                        if (OnStatusChange != null)
                            OnStatusChange(null);
                    }
                }
            }
        }

        /// <summary>
        /// Makes two attempts on one port. In the first, a 'k' reply to the probe string triggers a
        /// ROM upload. In the second, the handshake must be echoed back. The result is true only
        /// when the whole echo matches, and on success currentPort stays open for later commands.
        /// </summary>
        private async Task<bool> ConnectToPort(string actualName)
        {
            try
            {
                // Connect the device
                currentPort = new SerialPort(actualName);
                // The short 200 ms timeouts make a silent port fail fast during a scan, because
                // ReadByte throws a TimeoutException that the catch below absorbs.
                currentPort.ReadTimeout = 200;
                currentPort.WriteTimeout = 200;
                currentPort.Open();

                // Clears any stale bytes so that the next byte read is the reply to the probe.
                currentPort.ReadExisting();

                currentPort.Write("    *T");
                if (currentPort.ReadByte() == (byte)'k')
                {
                    Console.WriteLine(Environment.GetEnvironmentVariable("MegaDriveDrawSocketAppLocation") + @"\rom.bin");
                    // The ROM file is rom.bin, in the folder named by the
                    // MegaDriveDrawSocketAppLocation environment variable.
                    FileStream s = File.OpenRead(Environment.GetEnvironmentVariable("MegaDriveDrawSocketAppLocation") + @"\rom.bin");
                    int romSize = (int)s.Length;
                    // The buffer is rounded up to a whole number of 64 KiB units, because LoadROM
                    // sends the size as a count of those units. For example, a 100000 byte file
                    // gets a 131072 byte buffer.
                    if (romSize % 65536 != 0)
                        romSize = ((romSize / 65536) * 65536) + 65536;
                    byte[] data = new byte[romSize];
                    // Only the file's real length is read, so the padding at the end of the buffer
                    // stays zero.
                    s.Read(data, 0, (int)s.Length);
                    s.Close();

                    LoadROM(data, currentPort, false);

                    // The pause gives the device time to start the uploaded code before the
                    // handshake is sent.
                    await Task.Delay(500);
                }
                else
                {
                    currentPort.ReadExisting();
                }
            }
            catch (Exception)
            {
                // Any failure in the probe or the upload is swallowed, and stale input is drained,
                // so the handshake below still gets its turn.
                if (currentPort != null && currentPort.IsOpen)
                    currentPort.ReadExisting();
            }

            // The handshake counts as passed when the device echoes "Aseprite_Begin" back. The
            // first byte must be 'A', and zero bytes are skipped. At most 10000 bytes are read
            // before giving up, and any mismatched character fails at once. A failed handshake
            // closes the port.
            string handshake = "Aseprite_Begin";
            try
            {
                currentPort.Write(handshake);
                int devicePresent = currentPort.ReadByte();
                if (devicePresent == 'A')
                {
                    int numBytesToTest = 10000;
                    int numRead = 0;
                    // The index starts at 1 because the 'A' already read matched handshake[0].
                    int c = 1;
                    while (numRead++ < numBytesToTest)
                    {
                        byte deviceRead = (byte)currentPort.ReadByte();

                        if (deviceRead != 0)
                        {
                            // Each non-zero byte advances the index. Success comes when c reaches
                            // 14, after the 13 characters that follow 'A' have matched in order.
                            if (deviceRead == handshake[c++])
                            {
                                if (c == handshake.Length)
                                {
                                    // Assume its all good now after 14 chars!
                                    return true;
                                }
                            }
                            else
                            {
                                currentPort.Close();
                                currentPort = null;
                                return false;
                            }
                        }
                    }
                    currentPort.Close();
                    currentPort = null;
                    return false;
                }
                currentPort.Close();
                currentPort = null;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                if (currentPort.IsOpen)
                    currentPort.Close();
            }

            return false;
        }

        class Command
        {
            public string commandName { get; set; }

            public int numberOfParameters { get; set; }
        }

        private enum MD_Command
        {
            PCBridge_Command_ChangeMode = 0,
            PCBridge_Command_UpdatePalette,
            PCBridge_Command_DrawSprite,
            PCBridge_Command_DrawAnimation,
            PCBridge_Command_SetBackgroundColour,
            PCBridge_Command_ToggleAnimation,
            PCBridge_Command_AdvanceFrame,
            PCBridge_Command_ClearScene,
            PCBridge_Command_Close,
            PCBridge_Command_Count,
        }

        // modes
        private enum MD_Mode
        {
            PCBridge_Mode_SpriteMode,
            PCBridge_Mode_Count,
        }

        private enum PCBridge_SpriteDisplayType
        {
            PCBridge_SpriteDisplayType_DisplayForeground = 0,
            PCBridge_SpriteDisplayType_DisplayBackground,
            PCBridge_SpriteDisplayType_Count
        };

        /// <summary>
        /// Uploads a ROM image in three steps, and each step must be acknowledged before the next
        /// one. First the size header, answered with 'k'. Then the data, answered with 'd' inside
        /// SendData. Then a closing command, answered with 'k'. Any other reply throws, and
        /// ConnectToPort catches the exception.
        /// </summary>
        private void LoadROM(byte[] data, SerialPort port, bool ssf = false)
        {
            byte[] buf = new byte[1];
            // The timeouts are raised to one second for the transfer and are not set back to 200
            // ms afterwards.
            port.ReadTimeout = 1000;
            port.WriteTimeout = 1000;

            // The size limit is checked before anything is sent, so the loader is never left
            // waiting for data.
            if (data.Length > 15728640)
            {
                throw new Exception("file size is too big");
            }

            port.Write("*g");
            // The size byte counts 64 KiB units (512 * 128 = 65536). A 131072 byte buffer sends 2.
            // Above 255 units the byte cast would wrap, but the size check above rejects anything
            // over 15 MiB (240 units).
            buf[0] = (byte)((data.Length / 512 / 128));
            port.Write(buf, 0, 1);
            if (port.ReadByte() != (byte)'k')
            {
                throw new Exception("unexpected response");
            }

            // The whole buffer is sent from offset 0, padding included, because the device was
            // told a size in whole 64 KiB units.
            SendData(data, port, 0, data.Length);

            // This closing string is sent only after the 'd' acknowledgement has been received for
            // the data.
            port.Write("*rS");
            if (port.ReadByte() != (byte)'k')
            {
                throw new Exception("unexpected response");
            }

            Console.WriteLine("done!");
        }

        /// <summary>
        /// Writes the data in 32768 byte blocks and then waits for a single 'd' byte. Every block
        /// is written as full size, so len must be a multiple of 32768; ConnectToPort's 64 KiB
        /// padding makes sure of that.
        /// </summary>
        private static void SendData(byte[] data, SerialPort port, int offset, int len)
        {
            int blockSize = 32768;

            Console.Write("load data");

            DateTime start = DateTime.Now;

            for (int i = 0; i < len; i += blockSize)
            {
                port.Write(data, i + offset, blockSize);
                // A dot is printed every 64 KiB, which is every second block. A 131072 byte buffer
                // prints two dots.
                if (i % 65536 == 0)
                {
                    Console.Write(".");
                }
            }

            Console.WriteLine("");
            Console.WriteLine("time: " + ((DateTime.Now - start).Ticks / TimeSpan.TicksPerMillisecond) + "ms");

            if (port.ReadByte() != (byte)'d')
            {
                throw new Exception("unexpected response");
            }
        }

        /// <summary>
        /// Returns the smallest multiple of 8 that is at least the input, and never less than 8.
        /// For example, 10 gives 16, 16 gives 16, and 0 or any negative value gives 8.
        /// </summary>
        public static int GetNearestDivBy8Size(int baseSizeIn)
        {
            int baseSize = 8;
            while(baseSize < baseSizeIn)
            {
                baseSize += 8;
            }
            return baseSize;
        }

        /// <summary>
        /// Sends an image, or one frame rectangle within it, as 8x8 pixel tiles. The rows of tiles
        /// are sent top to bottom, and the tiles in each row left to right. Each tile is 8 rows of
        /// 4 bytes, and each byte packs two palette indexes, with the left pixel in the high
        /// nibble. Without a frame, two tile-count bytes go first. With a frame, the counts are
        /// left out, because SendAnimation's header carries them.
        /// </summary>
        private void SendFrame(string pathToBitmap, Frame frameWithinBitmap)
        {
            Bitmap foregroundBitmap = null;
            // PNG files go through BitmapLoader, and every other extension is loaded by the Bitmap
            // constructor.
            if (Path.GetExtension(pathToBitmap).ToLower().Equals(".png"))
            {
                foregroundBitmap = BitmapLoader.LoadBitmap(pathToBitmap);
            }
            else
            {
                foregroundBitmap = new Bitmap(pathToBitmap);
            }
            if (foregroundBitmap != null)
            {
                using (Image8Bit img = new Image8Bit(foregroundBitmap))
                {
                    int width = img.GetWidth();
                    int height = img.GetHeight();
                    int nearestWidth = GetNearestDivBy8Size(width);
                    int nearestHeight = GetNearestDivBy8Size(height);
                    // The size is rounded up to whole tiles. For example, a 10x12 image becomes
                    // 16x16, which is 2x2 tiles, and 2*2*32 = 128 pixel bytes follow the count
                    // bytes.
                    byte numSpritesX = (byte)(nearestWidth >> 3);
                    byte numSpritesY = (byte)(nearestHeight >> 3);
                    int offsetX = 0, offsetY = 0;
                    if (frameWithinBitmap == null)
                    {
                        currentPort.Write(new byte[] { numSpritesX, numSpritesY }, 0, 2);
                    }
                    else
                    {
                        // For a frame, the tile counts and the clipping bounds come from the frame
                        // rectangle, and pixel reads are shifted by its top-left corner within the
                        // sheet image.
                        width = frameWithinBitmap.Rect.Width;
                        height = frameWithinBitmap.Rect.Height;
                        numSpritesX = (byte)(GetNearestDivBy8Size(width) >> 3);
                        numSpritesY = (byte)(GetNearestDivBy8Size(height) >> 3);
                        offsetX = frameWithinBitmap.Rect.Left;
                        offsetY = frameWithinBitmap.Rect.Top;
                    }
                    for (int nsy = 0; nsy < numSpritesY; nsy++)
                    {
                        for (int nsx = 0; nsx < numSpritesX; nsx++)
                        {
                            for (int y = 0; y < 8; y++)
                            {
                                for (int x = 0; x < 8; x += 2)
                                {
                                    // Pixels beyond the real width or height, in the padding added
                                    // by rounding up, are sent as index 0.
                                    int leftPixel = (nsx * 8) + x >= width || ((nsy * 8) + y >= height) ? 0 : img.GetPixelColourIndex((nsx * 8) + x + offsetX, (nsy * 8) + y + offsetY);
                                    int rightPixel = (nsx * 8) + x + 1 >= width || ((nsy * 8) + y >= height) ? 0 : img.GetPixelColourIndex((nsx * 8) + (x + 1) + offsetX, (nsy * 8) + y + offsetY);
                                    byte pixel = (byte)((leftPixel << 4) | rightPixel);
                                    // Every packed byte is written to the port on its own.
                                    currentPort.Write(new byte[] { pixel }, 0, 1);
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                throw new FormatException("Failed to load a bitmap from the supplied filename: \"" + pathToBitmap + "\"!");
            }
        }

        /// <summary>
        /// Sends a 7-byte header and then every frame's tiles. The header holds the command, the
        /// layer, the number of frames sent, the starting frame, the first frame's duration capped
        /// at 255, and the first frame's size in tiles. If the sheet or the image cannot be found,
        /// it only logs and sends nothing.
        /// </summary>
        private void SendAnimation(string pathToAsepriteJSONFile, byte isBackground, byte viewingFrameIndex, byte numFrames)
        {
            string json = File.ReadAllText(pathToAsepriteJSONFile);
            SheetConverter converter = new SheetConverter();
            Sheet sheet = converter.Decode(json);
            // The image file is looked for next to the JSON, with the same base name and the
            // sheet's image extension.
            string pathToImage = Path.ChangeExtension(pathToAsepriteJSONFile, Path.GetExtension(sheet?.Metadata?.Image));
            if (sheet != null && sheet.Frames != null && sheet.Frames.Count > 0  && File.Exists(pathToImage))
            {
                // At most 100 frames are sent, and never more than the sheet holds. The header
                // carries the number of frames that are sent.
                int numFramesToSend = Math.Min(Math.Min(sheet.Frames.Count, 100), numFrames); 
                currentPort.Write(new byte[] { (byte)MD_Command.PCBridge_Command_DrawAnimation, isBackground, (byte)numFramesToSend, viewingFrameIndex, (byte)Math.Min(sheet.Frames[0].Duration, 255), (byte)(GetNearestDivBy8Size(sheet.Frames[0].Rect.Width) >> 3), (byte)(GetNearestDivBy8Size(sheet.Frames[0].Rect.Height) >> 3) }, 0, 7);
                for (int v = 0; v < numFramesToSend; v++)
                {
                    // The sheet image is loaded again for each frame, and each frame uses its own
                    // rectangle to pick its pixels.
                    SendFrame(pathToImage, sheet.Frames[v]);
                }
            }
            else
            {
                Console.WriteLine("Can't send animation - here are the variables: sheet = (" + (sheet == null ? "null" : "not null") + "), sheet.Frames.Count = " + (sheet != null ? sheet.Frames.Count.ToString() : "(null)") + ", File (" + pathToImage + ") = " + File.Exists(pathToImage) + ".");
            }
        }

        /// <summary>
        /// Item 0 of the list is the command name, and the items after it are its parameters as
        /// text. Any exception, including one from an index past the end of the list or from a
        /// failed parse, is caught and logged and never passes to the caller. Names that are not
        /// handled fall through and send nothing.
        /// </summary>
        public void SendCommandToDevice(List<string> commands)
        {
            try
            {
                string command = commands[0];
                switch (command)
                {
                    case "setmode":
                        {
                            byte mode = byte.Parse(commands[1]);
                            // Sprite mode (0) is the only defined mode.
                            if (mode > 0)
                            {
                                throw new IndexOutOfRangeException("Requested to change mode to a mode out of range! (expected 0, got " + mode + "!)");
                            }
                            else
                            {
                                // The mode packet is two bytes: the command number and the mode.
                                currentPort.Write(new byte[] { (byte)MD_Command.PCBridge_Command_ChangeMode, mode }, 0, 2);
                            }
                        }
                        break;
                    case "updatepalette":
                        // The 18 items are the command name, a palette number from 0 to 3, and 16
                        // colours.
                        if (commands.Count == 18)
                        {
                            byte palette = byte.Parse(commands[1]);
                            if (palette > 3)
                            {
                                throw new IndexOutOfRangeException("Requested to update a palette that is out of range! (expected 0 - 3, got " + palette + "!)");
                            }
                            else
                            {
                                for (int i = 2; i < commands.Count; i++)
                                {
                                    // Each colour is three octal-style digits, each from 0 to 7,
                                    // which are read digit by digit below.
                                    if (commands[i].Length != 3 || commands[i].Any(digit => digit < '0' || digit > '7'))
                                    {
                                        throw new IndexOutOfRangeException("Palette index parameter " + (i - 1) + " out of range. (expected three digits 0 - 7, got " + commands[i] + "!)");
                                    }
                                }
                                currentPort.Write(new byte[] { (byte)MD_Command.PCBridge_Command_UpdatePalette, palette }, 0, 2);

                                byte[] paletteByteArray = new byte[32];
                                for (int i = 0; i < 16; i++)
                                {
                                    // Each colour takes two bytes, and every digit is shifted left
                                    // by one bit. The first digit goes into bits 1 to 3 of the odd
                                    // byte, the second digit into bits 5 to 7 of the odd byte, and
                                    // the third digit into bits 1 to 3 of the even byte. For
                                    // example, "753" gives an odd byte of 14 + 160 = 174 and an
                                    // even byte of 6.
                                    paletteByteArray[(i * 2) + 1] = (byte)((byte.Parse(commands[i + 2].Substring(0, 1)) << 1) + (byte.Parse(commands[i + 2].Substring(1, 1)) << 5));
                                    paletteByteArray[i * 2] = (byte)(byte.Parse(commands[i + 2].Substring(2, 1)) << 1);
                                }
                                // The 32 colour bytes follow the 2-byte header that names the
                                // palette.
                                currentPort.Write(paletteByteArray, 0, paletteByteArray.Length);
                            }
                        }
                        else
                        {
                            throw new IndexOutOfRangeException("Requested to update a palette with the incorrect number of colours supplied! (expected 16, got " + (commands.Count - 2) + "!)");
                        }
                        break;
                    case "drawsprite":
                        {
                            byte isForegroundOrBackground = 0;
                            byte horFlip = 0;
                            byte verFlip = 0;
                            // Item 2 is the vertical flip, item 3 the layer, and item 4 the
                            // horizontal flip. If any of them fails to parse, nothing is sent and
                            // nothing is logged. A list shorter than five items throws while being
                            // indexed here, so the exception is logged before the count check
                            // below is reached.
                            if (byte.TryParse(commands[3], out isForegroundOrBackground) && byte.TryParse(commands[2], out verFlip) && byte.TryParse(commands[4], out horFlip))
                            {
                                if (commands.Count == 5 && byte.TryParse(commands[2], out verFlip))
                                {
                                    // The sprite header is five bytes, ending in a fixed 0.
                                    // SendFrame then adds the tile counts and the pixel data.
                                    currentPort.Write(new byte[] { (byte)MD_Command.PCBridge_Command_DrawSprite, verFlip, horFlip, isForegroundOrBackground, 0 }, 0, 5);
                                    SendFrame(commands[1], null);
                                }
                                else
                                    throw new IndexOutOfRangeException("Requested to draw a sprite with the incorrect number of paramaters supplied! (expected 3, got " + (commands.Count - 2) + "!)");
                            }
                        }
                        break;
                    case "drawanimation":
                        {
                            // Item 1 is the path to the sheet's JSON, item 2 the layer (0 or 1),
                            // item 3 the starting frame, and item 4 the number of frames to send.
                            if (commands.Count == 5)
                            {
                                byte viewingFrameIndex = 0;
                                byte whichLayer = 0;
                                byte numFrames = 0;
                                if (byte.TryParse(commands[3], out viewingFrameIndex) && byte.TryParse(commands[2], out whichLayer) && byte.TryParse(commands[4], out numFrames))
                                {
                                    if (whichLayer > 1)
                                    {
                                        throw new IndexOutOfRangeException("Requested to draw animation tilemap index parameter out of range! (expected 0-1, got " + whichLayer + "!)");
                                    }
                                    // The starting frame index has to be below the frame count given
                                    // in the fourth argument.
                                    if (viewingFrameIndex >= numFrames)
                                    {
                                        throw new IndexOutOfRangeException("Requested to draw animation showFrameIndex index parameter greater than number of frames to display!");
                                    }
                                    if (viewingFrameIndex < 0)
                                    {
                                        throw new IndexOutOfRangeException("Requested to draw animation showFrameIndex index parameter less than zero!");
                                    }
                                    if (numFrames < 0)
                                    {
                                        throw new IndexOutOfRangeException("Requested to draw animation numFrames index parameter less than zero!");
                                    }

                                    SendAnimation(commands[1], whichLayer, viewingFrameIndex, numFrames);
                                }
                                else
                                    throw new IndexOutOfRangeException("Requested to draw a sprite animation but the current frame parameter or foreground/background parameter (should be 0 or 1) is not correct!");
                            }
                            else
                                throw new IndexOutOfRangeException("Requested to draw a sprite animation with the incorrect number of paramaters supplied! (expected 3, got " + (commands.Count - 2) + "!)");
                        }
                        break;
                    case "setbackgroundcolour":
                        {
                            byte colourIndex = byte.Parse(commands[1]);
                            // Background colour indexes from 0 to 63 are accepted.
                            if (colourIndex > 63)
                            {
                                throw new IndexOutOfRangeException("Requested to change background colour parameter out of range! (expected 0-63, got " + colourIndex + "!)");
                            }
                            else
                            {
                                currentPort.Write(new byte[] { (byte)MD_Command.PCBridge_Command_SetBackgroundColour, colourIndex }, 0, 2);
                            }
                        }
                        break;
                    case "toggleanimation":
                        {
                            byte animOn = 0;
                            // A parameter that does not parse as a byte sends nothing and logs
                            // nothing, and the same holds for advanceframe and clear below.
                            if (byte.TryParse(commands[1], out animOn))
                            {
                                if (animOn > 1)
                                {
                                    throw new IndexOutOfRangeException("Requested to toggle animation tilemap index parameter out of range! (expected 0-1, got " + animOn + "!)");
                                }
                                else
                                {
                                    currentPort.Write(new byte[] { (byte)MD_Command.PCBridge_Command_ToggleAnimation, animOn }, 0, 2);
                                }
                            }
                        }
                        break;
                    case "advanceframe":
                        {
                            byte whichLayer = 0;
                            byte direction = 0;
                            if (byte.TryParse(commands[1], out whichLayer) && byte.TryParse(commands[2], out direction))
                            {
                                if (whichLayer > 1)
                                {
                                    throw new IndexOutOfRangeException("Requested to advance frame tilemap index parameter out of range! (expected 0-1, got " + whichLayer + "!)");
                                }
                                else
                                {
                                    if (direction > 1)
                                    {
                                        throw new IndexOutOfRangeException("Requested to advance frame direction parameter out of range! (expected 0-1, got " + direction + "!)");
                                    }
                                    else
                                    {
                                        // The advance-frame packet is three bytes: the command
                                        // number, the layer (0 or 1) and the direction (0 or 1).
                                        currentPort.Write(new byte[] { (byte)MD_Command.PCBridge_Command_AdvanceFrame, whichLayer, direction }, 0, 3);
                                    }
                                }
                            }
                        }
                        break;
                    case "clear":
                        {
                            byte whichLayer = 0;
                            if (byte.TryParse(commands[1], out whichLayer))
                            {
                                if (whichLayer > 1)
                                {
                                    throw new IndexOutOfRangeException("Requested to advance frame tilemap index parameter out of range! (expected 0-1, got " + whichLayer + "!)");
                                }
                                else
                                {
                                    // The clear packet names a single layer, 0 or 1.
                                    currentPort.Write(new byte[] { (byte)MD_Command.PCBridge_Command_ClearScene, whichLayer }, 0, 2);
                                }
                            }
                        }
                        break;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Failed to process command due to exception thrown: " + e.ToString());
            }
            return;
        }
        /// <summary>
        /// Sends the same two bytes as "setmode 0". Connect calls it as soon as the handshake
        /// succeeds.
        /// </summary>
        private void SetSpriteMode()
        {
            currentPort.Write(new byte[] { (byte)MD_Command.PCBridge_Command_ChangeMode, (byte)MD_Mode.PCBridge_Mode_SpriteMode }, 0, 2);
        }
        /// <summary>
        /// The port used by every write. ConnectToPort replaces it on each attempt, and Disconnect
        /// clears it after a Ready session.
        /// </summary>
        private SerialPort currentPort = null;
        /// <summary>
        /// Returns "AUTO" during or after an unsuccessful scan, the requested name after an
        /// explicit attempt, and the real port name after a successful scan.
        /// </summary>
        public string WhichPort()
        {
            return connectedToPortName;
        }

        string connectedToPortName = "AUTO";
        /// <summary>
        /// Does nothing when NotConnected. When Ready, it tells the device to close before closing
        /// the port, logs any error, and drops the port. While Connecting, it only closes the port.
        /// In both of those cases the status goes back to NotConnected and listeners get null.
        /// </summary>
        public void Disconnect()
        {
            if(Status == DeviceStatus.Ready || Status == DeviceStatus.Connecting)
            {
                if(Status == DeviceStatus.Ready)
                {
                    try
                    {
                        if(currentPort != null)
                            currentPort.Write(new byte[] { (byte)MD_Command.PCBridge_Command_Close }, 0, 1);
                        currentPort.Close();
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("Error closing port! Exception is: " + e.ToString());
                    }
                    currentPort = null;
                }
                else if (currentPort != null)
                {
                    currentPort.Close();
                }
                    
                Status = DeviceStatus.NotConnected;
                if (OnStatusChange != null)
                    OnStatusChange(null);
            }
        }
    }
}
