using System;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// A local or remote ICE candidate as it travels through signalling: the SDP candidate
    /// attribute and the index of the media description it belongs to. (The top-level
    /// Candidate.cs holds the other version's class of the same name and stays out of the build.)
    /// </summary>
    public class Candidate
    {
        /// <summary>
        /// Type preference of host candidates (RFC 5245, 4.1.2.2).
        /// </summary>
        public const byte HostTypePreference = 126;

        /// <summary>
        /// Type preference of peer reflexive candidates.
        /// </summary>
        public const byte PeerReflexiveTypePreference = 110;

        /// <summary>
        /// Type preference of server reflexive candidates.
        /// </summary>
        public const byte ServerReflexiveTypePreference = 100;

        /// <summary>
        /// Type preference of relayed candidates.
        /// </summary>
        public const byte RelayTypePreference = 0;

        /// <summary>
        /// Creates an empty candidate.
        /// </summary>
        public Candidate()
        {
        }

        /// <summary>
        /// The SDP candidate attribute, e.g. "a=candidate:1 1 UDP 2130706431 127.0.0.1 50000 typ host".
        /// </summary>
        public string SdpCandidateAttribute { get; set; }

        /// <summary>
        /// The index of the media description (stream) the candidate belongs to.
        /// </summary>
        public int? SdpMediaIndex { get; set; }

        /// <summary>
        /// The candidate type, read from the "typ" field of the attribute: host is Private, server
        /// and peer reflexive are Public, relay is Relay. Anything else counts as Private.
        /// </summary>
        public CandidateType Type
        {
            get
            {
                var attribute = SdpCandidateAttribute;
                if (attribute != null)
                {
                    var parts = attribute.Trim().Split(' ');
                    for (var i = 0; i < parts.Length - 1; i++)
                    {
                        if (parts[i] == "typ")
                        {
                            var type = parts[i + 1];
                            if (type == SDPCandidateType.ServerReflexive || type == SDPCandidateType.PeerReflexive)
                            {
                                return CandidateType.Public;
                            }
                            if (type == SDPCandidateType.Relayed)
                            {
                                return CandidateType.Relay;
                            }
                            break;
                        }
                    }
                }
                return CandidateType.Private;
            }
        }

        /// <summary>
        /// Serializes this candidate to JSON.
        /// </summary>
        public string ToJson()
        {
            return ToJson(this);
        }

        /// <summary>
        /// Serializes a candidate to JSON.
        /// </summary>
        public static string ToJson(Candidate candidate)
        {
            return Serializer.SerializeCandidate(candidate);
        }

        /// <summary>
        /// Deserializes a JSON-serialized candidate.
        /// </summary>
        public static Candidate FromJson(string candidateJson)
        {
            return Serializer.DeserializeCandidate(candidateJson);
        }
    }
}
