using System;

namespace VALMEBEX.IceLink.Sdp.Rtp
{
    /// <summary>
    /// One RID in a simulcast attribute (RFC 8853); a leading '~' marks it paused.
    /// </summary>
    public class SimulcastStreamId
    {
        /// <summary>
        /// The RID.
        /// </summary>
        public string Id { get; private set; }

        /// <summary>
        /// Whether the stream is paused.
        /// </summary>
        public bool Paused { get; private set; }

        /// <summary>
        /// Creates a simulcast stream ID.
        /// </summary>
        public SimulcastStreamId(string id, bool paused)
        {
            if (string.IsNullOrEmpty(id))
            {
                throw new Exception("Simulcast stream ID cannot be null or empty.");
            }
            Id = id;
            Paused = paused;
        }

        /// <summary>
        /// Parses "id" or "~id".
        /// </summary>
        public static SimulcastStreamId Parse(string s)
        {
            return s.StartsWith("~") ? new SimulcastStreamId(s.Substring(1), true) : new SimulcastStreamId(s, false);
        }

        /// <summary>
        /// "id" or "~id".
        /// </summary>
        public override string ToString()
        {
            return (Paused ? "~" : "") + Id;
        }
    }
}
