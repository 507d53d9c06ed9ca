/*
 * Holds the per-stream negotiation state shared by audio, video and data streams: encryption
 * settings, ICE and DTLS parameters, local candidates and the RTP and RTCP core transports.
 * Settings move in two directions: UpdateProperties copies negotiated values from the media
 * description manager into the stream, and PopulateProperties copies the stream's values into a
 * MediaDescriptionRequirements object. Setters push ICE and DTLS parameters into the transports'
 * gatherers and DTLS transports only while the stream is not bundled. Once Bundled turns true, the
 * stream's transports are replaced by BundleCoreTransport and the replaced ones are kept in a
 * redundant list; the base code throws on the reverse transition.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using VALMEBEX.IceLink.Ice;
using VALMEBEX.IceLink.Dtls;
using VALMEBEX.IceLink.Sdp;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Represents an audio, video, or data stream.
    /// </summary>
    public abstract class Stream : StreamBase
    {
        internal abstract MediaDescription CreateSdpMediaDescription(Message sdpMessage, bool supportSdes, bool isOffer, bool isRenegotiation, BundlePolicy bundlePolicy);

        /// <summary>
        /// Assigned only from the media description manager in UpdateProperties, and only when the
        /// stream ends up not bundled.
        /// </summary>
        internal IceRole IceRole
        {
            get;
            private set;
        }

        // Backing field.
#pragma warning disable 0414
        private EncryptionMode[] _EncryptionModes;
#pragma warning restore 0414

        // Backing field.
#pragma warning disable 0414
        private EncryptionPolicy _EncryptionPolicy = EncryptionPolicy.Required;
#pragma warning restore 0414

        // Backing field.
#pragma warning disable 0414
        private SdesPolicy _SdesPolicy = SdesPolicy.Negotiated;
#pragma warning restore 0414

        /// <summary>
        /// Created empty in the constructor; candidates keep their insertion order and no duplicate
        /// check is made on add.
        /// </summary>
        private List<Candidate> _LocalCandidates
        {
            get;
            set;
        }

        internal void AddLocalCandidate(Candidate candidate)
        {
            _LocalCandidates.Add(candidate);
        }

        /// <summary>
        /// Returns a snapshot copy, so a caller changing the array does not change the stored list.
        /// </summary>
        internal Candidate[] GetLocalCandidates()
        {
            return _LocalCandidates.ToArray();
        }

        internal void EraseLocalCandidatesForComponent(int component)
        {
            // Iterates over a copy because removing from the list while enumerating the list
            // itself would throw.
            foreach (Candidate candidate in _LocalCandidates.ToArray())
            {
                if (candidate.SdpCandidateAttribute.ComponentId == component)
                {
                    _LocalCandidates.Remove(candidate);
                }
            }
        }

        /// <summary>
        /// Gets or sets the remote ICE parameters.
        /// </summary>
        public IceParameters RemoteIceParameters
        {
            get;
            internal set;
        }

        /// <summary>
        /// Gets or sets the local ICE parameters.
        /// </summary> 
        public IceParameters LocalIceParameters
        {
            get;
            internal set;
        }

        /// <summary>
        /// Gets or sets whether DTLS should be used.          
        /// </summary>
        public bool UseDtls
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets whether SDES should be used. This is applicable only in 
        /// the case where <see cref="P:VALMEBEX.IceLink.Stream.SdesPolicy" /> is set to <see cref="F:VALMEBEX.IceLink.SdesPolicy.NotNegotiated" />.
        /// </summary>
        public virtual bool UseSdes
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the encryption modes in order of preference.
        /// </summary>
        public EncryptionMode[] EncryptionModes
        {
            get
            {
                return _EncryptionModes;
            }
            set
            {
                // Rejects null and empty arrays, so once the constructor has run the
                // EncryptionMode getter can always read element 0.
                if (value == null || value.Length == 0)
                {
                    throw new Exception("At least one encryption mode must be specified.");
                }
                // A single Null entry means no encryption, so the full disable path runs instead
                // of storing the array; for example { Null } also clears UseDtls and UseSdes and
                // sets the policy to Disabled. Null inside a longer array is stored as given.
                if (value.Length == 1 && value[0] == EncryptionMode.Null)
                {
                    this.DisableEncryption();
                    return;
                }
                _EncryptionModes = value;
            }
        }

        /// <summary>
        /// Gets or sets the encryption mode. Ignored if DTLS is not used.
        /// </summary>
        public EncryptionMode EncryptionMode
        {
            get
            {
                // Reads the first, most preferred mode; throws if EncryptionModes was never set,
                // which the constructor prevents by assigning Aes128Strong.
                return this.EncryptionModes[0];
            }
            set
            {
                if (value != EncryptionMode.Null)
                {
                    // Routed through EncryptionModes so the same validation applies, leaving a
                    // one-element preference list.
                    this.EncryptionModes = new EncryptionMode[] { value };
                }
                else
                {
                    this.DisableEncryption();
                }
            }
        }

        // Gets or sets the policy for applying IceLink's bundling algorithm,
        // which reduces the number of transports used.
        internal BundlePolicy BundlePolicy
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the policy for negotiating encryption.
        /// </summary>
        public EncryptionPolicy EncryptionPolicy
        {
            get
            {
                return this._EncryptionPolicy;
            }
            set
            {
                // Media streams accept any policy, while application (data) streams accept only
                // Required and throw otherwise.
                if (this.Type != StreamType.Application)
                {
                    this._EncryptionPolicy = value;
                }
                else
                {
                    if (value != EncryptionPolicy.Required)
                    {
                        throw new Exception("Data streams require encryption.");
                    }
                    this._EncryptionPolicy = value;
                }
                // Disabled additionally resets the modes and both UseDtls and UseSdes, not just
                // the policy value.
                if (value == EncryptionPolicy.Disabled)
                {
                    this.DisableEncryption();
                }
            }
        }

        /// <summary>
        /// Writes the backing fields directly rather than through the setters, so it neither
        /// validates against the stream type nor recurses into the EncryptionPolicy or
        /// EncryptionModes setters.
        /// </summary>
        private void DisableEncryption()
        {
            _EncryptionPolicy = EncryptionPolicy.Disabled;
            _EncryptionModes = new EncryptionMode[] { EncryptionMode.Null };
            this.UseDtls = false;
            this.UseSdes = false;
        }

        /// <summary>
        /// Gets or sets the policy for negotiating SDES.
        /// </summary>
        public SdesPolicy SdesPolicy
        {
            get
            {
                return this._SdesPolicy;
            }
            set
            {
                this._SdesPolicy = value;
            }
        }

        internal DataBuffer LocalCryptoKey
        {
            get
            {
                // Each of these crypto getters reads the value held by the media description
                // manager instead of storing it here, so the cast requires that manager to be a
                // MediaDescriptionManager.
                return ((MediaDescriptionManager)this.MediaDescriptionManager).LocalCryptoKey;
            }
        }

        internal DataBuffer RemoteCryptoKey
        {
            get
            {
                return ((MediaDescriptionManager)this.MediaDescriptionManager).RemoteCryptoKey;
            }
        }

        internal DataBuffer LocalCryptoSalt
        {
            get
            {
                return ((MediaDescriptionManager)this.MediaDescriptionManager).LocalCryptoSalt;
            }
        }

        internal DataBuffer RemoteCryptoSalt
        {
            get
            {
                return ((MediaDescriptionManager)this.MediaDescriptionManager).RemoteCryptoSalt;
            }
        }

        // Backing field.
        private DtlsParameters _LocalDtlsParameters;

        internal DtlsParameters LocalDtlsParameters
        {
            get
            {
                return _LocalDtlsParameters;
            }
            set
            {
                // The value is always stored, but it reaches the transports only while the stream
                // is not bundled; a bundled stream leaves the shared bundle transport's DTLS
                // parameters untouched.
                _LocalDtlsParameters = value;
                CoreTransport crtp = this.CoreTransportRtp;
                CoreTransport crtcp = this.CoreTransportRtcp;
                if (!this.Bundled)
                {
                    if (crtp != null)
                    {
                        crtp.DtlsTransport.LocalParameters = _LocalDtlsParameters;
                    }
                    if (crtcp != null)
                    {
                        crtcp.DtlsTransport.LocalParameters = _LocalDtlsParameters;
                    }
                }
            }
        }

        internal DtlsParameters RemoteDtlsParameters
        {
            get;
            set;
        }

        internal CoreTransport BundleCoreTransport
        {
            get;
            set;
        }

        // Backing field.
        List<CoreTransport> _RedundantCoreTransports = new List<CoreTransport>();

        internal CoreTransport[] RedundantCoreTransports
        {
            get
            {
                // Returns a snapshot copy of the transports displaced when the stream became
                // bundled.
                return _RedundantCoreTransports.ToArray();
            }
        }

        // Backing field.
        private CoreTransport _CoreTransportRtp;

        internal CoreTransport CoreTransportRtp
        {
            get
            {
                return _CoreTransportRtp;
            }
            set
            {
                // Assigning the same transport again does nothing, so the gatherer is not
                // reconfigured.
                if (_CoreTransportRtp != value)
                {
                    _CoreTransportRtp = value;
                    if (value != null && !this.Bundled)
                    {
                        // LocalIceParameters is read at assignment time; if those parameters are
                        // set later, the gatherer is only updated by
                        // AssignLocalParametersToCoreTransports.
                        _CoreTransportRtp.Gatherer.LocalParameters = this.LocalIceParameters;
                    }
                }
            }
        }

        // Backing field.
        private CoreTransport _CoreTransportRtcp;

        internal CoreTransport CoreTransportRtcp
        {
            get
            {
                return _CoreTransportRtcp;
            }
            set
            {
                if (_CoreTransportRtcp != value)
                {
                    _CoreTransportRtcp = value;
                    // Same rule as the RTP transport: the gatherer gets this stream's ICE
                    // parameters only when unbundled and only on an actual change.
                    if (value != null && !this.Bundled)
                    {
                        _CoreTransportRtcp.Gatherer.LocalParameters = this.LocalIceParameters;
                    }
                }
            }
        }

        /// <summary>
        /// Only LocalDtlsParameters goes through a setter that pushes to transports; the ICE
        /// parameters copied here are not pushed to the gatherers until
        /// AssignLocalParametersToCoreTransports runs.
        /// </summary>
        internal void CopyLocalParameters(Stream otherStream)
        {
            this.LocalIceParameters = otherStream.LocalIceParameters;
            this.LocalDtlsParameters = otherStream.LocalDtlsParameters;
            this.RemoteIceParameters = otherStream.RemoteIceParameters;
            this.RemoteDtlsParameters = otherStream.RemoteDtlsParameters;
        }

        /// <summary>
        /// Re-applies the current ICE and DTLS parameters to both transports, covering parameters
        /// assigned after the transports were attached; a bundled stream is skipped entirely.
        /// </summary>
        internal void AssignLocalParametersToCoreTransports()
        {
            if (!this.Bundled)
            {
                CoreTransport[] coreTransports = new CoreTransport[] { CoreTransportRtp, CoreTransportRtcp };
                foreach (CoreTransport ct in coreTransports)
                {
                    if (ct != null)
                    {
                        Gatherer ig = ct.Gatherer;
                        VALMEBEX.IceLink.Dtls.Transport td = ct.DtlsTransport;
                        if (ig != null)
                        {
                            ig.LocalParameters = this.LocalIceParameters;
                        }
                        if (td != null)
                        {
                            td.LocalParameters = this.LocalDtlsParameters;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gets whether the stream is currently deactivated. Streams that have not yet been set up
        /// via <see cref="M:VALMEBEX.IceLink.Connection.SetLocalDescription" /> or <see cref="M:VALMEBEX.IceLink.Connection.SetRemoteDescription" /> are
        /// considered deactivated, as are streams with <see cref="P:VALMEBEX.IceLink.Stream.Direction" /> set to
        /// <see cref="F:VALMEBEX.IceLink.StreamDirection.Unset" /> or <see cref="F:VALMEBEX.IceLink.StreamDirection.Inactive" /> on the media description
        /// level (as opposed to the session description level).
        /// </summary>
        public bool Deactivated
        {
            get
            {
                StreamDirection direction = this.Direction;
                // Derived purely from Direction, so an Unset or Inactive direction reports
                // deactivated.
                return direction == StreamDirection.Unset || direction == StreamDirection.Inactive;
            }
            set
            {
                // The setter always throws, so the value can only change through Direction.
                throw new Exception("Streams cannot set Deactivated directly. Use SetLocal/RemoteDescription instead.");
            }
        }

        // Backing field.
        private bool _Disabled = false;

        /// <summary>
        /// Gets or sets whether the stream is disabled (will always be deactivated in the resulting session description).
        /// </summary>
        public bool Disabled
        {
            get
            {
                return _Disabled;
            }
            set
            {
                // The event fires only on an actual change; assigning the current value raises
                // nothing.
                if (_Disabled != value)
                {
                    _Disabled = value;
                    RaiseDisabledChange();
                }
            }
        }

        /// <summary>
        /// Raises an <see cref="E:VALMEBEX.IceLink.Stream.OnDisabledChange" /> event.
        /// </summary>
        protected void RaiseDisabledChange()
        {
            // Copying the delegate to a local first means a handler removed after the null check
            // cannot leave evt null at the call.
            Action0 evt = this.OnDisabledChange;
            if (evt != null)
            {
                evt();
            }
        }

        /// <summary>
        /// Fires when <see cref="P:VALMEBEX.IceLink.Stream.Disabled" /> changes.
        /// </summary>
        public event Action0 OnDisabledChange;

        /// <summary>
        /// Gets the zero-based order of the stream in the SDP.
        /// </summary>
        public int Index
        {
            get;
            internal set;
        }

        // Backing field.
        private bool _Bundled = false;

        internal bool Bundled
        {
            get
            {
                return _Bundled;
            }
            set
            {
                // ProcessBundledStateChanged runs only when the value changes, and by then
                // _Bundled already holds the new value, so the CoreTransport setters it calls see
                // the stream as bundled and skip the gatherer update.
                if (_Bundled != value)
                {
                    _Bundled = value;
                    this.ProcessBundledStateChanged(value);
                }
            }
        }

        protected internal virtual void ProcessBundledStateChanged(bool bundled)
        {
            if (!bundled)
            {
                throw new Exception("Transitions from the stream bundled to non-bundled state are not supported.");
            }
            CoreTransport ctRtp = this.CoreTransportRtp;
            // BundleCoreTransport must be set before Bundled becomes true whenever either
            // transport exists, since its Id is read here.
            if (ctRtp != null && ctRtp.Id != this.BundleCoreTransport.Id)
            {
                // For example, RTP transport with Id A, RTCP null and bundle transport with Id B:
                // A is added to the redundant list and RTP becomes B, while RTCP stays null.
                _RedundantCoreTransports.Add(this.CoreTransportRtp);
                this.CoreTransportRtp = this.BundleCoreTransport;
            }
            CoreTransport ctRtcp = this.CoreTransportRtcp;
            if (ctRtcp != null && ctRtcp.Id != this.BundleCoreTransport.Id)
            {
                _RedundantCoreTransports.Add(this.CoreTransportRtcp);
                this.CoreTransportRtcp = this.BundleCoreTransport;
            }
        }

        /// <summary>
        /// Initializes a new stream.
        /// </summary>
        public Stream(StreamType type)
            : base(type)
        {
            // The candidate list must exist before any AddLocalCandidate call.
            _LocalCandidates = new List<Candidate>();
            // Goes through the EncryptionMode setter, so EncryptionModes becomes { Aes128Strong }.
            EncryptionMode = EncryptionMode.Aes128Strong;
            if (type == StreamType.Application)
            {
                //This can only be a data stream.
                this.UseSdes = false;
            }
            else
            {
                this.UseSdes = true;
            }
            this.UseDtls = true;
            // _Disabled is already false, so this assignment raises no OnDisabledChange event.
            this.Disabled = false;
        }

        internal virtual void Close()
        {
            // Transports are cleared before the parameters, so the null DTLS parameters set
            // afterwards are not pushed into the released transports.
            this.CoreTransportRtcp = null;
            this.CoreTransportRtp = null;
            this.LocalIceParameters = null;
            this.LocalDtlsParameters = null;
        }

        internal void UpdateProperties(bool isRenegotiation, bool isOffer, bool isLocal)
        {
            MediaDescriptionManager mdm = (MediaDescriptionManager)this.MediaDescriptionManager;
            if (!isRenegotiation)
            {
                // Determine bundling.
                this.Bundled = mdm.Bundled && (this.BundlePolicy == BundlePolicy.MaxBundle
                            || (this.BundlePolicy == BundlePolicy.MaxCompatibility && (!isOffer || !isLocal)));

                // If we are bundled, don't update properties which the stream was bundled from, to
                // support MaxCompatibility (as opposed to MaxBundle). For example, imagine
                // stream B is not bundled -- its original properties should be preserved and not be
                // updated by stream A's properties due to bundling.
                if (!Bundled)
                {
                    // Update properties.
                    this.UseDtls = mdm.UseDtls;
                    this.UseSdes = mdm.UseSdes;
                    // Passes through the EncryptionMode setter, so a negotiated Null mode disables
                    // encryption and overrides the UseDtls and UseSdes values just copied with
                    // false.
                    this.EncryptionMode = mdm.EncryptionMode;
                    this.RemoteDtlsParameters = mdm.RemoteDtlsParameters;
                    CoreTransport ctRtp = this.CoreTransportRtp;
                    CoreTransport ctRtcp = this.CoreTransportRtcp;
                    if (ctRtp != null)
                    {
                        // The RTP transport takes the primary remote candidate from the m-line and
                        // the RTCP transport the secondary one.
                        ctRtp.IceTransport.SingleRemoteCandidateForIceBypass = mdm.PrimaryRemoteCandidateFromMLine;
                    }
                    if (ctRtcp != null)
                    {
                        ctRtcp.IceTransport.SingleRemoteCandidateForIceBypass = mdm.SecondaryRemoteCandidateFromMLine;
                    }
                    this.IceRole = mdm.IceRole;
                    // Setting the ICE parameters here does not push them into the gatherers; that
                    // needs AssignLocalParametersToCoreTransports.
                    this.LocalIceParameters = mdm.LocalIceParameters;
                    this.RemoteIceParameters = mdm.RemoteIceParameters;
                    this.EnableIceForInternalTransports(mdm.EnableIceForInternalTransports);
                    this.MediaStreamIdentification = mdm.MediaStreamIdentifier;
                }
            }
            else
            {
                // During renegotiation the bundling decision and the copied properties are left as
                // they were; only an offer triggers the cached-settings hook.
                if (isOffer)
                {
                    // Process settings that were cached when this stream (the newstream) was
                    // disabled.
                    this.ProcessCachedSettings();
                }
            }
        }

        internal void PopulateProperties(MediaDescriptionRequirements requirements)
        {
            requirements.StreamId = this.Id;
            requirements.StreamType = this.Type;
            CoreTransport coreTransport = this.CoreTransportRtp;
            bool useIce = false;
            // Only the RTP transport is consulted; without it LikelyTransportAddress and IcePolicy
            // are left unchanged on the requirements and UseIce stays false.
            if (coreTransport != null)
            {
                requirements.LikelyTransportAddress = this.ObtainLikelyTransportAddress(coreTransport);
                VALMEBEX.IceLink.Ice.Transport transport = coreTransport.IceTransport;
                // UseIce is reported true only when the RTP transport has an ICE transport with
                // ICE turned on.
                if (transport != null && transport.UseIce)
                {
                    useIce = true;
                    requirements.IcePolicy = coreTransport.IceTransport.IcePolicy;
                }
            }
            requirements.UseIce = useIce;
            requirements.LocalIceParameters = this.LocalIceParameters;
            // Passes a snapshot copy of the local candidates, so later additions do not change the
            // requirements.
            requirements.IceCandidates = this.GetLocalCandidates();
            requirements.Disabled = this.Disabled;
            requirements.EncryptionPolicy = this.EncryptionPolicy;
            requirements.SdesPolicy = this.SdesPolicy;
            requirements.DtlsParameters = this.LocalDtlsParameters;
            requirements.UseDtls = UseDtls;
            requirements.UseSdes = UseSdes;
            requirements.EncryptionModes = EncryptionModes;
            requirements.BundlePolicy = BundlePolicy;
            requirements.MediaStreamIdentifier = this.MediaStreamIdentification;
        }

        internal TransportAddress ObtainLikelyTransportAddress(CoreTransport coreTransport)
        {
            Gatherer gatherer = (coreTransport != null) ? coreTransport.Gatherer : null;
            // Fallback address used when there is no gatherer or no default local candidate.
            string ipAddress = "0.0.0.0";
            int port = 9; // set to the discard port, https://tools.ietf.org/html/rfc4317#section-5.1
            if (gatherer != null)
            {
                VALMEBEX.IceLink.Ice.Candidate candidate = gatherer.DefaultLocalCandidate;
                if (candidate != null)
                {
                    ipAddress = candidate.IPAddress;
                    port = candidate.Port;
                }
            }
            return new TransportAddress(ipAddress, port);
        }

        /// <summary>
        /// Applies the same ICE on/off value to both transports, skipping any that are absent or
        /// lack an ICE transport.
        /// </summary>
        private void EnableIceForInternalTransports(bool enable)
        {
            CoreTransport ctRtp = this.CoreTransportRtp;
            CoreTransport ctRtcp = this.CoreTransportRtcp;

            if (ctRtp != null && ctRtp.IceTransport != null)
            {
                ctRtp.IceTransport.UseIce = enable;
            }
            if (ctRtcp != null && ctRtcp.IceTransport != null)
            {
                ctRtcp.IceTransport.UseIce = enable;
            }
        }

        /// <summary>
        /// The base version does nothing; it runs from UpdateProperties only for renegotiation
        /// offers.
        /// </summary>
        protected internal virtual void ProcessCachedSettings()
        {
            // Override in child streams to process settings that may have been cached while disabled.
        }
    }
}
