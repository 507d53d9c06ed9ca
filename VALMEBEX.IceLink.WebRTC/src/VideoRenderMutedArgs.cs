namespace VALMEBEX.IceLink.WebRTC
{
    /// <summary>
    /// Represents arguments of the <see cref="VALMEBEX.IceLink.WebRTC.VideoRenderProvider.OnMuted"/> event.
    /// </summary>
    public class VideoRenderMutedArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="VideoRenderMutedArgs"/> class.
        /// </summary> 
        public VideoRenderMutedArgs()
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
