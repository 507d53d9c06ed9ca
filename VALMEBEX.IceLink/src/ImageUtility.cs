/*
 * Copies pixel rows between GDI+ Bitmaps and VideoBuffers in both directions. Each public method
 * first checks that the bitmap's pixel format matches the buffer's layout on this platform's byte
 * order. The private overloads then either take a new buffer from the shared pool or create a new
 * Bitmap, and hand off to the NoCheck routines. Those routines lock the bitmap's bits, copy one
 * row at a time with Marshal.Copy, and unlock in a finally block.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Convert images.
    /// </summary>
    public class ImageUtility
    {
        /// <summary>
        /// Pool traced under this type; BitmapToBuffer takes the bytes for each new buffer from
        /// here.
        /// </summary>
        private static IDataBufferPool _DataBufferPool = DataBufferPool.GetTracer(typeof(ImageUtility));

        /// <summary>
        /// Convert a bitmap into a buffer.
        /// </summary>
        /// <param name="bitmap">The bitmap.</param>
        public static VideoBuffer BitmapToBuffer(System.Drawing.Bitmap bitmap)
        {
            if (bitmap.PixelFormat == PixelFormat.Format24bppRgb || bitmap.PixelFormat == PixelFormat.Format32bppArgb)
            {
                // Both accepted formats yield a three-byte Bgr or Rgb buffer; a 32bpp bitmap loses
                // its alpha when its bits are locked as 24bpp during the copy.
                return BitmapToBuffer(bitmap, Platform.Instance.IsLittleEndian ? VideoFormat.Bgr : VideoFormat.Rgb);
            }
            else
            {
                throw new Exception("Unsupported bitmap format.");
            }
        }

        private static VideoBuffer BitmapToBuffer(Bitmap bitmap, VideoFormat videoFormat)
        {
            // get buffer dimensions
            var width = bitmap.Width;
            var height = bitmap.Height;
            if (width == 0 || height == 0)
            {
                throw new Exception("Invalid bitmap width/height.");
            }

            // build buffer
            var stride = width * 3;
            // Rows get no padding: a 640x480 bitmap takes 1920 x 480 = 921,600 bytes from the
            // pool.
            var dataBuffer = _DataBufferPool.Take(stride * height);
            var buffer = new VideoBuffer(width, height, dataBuffer, videoFormat) { Stride = stride };

            // copy buffer
            BitmapToBuffer(bitmap, buffer);

            // return
            return buffer;
        }

        /// <summary>
        /// Convert a bitmap into a buffer.
        /// </summary>
        /// <param name="bitmap">The bitmap.</param>
        /// <param name="buffer">The buffer.</param>
        public static void BitmapToBuffer(System.Drawing.Bitmap bitmap, VideoBuffer buffer)
        {
            // Throws unless the bitmap is 24bpp or 32bpp ARGB and the buffer is Bgr on a
            // little-endian platform or Rgb on a big-endian one.
            if ((bitmap.PixelFormat != PixelFormat.Format24bppRgb && bitmap.PixelFormat != PixelFormat.Format32bppArgb) ||
                ((!buffer.IsBgr || !Platform.Instance.IsLittleEndian) &&
                (!buffer.IsRgb || Platform.Instance.IsLittleEndian)))
            {
                throw new Exception("Bitmap format does not match buffer format.");
            }

            BitmapToBufferNoCheck(bitmap, buffer);
        }

        private static void BitmapToBufferNoCheck(System.Drawing.Bitmap bitmap, VideoBuffer buffer)
        {
            // get buffer dimensions
            var bitmapWidth = bitmap.Width;
            var bitmapHeight = bitmap.Height;
            var bufferStride = buffer.Stride;
            // Only width and height are compared; the destination array must hold Index plus
            // height times Stride bytes, or Marshal.Copy throws partway through.
            if (bitmap.Width != buffer.Width ||
                bitmap.Height != buffer.Height)
            {
                throw new Exception("Bitmap dimensions do not match buffer dimensions.");
            }

            // get data pointers
            var dataBuffer = buffer.DataBuffer;
            var data = dataBuffer.Data;

            // do copy
            var bitmapData = bitmap.LockBits(new Rectangle(0, 0, bitmapWidth, bitmapHeight), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            // The lock above requests Format24bppRgb whatever the bitmap's own format, so GDI+
            // supplies a converted three-byte view of a 32bpp bitmap; the finally releases the
            // lock even if a copy throws.
            try
            {
                var bitmapStride = bitmapData.Stride;
                var scanData = bitmapData.Scan0;
                var scanOffset = 0;
                var bufferOffset = dataBuffer.Index;
                for (var y = 0; y < bitmapHeight; y++)
                {
                    // Up to bufferStride bytes are copied per row, never more than the bitmap stride;
                    // the bitmap stride may differ because GDI+ pads rows to four bytes, which is why
                    // the two offsets advance separately. Writing starts at the buffer's data index.
                    Marshal.Copy((IntPtr)(scanData.ToInt64() + scanOffset), data, bufferOffset, Math.Min(bufferStride, bitmapStride));
                    scanOffset += bitmapStride;
                    bufferOffset += bufferStride;
                }
            }
            finally
            {
                bitmap.UnlockBits(bitmapData);
            }
        }

        /// <summary>
        /// Convert a buffer into a bitmap.
        /// </summary>
        /// <param name="buffer">The buffer.</param>
        public static System.Drawing.Bitmap BufferToBitmap(VideoBuffer buffer)
        {
            // GDI+ keeps 24bpp pixels as B,G,R bytes and 32bpp ARGB as B,G,R,A in memory, so on a
            // little-endian platform a Bgr buffer maps to Format24bppRgb and a Bgra buffer maps to
            // Format32bppArgb.
            if ((buffer.IsBgr && Platform.Instance.IsLittleEndian) ||
                 (buffer.IsRgb && !Platform.Instance.IsLittleEndian))
            {
                return BufferToBitmap(buffer, PixelFormat.Format24bppRgb);
            }
            else if ((buffer.IsBgra && Platform.Instance.IsLittleEndian) ||
                (buffer.IsArgb && !Platform.Instance.IsLittleEndian))
            {
                return BufferToBitmap(buffer, PixelFormat.Format32bppArgb);
            }
            else
            {
                throw new Exception("Unsupported buffer format.");
            }
        }

        private static System.Drawing.Bitmap BufferToBitmap(VideoBuffer buffer, PixelFormat pixelFormat)
        {
            // get bitmap dimensions
            var width = buffer.Width;
            var height = buffer.Height;
            // An empty buffer is rejected with its own message instead of reaching the Bitmap
            // constructor.
            if (width == 0 || height == 0)
            {
                throw new Exception("Invalid buffer width/height.");
            }

            // build bitmap
            var bitmap = new System.Drawing.Bitmap(buffer.Width, buffer.Height, pixelFormat);

            // copy bitmap
            BufferToBitmap(buffer, bitmap);

            // return
            return bitmap;
        }

        /// <summary>
        /// Convert a buffer into a bitmap.
        /// </summary>
        /// <param name="buffer">The buffer.</param>
        /// <param name="bitmap">The bitmap.</param>
        public static void BufferToBitmap(VideoBuffer buffer, System.Drawing.Bitmap bitmap)
        {
            // Passes if either pairing holds: 24bpp with Bgr (little-endian) or Rgb (big-endian),
            // or 32bpp ARGB with Bgra (little-endian) or Argb (big-endian); any other bitmap
            // format throws.
            if ((bitmap.PixelFormat != PixelFormat.Format24bppRgb ||
                 ((!buffer.IsBgr || !Platform.Instance.IsLittleEndian) &&
                 (!buffer.IsRgb || Platform.Instance.IsLittleEndian))) &&
                (bitmap.PixelFormat != PixelFormat.Format32bppArgb ||
                 ((!buffer.IsBgra || !Platform.Instance.IsLittleEndian) &&
                 (!buffer.IsArgb || Platform.Instance.IsLittleEndian))))
            {
                throw new Exception("Buffer format does not match bitmap format.");
            }

            BufferToBitmapNoCheck(buffer, bitmap);
        }

        private static void BufferToBitmapNoCheck(VideoBuffer buffer, System.Drawing.Bitmap bitmap)
        {
            // get buffer dimensions
            var bufferWidth = buffer.Width;
            var bufferHeight = buffer.Height;
            // A stride of zero or less falls back to three bytes per pixel with no padding; for
            // example, width 100 gives 300.
            var bufferStride = buffer.Stride > 0 ? buffer.Stride : bufferWidth * 3;
            if (buffer.Width != bitmap.Width ||
                buffer.Height != bitmap.Height)
            {
                throw new Exception("Buffer dimensions do not match bitmap dimensions.");
            }

            // get data pointers
            var dataBuffer = buffer.DataBuffer;
            var dataIndex = dataBuffer.Index;
            var data = dataBuffer.Data;

            // do copy
            var bitmapData = bitmap.LockBits(new Rectangle(0, 0, bufferWidth, bufferHeight), ImageLockMode.ReadWrite, bitmap.PixelFormat);
            // The bits are locked in the bitmap's own format with write access, so bytes are
            // stored without conversion, and the finally always unlocks them.
            try
            {
                var bitmapStride = bitmapData.Stride;
                var scanData = bitmapData.Scan0;
                var bufferOffset = dataIndex;
                var scanOffset = 0;
                for (var y = 0; y < bufferHeight; y++)
                {
                    // Each row copies the smaller of the two strides; for a 101-pixel 24bpp image
                    // the buffer stride is 303 and GDI+ rounds the bitmap stride up to 304, so 303
                    // bytes go in and the pad byte is left untouched.
                    Marshal.Copy(data, bufferOffset, (IntPtr)(scanData.ToInt64() + scanOffset), Math.Min(bufferStride, bitmapStride));
                    bufferOffset += bufferStride;
                    scanOffset += bitmapStride;
                }
            }
            finally
            {
                bitmap.UnlockBits(bitmapData);
            }
        }
    }
}
