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
				Application.DoEvents();

				Assert.Equal(3, form.Controls.Count);
				// Facetime: the local preview floats at a quarter size, 10 pixels from the bottom
				// right corner, in front of the remote videos, which share the whole form.
				Assert.Equal(new Rectangle(590, 440, 200, 150), local.Bounds);
				Assert.Equal(0, form.Controls.GetChildIndex(local));
				Assert.Equal(0, remote1.Top);
				Assert.Equal(0, remote2.Top);
				Assert.Equal(800, remote1.Width + remote2.Width);
				Assert.Equal(remote1.Right, remote2.Left);

				Assert.True(layoutManager.RemoveRemoteVideoControl("peer2"));
				Application.DoEvents();
				Assert.Equal(new Rectangle(0, 0, 800, 600), remote1.Bounds);
				Assert.Equal(2, form.Controls.Count);
			}
		}

		[Fact]
		public void PictureBoxVideoRenderProviderShowsAFrame()
		{
			PictureBoxVideoRenderProvider provider = new PictureBoxVideoRenderProvider(true);
			byte[] pixels = new byte[4 * 2 * 3];
			for (int i = 0; i < pixels.Length; i += 3)
			{
				// GDI's 24-bit layout: blue, green, red.
				pixels[i] = 10;
				pixels[i + 1] = 20;
				pixels[i + 2] = (byte)(30 + i);
			}
			provider.Render(new VideoBuffer(4, 2, new VideoPlane(pixels), VideoFormat.RGB));
			Bitmap shown = (Bitmap)((PictureBoxVideo)provider.GetControl()).Image;
			Assert.Equal(4, shown.Width);
			Assert.Equal(2, shown.Height);
			Assert.Equal(Color.FromArgb(30, 20, 10).ToArgb(), shown.GetPixel(0, 0).ToArgb());
			Assert.Equal(Color.FromArgb(30 + 21, 20, 10).ToArgb(), shown.GetPixel(3, 1).ToArgb());
		}
	}
}
