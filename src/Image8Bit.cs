/*
 * Wraps a 4- or 8-bit indexed Bitmap and keeps its pixels locked for reading and writing from
 * construction until Dispose or GetBitmap. Pixels are read and written as palette indexes straight
 * through the Scan0 pointer. GetByte and SetPixel find the byte from the row stride and, at 4 bpp,
 * the nibble from whether x is even or odd. GetPixel and GetColorFromIndex turn an index into a
 * palette Color. The static Draw methods and CopyData copy rectangles of indexes between images,
 * clipping to both sizes, and RelockBits must run after GetBitmap before pixels are touched again.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace SystemTrayApp
{
    public class Image8Bit : IDisposable
    {
        /// <summary>
        /// Lock data for the whole bitmap; it is null while unlocked after GetBitmap, which also
        /// tells Dispose not to unlock a second time.
        /// </summary>
        System.Drawing.Imaging.BitmapData bmd;
        System.Drawing.Bitmap b;

        public Image8Bit(System.Drawing.Bitmap bitmap)
        {
            // Any other format is rejected before locking, so the pixel methods only ever see
            // these two layouts.
            if (bitmap.PixelFormat != PixelFormat.Format8bppIndexed && bitmap.PixelFormat != PixelFormat.Format4bppIndexed)
            {
                throw new Exception("Invalid PixelFormat. 8 or 4 bit indexed required");
            }

            // Lock the bitmap’s bits.
            b = bitmap;
            // A failed lock is written to the console and rethrown, so no half-built instance is
            // returned.
            try
            {
                //  The Data property contains the address of the first line in the image.This value can change, 
                // for example, if you subsequently reverse the y axis.
                bmd = b.LockBits(new Rectangle(0, 0, b.Width, b.Height), ImageLockMode.ReadWrite, b.PixelFormat);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                throw;
            }
        }

        public void Dispose()
        {
            // Dispose unlocks only while bmd is set, so after GetBitmap it does nothing.
            if (bmd != null)
                b.UnlockBits(bmd);
        }

        public Color GetPixel(int x, int y)
        {
            return GetColorFromIndex(GetByte(x, y));
        }

        /// <summary>
        /// Returns the raw palette index at (x, y) with no bounds check. At 4 bpp two pixels share
        /// a byte: x = 5, y = 2 with stride 8 reads byte 2*8 + (5&gt;&gt;1) = 18, and since x is
        /// odd it takes the low nibble, so a byte of 0xA3 gives pixel 4 index 10 and pixel 5 index
        /// 3.
        /// </summary>
        unsafe private int GetByte(int x, int y)
        {
            var ptr = (byte*)bmd.Scan0.ToPointer();

            if (b.PixelFormat == PixelFormat.Format8bppIndexed)
            {
                // Rows are stepped by Stride rather than width because each locked row is padded
                // out to the stride length.
                return ptr[x + y * bmd.Stride];
            }
            else
            {
                // otherwise, 4bpp.
                if ((x % 2) == 0)
                {
                    return UpperNibble(ptr[(y * bmd.Stride) + (x >> 1)]);
                }
                else
                {
                    return LowerNibble(ptr[(y * bmd.Stride) + (x >> 1)]);
                }
            }
        }
        
        private int UpperNibble(Byte zahl)
        {
            return zahl >> 4;
        }

        private int LowerNibble(Byte zahl)
        {
            return (zahl & 0xF);
        }

        /// <summary>
        /// Writes a palette index, not a colour. At 4 bpp the index is expected to be 0 to 15,
        /// because it is shifted or added into one half of the byte while the other half is masked
        /// out and kept.
        /// </summary>
        unsafe public void SetPixel(int x, int y, int colourIndex)
        {
            var ptr = (byte*)bmd.Scan0.ToPointer();

            if (b.PixelFormat == PixelFormat.Format8bppIndexed)
            {
                ptr[x + (y * bmd.Stride)] = (byte)colourIndex;
            }
            else 
            {
                // otherwise, it's a 4bpp bitmap, which means we're writing half a byte, and need
                // to pack it in carefully!

                int address = (y * bmd.Stride) + (x >> 1 );
                // Even x goes in the high nibble, matching the order in which GetByte reads them.
                if ((x % 2) == 0)
                {
                    // even pixels live in the top half of the byte
                    ptr[address] = (byte)((colourIndex << 4) + ((ptr[address]) & 0xF));
                }
                else
                {
                    // odd pixels live in the bottom half of the byte
                    ptr[address] = (byte)(colourIndex + ((ptr[address]) & 0xF0));
                }
            }
        }

        private Color GetColorFromIndex(int c)
        {
            // The index must lie within the palette's Entries, or the lookup throws.
            return b.Palette.Entries[c];
        }

        public int GetPixelColourIndex(int x, int y)
        {
            // Coordinates at or past the width or height read as index 0 instead of touching
            // memory, and the Draw methods then treat that index as transparent when asked.
            if (x >= GetWidth() || y >= GetHeight())
            {
                return 0; // colour index zero is black, or usually transparent
            }
            return GetByte(x, y);
        }
        /// <summary>
        /// Copies a size.X by size.Y rectangle from an indexed source into dest as palette colours
        /// through Bitmap.SetPixel. A null dest becomes a new 32-bit ARGB Bitmap of that size. Each
        /// loop stops at the first column or row past either image's edge. With
        /// colourIndex0IsTransparent set, index 0 pixels leave dest unchanged.
        /// </summary>
        public static Bitmap DrawBitmapOntoAnotherBitmap(Bitmap source, Bitmap dest, Point offsetOfSource, Point offsetOnDest, Point size, bool colourIndex0IsTransparent)
        {
            // create a new 32bit argb image, draw the 8 bit
            // image into it, and add it to the Image object
            using (Image8Bit imageReader = new Image8Bit(source))
            {
                if (dest == null)
                {
                    dest = new Bitmap(size.X, size.Y);
                }
                for (int x = 0; x < size.X && x + offsetOfSource.X < source.Width && x + offsetOnDest.X < dest.Width; x++)
                {
                    for (int y = 0; y < size.Y && y + offsetOfSource.Y < source.Height && y + offsetOnDest.Y < dest.Height; y++)
                    {
                        int colourIndex = imageReader.GetPixelColourIndex(x + offsetOfSource.X, y + offsetOfSource.Y);
                        if (colourIndex != 0 || colourIndex0IsTransparent == false)
                        {
                            dest.SetPixel(x + offsetOnDest.X, y + offsetOnDest.Y, imageReader.GetColorFromIndex(colourIndex));
                        }
                    }
                }
            }
            return dest;
        }
        /// <summary>
        /// Does the same rectangle copy but writes raw indexes, so dest must be 4- or 8-bit
        /// indexed; a null dest is created with the source's pixel format. Both images stay locked
        /// until the copy ends.
        /// </summary>
        public static Bitmap DrawBitmapOntoAnotherBitmap8Bit(Bitmap source, Bitmap dest, Point offsetOfSource, Point offsetOnDest, Point size, bool colourIndex0IsTransparent)
        {
            // create a new indexed image if needed and copy
            // the colour indexes of the source into it
            using (Image8Bit imageReader = new Image8Bit(source))
            {
                if (dest == null)
                {
                    dest = new Bitmap(size.X, size.Y, source.PixelFormat);
                }
                using (Image8Bit destImage = new Image8Bit(dest))
                {
                    for (int x = 0; x < size.X && x + offsetOfSource.X < source.Width && x + offsetOnDest.X < dest.Width; x++)
                    {
                        for (int y = 0; y < size.Y && y + offsetOfSource.Y < source.Height && y + offsetOnDest.Y < dest.Height; y++)
                        {
                            int colourIndex = imageReader.GetPixelColourIndex(x + offsetOfSource.X, y + offsetOfSource.Y);
                            if (colourIndex != 0 || colourIndex0IsTransparent == false)
                            {
                                destImage.SetPixel(x + offsetOnDest.X, y + offsetOnDest.Y, colourIndex);
                            }
                        }
                    }
                }
            }
            return dest;
        }

        public int GetWidth()
        {
            return b.Width;
        }

        public int GetHeight()
        {
            return b.Height;
        }

        public PixelFormat GetFormat()
        {
            return b.PixelFormat;
        }
        /// <summary>
        /// Copies into this image starting at its (0, 0), clipped to this image's size and to what
        /// the source has left past the offset. For example, with a 16-wide target, width 20 and a
        /// 30-wide source at offset 20, the limits are 16 and 10 columns, so 10 columns are copied.
        /// </summary>
        public void CopyData(Image8Bit fromSource, int offsetIntoSourceX, int offsetIntoSourceY, int width, int height)
        {
            // copy complete or partial image data into this one
            int copyOverThisMuch = Math.Min(width, b.Width);
            int copyOverThisMuchY = Math.Min(height, b.Height);
            int sourceMaxX = fromSource.GetWidth();
            int sourceMaxY = fromSource.GetHeight();
            for (int x = 0; x < copyOverThisMuch && offsetIntoSourceX + x < sourceMaxX; x++)
            {
                for (int y = 0; y < copyOverThisMuchY && offsetIntoSourceY + y < sourceMaxY; y++)
                {
                    SetPixel(x, y, fromSource.GetPixelColourIndex(offsetIntoSourceX + x, offsetIntoSourceY + y));
                }
            }
        }
        /// <summary>
        /// Like the other overload, but places the copy at (offsetIntoDestX, offsetIntoDestY) and
        /// clips width and height to what remains of this image past that point.
        /// </summary>
        public void CopyData(Image8Bit fromSource, int offsetIntoSourceX, int offsetIntoSourceY, int offsetIntoDestX, int offsetIntoDestY, int width, int height)
        {
            // copy complete or partial image data into this one
            int copyOverThisMuch = Math.Min(width, b.Width - offsetIntoDestX);
            int copyOverThisMuchY = Math.Min(height, b.Height - offsetIntoDestY);
            int sourceMaxX = fromSource.GetWidth();
            int sourceMaxY = fromSource.GetHeight();
            for (int x = 0; x < copyOverThisMuch && offsetIntoSourceX + x < sourceMaxX; x++)
            {
                for (int y = 0; y < copyOverThisMuchY && offsetIntoSourceY + y < sourceMaxY; y++)
                {
                    SetPixel(x + offsetIntoDestX, y + offsetIntoDestY, fromSource.GetPixelColourIndex(offsetIntoSourceX + x, offsetIntoSourceY + y));
                }
            }
        }
        /// <summary>
        /// Unlocks the bits so the Bitmap can be used elsewhere; pixel methods on this instance
        /// need RelockBits first.
        /// </summary>
        public Bitmap GetBitmap()
        {
            b.UnlockBits(bmd);
            bmd = null;
            return b;
        }
        /// <summary>
        /// Locks again with the same full-image rectangle and format as the constructor.
        /// </summary>
        public void RelockBits()
        {
            bmd = b.LockBits(new Rectangle(0, 0, b.Width, b.Height), ImageLockMode.ReadWrite, b.PixelFormat);
        }
    }
}
