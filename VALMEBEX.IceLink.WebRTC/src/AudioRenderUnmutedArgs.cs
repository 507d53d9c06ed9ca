namespace VALMEBEX.IceLink.WebRTC
{
	/// <summary>
	/// Represents arguments of the <see cref="VALMEBEX.IceLink.WebRTC.AudioRenderProvider.OnUnmuted"/> event.
	/// </summary>
	public class AudioRenderUnmutedArgs
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="AudioRenderUnmutedArgs"/> class.
		/// </summary> 
		public AudioRenderUnmutedArgs()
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
