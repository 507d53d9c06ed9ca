using System;

namespace VALMEBEX.IceLink.WebRTC
{
	/// <summary>
	/// An audio render provider that discards every frame.
	/// </summary>
	public class NullAudioRenderProvider : AudioRenderProvider
	{
		public NullAudioRenderProvider() { }
		public override void Initialize(AudioRenderInitializeArgs renderArgs) { }
		public override void Render(AudioBuffer frame) { }
		public override void Destroy() { }
	}
}
