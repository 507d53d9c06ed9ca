/*
 * Tracks per-channel stream state. SCTPChannel holds an identifier and a NextSSN that starts at 0.
 * SCTPChannels creates each channel on first request and returns the same instance for that
 * identifier afterwards.
 */
using System.Collections.Generic;

namespace VALMEBEX.IceLink
{
    internal class SCTPChannel
    {
        public SCTPChannel(int id)
        {
            NextSSN = 0;
            ID = id;
        }

        public int NextSSN { get; set; }
        public int ID { get; private set; }
    }

    internal class SCTPChannels
    {
        private Dictionary<string, SCTPChannel> _Channels;
        private object _Lock = new object();

        public SCTPChannels(int numChannels)
        {
            // Zero or negative counts throw. Count is stored, but GetChannel does not check
            // identifiers against it.
            if (numChannels <= 0)
            {
                throw new System.Exception("SCTP: number of channels must be positive.");
            }
            Count = numChannels;
            _Channels = new Dictionary<string, SCTPChannel>();
        }

        public int Count { get; private set; }

        // maintaining unordered | ordered streams is up to the upper layer
        public SCTPChannel GetChannel(int channelID)
        {
            string key = channelID.ToString();
            // The lock makes the check-and-create step atomic, so concurrent callers asking for
            // one identifier share a single SCTPChannel.
            lock (_Lock)
            {
                if (!_Channels.ContainsKey(key))
                {
                    _Channels[key] = new SCTPChannel(channelID);
                }

                return _Channels[key];
            }
        }
    }
}
