using System;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Provides a synchronization queue for media streams.
    /// </summary>
    internal class VideoSynchronizeQueue : SynchronizeQueue<VideoBuffer, VideoBufferCollection, VideoFormat, VideoFrame>
    {
        /// <summary>
        /// Construct a new synchronization queue.
        /// </summary>
        /// <param name="raiseFrame">Delegate used to notify when a frame has been released.</param>
        public VideoSynchronizeQueue(Action1<VideoFrame> raiseFrame)
            : base(StreamType.Video, raiseFrame)
        {
        }
    }
}
