using System;
using System.Drawing;
using System.IO;
using System.Text;

namespace SystemTrayApp
{
    /// <summary>
    /// Loads a PNG so that an indexed image stays indexed. GDI+ turns a palette PNG that has a
    /// tRNS chunk into 32bpp ARGB, which Image8Bit refuses, so that chunk is left out before GDI+
    /// decodes the file from memory.
    /// </summary>
    public static class BitmapLoader
    {
        static readonly byte[] PngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        /// <summary>
        /// Returns null when the file does not start with the PNG signature.
        /// </summary>
        public static Bitmap LoadBitmap(string path)
        {
            byte[] file = File.ReadAllBytes(path);
            if (file.Length < PngSignature.Length)
            {
                return null;
            }
            for (int i = 0; i < PngSignature.Length; i++)
            {
                if (file[i] != PngSignature[i])
                {
                    return null;
                }
            }

            // Each chunk is a 4-byte big-endian length, a 4-byte type, the data and a 4-byte CRC.
            MemoryStream png = new MemoryStream();
            png.Write(file, 0, PngSignature.Length);
            int offset = PngSignature.Length;
            while (offset + 12 <= file.Length)
            {
                long length = (uint)((file[offset] << 24) | (file[offset + 1] << 16) | (file[offset + 2] << 8) | file[offset + 3]);
                int chunkSize = (int)Math.Min(12 + length, file.Length - offset);
                if (Encoding.ASCII.GetString(file, offset + 4, 4) != "tRNS")
                {
                    png.Write(file, offset, chunkSize);
                }
                offset += chunkSize;
            }

            // GDI+ reads the stream for as long as the bitmap lives, so it is not closed here.
            png.Position = 0;
            return new Bitmap(png);
        }
    }
}
