using System;

using VALMEBEX;

namespace VALMEBEX.IceLink.WebRTC
{
	/// <summary>
	/// Represents an audio Provider that writes to an Ogg container.
	/// </summary>
	public class OggAudioRenderProvider
		: AudioRenderProvider
	{
		private AudioCodec _Codec;
		private OggAudioRecorder _Recorder;
		private Resampler _Resampler;

		/// <summary>
		/// Creates a new audio render provider.
		/// </summary>
		/// <param name="path">The path to which to write recordings.</param>
		/// <param name="codec">The codec to use.</param>
		public OggAudioRenderProvider(string path, AudioCodec codec)
		{
			// The recorder is built from the codec's EncodingName, ClockRate and Channels, so
			// these must already be set.
			if (!codec.Initialized)
			{
				throw new Exception("Codec must be initialized first (AudioCodec.Initialize).");
			}

			_Codec = codec;
			_Recorder = new OggAudioRecorder(path, codec.EncodingName, codec.ClockRate, codec.Channels);
		}

		/// <summary>
		/// Gets the codec.
		/// </summary>
		/// <value>The codec.</value>
		public AudioCodec Codec
		{
			get { return _Codec; }
		}

		/// <summary>
		/// Gets the recorder.
		/// </summary>
		/// <value>The recorder.</value>
		public OggAudioRecorder Recorder
		{
			get { return _Recorder; }
		}

		/// <summary>
		/// Initialize the render provider with the native format of the audio source.
		/// </summary>
		/// <param name="renderArgs">The provider arguments.</param>
		public override void Initialize(AudioRenderInitializeArgs renderArgs)
		{
			// A resampler is made only when the rates differ; otherwise it stays null and is
			// passed as null to ResampleAndConvert.
			if (ClockRate != AudioCodec.CaptureClockRate)
			{
				_Resampler = new Resampler(ClockRate, AudioCodec.CaptureClockRate);
			}

			// Open creates the file and writes the Opus header pages, so it must run before the
			// first Render.
			_Recorder.Open();
		}

		/// <summary>
		/// Destroy the render pipeline.
		/// </summary>
		public override void Destroy()
		{
			_Recorder.Close();
		}

		/// <summary>
		/// Render the specified audio frame.
		/// </summary>
		/// <param name="frame">The audio frame to render.</param>
		public override void Render(AudioBuffer frame)
		{
			if (Resampler.ResampleAndConvert(frame, _Resampler, Channels, AudioCodec.CaptureChannels))
			{
				// One buffer can encode to several packets; each becomes its own Ogg page.
				byte[][] encodedFrames = frame.Encode(Codec);
				if (encodedFrames != null)
				{
					foreach (byte[] encodedFrame in encodedFrames)
					{
						_Recorder.Write(encodedFrame);
					}
				}
			}
			else
			{
				Log.Error("Could not resample audio for writing to Ogg container.");
			}
		}
	}
}
