using VALMEBEX;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// A video frame.
    /// </summary>
    public class VideoFrame : MediaFrame<VideoBuffer, VideoBufferCollection, VideoFormat, VideoFrame>
    {
        /// <summary>
        /// Constructs a {@link VideoFrame}.
        /// </summary>
        public VideoFrame()
        {
        }

        /// <summary>
        /// Constructs a {@link VideoFrame}.
        /// </summary>
        public VideoFrame(VideoBuffer buffer)
            : base(buffer)
        {
        }

        /// <summary>
        /// Constructs a {@link VideoFrame}.
        /// </summary>
        public VideoFrame(VideoBuffer[] buffers)
            : base(buffers)
        {
        }

        /// <summary>
        /// <inheritDoc />
        /// </summary>
        public override VideoFrame Clone()
        {
            return base.Clone();
        }

        /// <summary>
        /// <inheritDoc />
        /// </summary>
        public override VideoFrame CreateInstance()
        {
	        return new VideoFrame();
        }

        /// <summary>
        /// <inheritDoc />
        /// </summary>
        protected override VideoBufferCollection CreateMediaBufferCollection()
        {
            return new VideoBufferCollection();
        }

        /// <summary>
        /// A string representation of the instance.
        /// </summary>
        /// <returns>The string.</returns>
        public override string ToString()
        {
            return "Video Frame";
        }

        /// <summary>
        /// Generate a dummy blank frame.
        /// </summary>
        /// <param name="width">The width of the frame.</param>
        /// <param name="height">The height of the frame.</param>
        /// <param name="formatName">The format name.</param>
        /// <returns>The frame.</returns>
        public static VideoFrame GenerateFrame(int width, int height, string formatName)
        {
            // The width, height and format name go straight to VideoBuffer.CreateBlack; the frame
            // holds that single buffer.
            return new VideoFrame(VideoBuffer.CreateBlack(width, height, formatName));
        }
    }
}
