using VALMEBEX;

namespace VALMEBEX.IceLink.WebRTC
{
	/// <summary>
	/// Represents an audio provider that writes to an Ogg container.
	/// </summary>
	public class OggAudioRecordingProvider
		: OggAudioRenderProvider
	{
		/// <summary>
		/// Creates a new audio recording provider.
		/// </summary>
		/// <param name="path">The path to which to write recordings.</param>
		/// <param name="codec">The codec to use.</param>
		public OggAudioRecordingProvider(string path, AudioCodec codec)
			: base(path, codec)
		{
		}
	}
}
