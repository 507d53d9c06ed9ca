using System;
using System.Linq;

namespace VALMEBEX.IceLink.WebRTC
{
	/// <summary>
	/// Provides convenience methods for converting to/from Android image types.
	/// </summary>
	public class AndroidImageUtility
	{
		/// <summary>
		/// Default constructor.
		/// </summary>
		public AndroidImageUtility()
		{
		}

		/// <summary>
		/// Converts an Android bitmap to a VideoBuffer.
		/// </summary>
		/// <param name="bitmap">The source bitmap.</param>
		/// <returns>The output VideoBuffer.</returns>
		public static VideoBuffer BitmapToBuffer(Android.Graphics.Bitmap bitmap)
		{
			// create the video buffer
			int width = bitmap.Width;
			int height = bitmap.Height;
			// The buffer is sized from RowBytes, so any row padding is copied too; an unpadded
			// 640x480 ARGB_8888 bitmap gives 4 * 640 * 480 = 1,228,800 bytes.
			var pixels = Java.Nio.ByteBuffer.Allocate(bitmap.RowBytes * height);
			bitmap.CopyPixelsToBuffer(pixels);
			// The copy leaves the position at the end, so rewind it before Remaining() and Get
			// run, or they would see zero bytes.
			pixels.Rewind();
			byte[] pixelBytes = new byte[pixels.Remaining()];
			pixels.Get(pixelBytes);
			// The plane holds exactly what the bitmap copied, so any row padding stays inside the
			// plane data.
			return new VideoBuffer(width, height, new VideoPlane(pixelBytes, 0, pixelBytes.Length), VideoFormat.ARGB);
		}

		/// <summary>
		/// Converts a VideoBuffer to an Android bitmap.
		/// </summary>
		/// <param name="videoBuffer">The source VideoBuffer.</param>
		/// <returns>The output Android bitmap.</returns>
		public static Android.Graphics.Bitmap BufferToBitmap(VideoBuffer videoBuffer)
		{
			int width = videoBuffer.Width;
			int height = videoBuffer.Height;
			VideoPlane framePlane = videoBuffer.Plane;
			byte[] frameData = framePlane.Data;
			int frameIndex = framePlane.Index;
			int frameLength = framePlane.Length;
			int frameStride = framePlane.Stride;
			if (frameStride == 0)
			{
				frameStride = width * 3;
			}
			// Only ARGB buffers are converted; every other format returns null, so callers must
			// check the result.
			if (videoBuffer.Format == VideoFormat.ARGB)
			{
				// ARGB_8888 uses 4 bytes per pixel; Put throws if the plane holds more bytes than
				// this capacity.
				var bitmapBuffer = Java.Nio.ByteBuffer.Allocate(4 * width * height);
				bitmapBuffer.Put(frameData, frameIndex, frameLength);
				bitmapBuffer.Rewind();
				Android.Graphics.Bitmap bitmap = Android.Graphics.Bitmap.CreateBitmap(width, height, Android.Graphics.Bitmap.Config.Argb8888);
				bitmap.CopyPixelsFromBuffer(bitmapBuffer);
				return bitmap;
			}
			else
			{
				return null;
			}
		}
	}
}
