/*
 * Copies pixel rows between GDI+ bitmaps and video buffers as packed 24-bit pixels, with no color
 * conversion or scaling. Each direction has an allocating overload that sizes the target from the
 * source and then calls an in-place overload. The in-place overload locks the bitmap as 24bpp and
 * copies row by row.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace VALMEBEX.IceLink.WebRTC {
	public class ImageUtility {
		public static VideoBuffer BitmapToBuffer(Bitmap bitmap) {
			int width = bitmap.Width;
			int height = bitmap.Height;

			// The plane holds exactly three bytes per pixel with no row padding, e.g. 640x480
			// gives 921600 bytes.
			VideoBuffer buffer = new VideoBuffer(width, height, new VideoPlane(new byte[width * height * 3]), VideoFormat.RGB);

			BitmapToBuffer(bitmap, buffer);

			return buffer;
		}

		public static void BitmapToBuffer(Bitmap bitmap, VideoBuffer buffer) {
			int width = buffer.Width;
			int height = buffer.Height;

			// A zero stride is read as tightly packed rows and is written back into the plane, so
			// later readers see the real value.
			if (buffer.Plane.Stride == 0) {
				buffer.Plane.Stride = width * 3;
			}
			int bufferStride = buffer.Plane.Stride;

			byte[] data = buffer.Plane.Data;

			//process bitmap
			var bitmapData = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
			try {
				// LockBits converts to 24bpp if needed and rounds its stride up to a multiple of
				// four, e.g. width 641 has 1923 data bytes but a 1924 stride.
				int bitmapStride = bitmapData.Stride;
				IntPtr scan0 = bitmapData.Scan0;

				int bitmapOffset = 0;
				int bufferOffset = buffer.Plane.Index;
				for (int y = 0; y < height; y++) {
					// Each row copies up to bufferStride bytes, never more than the bitmap stride, from
					// the locked bitmap, whose own stride may be padded to a multiple of four, so the
					// two offsets advance separately. Writing starts at the plane's Index.
					Marshal.Copy(new IntPtr(scan0.ToInt64() + bitmapOffset), data, bufferOffset, Math.Min(bufferStride, bitmapStride));
					bitmapOffset += bitmapStride;
					bufferOffset += bufferStride;
				}
			}
			finally {
				bitmap.UnlockBits(bitmapData);
			}
		}

		public static Bitmap BufferToBitmap(VideoBuffer buffer) {
			int width = buffer.Width;
			int height = buffer.Height;

			Bitmap bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb);

			BufferToBitmap(buffer, bitmap);

			return bitmap;
		}

		/// <summary>
		/// Here the row count and width come from the bitmap, and a zero plane stride becomes width
		/// * 3 only locally, without being written back. Each row copies the smaller of the two
		/// strides, leaving any bitmap padding untouched.
		/// </summary>
		public static void BufferToBitmap(VideoBuffer buffer, Bitmap bitmap) {
			int width = bitmap.Width;
			int height = bitmap.Height;

			VideoPlane plane = buffer.Plane;
			int bufferStride = plane.Stride;
			byte[] data = plane.Data;

			if (bufferStride == 0) {
				bufferStride = width * 3;
			}

			//process bitmap
			var bitmapData = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
			try {
				int bitmapStride = bitmapData.Stride;
				IntPtr scan0 = bitmapData.Scan0;

				int bufferOffset = plane.Index;
				int bitmapOffset = 0;
				for (int y = 0; y < height; y++) {
					Marshal.Copy(data, bufferOffset, new IntPtr(scan0.ToInt64() + bitmapOffset), Math.Min(bufferStride, bitmapStride));
					bufferOffset += bufferStride;
					bitmapOffset += bitmapStride;
				}
			}
			finally {
				bitmap.UnlockBits(bitmapData);
			}
		}
	}
}
