/*
 * Hands out a Stream object per numeric id, creating each on first request and returning the same
 * instance afterwards, under a lock.
 */
using System;
using System.Collections.Generic;

namespace VALMEBEX.IceLink.Sctp
{
    internal class Streams
    {
        public Streams(int numStreams)
        {
            // Zero or negative counts are rejected before any state is set.
            if (numStreams <= 0)
            {
                throw new Exception("SCTP: number of streams must be positive.");
            }

            Count = numStreams;
            _Streams = new Dictionary<string, Stream>();
        }

        private Dictionary<string, Stream> _Streams;

        private object _Lock = new object();

        public int Count
        {
            get;
            private set;
        }

        public Stream GetStream(int streamId)
        {
            // Ids are keyed by their decimal text, so 5 always maps to the key "5".
            var streamIdString = streamId.ToString();
            lock (_Lock)
            {
                if (!_Streams.ContainsKey(streamIdString))
                {
                    _Streams[streamIdString] = new Stream(streamId);
                }
                return _Streams[streamIdString];
            }
        }
    }
}
