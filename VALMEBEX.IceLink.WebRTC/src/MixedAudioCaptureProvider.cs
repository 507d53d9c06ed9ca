namespace VALMEBEX.IceLink.WebRTC
{
	/// <summary>
	/// Allows two capture providers to be mixed into a single audio frame
	/// for transport.
	/// </summary>
	public class MixedAudioCaptureProvider : AudioCaptureProvider
	{
		private AudioMixer _Mixer;

		/// <summary>
		/// Default constructor.
		/// </summary>
		public MixedAudioCaptureProvider()
		{
		}

		/// <summary>
		/// The capture mixer for adding/removing sources.
		/// </summary>
		public AudioMixer Mixer
		{
			get
			{
				return _Mixer;
			}
		}

		/// <summary>
		/// Initializes the audio capture provider.
		/// </summary>
		public override void Initialize(AudioCaptureInitializeArgs captureArgs)
		{
			// Mixed frames use a 20 ms packet time. Mixer stays null until Initialize and again
			// after Destroy, so Start and Stop need it initialized first.
			_Mixer = new AudioMixer(DesiredClockRate, DesiredChannels, 20);
		}

		/// <summary>
		/// Destroys the audio capture provider.
		/// </summary>
		public override void Destroy()
		{
			_Mixer = null;
		}

		/// <summary>
		/// Starts audio capture.
		/// </summary>
		public override bool Start()
		{
			// Removing first keeps repeated Start calls from subscribing the handler twice.
			_Mixer.OnFrame -= OnMixerFrame;
			_Mixer.OnFrame += OnMixerFrame;
			_Mixer.Start();
			return true;
		}

		/// <summary>
		/// Stops audio capture.
		/// </summary>
		public override void Stop()
		{
			_Mixer.Stop();
			_Mixer.OnFrame -= OnMixerFrame;
		}

		private void OnMixerFrame(AudioBuffer frame)
		{
			RaiseFrame(frame);
		}

		/// <summary>
		/// Returns the default device label.
		/// </summary>
		/// <returns></returns>
		public override string GetLabel()
		{
			return "Mixed Audio Capture";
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
