namespace VALMEBEX.IceLink.WebRTC
{
	/// <summary>
	/// Allows the application to send raw frames to the capture pipeline.
	/// </summary>
	public class DirectAudioCaptureProvider : AudioCaptureProvider
	{
		/// <summary>
		/// Default constructor.
		/// </summary>
		public DirectAudioCaptureProvider()
		{
		}

		/// <summary>
		/// Sends a frame to the capture pipeline.
		/// </summary>
		/// <param name="frame">The frame to send to the capture pipeline.</param>
		public void SendFrame(AudioBuffer frame)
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
		public void SendFrame(AudioBuffer frame, string[] peerIds)
		{
			// Frames sent while the provider is not running are silently dropped.
			if (IsRunning)
			{
				RaiseFrame(frame, peerIds);
			}
		}

		/// <summary>
		/// Initializes the audio capture provider.
		/// </summary>
		public override void Initialize(AudioCaptureInitializeArgs captureArgs)
		{
		}

		/// <summary>
		/// Starts audio capture.
		/// </summary>
		public override bool Start()
		{
			// Nothing to start; frames come only from SendFrame.
			return true;
		}

		/// <summary>
		/// Stops audio capture.
		/// </summary>
		public override void Stop()
		{
		}

		/// <summary>
		/// Destroys the audio capture provider.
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
			return "Direct Audio";
		}

		/// <summary>
		/// Returns a list of device names.
		/// </summary>
		public override string[] GetDeviceNames()
		{
			return new string[] { GetLabel() };
		}
	}
}
