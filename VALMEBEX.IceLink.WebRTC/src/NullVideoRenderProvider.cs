using System;

namespace VALMEBEX.IceLink.WebRTC
{
	/// <summary>
	/// A video render provider that discards every frame and shows nothing.
	/// </summary>
	public class NullVideoRenderProvider : VideoRenderProvider
	{
		public NullVideoRenderProvider() { }
		public override void Initialize(VideoRenderInitializeArgs renderArgs) { }
		public override void Render(VideoBuffer frame) { }
		public override void Destroy() { }
		public override object GetControl() { return null; }
	}
}
