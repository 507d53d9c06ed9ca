/*
 * Carries the peer ID and peer state given to the audio render provider factory.
 */
namespace VALMEBEX.IceLink.WebRTC
{
	public class CreateAudioRenderProviderArgs : Dynamic
	{
		public CreateAudioRenderProviderArgs()
			: base()
		{
			// DO NOTHING.
		}

		public string PeerId
		{
			get;
			internal set;
		}

		public object PeerState
		{
			get;
			internal set;
		}
	}
}
