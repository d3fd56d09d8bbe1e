using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace Selvera.Destiny.LchConversion {
    /// <summary>
    /// LockBitmap
    /// </summary>
    public sealed class LockBitmap : IDisposable {
        /// <summary>
        /// Source bitmap
        /// </summary>
        Bitmap source = null;

        /// <summary>
        /// Bitmap Data
        /// </summary>
        BitmapData bitmapData = null;

        /// <summary>
        /// Number of bytes in one row of the locked bitmap
        /// </summary>
        int stride = 0;

        /// <summary>
        /// Byte Array containing the Image Pixels
        /// </summary>
        public byte[] Pixels { get; set; }

        /// <summary>
        /// Bits per pixel
        /// </summary>
        public int Depth { get; private set; }

        /// <summary>
        /// Bitmap Width
        /// </summary>
        public int Width { get; private set; }

        /// <summary>
        /// Bitmap Height
        /// </summary>
        public int Height { get; private set; }

        /// <summary>
        /// Bitmap Pointer
        /// </summary>
        IntPtr Iptr = IntPtr.Zero;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="source"></param>
        public LockBitmap(Bitmap source) {
            // The bitmap stays locked from here until Dispose, which writes edits back and
            // releases the lock.
            this.source = source;
            LockBits();
        }

        /// <summary>
        /// Dispose Method
        /// </summary>
        public void Dispose() {
            UnlockBits();
        }

        /// <summary>
        /// Lock Bitmap
        /// </summary>
        public void LockBits() {
            // Only 8, 24 and 32 bpp formats pass. Anything else throws before the bitmap is
            // locked.
            try {
                // Get width and height of bitmap
                Width = source.Width;
                Height = source.Height;

                // Create rectangle to lock
                Rectangle rect = new Rectangle(0, 0, Width, Height);

                // get source bitmap pixel format size
                Depth = Image.GetPixelFormatSize(source.PixelFormat);

                // Check if bpp (Bits Per Pixel) is 8, 24, or 32
                if(Depth != 8 && Depth != 24 && Depth != 32) {
                    throw new ArgumentException("Only 8, 24 and 32 bpp images are supported.");
                }

                // Lock bitmap and return bitmap data
                bitmapData = source.LockBits(rect, ImageLockMode.ReadWrite,
                                             source.PixelFormat);

                // Rows may be padded, so the row size comes from the stride
                stride = bitmapData.Stride;

                // The size includes row padding, because GDI+ rounds the stride up to a multiple
                // of 4 bytes. Example: width 101 at 24 bpp needs 303 bytes per row, so the stride
                // is 304.
                Pixels = new byte[stride * Height];

                // The bitmap is locked ReadWrite so that UnlockBits can copy the array back.
                Iptr = bitmapData.Scan0;

                // Copy data from pointer to array
                Marshal.Copy(Iptr, Pixels, 0, Pixels.Length);
            }
            catch(Exception ex) {
                throw ex;
            }
        }

        /// <summary>
        /// Unlock Bitmap
        /// </summary>
        public void UnlockBits() {
            // Without this copy-back, SetPixel changes would be lost. Edits made after unlocking
            // never reach the bitmap.
            try {
                // Copy data from byte array to pointer
                Marshal.Copy(Pixels, 0, Iptr, Pixels.Length);

                // Unlock bitmap data
                source.UnlockBits(bitmapData);
            }
            catch(Exception ex) {
                throw ex;
            }
        }

        /// <summary>
        /// Get the color of the specified pixel
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <returns></returns>
        public Color GetPixel(int x, int y) {
            // Callers must keep x in 0..Width−1 and y in 0..Height−1. The check below only guards
            // the end of the array, so an x past Width reads padding or the next row.
            Color clr = Color.Empty;

            // Get color components count
            int cCount = Depth / 8;

            // Get start index of the specified pixel
            int i = y * stride + x * cCount;

            // Example: at 24 bpp with stride 304, pixel (2, 1) starts at 304 + 2 × 3 = 310.
            if(i > Pixels.Length - cCount)
                throw new IndexOutOfRangeException();

            // GDI+ stores 24 and 32 bpp pixels in B, G, R(, A) byte order.
            if(Depth == 32) // For 32 bpp get Red, Green, Blue and Alpha
            {
                byte b = Pixels[i];
                byte g = Pixels[i + 1];
                byte r = Pixels[i + 2];
                byte a = Pixels[i + 3]; // a
                clr = Color.FromArgb(a, r, g, b);
            }
            if(Depth == 24) // For 24 bpp get Red, Green and Blue
            {
                byte b = Pixels[i];
                byte g = Pixels[i + 1];
                byte r = Pixels[i + 2];
                clr = Color.FromArgb(r, g, b);
            }
            if(Depth == 8)
            // For 8 bpp get color value (Red, Green and Blue values are the same)
            {
                // The byte is used directly as grey; any palette is not consulted.
                byte c = Pixels[i];
                clr = Color.FromArgb(c, c, c);
            }
            return clr;
        }

        /// <summary>
        /// Set the color of the specified pixel
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="color"></param>
        public void SetPixel(int x, int y, Color color) {
            // Get color components count
            int cCount = Depth / 8;

            // Get start index of the specified pixel
            int i = y * stride + x * cCount;

            // Uses the same indexing as GetPixel, with no range check beyond the array's own.
            if(Depth == 32) // For 32 bpp set Red, Green, Blue and Alpha
            {
                Pixels[i] = color.B;
                Pixels[i + 1] = color.G;
                Pixels[i + 2] = color.R;
                Pixels[i + 3] = color.A;
            }
            if(Depth == 24) // For 24 bpp set Red, Green and Blue
            {
                Pixels[i] = color.B;
                Pixels[i + 1] = color.G;
                Pixels[i + 2] = color.R;
            }
            if(Depth == 8)
            // For 8 bpp set color value (Red, Green and Blue values are the same)
            {
                // For 8 bpp only the blue channel is stored, which is the byte GetPixel reads back
                // as grey.
                Pixels[i] = color.B;
            }
        }
    }
}
