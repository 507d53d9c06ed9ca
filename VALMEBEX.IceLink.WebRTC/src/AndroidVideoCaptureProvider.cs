/*
 * Adapts an Android camera capturer to the library's video capture provider contract. The
 * constructor builds the preview TextureView and the capturer on the Android UI thread. Initialize
 * and Start copy the requested device, size and frame rate into the capturer, and Initialize also
 * wires an event object whose callbacks raise captured frames, forward camera parameters to
 * OnCameraParameters and route log messages to Log. Destroy tears down the capturer and detaches
 * those handlers, and most getters pass straight through to the capturer.
 */
using System;
using Android.Content;
using Android.Graphics;
using Android.Hardware;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using VALMEBEX.Video;

namespace VALMEBEX.IceLink.WebRTC
{
	public class AndroidVideoCaptureProvider : VideoCaptureProvider
	{
		/// <summary>
		/// Assigned only inside the constructor's UI-thread callback, and every other member
		/// dereferences it without a null check.
		/// </summary>
		private AndroidCapturer Capturer;
		/// <summary>
		/// Created in Initialize and unsubscribed in Destroy, so Destroy dereferences it and needs
		/// Initialize to have run first.
		/// </summary>
		private AndroidVideoCaptureEvent Delegate;

		public AndroidVideoCaptureProvider() : this(DefaultProviders.AndroidContext) { }
		public AndroidVideoCaptureProvider(LayoutScale previewScale) : this(DefaultProviders.AndroidContext, previewScale) { }
		public AndroidVideoCaptureProvider(LayoutScale previewScale, SingleFunction<Context, TextureView> createCameraView) : this(DefaultProviders.AndroidContext, previewScale, createCameraView) { }
		public AndroidVideoCaptureProvider(Context context) : this(context, LayoutScale.Contain) { }
		public AndroidVideoCaptureProvider(Context context, LayoutScale previewScale) : this(context, previewScale, null) { }
		/// <summary>
		/// The camera view comes from the first source that yields one: the createCameraView
		/// argument, then the static CreateCameraView factory, then a plain TextureView on the
		/// application context.
		/// </summary>
		public AndroidVideoCaptureProvider(Context context, LayoutScale previewScale, SingleFunction<Context, TextureView> createCameraView)
		{
			DefaultProviders.RunOnAndroidUIThread(true, () =>
			{
				TextureView cameraView = null;
				if (cameraView == null && createCameraView != null)
				{
					cameraView = createCameraView(context);
				}
				if (cameraView == null && CreateCameraView != null)
				{
					cameraView = CreateCameraView(context);
				}
				if (cameraView == null)
				{
					cameraView = new TextureView(context.ApplicationContext);
				}
				// The LayoutScale goes over as its integer value and is mapped to a Scale by
				// GetByAssignedValue, so the two enumerations must keep matching values.
				Capturer = new AndroidCapturer(context, Scale.GetByAssignedValue((int)previewScale), cameraView);
			});
		}

		public global::Android.Hardware.Camera GetCamera()
		{
			return Capturer.Camera;
		}

		/// <summary>
		/// Invoked by the CameraParameters handler with the camera's Parameters, and may be left
		/// null.
		/// </summary>
		public SingleAction<global::Android.Hardware.Camera.Parameters> OnCameraParameters { get; set; }
		/// <summary>
		/// Being static, this factory applies to every provider constructed afterward that is not
		/// given its own createCameraView.
		/// </summary>
		public static SingleFunction<Context, TextureView> CreateCameraView { get; set; }

		public Boolean MirrorFront
		{
			get { return Capturer.MirrorFront; }
			set { Capturer.MirrorFront = value; }
		}

		public Boolean MirrorBack
		{
			get { return Capturer.MirrorBack; }
			set { Capturer.MirrorBack = value; }
		}

		public override void Initialize(VideoCaptureInitializeArgs captureArgs)
		{
			// A null DesiredDeviceNumber is passed to the capturer as -1.
			Capturer.DesiredDeviceNumber = (DesiredDeviceNumber != null) ? (int)DesiredDeviceNumber : -1;
			Capturer.DesiredWidth = DesiredWidth;
			Capturer.DesiredHeight = DesiredHeight;
			Capturer.DesiredFrameRate = DesiredFrameRate;

			Delegate = new AndroidVideoCaptureEvent();
			Delegate.BufferCaptured += BufferCaptured;
			Delegate.CameraParameters += CameraParameters;
			Delegate.DebugMessageLogged += DebugMessageLogged;
			Delegate.InfoMessageLogged += InfoMessageLogged;
			Delegate.WarnMessageLogged += WarnMessageLogged;
			Delegate.ErrorMessageLogged += ErrorMessageLogged;
			Delegate.FatalMessageLogged += FatalMessageLogged;
			Capturer.Initialize(Delegate);
		}
		
		public override void Destroy()
		{
			// Handlers are removed only after the capturer is destroyed, so events it raises
			// during teardown still reach this provider.
			Capturer.Destroy();
			Delegate.BufferCaptured -= BufferCaptured;
			Delegate.CameraParameters -= CameraParameters;
			Delegate.DebugMessageLogged -= DebugMessageLogged;
			Delegate.InfoMessageLogged -= InfoMessageLogged;
			Delegate.WarnMessageLogged -= WarnMessageLogged;
			Delegate.ErrorMessageLogged -= ErrorMessageLogged;
			Delegate.FatalMessageLogged -= FatalMessageLogged;
		}
		public override bool Start()
		{
			// The desired settings are copied again on each Start, so changes made after
			// Initialize take effect here.
			Capturer.DesiredDeviceNumber = (DesiredDeviceNumber != null) ? (int)DesiredDeviceNumber : -1;
			Capturer.DesiredWidth = this.DesiredWidth;
			Capturer.DesiredHeight = this.DesiredHeight;
			Capturer.DesiredFrameRate = this.DesiredFrameRate;
			Boolean ret = Capturer.Start();
			// DeviceNumber changes only when the capturer reports success, so a failed Start
			// leaves the previous value in place.
			if (ret)
			{
				this.DeviceNumber = Capturer.DeviceNumber;
			}
			return ret;
		}
		public override void Stop()
		{
			Capturer.Stop();
		}

		// EVENTS

		private void BufferCaptured(VideoBuffer buffer)
		{
			// Mute state is synced on each captured frame, so a change to IsMuted or
			// IsPreviewMuted reaches the capturer only when the next frame arrives.
			if (Capturer.IsMuted != this.IsMuted)
			{
				Capturer.IsMuted = this.IsMuted;
			}
			if (Capturer.IsPreviewMuted != this.IsPreviewMuted)
			{
				Capturer.IsPreviewMuted = this.IsPreviewMuted;
			}
			this.RaiseFrame(buffer);
		}
		private void CameraParameters(global::Android.Hardware.Camera.Parameters parameters)
		{
			// Copying the property to a local before the null check means a concurrent reset to
			// null cannot slip in between the check and the call.
			var onCameraParameters = OnCameraParameters;
			if (onCameraParameters != null)
			{
				onCameraParameters(parameters);
			}
		}
		/// <summary>
		/// Each capturer log level maps one-to-one to the matching Log method.
		/// </summary>
		private void DebugMessageLogged(string message) { Log.Debug(message); }
		private void InfoMessageLogged(string message) { Log.Info(message); }
		private void WarnMessageLogged(string message) { Log.Warn(message); }
		private void ErrorMessageLogged(string message) { Log.Error(message); }
		private void FatalMessageLogged(string message) { Log.Fatal(message); }

		// PASSTHROUGH METHODS

		public override string[] GetDeviceNames() { return this.Capturer.GetDeviceNames(); }
		public override string GetLabel() { return this.Capturer.Label; }
		public override object GetPreviewControl() { return this.Capturer.PreviewControl; }
		public override int GetFrontDeviceNumber() { return this.Capturer.FrontDeviceNumber; }
		public override int GetRearDeviceNumber() { return this.Capturer.RearDeviceNumber; }
	}
}
