/*
 * Media control frame that only adds a settable type and a long timestamp.
 */
using System;

namespace VALMEBEX.IceLink
{
    internal class StatControlFrame : MediaControlFrame
    {
        public StatControlFrameType Type { get; set; }

        public long Timestamp { get; set; }
    }
}
