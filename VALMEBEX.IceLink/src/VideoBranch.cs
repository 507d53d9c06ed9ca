using System.Collections.Generic;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// A video branch.
    /// </summary>
    public class VideoBranch : MediaBranch<IVideoOutput, IVideoOutputCollection, IVideoInput, IVideoInputCollection, IVideoElement, VideoSource, VideoSink, VideoPipe, VideoTrack, VideoBranch, VideoFrame, VideoBuffer, VideoBufferCollection, VideoFormat>, IVideoElement
    {
        /// <summary>
        /// The label for this instance.
        /// </summary>
        public override string Label
        {
            get
            {
                // Fixed text, the same for every instance whatever tracks it holds.
                return "Video Branch";
            }
        }

        /// <summary>
        /// Creates a new instance of the VideoBranch class.
        /// </summary>
        public VideoBranch(VideoTrack[] tracks) : base(tracks)
        {
        }

        /// <summary>
        /// Converts a list to an array.
        /// </summary>
        /// <param name="tracks">The list of tracks.</param>
        protected override VideoTrack[] ArrayFromTracks(List<VideoTrack> tracks)
        {
            // List.ToArray copies into a new array, so the returned array does not change when the
            // working list is later modified, and an empty list gives an empty array.
            return tracks.ToArray();
        }
    }
}
