/*
 * Exercises placing and copying video on screen: a layout manager arranging local and remote
 * picture boxes on a real, shown form by preset, a render provider turning a raw RGB buffer into
 * its picture box's bitmap, and an image utility copying between a bitmap and a buffer whose frame
 * starts at an offset and has padded rows. Pixel values are chosen so that each position and byte
 * order can be checked by arithmetic.
 */
using System.Drawing;
using System.Windows.Forms;
using VALMEBEX.IceLink.WebRTC;
using Xunit;

namespace VALMEBEX.Tests.WebRTC
{
	/// <summary>
	/// Windows Forms under Mono: run with xvfb-run.
	/// </summary>
	public class WebRTCLayoutTests
	{
		[Fact]
		public void LayoutManagerPlacesLocalAndRemoteControlsByPreset()
		{
			using (Form form = new Form())
			{
				form.ClientSize = new Size(800, 600);
				form.Show();
				LayoutManager layoutManager = new LayoutManager(form, LayoutPreset.Facetime);
				PictureBoxVideo local = new PictureBoxVideo(LayoutScale.Contain);
				PictureBoxVideo remote1 = new PictureBoxVideo(LayoutScale.Contain);
				PictureBoxVideo remote2 = new PictureBoxVideo(LayoutScale.Contain);
				Assert.True(layoutManager.SetLocalVideoControl(local));
				Assert.True(layoutManager.AddRemoteVideoControl("peer1", remote1));
				Assert.True(layoutManager.AddRemoteVideoControl("peer2", remote2));
				// Pumping the message queue lets the pending layout run before any bounds are
				// read.
				Application.DoEvents();

				Assert.Equal(3, form.Controls.Count);
				// Facetime: the local preview floats at a quarter size, 10 pixels from the bottom
				// right corner, in front of the remote videos, which share the whole form.
				Assert.Equal(new Rectangle(590, 440, 200, 150), local.Bounds);
				// Child index 0 is the front of the z-order, so the preview is drawn over the
				// remote videos.
				Assert.Equal(0, form.Controls.GetChildIndex(local));
				Assert.Equal(0, remote1.Top);
				Assert.Equal(0, remote2.Top);
				// The two remotes sit side by side with no gap: their widths sum to the form's 800
				// and the second starts where the first ends.
				Assert.Equal(800, remote1.Width + remote2.Width);
				Assert.Equal(remote1.Right, remote2.Left);

				Assert.True(layoutManager.RemoveRemoteVideoControl("peer2"));
				Application.DoEvents();
				// With one remote left, it takes the whole 800x600 client area, and the removed
				// control leaves the form.
				Assert.Equal(new Rectangle(0, 0, 800, 600), remote1.Bounds);
				Assert.Equal(2, form.Controls.Count);
			}
		}

		[Fact]
		public void PictureBoxVideoRenderProviderShowsAFrame()
		{
			PictureBoxVideoRenderProvider provider = new PictureBoxVideoRenderProvider(true);
			// 4x2 pixels at 3 bytes each gives 24 bytes, with no row padding.
			byte[] pixels = new byte[4 * 2 * 3];
			for (int i = 0; i < pixels.Length; i += 3)
			{
				// GDI's 24-bit layout: blue, green, red.
				pixels[i] = 10;
				pixels[i + 1] = 20;
				// The red byte grows with the byte index, so every pixel differs: pixel (3,1) is
				// the last one, at index (1*4+3)*3 = 21, giving red 51.
				pixels[i + 2] = (byte)(30 + i);
			}
			provider.Render(new VideoBuffer(4, 2, new VideoPlane(pixels), VideoFormat.RGB));
			Bitmap shown = (Bitmap)((PictureBoxVideo)provider.GetControl()).Image;
			Assert.Equal(4, shown.Width);
			Assert.Equal(2, shown.Height);
			Assert.Equal(Color.FromArgb(30, 20, 10).ToArgb(), shown.GetPixel(0, 0).ToArgb());
			Assert.Equal(Color.FromArgb(30 + 21, 20, 10).ToArgb(), shown.GetPixel(3, 1).ToArgb());
		}

		[Fact]
		public void ImageUtilityCopiesAFrameAtAnIndexWithRowsWiderThanTheBitmaps()
		{
			// A 3x2 frame at index 5 of a larger array, its rows padded to 16 bytes; the bitmap's
			// 24-bit rows are 12 bytes.
			Bitmap bitmap = new Bitmap(3, 2, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
			bitmap.SetPixel(0, 0, Color.FromArgb(30, 20, 10));
			bitmap.SetPixel(2, 1, Color.FromArgb(60, 50, 40));
			// Five leading bytes plus two 16-byte rows; filling them with 0xEE exposes any byte
			// written outside the frame.
			byte[] data = new byte[5 + 2 * 16];
			for (int i = 0; i < data.Length; i++)
			{
				data[i] = 0xEE;
			}
			VideoBuffer buffer = new VideoBuffer(3, 2, new VideoPlane(data, 16, 5, 2 * 16), VideoFormat.RGB);
			ImageUtility.BitmapToBuffer(bitmap, buffer);
			// The five bytes before the frame's start must stay untouched.
			Assert.Equal(new byte[] { 0xEE, 0xEE, 0xEE, 0xEE, 0xEE }, new System.ArraySegment<byte>(data, 0, 5));
			Assert.Equal(new byte[] { 10, 20, 30 }, new System.ArraySegment<byte>(data, 5, 3));
			// Pixel (2,1) lands at 5 + 16 + 2*3 = 27: the start index, one padded row, then two
			// 3-byte pixels, stored blue, green, red.
			Assert.Equal(new byte[] { 40, 50, 60 }, new System.ArraySegment<byte>(data, 5 + 16 + 6, 3));

			// Reading back through the same padded layout restores both of the pixels that were
			// set.
			Bitmap back = ImageUtility.BufferToBitmap(buffer);
			Assert.Equal(Color.FromArgb(30, 20, 10).ToArgb(), back.GetPixel(0, 0).ToArgb());
			Assert.Equal(Color.FromArgb(60, 50, 40).ToArgb(), back.GetPixel(2, 1).ToArgb());
		}
	}
}
