using System;
using VALMEBEX.IceLink.Sdp.Ice;

namespace VALMEBEX.IceLink
{
	/// <summary>
	/// Encapsulates all candidate details.
	/// </summary>
	public class Candidate
	{
		/// <summary>
		/// Both protocols stay Unknown until set, either directly or through the attribute setter.
		/// </summary>
		private ProtocolType _RelayProtocol = ProtocolType.Unknown;
		private ProtocolType _Protocol = ProtocolType.Unknown;
		

		/// <summary>
		/// Gets or sets whether the candidate has been dispatched.
		/// </summary>
		/// <value>
		///   <c>true</c> if dispatched; otherwise, <c>false</c>.
		/// </value>
		public bool Dispatched { get; set; }

        /// <summary>
        /// Gets or sets to which media the candidate belongs.
        /// </summary>
		public int SdpMediaIndex { get; set; }

		/// <summary>
		/// Gets or sets the attribute of the candidate.
		/// </summary>
		public CandidateAttribute SdpCandidateAttribute 
        { 
            get
            {
                return _SdpCandidateAttribute;
            }
            set
            {
                // Assigning null clears the attribute but leaves Protocol at its previous value.
                if (value != null)
                {
                    // Protocol is derived from the attribute's protocol string. A later direct
                    // write to Protocol can make the two disagree.
                    Protocol = CandidateUtility.ProtocolTypeFromString(value.Protocol);
                }
                _SdpCandidateAttribute = value;
            }
        }

        private VALMEBEX.IceLink.Sdp.Ice.CandidateAttribute _SdpCandidateAttribute;

		/// <summary>
		/// The network transport protocol type used by the relay server (see ProtocolType).
		/// </summary>
        [Obsolete("Use RelayProtocol instead.")]
        public ProtocolType TurnTransportProtocol 
		{
			// This is an alias with no storage of its own, so reads and writes go straight through
			// to RelayProtocol.
			get { return RelayProtocol; }
            set { RelayProtocol = value; }
		}

		/// <summary>
		/// Gets or sets the network transport protocol type used by the relay server (see ProtocolType).
		/// </summary>
		public ProtocolType RelayProtocol
		{
			get
			{
				return _RelayProtocol;
			}
			set
			{
				_RelayProtocol = value;
			}
		}

		internal ProtocolType Protocol
		{
			get
			{
				return _Protocol;	
			}
			set
			{
				_Protocol = value;
			}
		}

		/// <summary>
		/// Converts this candidate into a JSON serialization.
		/// </summary>
		/// <returns>
		/// The JSON serialization of this candidate.
		/// </returns>
		public string ToJson()
		{
			return ToJson(this);
		}

		/// <summary>
		/// Converts the candidate into a JSON serialization.
		/// </summary>
		/// <param name="candidate">The candidate.</param>
		/// <returns>
		/// The JSON serialization of the candidate.
		/// </returns>
		public static string ToJson(Candidate candidate)
		{
			return JsonSerializer.SerializeObject(candidate, (c, jsonObject) =>
			{
                // The outer candidate parameter is read here, not the callback argument.
                var sdpCandidateAttribute = candidate.SdpCandidateAttribute;
                if (sdpCandidateAttribute != null)
                {
                    var sdpCandidateAttributeStr = sdpCandidateAttribute.ToString();

                    //ensure prefix
                    if (!sdpCandidateAttributeStr.StartsWith("a="))
                    {
                        sdpCandidateAttributeStr = "a=" + sdpCandidateAttributeStr;
                    }

                    // When the attribute is null, the key is left out of the JSON entirely.
                    jsonObject["sdpCandidateAttribute"] = JsonSerializer.SerializeString(sdpCandidateAttributeStr);
                }

				// sdpMediaIndex is always written, even when it is 0.
				jsonObject["sdpMediaIndex"] = JsonSerializer.SerializeInteger(candidate.SdpMediaIndex);
			});
		}

		/// <summary>
		/// Converts the candidate JSON serialization into a candidate object.
		/// </summary>
		/// <param name="candidateJson">The candidate JSON serialization.</param>
		/// <returns>
		/// The candidate object.
		/// </returns>
		public static Candidate FromJson(string candidateJson)
		{
			// Unknown keys are ignored, and missing keys leave the defaults (null attribute, index
			// 0).
			return JsonSerializer.DeserializeObject(candidateJson, () => new Candidate(), (candidate, name, valueJson) =>
			{
				switch (name)
				{
                    case "sdpCandidateAttribute":
                        var jsonString = JsonSerializer.DeserializeString(valueJson);
                        if (jsonString != null)
                        {
                            if (!jsonString.StartsWith("a="))
                            {
                                jsonString = "a=" + jsonString;
                            }
                            // If the parsed attribute is not a candidate attribute, the cast
                            // yields null, so the setter leaves Protocol unchanged.
                            candidate.SdpCandidateAttribute = VALMEBEX.IceLink.Sdp.Attribute.Parse(jsonString) 
                                as VALMEBEX.IceLink.Sdp.Ice.CandidateAttribute;
                        }
                        break;
					case "sdpMediaIndex":
						// If DeserializeInteger returns no value, .Value throws rather than
						// leaving the index at 0.
						candidate.SdpMediaIndex = JsonSerializer.DeserializeInteger(valueJson).Value;
						break;
					default:
						break;
				}
			});
		}
	}
}
