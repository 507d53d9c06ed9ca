using System.Collections.Generic;
using VALMEBEX;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// A thread-safe collection of {@link VideoFormat}s.
    /// A thread-safe collection of video formats.
    /// </summary>
    public class VideoFormatCollection : MediaFormatCollection<VideoFormat, VideoFormatCollection>
    {
        /// <summary>
        /// Creates an array from a list.
        /// </summary>
        /// <param name="list">The list.</param>
        /// <returns>The array.</returns>
        protected override VideoFormat[] ArrayFromList(List<VideoFormat> list)
        {
            // Returns a new array, so changing it does not change the list.
            return list.ToArray();
        }

        /// <summary>
        /// Creates an instance of VideoFormatCollection.
        /// </summary>
        /// <returns>The instance.</returns>
        protected override VideoFormatCollection CreateCollection()
        {
            return new VideoFormatCollection();
        }
    }
}
