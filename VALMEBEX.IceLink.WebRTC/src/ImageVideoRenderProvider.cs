using VALMEBEX;
using System;
using System.Runtime.InteropServices;
using WpfImage = System.Windows.Controls.Image;
using WpfPoint = System.Windows.Point;
using WpfGrid = System.Windows.Controls.Grid;
using WpfTransform = System.Windows.Media.ScaleTransform;
using WpfImageSource = System.Windows.Media.Imaging.BitmapSource;
using WpfMediaTransform = System.Windows.Media.Transform;
using WpfStretch = System.Windows.Media.Stretch;
using WpfHorizontalAlignment = System.Windows.HorizontalAlignment;
using WpfVerticalAlignment = System.Windows.VerticalAlignment;
using WpfInt32Rect = System.Windows.Int32Rect;
using System.Drawing;

namespace VALMEBEX.IceLink.WebRTC
{
	/// <summary>
	/// A default video render provider.
	/// </summary>
	public class ImageVideoRenderProvider
		: VideoRenderProvider
	{
		private WpfContextMenu ContextMenu;
		private System.Windows.Threading.Dispatcher Dispatcher;
		private WpfGrid Grid;
		private WpfImage Image;
		private WpfTransform MirrorTransform;

		/// <summary>
		/// Creates a default video render provider with WPF.
		/// </summary>
		/// <param name="dispatcher">A dispatcher.</param>
		public ImageVideoRenderProvider(System.Windows.Threading.Dispatcher dispatcher)
			: this(dispatcher, false)
		{
		}

		/// <summary>
		/// Creates a default video render provider with WPF.
		/// </summary>
		/// <param name="dispatcher">A dispatcher.</param>
		/// <param name="scale">The scale to use.</param>
		public ImageVideoRenderProvider(System.Windows.Threading.Dispatcher dispatcher, LayoutScale scale)
			: this(dispatcher, false, scale)
		{
		}
		
		/// <summary>
		/// Creates a default video render provider with WPF.
		/// </summary>
		/// <param name="dispatcher">A dispatcher.</param>
		/// <param name="disableContextMenu">Whether or not to disable the context menu.</param>
		public ImageVideoRenderProvider(System.Windows.Threading.Dispatcher dispatcher, bool disableContextMenu)
			: this(dispatcher, disableContextMenu, LayoutScale.Contain)
		{
		}

		/// <summary>
		/// Creates a default video render provider with WPF.
		/// </summary>
		/// <param name="dispatcher">A dispatcher.</param>
		/// <param name="disableContextMenu">Whether or not to disable the context menu.</param>
		/// <param name="scale">The scale to use.</param>
		public ImageVideoRenderProvider(System.Windows.Threading.Dispatcher dispatcher, bool disableContextMenu, LayoutScale scale)
		{
			Dispatcher = dispatcher;
			// The WPF image and grid are created synchronously on the dispatcher thread, because
			// WPF objects belong to the thread that creates them.
			Dispatcher.Invoke((Action) delegate()
			{
				Image = new WpfImage();
				Initialize(disableContextMenu, scale);
			});
		}
		
		/// <summary>
		/// Creates a default video render provider with WPF.
		/// </summary>
		/// <param name="image">The image to render to.</param>
		public ImageVideoRenderProvider(WpfImage image)
			: this(image, false)
		{
		}

		/// <summary>
		/// Creates a default video render provider with WPF.
		/// </summary>
		/// <param name="image">The image to render to.</param>
		/// <param name="scale">The scale to use.</param>
		public ImageVideoRenderProvider(WpfImage image, LayoutScale scale)
			: this(image, false, scale)
		{
		}
		
		/// <summary>
		/// Creates a default video render provider with WPF.
		/// </summary>
		/// <param name="image">The image to render to.</param>
		/// <param name="disableContextMenu">Whether or not to disable the context menu.</param>
		public ImageVideoRenderProvider(WpfImage image, bool disableContextMenu)
			: this(image, disableContextMenu, LayoutScale.Contain)
		{
		}

		/// <summary>
		/// Creates a default video render provider with WPF.
		/// </summary>
		/// <param name="image">The image to render to.</param>
		/// <param name="disableContextMenu">Whether or not to disable the context menu.</param>
		/// <param name="scale">The scale to use.</param>
		public ImageVideoRenderProvider(WpfImage image, bool disableContextMenu, LayoutScale scale)
		{
			// An image that is passed in is used on its own dispatcher thread.
			Dispatcher = image.Dispatcher;
			Dispatcher.Invoke((Action) delegate()
			{
				Image = image;
				Initialize(disableContextMenu, scale);
			});
		}

		/// <summary>
		/// Gets or sets whether or not to mirror the feed.
		/// </summary>
		public bool Mirror { get; set; }

		private void Initialize(bool disableContextMenu, LayoutScale scale)
		{
			// The mirror transform is a horizontal flip. Its origin is set to the centre when it
			// is applied, so the image flips in place.
			MirrorTransform = new WpfTransform(-1.0, 1.0);
			Image.HorizontalAlignment = WpfHorizontalAlignment.Center;
			Image.VerticalAlignment = WpfVerticalAlignment.Center;
			if (scale == LayoutScale.Contain)
			{
				Image.Stretch = WpfStretch.Uniform;
			}
			else if (scale == LayoutScale.Cover)
			{
				Image.Stretch = WpfStretch.UniformToFill;
			}
			else
			{
				Image.Stretch = WpfStretch.Fill;
			}
			Grid = new WpfGrid();
			Grid.Children.Add(Image);
			if (!disableContextMenu)
			{
				ContextMenu = new WpfContextMenu();
			}
		}

		/// <summary>
		/// Initializes the provider.
		/// </summary>
		/// <param name="renderArgs">The arguments to initialize with.</param>
		public override void Initialize(VideoRenderInitializeArgs renderArgs)
		{
			Dispatcher.Invoke((Action)delegate() {
				if (ContextMenu != null)
				{
					// The menu attaches to the remote stream when there is one, and otherwise to
					// the local stream.
					MediaStream stream = renderArgs.RemoteStream == null ? renderArgs.LocalStream : renderArgs.RemoteStream;
					ContextMenu.Attach(Image, stream);
				}
			});
		}

		/// <summary>
		/// Renders a frame.
		/// </summary>
		/// <param name="frame">The frame to render.</param>
		public override void Render(VideoBuffer frame)
		{
			using (Bitmap image = ImageUtility.BufferToBitmap(frame))
			{
				RenderBitmap(image);
			}
		}

		/// <summary>
		/// Destroys the provider.
		/// </summary>
		public override void Destroy()
		{
			Dispatcher.Invoke((Action)delegate() {
				if (ContextMenu != null)
				{
					ContextMenu.Detach();
				}
			});
		}

		/// <summary>
		/// Renders a bitmap to the control.
		/// </summary>
		/// <param name="image">The image to render.</param>
		public void RenderBitmap(Bitmap image)
		{
			if (image != null)
			{
				try
				{
					WpfImageSource imageSource = CreateBitmapSource(image);
					// The bitmap source is frozen so that it can be created on the calling thread
					// and then handed to the dispatcher thread.
					imageSource.Freeze();
					// Rendering does not block the caller, so the source bitmap may be disposed as
					// soon as this method returns.
					Dispatcher.BeginInvoke((Action) delegate()
					{
						if (Mirror)
						{
							// The transform is replaced only when it changes, so per-frame calls
							// do not reassign it.
							if (Image.RenderTransform != MirrorTransform)
							{
								Image.RenderTransformOrigin = new WpfPoint(0.5, 0.5);
								Image.RenderTransform = MirrorTransform;
							}
						}
						else
						{
							if (Image.RenderTransform != WpfMediaTransform.Identity)
							{
								Image.RenderTransformOrigin = new WpfPoint(0.0, 0.0);
								Image.RenderTransform = WpfMediaTransform.Identity;
							}
						}
						Image.Source = imageSource;
					});
				}
				catch (System.Exception x)
				{
					Log.Debug("Could not render bitmap.", x);
				}
			}
		}

		/// <summary>
		/// Gets the control.
		/// </summary>
		/// <returns>The control (could be a System.Windows.Forms or System.Windows.Controls control).</returns>
		public override object GetControl()
		{
			return (Grid);
		}

		private static WpfImageSource CreateBitmapSource(Bitmap source)
		{
			// GetHbitmap allocates a GDI handle for each frame. It must be released with
			// DeleteObject, or the process runs out of GDI handles.
			IntPtr hbitmap = source.GetHbitmap();
			try
			{
				return System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(hbitmap, IntPtr.Zero, WpfInt32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
			}
			finally
			{
				DeleteObject(hbitmap);
			}
		}
		
		[DllImport("gdi32")]
		private static extern int DeleteObject(IntPtr o);
	}
}
