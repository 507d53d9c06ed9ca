using System;
using System.Collections.Generic;
using System.Linq;
using VALMEBEX;
using System.Drawing;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace VALMEBEX.IceLink.WebRTC
{
	/// <summary>
	/// A WinForms-based screen capture provider.
	/// </summary>
	public class ScreenCaptureProvider
		: VideoCaptureProvider
	{
		private System.Windows.Forms.Screen Screen;
		private PictureBoxVideoRenderProvider Preview;
		private volatile bool IsCapturing;
		private volatile bool ThreadExited;
		private volatile bool PreviewHasBeenMuted;

		/// <summary>
		/// Gets or sets the region to capture. This is optional.
		/// </summary>
		public Rectangle Region { get; set; }

		/// <summary>
		/// Creates a WinForms-based screen capture provider.
		/// </summary>
		public ScreenCaptureProvider()
			: this(new PictureBoxVideoRenderProvider())
		{
		}

		/// <summary>
		/// Creates a WinForms-based screen capture provider.
		/// </summary>
		/// <param name="previewScale">The scale to use for the preview control.</param>
		public ScreenCaptureProvider(LayoutScale previewScale)
			: this(new PictureBoxVideoRenderProvider(previewScale))
		{
		}

		/// <summary>
		/// Creates a WinForms-based screen capture provider.
		/// </summary>
		/// <param name="disablePreviewContextMenu">Whether or not to disable the context menu for the preview.</param>
		public ScreenCaptureProvider(bool disablePreviewContextMenu)
			: this(new PictureBoxVideoRenderProvider(disablePreviewContextMenu))
		{
		}

		/// <summary>
		/// Creates a WinForms-based screen capture provider.
		/// </summary>
		/// <param name="disablePreviewContextMenu">Whether or not to disable the context menu for the preview.</param>
		/// <param name="previewScale">The scale to use for the preview control.</param>
		public ScreenCaptureProvider(bool disablePreviewContextMenu, LayoutScale previewScale)
			: this(new PictureBoxVideoRenderProvider(disablePreviewContextMenu, previewScale))
		{
		}
		
		/// <summary>
		/// Creates a WinForms-based screen capture provider.
		/// </summary>
		/// <param name="preview">An optional render provider for the previews.</param>
		public ScreenCaptureProvider(PictureBoxVideoRenderProvider preview)
			: this(preview, Rectangle.Empty)
		{
		}

		/// <summary>
		/// Creates a WinForms-based screen capture provider.
		/// </summary>
		/// <param name="region">An optional region of the screen to capture.</param>
		public ScreenCaptureProvider(Rectangle region)
			: this(new PictureBoxVideoRenderProvider(), region)
		{
		}

		/// <summary>
		/// Creates a WinForms-based screen capture provider.
		/// </summary>
		/// <param name="previewScale">The scale to use for the preview control.</param>
		/// <param name="region">An optional region of the screen to capture.</param>
		public ScreenCaptureProvider(LayoutScale previewScale, Rectangle region)
			: this(new PictureBoxVideoRenderProvider(previewScale), region)
		{
		}
				
		/// <summary>
		/// Creates a WinForms-based screen capture provider.
		/// </summary>
		/// <param name="disablePreviewContextMenu">Whether or not to disable the context menu for the preview.</param>
		/// <param name="region">An optional region of the screen to capture.</param>
		public ScreenCaptureProvider(bool disablePreviewContextMenu, Rectangle region)
			: this(new PictureBoxVideoRenderProvider(disablePreviewContextMenu), region)
		{
		}

		/// <summary>
		/// Creates a WinForms-based screen capture provider.
		/// </summary>
		/// <param name="disablePreviewContextMenu">Whether or not to disable the context menu for the preview.</param>
		/// <param name="previewScale">The scale to use for the preview control.</param>
		/// <param name="region">An optional region of the screen to capture.</param>
		public ScreenCaptureProvider(bool disablePreviewContextMenu, LayoutScale previewScale, Rectangle region)
			: this(new PictureBoxVideoRenderProvider(disablePreviewContextMenu, previewScale), region)
		{
		}

		/// <summary>
		/// Creates a WinForms-based screen capture provider.
		/// </summary>
		/// <param name="preview">An optional render provider for the previews.</param>
		/// <param name="region">An optional region of the screen to capture.</param>
		public ScreenCaptureProvider(PictureBoxVideoRenderProvider preview, Rectangle region)
			: base()
		{
			Preview = preview;
			Region = region;
			if (Preview != null)
			{
				Preview.Mirror = false;
			}
		}

		/// <summary>
		/// Initializes the capture provider.
		/// </summary>
		/// <param name="captureArgs">The arguments to initialize with.</param>
		public override void Initialize(VideoCaptureInitializeArgs captureArgs)
		{
			if (Preview != null)
			{
				VideoRenderInitializeArgs renderArgs = new VideoRenderInitializeArgs();
				renderArgs.ClockRate = captureArgs.ClockRate;
				renderArgs.LocalStream = captureArgs.LocalStream; // RemoteStream will be null
				Preview.Initialize(renderArgs);
			}
		}

		/// <summary>
		/// Destroys the capture provider.
		/// </summary>
		public override void Destroy()
		{
			if (Preview != null)
			{
				Preview.Destroy();
			}
		}

		/// <summary>
		/// Starts capturing.
		/// </summary>
		/// <returns>True if successful; false otherwise.</returns>
		public override bool Start()
		{
			System.Windows.Forms.Screen[] screens = System.Windows.Forms.Screen.AllScreens;
			// An absent or out-of-range device number falls back to the primary screen without
			// updating DeviceNumber.
			if (DesiredDeviceNumber != null && DesiredDeviceNumber < screens.Length)
			{
				Screen = screens[DesiredDeviceNumber.Value];
				DeviceNumber = DesiredDeviceNumber.Value;
			}
			else
			{
				Screen = System.Windows.Forms.Screen.PrimaryScreen;
			}

			// ThreadExited is reset before the thread starts, so that a later Stop waits for this
			// thread.
			ThreadExited = false;
			IsCapturing = true;
			new ManagedThread(CaptureLoop)
			{
				IsBackground = true
			}.Start();
			return true;
		}

		/// <summary>
		/// Stops capturing.
		/// </summary>
		public override void Stop()
		{
			// Stop blocks the caller until the capture thread finishes its current pass, including
			// any sleep.
			IsCapturing = false;
			while (!ThreadExited)
			{
				ManagedThread.Sleep(10);
			}
		}

		/// <summary>
		/// Gets a label for the capture provider.
		/// </summary>
		/// <returns>The capture provider label.</returns>
		public override string GetLabel()
		{
			return ("Screen Capture Provider");
		}

		/// <summary>
		/// Gets the preview control. Must be called on the UI thread.
		/// </summary>
		/// <returns>The preview control (could be a System.Windows.Forms or System.Windows.Controls control).</returns>
		public override object GetPreviewControl()
		{
			if (Preview != null)
			{
				return Preview.GetControl();
			}
			else
			{
				return null;
			}
		}
		
		/// <summary>
		/// Gets the list of possible device names.
		/// </summary>
		/// <returns>The possible device names.</returns>
		public override string[] GetDeviceNames()
		{
			System.Windows.Forms.Screen[] screens = System.Windows.Forms.Screen.AllScreens;
			List<string> names = new List<string>();
			foreach (System.Windows.Forms.Screen screen in screens)
			{
				names.Add(screen.DeviceName);
			}
			return (names.ToArray());
		}
		
		/// <summary>
		/// Gets the device number of the front device, if it exists. Negative one if not found.
		/// </summary>
		/// <returns>The front device number.</returns>
		public override int GetFrontDeviceNumber()
		{
			return (0);
		}

		/// <summary>
		/// Gets the device number of the rear device, if it exists. Negative one if not found.
		/// </summary>
		/// <returns>The rear device number.</returns>
		public override int GetRearDeviceNumber()
		{
			return (0);
		}

		private void CaptureLoop(ManagedThread thread)
		{
			Stopwatch st = new Stopwatch();

			while (IsCapturing)
			{
				st.Reset();
				st.Start();
        
				// An empty Region means the whole selected screen. The value is read once per
				// pass, so a change takes effect on the next frame.
				Rectangle screenRegion = Region;
				if (screenRegion == Rectangle.Empty)
				{
					screenRegion = Screen.Bounds;
				}

				int screenWidth = screenRegion.Width;
				int screenHeight = screenRegion.Height;
				// The frame size fits the region inside DesiredWidth by DesiredHeight while
				// keeping its aspect ratio. For example, an 800x600 region with 640x480 wanted
				// gives scale 0.8, which is 640x480. A zero-sized non-empty region would divide by
				// zero here.
				float scaleWidth = ((float)DesiredWidth / (float)screenWidth);
				float scaleHeight = ((float)DesiredHeight / (float)screenHeight);
				float scale = (scaleWidth < scaleHeight ? scaleWidth : scaleHeight);
				int width = (int)(screenWidth * scale);
				int height = (int)(screenHeight * scale);
				// Width and height are rounded down to even numbers. For example, 639 becomes 638.
				for (; ((width % 2) != 0); width--);
				for (; ((height % 2) != 0); height--);

				Bitmap image = null;
				bool disableSleep = false;

				// While muted, a black frame is sent and the screen is not grabbed.
				if (IsMuted) RaiseFrame(VideoBuffer.CreateBlack(width, height));
				else
				{
					// The grab is taken at most once per pass and is shared between the outgoing
					// frame and the preview.
					if (image == null) image = GetScreenImage(screenRegion);
					// A failed grab skips the preview and forces a sleep of at least one second.
					if (image == null) disableSleep = true;
					else
					{
						using (Bitmap scaledImage = new Bitmap(width, height, PixelFormat.Format24bppRgb))
						{
							using (Graphics g = Graphics.FromImage(scaledImage))
							{
								g.DrawImage(image, 0, 0, width, height);
							}
							RaiseFrame(ImageUtility.BitmapToBuffer(scaledImage));
						}
					}
				}

				if (Preview != null && !disableSleep)
				{
					if (IsPreviewMuted)
					{
						// The black preview is drawn once per mute, until the preview is unmuted
						// again.
						if (!PreviewHasBeenMuted)
						{
							using (Bitmap blackImage = new Bitmap(width, height, PixelFormat.Format24bppRgb))
							{
								using (Graphics g = Graphics.FromImage(blackImage))
								{
									g.Clear(System.Drawing.Color.Black);
								}
								Preview.RenderBitmap(blackImage);
								blackImage.Dispose();
							}
							PreviewHasBeenMuted = true;
						}
					}
					else
					{
						PreviewHasBeenMuted = false;
						// With only the outgoing video muted, the screen is grabbed here just for
						// the preview.
						if (image == null) image = GetScreenImage(screenRegion);
						if (image == null) disableSleep = true;
						else Preview.RenderBitmap(image);
					}
				}

				// The shared grab is released only after both the frame and the preview have used
				// it.
				if (image != null)
				{
					image.Dispose();
				}

				st.Stop();
				// The sleep is the frame interval minus the time already spent in this pass,
				// clamped at zero. For example, at 10 fps with 30 ms spent, the sleep is 70 ms.
				int timeout = MathAssistant.Max(0, (int)((1000.0 / DesiredFrameRate) - st.ElapsedMilliseconds));
				if (disableSleep)
				{
					timeout = Math.Max(1000, timeout);
				}
				ManagedThread.Sleep(timeout);
			}

			// Stop waits on this flag, so the loop must always exit through this line.
			ThreadExited = true;
		}

		private Bitmap GetScreenImage(Rectangle region)
		{
			try
			{
				// The bitmap is created at the region's native size. Any exception, including one
				// from a zero or negative size, results in null.
				Bitmap image = new Bitmap(region.Width, region.Height, PixelFormat.Format24bppRgb);
				using (Graphics memoryGraphics = Graphics.FromImage(image))
				{
					memoryGraphics.CopyFromScreen(region.X, region.Y, 0, 0, region.Size, CopyPixelOperation.SourceCopy);
				}
				return (image);
			}
			catch (System.Exception)
			{
				return (null);
			}
		}
	}
}
