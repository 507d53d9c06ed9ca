/*
 * Turns SDP media sections into per-stream negotiation state: ICE credentials and role, fallback
 * remote candidates, DTLS role and fingerprint, SDES crypto keys and the chosen encryption mode.
 * CreateSdpMediaDescription builds an outgoing media section from a MediaDescriptionRequirements.
 * ProcessSdpMediaDescription handles each local or remote section. It first lets the base class
 * fix the section's mid, then decides whether the section is bundled. Bundled sections clear the
 * stored state; other sections go through full ICE, DTLS and SDES negotiation. The properties hold
 * results between calls, so a remote description processed earlier (RemoteDtlsParameters,
 * _LocalCryptoAttributes) affects how a later local description is checked.
 */
using System;
using System.Collections.Generic;
using VALMEBEX.IceLink.Ice;
using VALMEBEX.IceLink.Sdp;
using VALMEBEX.IceLink.Sdp.Ice;
using VALMEBEX.IceLink.Sdp.Rtp;
using VALMEBEX.IceLink.Sdp.Sctp;

namespace VALMEBEX.IceLink
{
    internal abstract class MediaDescriptionManager : MediaDescriptionManagerBase
    {
        #region Properties

        #region Ice

        /// <summary>
        /// Set to true when this side creates an offer with ICE. Otherwise it takes the result of
        /// VerifyIceSetup, and it is cleared when a section turns out to be bundled.
        /// </summary>
        public bool EnableIceForInternalTransports { get; private set; }
        /// <summary>
        /// Filled only when a remote, non-bundled section fails the ICE check. It is then built
        /// from the m-line port and the connection address, with the media-level address preferred
        /// over the session-level one.
        /// </summary>
        public Ice.Candidate PrimaryRemoteCandidateFromMLine { get; private set; }
        public Ice.Candidate SecondaryRemoteCandidateFromMLine { get; private set; }
        /// <summary>
        /// Assigned only while processing an offer that is not a renegotiation, so answers keep
        /// whatever role the offer set.
        /// </summary>
        public IceRole IceRole { get; private set; }
        public IceParameters LocalIceParameters { get; private set; }
        public IceParameters RemoteIceParameters { get; private set; }

        #endregion

        public bool Disabled { get; private set; }
        public EncryptionMode EncryptionMode { get; private set; }
        /// <summary>
        /// Decided in ProcessSdpMediaDescription from bundle-only and the BUNDLE groups. When true,
        /// the ICE, candidate and crypto state of this manager is cleared.
        /// </summary>
        public bool Bundled { get; private set; }

        #region Dtls

        public bool UseDtls { get; private set; }
        /// <summary>
        /// Built while processing a remote description with DTLS in use, from the negotiated role
        /// and the remote fingerprint. A later local answer is checked against its role.
        /// </summary>
        public DtlsParameters RemoteDtlsParameters { get; private set; }

        #endregion

        #region Sdes

        public bool UseSdes { get; private set; }
        /// <summary>
        /// Comes from one of three places: generated in CreateSdpMediaDescription, taken from a
        /// local description, or generated from requirements during remote processing when still
        /// null. The bundled path sets both arrays back to null.
        /// </summary>
        private CryptoAttribute[] _LocalCryptoAttributes;
        private CryptoAttribute[] _RemoteCryptoAttributes;

        /// <summary>
        /// Walks the chosen array in order and returns the first attribute with either AES-128
        /// suite (80- or 32-bit tag). Null-cipher suites are skipped, and a null array or no match
        /// gives null, so the four key and salt properties below return null rather than throwing.
        /// </summary>
        private CryptoAttribute ObtainFirstAes128CryptoAttribute(bool local)
        {
            var cryptoAttrs = local ? _LocalCryptoAttributes : _RemoteCryptoAttributes;
            if (cryptoAttrs == null)
            {
                return null;
            }
            foreach (var a in cryptoAttrs)
            {
                if (a.CryptoSuite == CryptoSuite.AesCM128HmacSha180 || a.CryptoSuite == CryptoSuite.AesCm128HmacSha132)
                {
                    return a;
                }
            }
            return null;
        }

        /// <summary>
        /// Key of the first AES-128 local crypto attribute, or null when SDES produced none. The
        /// three properties below work the same way for salts and the remote side.
        /// </summary>
        public DataBuffer LocalCryptoKey
        {
            get
            {
                var c = ObtainFirstAes128CryptoAttribute(true);
                if(c != null)
                {
                    return c.GetKey();
                }
                return null;
            }
        }

        public DataBuffer RemoteCryptoKey
        {
            get
            {
                var c = ObtainFirstAes128CryptoAttribute(false);
                if (c != null)
                {
                    return c.GetKey();
                }
                return null;
            }
        }

        public DataBuffer LocalCryptoSalt
        {
            get
            {
                var c = ObtainFirstAes128CryptoAttribute(true);
                if (c != null)
                {
                    return c.GetSalt();
                }
                return null;
            }
        }

        public DataBuffer RemoteCryptoSalt
        {
            get
            {
                var c = ObtainFirstAes128CryptoAttribute(false);
                if (c != null)
                {
                    return c.GetSalt();
                }
                return null;
            }
        }

        #endregion
        #endregion

        /// <summary>
        /// Counts the existing sections by media type ("audio", "data", "video"; other types are
        /// ignored). It returns the bare type name for the first stream of a type and appends
        /// count+1 for later ones. For example, with one audio section already present, the result
        /// is "audio2". No "audio1" is ever produced. Any stream type other than audio, video or
        /// application throws.
        /// </summary>
        internal static string ObtainNewMid(Message sdpMessage, StreamType streamType)
        {
            int appMediaStreamCount = 0;
            int videoMediaStreamCount = 0;
            int audioMediaStreamCount = 0;
            foreach (var description in sdpMessage.MediaDescriptions)
            {
                string mediaType = description.Media.MediaType;
                if (mediaType == "audio")
                {
                    audioMediaStreamCount++;
                }
                else if (mediaType == "data")
                {
                    appMediaStreamCount++;
                }
                else if (mediaType == "video")
                {
                    videoMediaStreamCount++;
                }
            }

            if (streamType == StreamType.Audio)
            {
                if (audioMediaStreamCount == 0)
                {
                    return "audio";
                }
                return "audio" + (audioMediaStreamCount + 1).ToString();
            }
            else if (streamType == StreamType.Video)
            {
                if (videoMediaStreamCount == 0)
                {
                    return "video";
                }
                return "video" + (videoMediaStreamCount + 1).ToString();
            }
            else if (streamType == StreamType.Application)
            {
                if (appMediaStreamCount == 0)
                {
                    return "data";
                }
                return "data" + (appMediaStreamCount + 1).ToString();
            }
            throw new Exception(string.Format("Unsupported stream type {0}.", streamType.ToString()));
        }

        /// <summary>
        /// The result carries no payload formats or direction. It has only ICE credentials, the
        /// mid, the connection address and port, candidates, and DTLS/SDES attributes. As a side
        /// effect, it resets Disabled, UseDtls, UseSdes, and possibly EncryptionMode and
        /// _LocalCryptoAttributes, from the requirements.
        /// </summary>
        public virtual MediaDescription CreateSdpMediaDescription(MediaDescriptionRequirements requirements, Message sdpMessage, bool isOffer, bool renegotiation)
        {
            MediaDescription result = new MediaDescription(new Sdp.Media());

            bool useIce = requirements.UseIce;
            if (useIce)
            {
                result.AddMediaAttribute(new UfragAttribute(requirements.LocalIceParameters.UsernameFragment));
                result.AddMediaAttribute(new PasswordAttribute(requirements.LocalIceParameters.Password));
                if (isOffer)
                {
                    // Only an offer enables ICE here. For an answer, the flag is decided later by
                    // VerifyIceSetup when descriptions are processed.
                    EnableIceForInternalTransports = true;
                }
            }

            // A caller-supplied identifier wins. Otherwise a fresh mid is derived from the
            // sections already in sdpMessage, so the section must be added to the message after
            // this call for the count to stay correct.
            if(requirements.MediaStreamIdentifier == null)
            {
                var midattr = new MediaStreamIdAttribute(ObtainNewMid(sdpMessage, requirements.StreamType));
                result.AddMediaAttribute(midattr);
            }
            else
            {
                var midattr = new MediaStreamIdAttribute(requirements.MediaStreamIdentifier);
                result.AddMediaAttribute(midattr);
            }

            var likelyTransportAddress = requirements.LikelyTransportAddress;
            var address = likelyTransportAddress.IPAddress;
            var port = likelyTransportAddress.Port;

            result.ConnectionData = new ConnectionData(address);
            // A port of 0 marks the m-line as rejected or disabled. An enabled stream uses the
            // likely transport address port, which defaults to 9 in the requirements.
            result.Media.TransportPort = requirements.Disabled ? 0 : port; //prevent setting to an invalid port number

            Disabled = requirements.Disabled;

            // Every candidate is marked dispatched even when ICE is off, but candidate attributes
            // are written only when ICE is used.
            foreach (var c in requirements.IceCandidates)
            {
                c.Dispatched = true;
                if(useIce)
                {
                    result.AddMediaAttribute(c.SdpCandidateAttribute);
                }
            }

            UseDtls = requirements.UseDtls;
            UseSdes = requirements.UseSdes;

            // A disabled encryption policy overrides both flags, and the SDES policy can only
            // switch SDES off further.
            if(requirements.EncryptionPolicy == EncryptionPolicy.Disabled)
            {
                UseDtls = false; 
                UseSdes = false;
                EncryptionMode = EncryptionMode.Null;
            }

            if(requirements.SdesPolicy == SdesPolicy.Disabled)
            {
                UseSdes = false;
            }

            if(UseDtls)
            {
                var dtlsParameters = requirements.DtlsParameters;
                // Without local DTLS parameters, DTLS is quietly turned off. With parameters but
                // no fingerprint, the method throws instead.
                if(dtlsParameters != null)
                {
                    UseDtls = true;

                    var dtlsparamsFingerprint = dtlsParameters.Fingerprint;
                    if (dtlsparamsFingerprint == null)
                    {
                        throw new Exception(string.Format("Cannot create SDP media description for local stream {0}: stream is setup to use DTLS but the DTLS fingerprint has not been set in local DTLS parameters.", requirements.StreamId));
                    }

                    var fingerprintattr = new FingerprintAttribute(dtlsparamsFingerprint.Algorithm, dtlsparamsFingerprint.Value);
                    result.AddMediaAttribute(fingerprintattr);
                    // An offer in a renegotiation always advertises actpass whatever the
                    // configured role. Otherwise Auto maps to actpass, Client to active and Server
                    // to passive.
                    if (dtlsParameters.Role == DtlsRole.Auto || (isOffer && renegotiation))
                    {
                        result.AddMediaAttribute(new SetupAttribute(Setup.ActPass));
                    }
                    else if (dtlsParameters.Role == DtlsRole.Client)
                    {
                        result.AddMediaAttribute(new SetupAttribute(Setup.Active));
                    }
                    else if (dtlsParameters.Role == DtlsRole.Server)
                    {
                        result.AddMediaAttribute(new SetupAttribute(Setup.Passive));
                    }
                }
                else
                {
                    UseDtls = false;
                }
            }

            if(UseSdes)
            {
                var encryptionModes = requirements.EncryptionModes; 
                if (encryptionModes != null)
                {
                    // Fresh keys are generated on every call, replacing any earlier local
                    // attributes. Nothing is added when EncryptionModes is null.
                    _LocalCryptoAttributes = GenerateCryptoAttributes(encryptionModes);
                    foreach (var cryptoAttribute in _LocalCryptoAttributes)
                    {
                        result.AddMediaAttribute(cryptoAttribute); 
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns whether ICE is in use for this stream, and stores the same value in
        /// EnableIceForInternalTransports. Required with a missing ufrag or password throws, with a
        /// message that depends on which side is missing them. Negotiated gives true only when both
        /// are present. Any other policy gives false.
        /// </summary>
        private bool VerifyIceSetup(MediaDescriptionRequirements requirements, UfragAttribute username, PasswordAttribute password, bool local)
        {
            var combination = requirements.IcePolicy;
            var namePasswordAvailable = password != null && username != null;
            var icesupported = false;
            if (combination == IcePolicy.Required)
            {
                if (!namePasswordAvailable)
                {
                    if(local)
                    {
                        throw new Exception(string.Format("Local IcePolicy is set to Required, but the ice username and password have been removed from the local description effectively disabling support for ICE for stream {0} of type {1}.", requirements.StreamId, requirements.StreamType.ToString()));
                    }
                    else
                    {
                        throw new Exception(string.Format("Local IcePolicy is set to Required, but the remote client does not support ICE for stream {0} of type {1}.", requirements.StreamId, requirements.StreamType.ToString()));
                    }
                }
                else
                {
                    icesupported = true;
                }
            }
            else if (combination == IcePolicy.Negotiated)
            {
                if (!namePasswordAvailable)
                {
                    if(local)
                    {
                        Log.Debug(string.Format("Local client does not support ICE for stream {0} of type {1} because ice-password and username have been removed from description. Ice will be disabled for this stream.", requirements.StreamId, requirements.StreamType.ToString()));
                    }
                    else
                    {
                        Log.Debug(string.Format("Remote client does not support ICE for stream {0} of type {1}. Ice will be disabled for this stream.", requirements.StreamId, requirements.StreamType.ToString()));
                    }
                    icesupported = false;
                }
                else
                {
                    if (!local)
                    {
                        Log.Debug(string.Format("Remote client supports ICE for stream {0} of type {1}. Ice will be enabled for this stream.", requirements.StreamId, requirements.StreamType.ToString()));
                    }
                    icesupported = true;
                }
            }
            else
            {
                icesupported = false;
            }
            EnableIceForInternalTransports = icesupported;
            return icesupported;
        }

        /// <summary>
        /// Runs in a fixed order: ICE check and fallback candidates, then locating fingerprint,
        /// setup and crypto attributes, then upgrading the transport protocol, then, outside
        /// renegotiation, policy checks, DTLS and SDES settlement, ICE role and ICE credentials.
        /// Returns null on success, or an Error describing the first rule that failed.
        /// </summary>
        private Error ProcessSdpMediaDescriptionsForNonBundledMediaSections(bool isLocalDescription, Message sdpMessage, MediaDescription sdpMediaDescription, MediaDescriptionRequirements requirements, UfragAttribute iceUfragAttribute, PasswordAttribute icePasswordAttribute, bool isRenegotiation, bool isOffer)
        {
            // Exceptions thrown here, from VerifyIceSetup or the RTCP port rule below, become an
            // IncompatibleIceSetup error instead of escaping.
            try
            {
                if (isLocalDescription)
                {
                    // For a local description, only the side effect on
                    // EnableIceForInternalTransports and the Required-policy exception matter; the
                    // return value is not used.
                    VerifyIceSetup(requirements, iceUfragAttribute, icePasswordAttribute, true);
                }
                else
                {
                    // A remote peer without ICE is reached through the addresses in its m-line, so
                    // fallback candidates are built from them.
                    if (!VerifyIceSetup(requirements, iceUfragAttribute, icePasswordAttribute, false))
                    {
                        var transportPort = sdpMediaDescription.Media.TransportPort;
                        string connectionaddress = null;
                        if (sdpMediaDescription.ConnectionData != null)
                        {
                            connectionaddress = sdpMediaDescription.ConnectionData.ConnectionAddress;
                        }
                        else if (sdpMessage.ConnectionData != null)
                        {
                            connectionaddress = sdpMessage.ConnectionData.ConnectionAddress;
                        }
                        if (connectionaddress != null)
                        {
                            var foundation = Ice.Candidate.GenerateLocalCandidateFoundation(CandidateType.Unknown, connectionaddress, null, ProtocolType.Unknown);
                            PrimaryRemoteCandidateFromMLine = new Ice.Candidate(null, foundation, ProtocolType.Udp, connectionaddress, transportPort, CandidateType.Unknown);
                        }
                        if (sdpMediaDescription.RtcpAttribute != null)
                        {
                            var connectionAddress2 = sdpMediaDescription.RtcpAttribute.ConnectionAddress;
                            var port2 = sdpMediaDescription.RtcpAttribute.Port;
                            // An a=rtcp attribute gives the secondary candidate only when its
                            // address or port differs from the primary. If both match, no
                            // secondary candidate is set.
                            if (connectionaddress != connectionAddress2 || transportPort != port2)
                            {
                                var foundation = Ice.Candidate.GenerateLocalCandidateFoundation(CandidateType.Unknown, connectionAddress2, null, ProtocolType.Unknown);
                                SecondaryRemoteCandidateFromMLine = new Ice.Candidate(null, foundation, ProtocolType.Udp, connectionAddress2, port2, CandidateType.Unknown);
                            }
                        }
                        else
                        {
                            // With no a=rtcp line, the RTCP port is derived from the RTP port: 9
                            // stays 9, 1024 through 65534 becomes port+1 (for example, 5004 gives
                            // 5005), 0 stays 0. Any other value throws.
                            int secondaryTransportPort = 0;
                            if (transportPort == 9)
                            {
                                //port 9 indicates default transport port is to be used for rtcp mux or secondary candidate
                                secondaryTransportPort = 9;
                            }
                            else if (transportPort > 1023 && transportPort < 65535)
                            {
                                secondaryTransportPort = transportPort + 1;
                            }
                            else if (transportPort != 0)
                            {
                                throw new Exception("SDP description contains invalid port assignment for the default primary (RTP) candidate. Cannot identify the port for the default candidate for the secondary (RTCP) component.");
                            }
                            var foundation = Ice.Candidate.GenerateLocalCandidateFoundation(CandidateType.Unknown, connectionaddress, null, ProtocolType.Unknown);
                            SecondaryRemoteCandidateFromMLine = new Ice.Candidate(null, foundation, ProtocolType.Udp, connectionaddress, secondaryTransportPort, CandidateType.Unknown);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                return new Error(ErrorCode.IncompatibleIceSetup, ex);
            }

            //GET SDP DTLS/SRTP NEGOCITATION PARAMETERS

            FingerprintAttribute dtlsFingerprint = sdpMediaDescription.FingerprintAttribute;
            // Media-level attributes take precedence, and the session-level ones are used only
            // when the media section has none.
            if (dtlsFingerprint == null)
            {
                dtlsFingerprint = sdpMessage.GetSessionLevelFingerprintAttribute();
            }

            SetupAttribute dtlsRoleInfo = sdpMediaDescription.SetupAttribute;
            if (dtlsRoleInfo == null)
            {
                dtlsRoleInfo = sdpMessage.GetSessionLevelSetupAttribute();
            }

            CryptoAttribute[] cryptos = sdpMediaDescription.CryptoAttributes;
            if (cryptos == null)
            {
                cryptos = sdpMessage.GetSessionLevelCryptoAttributes();
            }

            // Any fingerprint or non-empty crypto list forces an encryption-capable protocol name
            // into the description. Data sections are switched to DTLS/SCTP, and plain RTP
            // profiles to their secure forms (AVPF to SAVPF, AVP to SAVP). Other unencrypted RTP
            // profiles are left unchanged.
            if(dtlsFingerprint != null || (cryptos != null && cryptos.Length > 0))
            {
                //ensure encryption compatible transport protocol is used before continuting
                var protocol = sdpMediaDescription.Media.TransportProtocol;
                if (requirements.StreamType == StreamType.Application)
                {
                    if (!Sdp.Sctp.Media.SupportsEncryption(protocol))
                    {
                        sdpMediaDescription.Media.TransportProtocol = Sdp.Sctp.Media.DtlsSctpTransportProtocol;
                    }
                }
                else
                {
                    if (!Sdp.Rtp.Media.SupportsEncryption(protocol))
                    {
                        if (sdpMediaDescription.Media.TransportProtocol == Sdp.Rtp.Media.RtpAvpfTransportProtocol)
                        {
                            sdpMediaDescription.Media.TransportProtocol = Sdp.Rtp.Media.RtpSavpfTransportProtocol;
                        }
                        else if (sdpMediaDescription.Media.TransportProtocol == Sdp.Rtp.Media.RtpAvpTransportProtocol)
                        {
                            sdpMediaDescription.Media.TransportProtocol = Sdp.Rtp.Media.RtpSavpTransportProtocol;
                        }
                    }
                }
            }

            // On renegotiation, everything below is skipped, so the earlier encryption mode, DTLS
            // parameters, ICE role and ICE credentials stay as they were.
            if(!isRenegotiation)
            {
                //APPLY USER PREFERENCES

                var protocol = sdpMediaDescription.Media.TransportProtocol;
                var allowEncryption = requirements.StreamType == StreamType.Application ? Sdp.Sctp.Media.SupportsEncryption(protocol) : Sdp.Rtp.Media.SupportsEncryption(protocol);
                // Policy is enforced only against the remote description. Negotiated falls back to
                // no DTLS and the Null mode, while Required returns a StreamEncryptionMismatch
                // error.
                if (!isLocalDescription && requirements.EncryptionPolicy != EncryptionPolicy.Disabled)
                {
                    if (requirements.EncryptionPolicy == EncryptionPolicy.Negotiated)
                    {
                        if (!allowEncryption)
                        {
                            Log.Debug(string.Format("Remote peer does not support encryption for stream {0}. Disabling encryption support locally.", requirements.StreamId));
                            UseDtls = false;
                            EncryptionMode = EncryptionMode.Null;
                        }
                    }
                    else if (requirements.EncryptionPolicy == EncryptionPolicy.Required)
                    {
                        if (!allowEncryption)
                        {
                            Log.Debug(string.Format("Remote peer does not support encryption for stream {0}. Local policy is set to Require. Cannot proceed.", requirements.StreamId));
                            return new Error(ErrorCode.StreamEncryptionMismatch, new Exception(string.Format("Remote peer does not support encryption for stream {0}. Local policy is set to Require.Cannot proceed.", requirements.StreamId)));
                        }
                    }
                }

                //EXTRACT & INCORPORATE SDP PARAMETERS

                //save use dtls from configuration which may or may not have taken into account the remote peer
                var usedtls1 = UseDtls;

                //finalize use dtls value
                UseDtls = dtlsFingerprint != null && UseDtls;

                // DTLS stays on only if a fingerprint is present. An answerer applying its own
                // local description must not change that outcome, or a LocalDescriptionError is
                // returned.
                if (usedtls1 != UseDtls && !isOffer && isLocalDescription)
                {
                    return new Error(ErrorCode.LocalDescriptionError, new Exception("The endpoint in answering mode attempted to modify encryption algorithm in the local session description."));
                }
                
                // The offerer controls ICE. A local offer makes this side Controlling, and a
                // remote offer makes it Controlled.
                if(isOffer)
                {
                    if (isLocalDescription)
                    {
                        IceRole = IceRole.Controlling;
                    }
                    else
                    {
                        IceRole = IceRole.Controlled;
                    }
                }

                // For a local description, the crypto attributes found in it become the local set,
                // which may be null. Its setup attribute is checked against the offer/answer
                // rules.
                if (isLocalDescription)
                {
                    _LocalCryptoAttributes = cryptos;
                    if (dtlsRoleInfo != null)
                    {
                        if (isOffer && dtlsRoleInfo.Setup != Setup.ActPass)
                        {
                            return new Error(ErrorCode.LocalDescriptionError, new Exception("The endpoint that is the offerer MUST use the setup attribute value of setup:actpass"));
                        }
                        if (!isOffer && dtlsRoleInfo.Setup == Setup.ActPass)
                        {
                            return new Error(ErrorCode.LocalDescriptionError, new Exception("The endpoint that is the answerer MUST use either a setup attribute value of setup:active or setup:passive"));
                        }
                        // Compares against RemoteDtlsParameters recorded when the remote offer was
                        // processed. An answer whose setup value maps to the same DTLS role
                        // already recorded there is rejected.
                        if (!isOffer && ((dtlsRoleInfo.Setup == Setup.Passive && RemoteDtlsParameters.Role == DtlsRole.Server) || (dtlsRoleInfo.Setup == Setup.Active && RemoteDtlsParameters.Role == DtlsRole.Client)))
                        {
                            return new Error(ErrorCode.LocalDescriptionError, new Exception("The endpoint that is the answerer attempted to modify local Dtls role that has already been negotiated with the offerer"));
                        }
                    }
                }
                else
                {
                    // A missing remote crypto list is normalised to an empty array so the loop
                    // below runs zero times.
                    _RemoteCryptoAttributes = cryptos;
                    if (_RemoteCryptoAttributes == null)
                    {
                        _RemoteCryptoAttributes = new CryptoAttribute[] { };
                    }
                    if (_LocalCryptoAttributes == null)
                    {
                        _LocalCryptoAttributes = GenerateCryptoAttributes(requirements.EncryptionModes);
                    }

                    //get overlapping encryption modes
                    var overlapping = new List<EncryptionMode>();
                    // Collects the remote modes in the order the remote lists them. Unknown suites
                    // are ignored, and the local attributes take no part in this selection.
                    foreach (var remoteCryptoAttribute in _RemoteCryptoAttributes)
                    {
                        if (remoteCryptoAttribute.CryptoSuite == CryptoSuite.AesCM128HmacSha180)
                        {
                            overlapping.Add(EncryptionMode.Aes128Strong);
                        }
                        else if (remoteCryptoAttribute.CryptoSuite == CryptoSuite.AesCm128HmacSha132)
                        {
                            overlapping.Add(EncryptionMode.Aes128Weak);
                        }
                        else if (remoteCryptoAttribute.CryptoSuite == CryptoSuite.NullHmacSha180)
                        {
                            overlapping.Add(EncryptionMode.NullStrong);
                        }
                        else if (remoteCryptoAttribute.CryptoSuite == CryptoSuite.NullHmacSha132)
                        {
                            overlapping.Add(EncryptionMode.NullWeak);
                        }
                        foreach (var localCryptoAttribute in _LocalCryptoAttributes)
                        {
                            if (ReferenceEquals(remoteCryptoAttribute, localCryptoAttribute)) {
                                localCryptoAttribute.Tag = remoteCryptoAttribute.Tag;
                            }
                        }
                    }

                    // Remote setup maps as active to Client and passive to Server. Actpass or a
                    // missing setup attribute leaves Auto for the local DTLS parameters to
                    // resolve.
                    DtlsRole role = DtlsRole.Auto;
                    if (dtlsRoleInfo != null)
                    {
                        if (dtlsRoleInfo.Setup == Setup.Active)
                        {
                            role = DtlsRole.Client;
                        }
                        else if (dtlsRoleInfo.Setup == Setup.Passive)
                        {
                            role = DtlsRole.Server;
                        }
                    }

                    var mode = new List<EncryptionMode>();
                    if(requirements.EncryptionPolicy != EncryptionPolicy.Disabled)
                    {
                        if (UseDtls)
                        {
                            // Negotiate turns the remote role into the role stored here, and only
                            // the remote fingerprint's hash function and value are kept.
                            role = requirements.DtlsParameters.Negotiate(role);
                            var fprints = new DtlsFingerprint[] { new DtlsFingerprint(dtlsFingerprint.HashFunction, dtlsFingerprint.Fingerprint) };
                            RemoteDtlsParameters = new DtlsParameters(role, fprints);
                        }
                        else
                        {
                            // Without DTLS, a remote side that offered no known suite is treated
                            // as offering Null, so a local list containing Null can still match.
                            if (overlapping.Count == 0)
                            {
                                overlapping.Add(EncryptionMode.Null);
                            }
                        }
                        // Keeps the remote modes, in remote order, that also appear in the local
                        // EncryptionModes. For example, remote [Aes128Weak, Aes128Strong] with
                        // local [Aes128Strong] gives [Aes128Strong].
                        foreach (var o in overlapping)
                        {
                            foreach (var m in requirements.EncryptionModes)
                            {
                                if (o == m)
                                {
                                    mode.Add(o);
                                    break;
                                }
                            }
                        }
                    }

                    //ensure accurate encryption mode is set
                    if (mode.Count == 0)
                    {
                        mode.Add(EncryptionMode.Null);
                    }
                    // DTLS always fixes the mode to Aes128Strong. Otherwise the first matching
                    // mode is used, or Null when nothing matched.
                    EncryptionMode = UseDtls ? EncryptionMode.Aes128Strong : mode[0];
                }

                // A missing ufrag becomes an empty string while a missing password stays null.
                // This overwrites the LocalIceParameters copied from the requirements earlier in
                // ProcessSdpMediaDescription.
                string rufrag = string.Empty;
                string rpwd = null;

                if (iceUfragAttribute != null)
                {
                    rufrag = iceUfragAttribute.Ufrag;
                }

                if (icePasswordAttribute != null)
                {
                    rpwd = icePasswordAttribute.Password;
                }

                if (isLocalDescription)
                {
                    LocalIceParameters = new IceParameters(rufrag, rpwd);
                }
                else
                {
                    RemoteIceParameters = new IceParameters(rufrag, rpwd);
                }
            }
            return null;
        }

        /// <summary>
        /// A bundled section uses the transport of its group's first section, so all per-section
        /// ICE, candidate and SDES state is cleared and success is returned.
        /// </summary>
        private Error ProcessSdpMediaDescriptionsForBundledMediaSections()
        {
            //Any attributes/parameters that were captured during processsing have been cleaned up, since they belong to the non-bundled media that was negotiated prior to the current bundled media section.
            EnableIceForInternalTransports = false;
            PrimaryRemoteCandidateFromMLine = null;
            SecondaryRemoteCandidateFromMLine = null;
            _RemoteCryptoAttributes = null;
            _LocalCryptoAttributes = null;
            LocalIceParameters = null;
            RemoteIceParameters = null;
            return null;
        }

        //merged between request and reply
        public override Error ProcessSdpMediaDescription(MediaDescriptionRequirementsBase mediaRequirements, Message sdpMessage, int index, bool isLocalDescription, bool isRenegotiation, bool isOffer)
        {
            MediaDescriptionRequirements requirements = (MediaDescriptionRequirements)mediaRequirements;
            var sdpMediaDescription = sdpMessage.MediaDescriptions[index];
            // A disabled requirement always ends processing. A port of 0 on a non-bundle-only
            // section is accepted only if the session or media direction is inactive. Otherwise
            // the stream is marked disabled and a StreamDisabled error is returned.
            if ((sdpMediaDescription.Media.TransportPort == 0 && sdpMediaDescription.BundleOnly == false) || requirements.Disabled == true)
            {
                // If peer (remote or local) disabled the stream by setting transport port to 0 or is lite then ensure media direction is also set to inactive. If it isn't this is unexpected and connection should be aborted.
                var sessiondirection = sdpMessage.GetSessionLevelDirection();
                var mediadirection = sdpMediaDescription.StreamDirection;
                if (
                    (requirements.Disabled == true) ||
                    ((sessiondirection != StreamDirection.Inactive) && (mediadirection != StreamDirection.Inactive))
                    )
                {
                    requirements.Disabled = true;
                    return new Error(ErrorCode.StreamDisabled, new Exception(string.Format("{0} peer rejected session offer.", isLocalDescription ? "Local" : "Remote")));
                }
            }

            // Must run before the bundle-group search, because it adds a mid attribute when the
            // section has none, and that search reads the mid.
            base.ProcessSdpMediaDescription(mediaRequirements, sdpMessage, index, isLocalDescription, isRenegotiation, isOffer);

            // These flags are reset from the requirements on every call, replacing the values
            // CreateSdpMediaDescription may have left.
            UseDtls = requirements.UseDtls;
            UseSdes = requirements.UseSdes;
            if (requirements.EncryptionPolicy == EncryptionPolicy.Disabled)
            {
                UseDtls = false;
                UseSdes = false;
            }

            LocalIceParameters = requirements.LocalIceParameters;
            //perform processing related to negotiating, finalizing, and validating media description parameters with the peer
            var iceUfragAttribute = sdpMediaDescription.IceUfragAttribute;
            if (iceUfragAttribute == null)
            {
                iceUfragAttribute = sdpMessage.GetSessionLevelIceUfragAttribute();
            }
            var icePasswordAttribute = sdpMediaDescription.IcePasswordAttribute;
            if (icePasswordAttribute == null)
            {
                icePasswordAttribute = sdpMessage.GetSessionLevelIcePasswordAttribute();
            }

            // Bundle-only sections are bundled unless the policy disables bundling. Other sections
            // are bundled only through a BUNDLE group.
            Bundled = sdpMediaDescription.BundleOnly && requirements.BundlePolicy != BundlePolicy.Disabled;
            int i = 0;
            bool isPrimaryBundleMediaStream = false;
            if (!Bundled)
            {
                // Stops at the first group entry whose mid matches this section. The first mid of
                // a group is the primary stream and is never bundled.
                for (; i < sdpMessage.BundleGroups.Length && (!Bundled && !isPrimaryBundleMediaStream); i++)
                {
                    var mids = sdpMessage.BundleGroups[i].Mids;
                    for (var j = 0; j < mids.Length && (!Bundled && !isPrimaryBundleMediaStream); j++)
                    {
                        var mediaID = sdpMediaDescription.GetMediaStreamIdentifierAttribute();
                        if (mids[j] == mediaID.IdentificationTag)
                        {
                            if (j != 0)
                            {
                                // A later group entry is bundled under MaxBundle. Under
                                // MaxCompatibility, it is bundled in every case except this side's
                                // own offer. For example, mids [audio, video] with
                                // MaxCompatibility: "video" in a remote offer is bundled, but in a
                                // local offer it is not.
                                Bundled = requirements.BundlePolicy == BundlePolicy.MaxBundle || (requirements.BundlePolicy == BundlePolicy.MaxCompatibility && (isOffer && isLocalDescription) == false);
                            }
                            else
                            {
                                isPrimaryBundleMediaStream = true;
                            }
                        }
                    }
                }
            }
            if (Bundled)
            {
                return ProcessSdpMediaDescriptionsForBundledMediaSections();
            }
            else
            {
                return ProcessSdpMediaDescriptionsForNonBundledMediaSections(isLocalDescription, sdpMessage, sdpMediaDescription, requirements, iceUfragAttribute, icePasswordAttribute, isRenegotiation, isOffer);
            }
        }

        /// <summary>
        /// Produces one attribute per AES-128 or null-cipher mode, in the given order, and skips
        /// the Null mode. Every attribute gets tag 1, and a null array throws when iterated.
        /// </summary>
        internal static CryptoAttribute[] GenerateCryptoAttributes(EncryptionMode[] encryptionModes)
        {
            List<CryptoAttribute> cryptoAttributes = new List<CryptoAttribute>();
            foreach(var encryptionMode in encryptionModes)
            {
                if (encryptionMode == EncryptionMode.Aes128Strong || encryptionMode == EncryptionMode.Aes128Weak || encryptionMode == EncryptionMode.NullStrong || encryptionMode == EncryptionMode.NullWeak)
                {
                    // Key and salt come from separate generated ids read as hex, with the salt cut
                    // to its first 14 bytes.
                    var masterKey = BitAssistant.GetHexBytes(Utility.GenerateId());
                    byte[] masterSalt = BitAssistant.SubArray(BitAssistant.GetHexBytes(Utility.GenerateId()), 0, 14);
                    var cryptoSuite = CryptoSuite.GetCryptoSuite(encryptionMode);
                    cryptoAttributes.Add(new CryptoAttribute(1, cryptoSuite).SetKeySalt(masterKey, masterSalt));
                }
            }
            return cryptoAttributes.ToArray();
        }
    }
}
