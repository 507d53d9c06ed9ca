/*
 * Holds the per-stream settings that MediaDescriptionManager reads when creating and processing
 * media sections: stream kind, disable flag, ICE, DTLS, SDES and bundle policies, local
 * credentials, candidates and a likely transport address. Setters enforce the encryption rules.
 * Each setter reads the current value of the other property, so assignment order matters. The
 * address and candidate list are created on first read.
 */
using System;
using VALMEBEX.IceLink.Sdp;
using VALMEBEX.IceLink.Sdp.Ice;

namespace VALMEBEX.IceLink
{
    internal abstract class MediaDescriptionRequirements : MediaDescriptionRequirementsBase
    {
        public string StreamId { get; set; }
        public StreamType StreamType { get; set; }
        public bool Disabled { get; set; }
        public bool UseDtls { get; set; }
        public bool UseSdes { get; set; }
        /// <summary>
        /// Defaults to Required. The setter checks StreamType at assignment time, so an application
        /// stream must have StreamType set first for the check to take effect.
        /// </summary>
        private EncryptionPolicy _EncryptionPolicy = EncryptionPolicy.Required;
        public EncryptionPolicy EncryptionPolicy {
            get 
            {
                return _EncryptionPolicy;
            }
            set 
            {
                if (StreamType == StreamType.Application && value != EncryptionPolicy.Required)
                {
                    throw new Exception("Data streams require encryption.");
                }
                else
                {
                    _EncryptionPolicy = value;
                }
            }
        }
        private EncryptionMode[] _EncryptionModes = null;
        /// <summary>
        /// Null or empty throws. A single Null mode under Required switches the policy to
        /// Negotiated. For an application stream, that switch goes through the policy setter and
        /// throws.
        /// </summary>
        public EncryptionMode[] EncryptionModes
        {
            get 
            {
                return _EncryptionModes;
            }
            set 
            {
                if (value == null || value.Length == 0)
                {
                    throw new Exception("At least one encryption mode must be specified.");
                }
                else if (value.Length == 1 && value[0] == EncryptionMode.Null && EncryptionPolicy == EncryptionPolicy.Required)
                {
                    //this combination is invalid because required encryption with only null encryption is meaningless so change the policy to negotiated for the user
                    EncryptionPolicy = EncryptionPolicy.Negotiated;
                }
                _EncryptionModes = value;
            }
        }
        private SdesPolicy _SdesPolicy = SdesPolicy.Negotiated;
        public SdesPolicy SdesPolicy
        {
            get { return _SdesPolicy; }
            set { _SdesPolicy = value; }
        }
        public DtlsParameters DtlsParameters { get; set; }
        private TransportAddress _LikelyTransportAddress = null;
        /// <summary>
        /// Created on first read and cached, so repeated reads return the same instance until a new
        /// value is set.
        /// </summary>
        public TransportAddress LikelyTransportAddress
        {
            get
            {
                if (_LikelyTransportAddress == null)
                {
                    _LikelyTransportAddress = new TransportAddress("0.0.0.0", 9);
                }
                return _LikelyTransportAddress;
            }
            set 
            {
                _LikelyTransportAddress = value;
            }
        }
        public bool UseIce { get; set; }
        public IceParameters LocalIceParameters { get; set; }
        private Candidate[] _IceCandidates = null;
        /// <summary>
        /// Never returns null. A missing array is replaced by an empty one and cached.
        /// </summary>
        public Candidate[] IceCandidates
        {
            get
            {
                if(_IceCandidates == null)
                {
                    _IceCandidates = new Candidate[] { };
                }
                return _IceCandidates;
            }
            set
            {
                _IceCandidates = value;
            }
        }
        public IcePolicy IcePolicy { get; set; }
        public BundlePolicy BundlePolicy { get; set; }
    }
}
