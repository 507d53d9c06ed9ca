using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using VALMEBEX;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;

namespace VALMEBEX.IceLink.WebRTC
{
	/// <summary>
	/// A WPF-based screen capture provider.
	/// </summary>
	public class WpfScreenCaptureProvider
		: VideoCaptureProvider
	{
		private System.Windows.Forms.Screen Screen;
		private ImageVideoRenderProvider Preview;
		private volatile bool IsCapturing;
		private volatile bool ThreadExited;
		private volatile bool PreviewHasBeenMuted;

		/// <summary>
		/// Creates a WPF-based screen capture provider.
		/// </summary>
		/// <param name="dispatcher">A valid dispatcher.</param>
		public WpfScreenCaptureProvider(Dispatcher dispatcher)
			: this(new ImageVideoRenderProvider(dispatcher))
		{
		}

		/// <summary>
		/// Creates a WPF-based screen capture provider.
		/// </summary>
		/// <param name="dispatcher">A valid dispatcher.</param>
		/// <param name="previewScale">The scale to use for the preview control.</param>
		public WpfScreenCaptureProvider(Dispatcher dispatcher, LayoutScale previewScale)
			: this(new ImageVideoRenderProvider(dispatcher, previewScale))
		{
		}
				
		/// <summary>
		/// Creates a WPF-based screen capture provider.
		/// </summary>
		/// <param name="dispatcher">A valid dispatcher.</param>
		/// <param name="disablePreviewContextMenu">Whether or not to disable the context menu for the preview.</param>
		public WpfScreenCaptureProvider(Dispatcher dispatcher, bool disablePreviewContextMenu)
			: this(new ImageVideoRenderProvider(dispatcher, disablePreviewContextMenu))
		{
		}

		/// <summary>
		/// Creates a WPF-based screen capture provider.
		/// </summary>
		/// <param name="dispatcher">A valid dispatcher.</param>
		/// <param name="disablePreviewContextMenu">Whether or not to disable the context menu for the preview.</param>
		/// <param name="previewScale">The scale to use for the preview control.</param>
		public WpfScreenCaptureProvider(Dispatcher dispatcher, bool disablePreviewContextMenu, LayoutScale previewScale)
			: this(new ImageVideoRenderProvider(dispatcher, disablePreviewContextMenu, previewScale))
		{
		}

		/// <summary>
		/// Creates a WPF-based screen capture provider.
		/// </summary>
		/// <param name="preview">An optional render provider for the previews.</param>
		public WpfScreenCaptureProvider(ImageVideoRenderProvider preview)
			: base()
		{
			// A null preview is allowed. Every use of the preview checks it first.
			Preview = preview;
			if (Preview != null)
			{
				// A screen feed is never mirrored in the preview.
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
			// An out-of-range or absent device number falls back to the primary screen, and in
			// that case DeviceNumber is left unchanged.
			if (DesiredDeviceNumber != null && DesiredDeviceNumber < screens.Length)
			{
				Screen = screens[DesiredDeviceNumber.Value];
				DeviceNumber = DesiredDeviceNumber.Value;
			}
			else
			{
				Screen = System.Windows.Forms.Screen.PrimaryScreen;
			}

			// ThreadExited is cleared before the thread starts, so that a Stop called right after
			// Start waits for this thread.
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
			// Stop blocks the caller, polling every 10 ms, until the capture thread has finished
			// its current pass, which can include a sleep of up to one second.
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
			return ("WPF Screen Capture Provider");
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
			// There is no front or rear screen, so both methods report device 0.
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

			while(IsCapturing)
			{
				st.Reset();
				st.Start();

				int screenWidth = Screen.Bounds.Width;
				int screenHeight = Screen.Bounds.Height;
				// The frame size fits the screen inside DesiredWidth by DesiredHeight while
				// keeping its aspect ratio, because the smaller of the two scales is used. For
				// example, a 1920x1080 screen with 640x480 wanted gives min(0.333, 0.444) = 0.333,
				// which is 640x360.
				float scaleWidth = ((float)DesiredWidth / (float)screenWidth);
				float scaleHeight = ((float)DesiredHeight / (float)screenHeight);
				float scale = (scaleWidth < scaleHeight ? scaleWidth : scaleHeight);
				int width = (int)(screenWidth * scale);
				int height = (int)(screenHeight * scale);
				// Width and height are rounded down to even numbers. For example, 641x361 becomes
				// 640x360.
				for (; ((width % 2) != 0); width--);
				for (; ((height % 2) != 0); height--);

				Bitmap image = null;
				bool disableSleep = false;

				// While muted, a black frame of the scaled size is sent and the screen is not
				// grabbed at all.
				if (IsMuted) RaiseFrame(VideoBuffer.CreateBlack(width, height));
				else
				{
					// The grab is taken at most once per pass, and the same grab serves both the
					// outgoing frame, scaled to the computed size, and the preview.
					if (image == null) image = GetScreenImage();
					// A failed grab skips the preview for this pass and forces a sleep of at least
					// one second, so a failing screen is not polled in a tight loop.
					if (image == null) disableSleep = true;
					else
					{
						using (Bitmap scaled = ScaleImage(image, width, height))
						{
							RaiseFrame(ImageUtility.BitmapToBuffer(scaled));
						}
					}
				}

				if (Preview != null && !disableSleep)
				{
					if (IsPreviewMuted)
					{
						// The black preview frame is drawn only once per mute. PreviewHasBeenMuted
						// stays set until the preview is unmuted again.
						if (!PreviewHasBeenMuted)
						{
							using (Bitmap blackImage = new Bitmap(width, height, PixelFormat.Format24bppRgb))
							{
								using (Graphics g = Graphics.FromImage(blackImage))
								{
									g.Clear(System.Drawing.Color.Black);
								}
								Preview.RenderBitmap(blackImage);
							}
							PreviewHasBeenMuted = true;
						}
					}
					else
					{
						PreviewHasBeenMuted = false;
						// When the outgoing video is muted but the preview is not, the screen is
						// grabbed here for the preview alone.
						if (image == null) image = GetScreenImage();
						if (image == null) disableSleep = true;
						else Preview.RenderBitmap(image);
					}
				}

				// The grab is disposed after both consumers have used it, so RaiseFrame and
				// RenderBitmap must finish with it before they return.
				if (image != null)
				{
					image.Dispose();
				}

				st.Stop();
				// The time spent in this pass is subtracted from the frame interval, and the
				// result never goes below zero. For example, at 15 fps with 20 ms spent, the sleep
				// is 66 - 20 = 46 ms.
				int timeout = MathAssistant.Max(0, (int)((1000.0 / DesiredFrameRate) - st.ElapsedMilliseconds));
				if (disableSleep)
				{
					timeout = Math.Max(1000, timeout);
				}
				ManagedThread.Sleep(timeout);
			}

			// Stop spins until this flag is set, so every path out of the loop must reach this
			// line.
			ThreadExited = true;
		}

		private Bitmap ScaleImage(Bitmap image, int width, int height)
		{
			Bitmap scaled = new Bitmap(width, height, PixelFormat.Format24bppRgb);
			using (Graphics g = Graphics.FromImage(scaled))
			{
				g.DrawImage(image, 0, 0, width, height);
			}
			return (scaled);
		}

		private Bitmap GetScreenImage()
		{
			Bitmap image;
			try
			{
				// The whole screen is captured at full resolution. Scaling to the computed width
				// and height is not done here.
				image = new Bitmap(Screen.Bounds.Width, Screen.Bounds.Height, PixelFormat.Format24bppRgb);
				using (Graphics memoryGraphics = Graphics.FromImage(image))
				{
					memoryGraphics.CopyFromScreen(Screen.Bounds.X, Screen.Bounds.Y, 0, 0, Screen.Bounds.Size, CopyPixelOperation.SourceCopy);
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
