/*
 * A PictureBox that maps the layout scale onto its size modes, Contain to Zoom and Stretch to
 * StretchImage, and paints every other scale itself. Mirror is only stored here.
 */
using System.Drawing;
using System.Windows.Forms;

namespace VALMEBEX.IceLink.WebRTC {
	public class PictureBoxVideo : PictureBox {
		private LayoutScale _Scale;

		public bool Mirror {
			get;
			set;
		}

		public PictureBoxVideo(LayoutScale scale) {
			_Scale = scale;

			if (scale == LayoutScale.Contain) {
				this.SizeMode = PictureBoxSizeMode.Zoom;
			}
			else if (scale == LayoutScale.Stretch) {
				this.SizeMode = PictureBoxSizeMode.StretchImage;
			}
			else {
				//render manually with resize redraw
				this.ResizeRedraw = true;
			}
		}

		protected override void OnPaint(PaintEventArgs pe) {
			// For Cover, the image is drawn into the frame that GetScaledFrame computes from the
			// control and image sizes; all other cases use base painting.
			if (_Scale == LayoutScale.Cover && this.Image != null) {
				LayoutFrame frame = LayoutFrame.GetScaledFrame(_Scale, Width, Height, Image.Width, Image.Height);
				pe.Graphics.DrawImage(this.Image, new Rectangle(frame.X, frame.Y, frame.Width, frame.Height));
			}
			else {
				base.OnPaint(pe);
			}
		}
	}
}
