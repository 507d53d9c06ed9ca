using System;
using System.Linq;

namespace VALMEBEX.IceLink.WebRTC
{
	/// <summary>
	/// Provides video capture from the Android screen.
	/// Note that capturing a Android view is costly.
	/// </summary>
	public class AndroidScreenCaptureProvider : VideoCaptureProvider
	{
		private Android.Views.View _View;
		private ImageViewVideoRenderProvider _Preview;

		/// <summary>
		/// Constructs a screen capture provider.
		/// </summary>
		/// <param name="view">The Android view to capture.</param>
		public AndroidScreenCaptureProvider(Android.Views.View view)
			: this(view, new ImageViewVideoRenderProvider())
		{
		}

		/// <summary>
		/// Constructs a screen capture provider.
		/// </summary>
		/// <param name="view">The Android view to capture.</param>
		/// <param name="context">
		/// The Android context. The owner is responsible for adding the
		/// preview control to the visual tree.
		/// </param>
		public AndroidScreenCaptureProvider(Android.Views.View view, Android.Content.Context context)
			: this(view, new ImageViewVideoRenderProvider(context))
		{
		}

		/// <summary>
		/// Constructs a screen capture provider.
		/// <param name="view">The Android view to capture.</param>
		/// <param name="context">
		/// The Android context. The owner is responsible for adding the
		/// preview control to the visual tree.
		/// </param>
		/// <param name="previewScale">How to scale the preview when setting <see cref="View"/>.</param>
		/// </summary>
		public AndroidScreenCaptureProvider(Android.Views.View view, Android.Content.Context context, LayoutScale previewScale)
			: this(view, new ImageViewVideoRenderProvider(context, previewScale))
		{
		}

		/// <summary>
		/// Constructs a screen capture provider.
		/// </summary>
		/// <param name="view">The Android view to capture.</param>
		/// <param name="preview">The preview render provider to use.</param>
		public AndroidScreenCaptureProvider(Android.Views.View view, ImageViewVideoRenderProvider preview)
		{
			_View = view;
			_Preview = preview;
		}

		/// <summary>
		/// The Android view to capture.
		/// </summary>
		public Android.Views.View View
		{
			get
			{
				return _View;
			}
			set
			{
				_View = value;
			}
		}

		/// <summary>
		/// Initializes the video capture provider.
		/// </summary>
		public override void Initialize(VideoCaptureInitializeArgs captureArgs)
		{
			// initialize preview
			if (_Preview != null)
			{
				_Preview.Initialize(new VideoRenderInitializeArgs()
				{
					ClockRate = captureArgs.ClockRate,
					LocalStream = captureArgs.LocalStream
				});
			}
		}

		/// <summary>
		/// Destroys the video capture provider.
		/// </summary>
		public override void Destroy()
		{
			// destroy preview
			if (_Preview != null)
			{
				_Preview.Destroy();
			}
		}

		/// <summary>
		/// Volatile so that Stop, called on another thread, is seen by the capture loop.
		/// </summary>
		private volatile bool IsCapturing;
		private Android.Graphics.Bitmap blackPreviewImage;
		private Android.Graphics.Canvas blackPreviewCanvas;
		private Android.Graphics.Bitmap previewImage;
		private Android.Graphics.Canvas previewCanvas;
		private Android.Graphics.Bitmap image;
		private Android.Graphics.Canvas canvas;
		private Android.Graphics.Rect screenRect;
		private Android.Graphics.Rect frameRect;
		private Android.Graphics.Paint paint;
		/// <summary>
		/// Starts video capture.
		/// </summary>
		public override bool Start()
		{
			// capture frames on a background thread
			IsCapturing = true;
			VALMEBEX.ManagedThread thread = new VALMEBEX.ManagedThread(CaptureLoop);
			thread.IsBackground = true;
			thread.Start();
			return true;
		}

		/// <summary>
		/// Stops video capture.
		/// </summary>
		public override void Stop()
		{
			// stop capturing frames
			IsCapturing = false;
		}

		/// <summary>
		/// Returns the default device label.
		/// </summary>
		/// <returns></returns>
		public override string GetLabel()
		{
			return _View.ToString();
		}

		/// <summary>
		/// Returns the preview control (for adding to app UI).
		/// </summary>
		/// <returns></returns>
		public override object GetPreviewControl()
		{
			if (_Preview != null)
			{
				return _Preview.GetControl();
			}
			return null;
		}

		/// <summary>
		/// Returns a list of device names.
		/// </summary>
		public override string[] GetDeviceNames()
		{
			return new string[] { GetLabel() };
		}

		/// <summary>
		/// Returns the front-facing device number.
		/// </summary>
		public override int GetFrontDeviceNumber()
		{
			return 0;
		}

		/// <summary>
		/// Returns the rear-facing device number.
		/// </summary>
		public override int GetRearDeviceNumber()
		{
			return 0;
		}

		private void CaptureLoop(VALMEBEX.ManagedThread thread)
		{
			var sw = new System.Diagnostics.Stopwatch();
			while (IsCapturing)
			{
				sw.Reset();
				sw.Start();

				// get view size
				var view = _View;
				int viewWidth = view.MeasuredWidth;
				int viewHeight = view.MeasuredHeight;
				// Unmeasured views produce no frame, but the loop still sleeps and retries.
				if (viewWidth > 0 && viewHeight > 0)
				{
					// The drawing cache is built through the Android UI thread helper, since view
					// drawing state belongs to that thread.
					DefaultProviders.RunOnAndroidUIThread(true, () => {
						// draw to cache					
						view.DrawingCacheEnabled = true;
						view.BuildDrawingCache();
						});

					// figure out output size
					float xScale = ((float)DesiredWidth / (float)viewWidth);
					float yScale = ((float)DesiredHeight / (float)viewHeight);
					// The smaller scale keeps the aspect ratio inside the desired bounds, e.g. a
					// 1080x1920 view into 640x480: x 0.593, y 0.25, so 0.25 gives 270x480.
					float aspectRatioScale = (xScale < yScale) ? xScale : yScale;
					int scaledWidth = (int)(viewWidth * aspectRatioScale);
					int scaledHeight = (int)(viewHeight * aspectRatioScale);
					while (scaledWidth % 2 != 0) scaledWidth--;
					while (scaledHeight % 2 != 0) scaledHeight--;

					// draw view
					if (IsPreviewMuted)
					{
						// The black preview bitmap is only recreated when the view size changes.
						if (blackPreviewImage == null || blackPreviewImage.Width != viewWidth || blackPreviewImage.Height != viewHeight)
						{
							blackPreviewImage = Android.Graphics.Bitmap.CreateBitmap(viewWidth, viewHeight, Android.Graphics.Bitmap.Config.Argb8888);
							blackPreviewCanvas = new Android.Graphics.Canvas(blackPreviewImage);
							blackPreviewCanvas.DrawColor(Android.Graphics.Color.Black);
						}
					}
					// The view is drawn whenever either the outgoing frame or the preview needs
					// real content.
					if (!IsMuted || !IsPreviewMuted)
					{
						if (previewImage == null || previewImage.Width != viewWidth || previewImage.Height != viewHeight)
						{
							previewImage = Android.Graphics.Bitmap.CreateBitmap(viewWidth, viewHeight, Android.Graphics.Bitmap.Config.Argb8888);
							previewCanvas = new Android.Graphics.Canvas(previewImage);
						}
						view.Draw(previewCanvas);
					}

					// convert bitmap to buffer
					try
					{
						VideoBuffer frameBuffer;
						if (IsMuted)
						{
							// When muted, a black frame at the scaled size is sent and no view
							// pixels leave the device.
							frameBuffer = VideoBuffer.CreateBlack(scaledWidth, scaledHeight);
						}
						else
						{
							// check size changes
							if (image == null || image.Width != scaledWidth || image.Height != scaledHeight)
							{
								image = Android.Graphics.Bitmap.CreateBitmap(scaledWidth, scaledHeight, Android.Graphics.Bitmap.Config.Argb8888);
								canvas = new Android.Graphics.Canvas(image);
							}

							// define rects
							if (screenRect == null || screenRect.Right != viewWidth || screenRect.Bottom != viewHeight)
							{
								screenRect = new Android.Graphics.Rect(0, 0, viewWidth, viewHeight);
							}
							if (frameRect == null || frameRect.Right != scaledWidth || frameRect.Bottom != scaledHeight)
							{
								frameRect = new Android.Graphics.Rect(0, 0, scaledWidth, scaledHeight);
							}

							// use high quality scale
							if (paint == null)
							{
								paint = new Android.Graphics.Paint();
								paint.AntiAlias = true;
								paint.FilterBitmap = true;
							}

							// draw
							canvas.DrawBitmap(previewImage, screenRect, frameRect, paint);

							// convert
							frameBuffer = AndroidImageUtility.BitmapToBuffer(image);
						}

						// render preview
						if (_Preview != null)
						{
							_Preview.Render(IsPreviewMuted ? blackPreviewImage : previewImage);
						}

						// raise frame
						RaiseFrame(frameBuffer);
					}
					catch (Exception ex)
					{
						VALMEBEX.Log.Error("Could not raise screen image.", ex);
					}
				}

				// wait
				sw.Stop();
				try
				{
					// Sleeps for the rest of the frame interval, e.g. at 30 fps with 12 ms of
					// work: 33 - 12 = 21 ms; the delay is never negative.
					VALMEBEX.ManagedThread.Sleep(VALMEBEX.MathAssistant.Max(0, (int)(1000.0 / DesiredFrameRate - sw.ElapsedMilliseconds)));
				}
				catch (Exception)
				{
					// sleep was probably interrupted by stop
				}
			}
		}
	}
}
