/*
 * Carries the peer ID and peer state given to the video render provider factory.
 */
namespace VALMEBEX.IceLink.WebRTC
{
	public class CreateVideoRenderProviderArgs : Dynamic
	{
		public CreateVideoRenderProviderArgs()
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
