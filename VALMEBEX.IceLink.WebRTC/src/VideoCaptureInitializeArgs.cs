using System;

namespace VALMEBEX.IceLink.WebRTC
{
	/// <summary>
	/// The arguments that configure whether video, audio, or both are captured.
	/// </summary>
	public class VideoCaptureInitializeArgs : Serializable
    {
		/// <summary>
		/// Initializes a new instance of the <see cref="VideoCaptureInitializeArgs"/> class.
		/// </summary>
		public VideoCaptureInitializeArgs()
		{
		}

		/// <summary>
		/// Gets or sets the local stream.
		/// </summary>
		public LocalMediaStream LocalStream { get; set; }

		/// <summary>
		/// Gets or sets the device number.
		/// </summary>
		public Nullable<Int32> DeviceNumber { get; set; }

		/// <summary>
		/// Gets or sets the width, in pixels.
		/// </summary>
		public Int32 Width { get; set; }

		/// <summary>
		/// Gets or sets the height, in pixels.
		/// </summary>
		public Int32 Height { get; set; }

		/// <summary>
		/// Gets or sets the frame rate, in hertz.
		/// </summary>
		public Int32 FrameRate { get; set; }

		/// <summary>
		/// Gets or sets the clock rate, in hertz.
		/// </summary>
		public Int32 ClockRate { get; set; }

		/// <summary>
		/// Gets or sets whether audio is enabled.
		/// </summary>
		public Boolean Audio { get; set; }

		/// <summary>
		/// Gets or sets the audio device number.
		/// </summary>
		public Nullable<Int32> AudioDeviceNumber { get; set; }

		/// <summary>
		/// Gets or sets the audio clock rate, in hertz.
		/// </summary>
		public Int32 AudioClockRate { get; set; }

		/// <summary>
		/// Gets or sets the audio channels.
		/// </summary>
		public Int32 AudioChannels { get; set; }

		/// <summary>
		/// Converts this initialize arguments to json.
		/// </summary>
		/// <returns>A json string.</returns>
		public String ToJson()
		{
			// Serialization is done by the shared Serializer for both overloads.
			return ToJson(this);
		}


		/// <summary>
		/// Converts initialize arguments to json.
		/// </summary>
		/// <param name="videoCaptureInitializeArgs">The initialize args.</param>
		/// <returns>A json string.</returns>
		public static String ToJson(VideoCaptureInitializeArgs videoCaptureInitializeArgs)
		{
			return Serializer.SerializeVideoCaptureInitializeArgs(videoCaptureInitializeArgs);
		}

		/// <summary>
		/// Converts json to initialize arguments.
		/// </summary>
		/// <param name="initializeArgsJson">The initialize json.</param>
		/// <returns>A <see cref="VideoCaptureInitializeArgs"/> instance.</returns>
		public static VideoCaptureInitializeArgs FromJson(String initializeArgsJson)
		{
			return Serializer.DeserializeVideoCaptureInitializeArgs(initializeArgsJson);
		}
    }

	/// <summary>
	/// Carries both the previous and the new device number. Neither is nullable, unlike
	/// AudioDeviceNumber on the capture args.
	/// </summary>
	public class AudioDeviceNumberChangedArgs
	{
		public AudioDeviceNumberChangedArgs()
		{
		}
	
		public AudioCaptureProvider CaptureProvider { get; set; }
		public Int32 LastDeviceNumber { get; set; }
		public Int32 DeviceNumber { get; set; }
	}

	/// <summary>
	/// Pairs a captured audio buffer with the provider that produced it.
	/// </summary>
	public class AudioFrameCapturedArgs
	{
		public AudioFrameCapturedArgs()
		{
		}

		public AudioCaptureProvider CaptureProvider { get; set; }

		public AudioBuffer Buffer { get; set; }
		/// <summary>
		/// Gets or sets the peer IDs.
		/// </summary>
		public String[] PeerIds { get; set; }
	}

	public class AudioCaptureMutedArgs
	{
		public AudioCaptureMutedArgs()
		{
		}

		public AudioCaptureProvider CaptureProvider { get; set; }
	}
}
