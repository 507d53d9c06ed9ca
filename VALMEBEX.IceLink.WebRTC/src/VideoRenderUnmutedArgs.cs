namespace VALMEBEX.IceLink.WebRTC
{
    /// <summary>
    /// Represents arguments of the <see cref="VALMEBEX.IceLink.WebRTC.VideoRenderProvider.OnUnmuted"/> event.
    /// </summary>
    public class VideoRenderUnmutedArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="VideoRenderUnmutedArgs"/> class.
        /// </summary> 
        public VideoRenderUnmutedArgs()
        {
        }

        /// <summary>
        /// Gets the video render provider.
        /// </summary>
        /// <value>
        /// The video render provider.
        /// </value> 
        public VideoRenderProvider RenderProvider { get; set; }
    }
}
