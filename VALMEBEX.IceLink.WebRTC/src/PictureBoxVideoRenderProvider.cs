/*
 * Renders video frames into a PictureBoxVideo. Each frame buffer becomes a bitmap, and a copy of
 * it replaces the control's image on the UI thread. An optional context menu is attached for the
 * stream given at initialization and detached on Destroy.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace VALMEBEX.IceLink.WebRTC {
	public class PictureBoxVideoRenderProvider : VideoRenderProvider {
		private PictureBoxVideo PictureBoxVideo;
		private ContextMenu ContextMenu;

		public PictureBoxVideoRenderProvider() 
			: this(false) {

		}

		public PictureBoxVideoRenderProvider(LayoutScale scale)
			: this(false, scale) {

		}

		public PictureBoxVideoRenderProvider(bool disableContextMenu)
			: this(disableContextMenu, LayoutScale.Contain) {

		}

		public PictureBoxVideoRenderProvider(bool disableContextMenu, LayoutScale scale)
			: this(new PictureBoxVideo(scale), disableContextMenu) {

		}

		public PictureBoxVideoRenderProvider(PictureBoxVideo pictureBoxVideo)
			: this(pictureBoxVideo, false) {

		}

		/// <summary>
		/// The shorter constructors leave the context menu enabled and default to Contain scaling.
		/// </summary>
		public PictureBoxVideoRenderProvider(PictureBoxVideo pictureBoxVideo, bool disableContextMenu) {
			PictureBoxVideo = pictureBoxVideo;
			PictureBoxVideo.BackColor = Color.Transparent;

			if (!disableContextMenu) {
				ContextMenu = new ContextMenu();
			}
		}

		public bool Mirror {
			get {
				return PictureBoxVideo.Mirror;
			}
			set {
				PictureBoxVideo.Mirror = value;
			}
		}

		public override void Initialize(VideoRenderInitializeArgs renderArgs) {
			if (ContextMenu != null) {
				// A remote stream takes precedence, and the local stream is used only when no
				// remote one is given.
				MediaStream stream = (renderArgs.RemoteStream == null) ? (MediaStream)renderArgs.LocalStream : (MediaStream)renderArgs.RemoteStream;
				ContextMenu.Attach(PictureBoxVideo, stream);
			}
		}

		public override void Render(VideoBuffer frame) {
			using (Bitmap bitmap = ImageUtility.BufferToBitmap(frame)) {
				RenderBitmap(bitmap);
			}
		}

		public override void Destroy() {
			if (ContextMenu != null) {
				ContextMenu.Detach();
			}
		}

		public void RenderBitmap(Bitmap image) {
			if (image != null) {
				try {
					// The clone is needed because Render disposes its bitmap when this returns,
					// while the UI-thread work may run later. From here on the picture box owns
					// the clone.
					image = image.Clone() as Bitmap;

					LayoutManager.SafeInvoke(PictureBoxVideo, () => {
						// Flipping the fresh clone in place mirrors only this frame.
						if (Mirror) {
							image.RotateFlip(RotateFlipType.RotateNoneFlipX);
						}

						Image oldImage = PictureBoxVideo.Image;
						PictureBoxVideo.Image = image;

						// The replaced image is disposed, so each earlier frame is released once a
						// new one is shown.
						if (oldImage != null && oldImage != image) {
							oldImage.Dispose();
						}

					}, false, true);
				}
				catch (Exception ex) {
					Log.Debug("Could not render bitmap.", ex);
				}
			}
		}

		public override object GetControl() {
			return PictureBoxVideo;
		}
	}
}
