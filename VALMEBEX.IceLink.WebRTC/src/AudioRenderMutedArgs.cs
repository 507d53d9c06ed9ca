namespace VALMEBEX.IceLink.WebRTC
{
	/// <summary>
	/// Represents arguments of the <see cref="VALMEBEX.IceLink.WebRTC.AudioRenderProvider.OnMuted"/> event.
	/// </summary>
	public class AudioRenderMutedArgs
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="AudioRenderMutedArgs"/> class.
		/// </summary> 
		public AudioRenderMutedArgs()
		{
		}

		/// <summary>
		/// Gets the audio render provider.
		/// </summary>
		/// <value>
		/// The audio render provider.
		/// </value> 
		public AudioRenderProvider RenderProvider { get; set; }
	}
}
