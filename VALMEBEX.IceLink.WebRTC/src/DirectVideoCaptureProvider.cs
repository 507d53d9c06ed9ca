namespace VALMEBEX.IceLink.WebRTC
{
	/// <summary>
	/// Allows the application to draw raw frames to the screen.
	/// </summary>
	public class DirectVideoCaptureProvider : VideoCaptureProvider
	{
		/// <summary>
		/// Default constructor.
		/// </summary>
		public DirectVideoCaptureProvider()
		{
		}

		/// <summary>
		/// Sends a frame to the capture pipeline.
		/// </summary>
		/// <param name="frame">The frame to send to the capture pipeline.</param>
		public void SendFrame(VideoBuffer frame)
		{
			// Frames sent while the provider is not running are silently dropped.
			if (IsRunning)
			{
				RaiseFrame(frame);
			}
		}

		/// <summary>
		/// Sends a frame to the capture pipeline.
		/// </summary>
		/// <param name="frame">The frame to send to the capture pipeline.</param>
		/// <param name="peerIds">A list of peer IDs that the frame is destined for.</param>
		public void SendFrame(VideoBuffer frame, string[] peerIds)
		{
			// Frames sent while the provider is not running are silently dropped.
			if (IsRunning)
			{
				RaiseFrame(frame, peerIds);
			}
		}

		/// <summary>
		/// Initializes the video capture provider.
		/// </summary>
		public override void Initialize(VideoCaptureInitializeArgs captureArgs)
		{
		}

		/// <summary>
		/// Starts video capture.
		/// </summary>
		public override bool Start()
		{
			// Nothing to start; frames come only from SendFrame.
			return true;
		}

		/// <summary>
		/// Stops video capture.
		/// </summary>
		public override void Stop()
		{
		}

		/// <summary>
		/// Destroys the video capture provider.
		/// </summary>
		public override void Destroy()
		{
		}

		/// <summary>
		/// Returns the default device label.
		/// </summary>
		/// <returns></returns>
		public override string GetLabel()
		{
			return "Direct Video";
		}

		/// <summary>
		/// Returns the preview control (for adding to app UI).
		/// </summary>
		/// <returns></returns>
		public override object GetPreviewControl()
		{
			return null;
		}

		/// <summary>
		/// Returns a list of device names.
		/// </summary>
		public override string[] GetDeviceNames()
		{
			// Matches the label returned by GetLabel.
			return new string[] { "Direct Video" };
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
	}
}
