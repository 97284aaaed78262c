/*
 * Builds indexed PNGs and Aseprite sheet JSON in a temporary folder, then checks the tile bytes
 * DeviceManager sends for drawsprite and drawanimation, and how Image8Bit copies pixels. WritePng
 * writes each file by hand, with Chunk adding each CRC-32, so the bit depth and the presence of
 * tRNS are set by the test. Tiles computes the expected bytes from the same Pixel pattern, so a
 * test can compare the whole stream.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace SystemTrayApp.Tests
{
    public class SpriteTests : IDisposable
    {
        readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        // The palette index of each pixel in the test images.
        static int Pixel(int x, int y)
        {
            // Indices change along both axes, e.g. (1, 0) is 3 and (0, 1) is 5, so a misplaced
            // pixel changes the bytes.
            return (x * 3 + y * 5) % 16;
        }

        // The tiles that SendFrame must send for the rectangle (left, top, width, height): 8x8
        // tiles, 4 bytes a row, left pixel in the high nibble, index 0 outside the rectangle.
        static IEnumerable<byte> Tiles(int left, int top, int width, int height)
        {
            Func<int, int, int> at = (x, y) => x < width && y < height ? Pixel(left + x, top + y) : 0;
            // (n + 7) / 8 rounds up: a 10 by 3 rectangle needs 2 by 1 tiles, each 8 rows of 4
            // bytes, 32 bytes a tile; the first byte packs (0,0)=0 and (1,0)=3 into 0x03.
            for (int ty = 0; ty < (height + 7) / 8; ty++)
                for (int tx = 0; tx < (width + 7) / 8; tx++)
                    for (int y = 0; y < 8; y++)
                        for (int x = 0; x < 8; x += 2)
                            yield return (byte)((at(tx * 8 + x, ty * 8 + y) << 4) | at(tx * 8 + x + 1, ty * 8 + y));
        }

        // An indexed PNG of Pixel's indices, as Aseprite exports one.
        void WritePng(string path, int width, int height, int bitDepth, bool withTransparency)
        {
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            Chunk(png, "IHDR", BigEndian(width).Concat(BigEndian(height)).Concat(new byte[] { (byte)bitDepth, 3, 0, 0, 0 }).ToArray());
            Chunk(png, "PLTE", Enumerable.Range(0, 16).SelectMany(i => new[] { (byte)(i * 16), (byte)(255 - i * 16), (byte)(i * 8) }).ToArray());
            if (withTransparency)
            {
                Chunk(png, "tRNS", new byte[] { 0 });
            }
            var rows = new MemoryStream();
            for (int y = 0; y < height; y++)
            {
                rows.WriteByte(0);
                for (int x = 0; x < width; x += 8 / bitDepth)
                {
                    // At 4 bits two pixels share a byte, the left one in the high nibble; an
                    // unpaired last pixel is padded with 0.
                    rows.WriteByte(bitDepth == 8 ? (byte)Pixel(x, y) : (byte)((Pixel(x, y) << 4) | (x + 1 < width ? Pixel(x + 1, y) : 0)));
                }
            }
            var zlib = new MemoryStream();
            // A zlib header before the raw deflate data and the Adler-32 of the uncompressed rows
            // after it give the stream that IDAT holds.
            zlib.Write(new byte[] { 0x78, 0x01 }, 0, 2);
            using (var deflate = new DeflateStream(zlib, CompressionMode.Compress, true))
            {
                deflate.Write(rows.ToArray(), 0, (int)rows.Length);
            }
            uint a = 1, b = 0;
            foreach (byte d in rows.ToArray())
            {
                a = (a + d) % 65521;
                b = (b + a) % 65521;
            }
            zlib.Write(BigEndian((int)((b << 16) | a)), 0, 4);
            Chunk(png, "IDAT", zlib.ToArray());
            Chunk(png, "IEND", new byte[0]);
            File.WriteAllBytes(path, png.ToArray());
        }

        static byte[] BigEndian(int value)
        {
            return new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
        }

        static void Chunk(Stream png, string type, byte[] data)
        {
            byte[] typed = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            // This is reflected CRC-32 with polynomial 0xEDB88320, starting from all ones and
            // complemented at the end; it covers the type and data but not the length.
            uint crc = 0xFFFFFFFF;
            foreach (byte d in typed)
            {
                crc ^= d;
                for (int k = 0; k < 8; k++)
                    crc = (crc >> 1) ^ (0xEDB88320 & (uint)-(int)(crc & 1));
            }
            png.Write(BigEndian(data.Length), 0, 4);
            png.Write(typed, 0, typed.Length);
            png.Write(BigEndian((int)~crc), 0, 4);
        }

        [Theory]
        [InlineData(4, false)]
        [InlineData(8, true)]
        public async Task DrawSprite_SendsTheTilesOfTheIndexedPng(int bitDepth, bool withTransparency)
        {
            string path = Path.Combine(folder, "ship.png");
            // The cases cover 4-bit without tRNS and 8-bit with it, both 10 by 3 pixels, so the
            // last tile column is only partly filled.
            WritePng(path, 10, 3, bitDepth, withTransparency);
            // Vertical flip 1, layer 0, horizontal flip 1; then 2 by 1 tiles.
            byte[] expected = new byte[] { 2, 1, 1, 0, 0, 2, 1 }.Concat(Tiles(0, 0, 10, 3)).ToArray();

            Assert.Equal(expected, await CommandTests.Send(expected.Length, "drawsprite " + path + " 1 0 1"));
        }

        [Theory]
        [InlineData("[{0},{1}]")]
        [InlineData("{{\"walk 0.aseprite\":{0},\"walk 1.aseprite\":{1}}}")]
        public async Task DrawAnimation_SendsHeaderAndEachFramesTiles(string framesLayout)
        {
            // The sheet is 24 by 8, and the frames take its second and third 8 by 8 tiles, so
            // tiles must be cut at each frame's rectangle, not from the origin.
            WritePng(Path.Combine(folder, "walk.png"), 24, 8, 4, true);
            string json = "{\"frames\":" + string.Format(framesLayout,
                "{\"frame\":{\"x\":8,\"y\":0,\"w\":8,\"h\":8},\"duration\":300}",
                "{\"frame\":{\"x\":16,\"y\":0,\"w\":8,\"h\":8},\"duration\":100}") +
                ",\"meta\":{\"image\":\"walk.png\"}}";
            // The JSON names walk.png without a folder, and the command passes only the JSON's
            // path, so the image is expected beside the JSON.
            File.WriteAllText(Path.Combine(folder, "walk.json"), json);
            // Three frames asked for, two in the sheet: the header says 2. Duration is capped at 255.
            byte[] expected = new byte[] { 3, 1, 2, 1, 255, 1, 1 }.Concat(Tiles(8, 0, 8, 8)).Concat(Tiles(16, 0, 8, 8)).ToArray();

            Assert.Equal(expected, await CommandTests.Send(expected.Length, "drawanimation " + Path.Combine(folder, "walk.json") + " 1 1 3"));
        }

        [Fact]
        public void Image8Bit_CopyDataAtADestinationOffset_StaysInsideTheImage_AndDisposesAfterGetBitmap()
        {
            using (var source = new Image8Bit(new Bitmap(4, 1, PixelFormat.Format8bppIndexed)))
            using (var dest = new Image8Bit(new Bitmap(4, 2, PixelFormat.Format8bppIndexed)))
            {
                for (int x = 0; x < 4; x++)
                {
                    source.SetPixel(x, 0, 5);
                }
                // A 4-pixel row copied to x = 2 keeps to that row: rows are 4 bytes apart.
                dest.CopyData(source, 0, 0, 2, 0, 4, 1);

                // Enumeration runs through row 0, then row 1: only x = 2 and 3 of row 0 get 5, and
                // the two pixels past the right edge are not carried onto row 1.
                Assert.Equal(new[] { 0, 0, 5, 5, 0, 0, 0, 0 }, Enumerable.Range(0, 8).Select(i => dest.GetPixelColourIndex(i % 4, i / 4)));
                dest.GetBitmap();
            }
        }
    }
}
