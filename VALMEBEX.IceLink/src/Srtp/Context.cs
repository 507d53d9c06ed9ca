/*
 * Protects and unprotects RTP and RTCP, using keys derived in the constructor from the local
 * master key and salt for sending and the remote ones for receiving. EncryptRtp and DecryptRtp map
 * each 16-bit sequence number to a packet index through a per-direction rollover counter, run AES
 * counter mode on the payload when the profile has a cipher, and add or check a truncated
 * HMAC-SHA1 tag over the packet plus that counter. EncryptRtcp joins a compound packet, encrypts
 * it past byte 8 and appends an index and tag; DecryptRtcp reverses this in place. Destroy waits
 * for calls in flight, then clears the counters.
 */
namespace VALMEBEX.IceLink.Srtp
{
    /// <summary>
    /// Holds the symmetric keys, salts, and packet counters needed to protect (via encryption and authentication) RTP and RTCP packets.
    /// </summary>
    internal class Context
    {
        /* Properties */

        #region
        private string _Id = Utility.GenerateId();

        /// <summary>
        /// The ID.
        /// </summary>
        public string Id
        {
            // The value is created along with the instance and has no setter.
            get
            {
                return _Id;
            }
        }
        #endregion

        #region
        private long _LocalSynchronizationSource = -1;
        
        /// <summary>
        /// The local synchronization source.
        /// </summary>
        public long LocalSynchronizationSource
        {
            get
            {
                return _LocalSynchronizationSource;
            }
            set
            {
                _LocalSynchronizationSource = value;
            }
        }
        #endregion

        #region
        private long _RemoteSynchronizationSource = -1;

        /// <summary>
        /// The remote synchronization source.
        /// </summary>
        public long RemoteSynchronizationSource
        {
            get
            {
                return _RemoteSynchronizationSource;
            }
            set
            {
                _RemoteSynchronizationSource = value;
            }
        }
        #endregion

        #region
        /// <summary>
        /// Null when the context is disabled, because the constructor returns before storing it;
        /// the same holds for the four key and salt fields below.
        /// </summary>
        private string _ProtectionProfile;

        /// <summary>
        /// The protection profile.
        /// </summary>
        public string ProtectionProfile
        {
            get
            {
                return _ProtectionProfile;
            }
        }
        #endregion

        #region
        private DataBuffer _LocalKey;

        /// <summary>
        /// The local key.
        /// </summary>
        public DataBuffer LocalKey
        {
            get
            {
                return _LocalKey;
            }
        }
        #endregion

        #region
        private DataBuffer _LocalSalt;

        /// <summary>
        /// The local salt.
        /// </summary>
        public DataBuffer LocalSalt
        {
            get
            {
                return _LocalSalt;
            }
        }
        #endregion

        #region
        private DataBuffer _RemoteKey;

        /// <summary>
        /// The remote key.
        /// </summary>
        public DataBuffer RemoteKey
        {
            get
            {
                return _RemoteKey;
            }
        }
        #endregion

        #region
        private DataBuffer _RemoteSalt;

        /// <summary>
        /// The remote salt.
        /// </summary>
        public DataBuffer RemoteSalt
        {
            get
            {
                return _RemoteSalt;
            }
        }
        #endregion

        #region

        /// <summary>
        /// True to disable SRTP encryption. Used when a client attempts to talk to a server that does not support SRTP. In this
        /// case the data is passed along unencrypted.
        /// </summary>
        public bool Disabled
        {
            // Set only by the constructor when the profile is null; the encrypt and decrypt
            // methods then copy or parse data with no tag and no cipher.
            get; private set;
        }
        #endregion

        /* Private Methods */

        private int GetRtcpEncryptionPacketIndex()
        {
            // Post-increment, so the first RTCP packet gets index 0, then 1, 2 and so on, for the
            // life of the context.
            return _SrtcpIndex++;
        }

        /// <summary>
        /// Gets the next RTP encryption packet index. Also returns the roc.
        /// </summary>
        public long GetRtpEncryptionPacketIndex(int sequenceNumber, out long roc)
        {
            // The first packet only records its sequence number and uses the current rollover
            // counter, which starts at 0, so its index equals its sequence number.
            if (_RtpEncryptionHighestSequenceNumber == -1)
            {
                _RtpEncryptionHighestSequenceNumber = sequenceNumber;
                roc = _RtpEncryptionRoc;
                return sequenceNumber;
            }
            else
            {
                long rocToUse;
                // Below the midpoint 32768, a number more than half the range ahead is taken as a
                // late packet from before the last wrap: with highest 10 and counter 1, sequence
                // 65000 gets counter 0 and index 65000, and the stored state is left alone.
                if (_RtpEncryptionHighestSequenceNumber < 32768)
                {
                    if ((sequenceNumber - _RtpEncryptionHighestSequenceNumber) > 32768)
                    {
                        rocToUse = (_RtpEncryptionRoc - 1) % 4294967296;
                    }
                    else
                    {
                        rocToUse = _RtpEncryptionRoc;
                        // In-window packets can only raise the highest number, so a reordered
                        // older packet does not move it back.
                        _RtpEncryptionHighestSequenceNumber = MathAssistant.Max(_RtpEncryptionHighestSequenceNumber, sequenceNumber);
                    }
                }
                else
                {
                    // At or above the midpoint, a number more than half the range behind means the
                    // sequence wrapped: with highest 65530 and counter 0, sequence 5 gives counter
                    // 1 and index 65541, and the new counter and highest number are stored.
                    if ((_RtpEncryptionHighestSequenceNumber - 32768) > sequenceNumber)
                    {
                        rocToUse = (_RtpEncryptionRoc + 1) % 4294967296;
                        _RtpEncryptionHighestSequenceNumber = sequenceNumber;
                        _RtpEncryptionRoc = rocToUse;
                    }
                    else
                    {
                        rocToUse = _RtpEncryptionRoc;
                        _RtpEncryptionHighestSequenceNumber = MathAssistant.Max(_RtpEncryptionHighestSequenceNumber, sequenceNumber);
                    }
                }

                roc = rocToUse;
                // The sequence number forms the low 16 bits and the rollover counter the part
                // above; the cast to long keeps the product from overflowing int.
                return (((long)65536 * rocToUse) + sequenceNumber);
            }
        }

        /// <summary>
        /// Gets the next RTP decryption packet index.
        /// </summary>
        public long GetRtpDecryptionPacketIndex(int sequenceNumber)
        {
            // Discards the counter for callers that need only the index.
            long roc = 0;
            return GetRtpDecryptionPacketIndex(sequenceNumber, out roc);
        }

        /// <summary>
        /// Gets the next RTP decryption packet index. Also returns the roc.
        /// </summary>
        public long GetRtpDecryptionPacketIndex(int sequenceNumber, out long roc)
        {
            // Mirrors GetRtpEncryptionPacketIndex with its own highest number and counter, so
            // receive-side estimates never touch the send side; DecryptRtp may restore both fields
            // afterward when every tag check fails.
            if (_RtpDecryptionHighestSequenceNumber == -1)
            {
                _RtpDecryptionHighestSequenceNumber = sequenceNumber;
                roc = _RtpDecryptionRoc;
                return sequenceNumber;
            }
            else
            {
                long rocToUse;
                if (_RtpDecryptionHighestSequenceNumber < 32768)
                {
                    if ((sequenceNumber - _RtpDecryptionHighestSequenceNumber) > 32768)
                    {
                        rocToUse = (_RtpDecryptionRoc - 1) % 4294967296;
                    }
                    else
                    {
                        rocToUse = _RtpDecryptionRoc;
                        _RtpDecryptionHighestSequenceNumber = MathAssistant.Max(_RtpDecryptionHighestSequenceNumber, sequenceNumber);
                    }
                }
                else
                {
                    if ((_RtpDecryptionHighestSequenceNumber - 32768) > sequenceNumber)
                    {
                        rocToUse = (_RtpDecryptionRoc + 1) % 4294967296;
                        _RtpDecryptionHighestSequenceNumber = sequenceNumber;
                        _RtpDecryptionRoc = rocToUse;
                    }
                    else
                    {
                        rocToUse = _RtpDecryptionRoc;
                        _RtpDecryptionHighestSequenceNumber = MathAssistant.Max(_RtpDecryptionHighestSequenceNumber, sequenceNumber);
                    }
                }

                roc = rocToUse;
                return (((long)65536 * rocToUse) + sequenceNumber);
            }
        }

        /* Private Variables */

        #region
        private static IDataBufferPool _DataBufferPool = DataBufferPool.GetTracer(typeof(Context));
        #endregion

        #region
        private static ILog _log = Log.GetLogger(typeof(Context));
        #endregion

        #region
        /// <summary>
        /// Created only for the two AES profiles; with any other profile it stays null and payloads
        /// are copied unencrypted but still tagged.
        /// </summary>
        private VALMEBEX.IceLink.Aes.Counter _RtpEncryptionCounter;
        #endregion

        #region
        private VALMEBEX.IceLink.Aes.Counter _RtpDecryptionCounter;
        #endregion

        #region
        private MacContext _RtpEncryptionMacContext;
        #endregion

        #region
        private MacContext _RtpDecryptionMacContext;
        #endregion

        #region
        /// <summary>
        /// Tag length in bytes for RTP, 4 for the profiles ending in 32 and 10 otherwise; RTCP
        /// always uses 10.
        /// </summary>
        private int _RtpIntegritySize;
        #endregion

        #region
        private VALMEBEX.IceLink.Aes.Counter _RtcpEncryption;
        #endregion

        #region
        private VALMEBEX.IceLink.Aes.Counter _RtcpDecryption;
        #endregion

        #region
        private MacContext _RtcpEncryptionMacContext;
        #endregion

        #region
        private MacContext _RtcpDecryptionMacContext;
        #endregion

        #region
        private int _RtcpIntegritySize;
        #endregion

        #region

        /// <summary>
        /// Sequence number for correct ROC estimation
        /// </summary>
        private int _RtpEncryptionHighestSequenceNumber = -1;
        #endregion

        #region

        /// <summary>
        /// Sequence number for correct ROC estimation
        /// </summary>
        private int _RtpDecryptionHighestSequenceNumber = -1;
        #endregion

        #region
        /// <summary>
        /// Both counters start at 0 and change only in the packet index methods and in the recovery
        /// paths of DecryptRtp.
        /// </summary>
        private long _RtpEncryptionRoc;
        #endregion

        #region
        private long _RtpDecryptionRoc;
        #endregion

        #region 
        private int _SrtcpIndex;
        #endregion

        #region
        /// <summary>
        /// Each label asks a master counter for a separate derived value, so the RTP and RTCP keys,
        /// auth keys and salts all differ though drawn from one master key and salt.
        /// </summary>
        private static byte _RtpKeyLabel = 0;
        #endregion

        #region
        private static byte _RtpAuthLabel = 1;
        #endregion

        #region
        private static byte _RtpSaltLabel = 2;
        #endregion

        #region
        private static byte _RtcpKeyLabel = 3;
        #endregion

        #region 
        private static byte _RtcpAuthLabel = 4;
        #endregion

        #region
        private static byte _RtcpSaltLabel = 5;
        #endregion

        #region
        /// <summary>
        /// Set by Destroy and never reset, so every protect and unprotect call after it returns
        /// null.
        /// </summary>
        private volatile bool _Clearing;
        #endregion

        #region
        /// <summary>
        /// Each of these four flags is true while its method is inside the protected section;
        /// Destroy spins until all four are false before clearing counters.
        /// </summary>
        private volatile bool _EncryptingRtp;
        #endregion

        #region
        private volatile bool _EncryptingRtcp;
        #endregion

        #region
        private volatile bool _DecryptingRtp;
        #endregion

        #region
        private volatile bool _DecryptingRtcp;
        #endregion

        /* Constructors */

        /// <summary>
        /// Initializes the <see cref="VALMEBEX.IceLink.Srtp.Context"/>  using the supplied parameters.
        /// </summary>
        /// <param name="protectionProfile">The protection profile.</param>
        /// <param name="localKey">The local key.</param>
        /// <param name="localSalt">The local salt.</param>
        /// <param name="remoteKey">The remote key.</param>
        /// <param name="remoteSalt">The remote salt.</param>
        public Context(string protectionProfile, DataBuffer localKey, DataBuffer localSalt, DataBuffer remoteKey, DataBuffer remoteSalt)
        {
            //for some text messages the remote peer will send no protection parameters. in this case, we just take
            //that to mean that encryption is disabled and disable SRTP data flow. otherwise data will not flow because
            //data will be encrypted on our end despite not being able to encrypt on the other end.
            if (protectionProfile == null)
            {
                // With no profile, keys, counters and MAC contexts all stay null, and the methods
                // pass data through unprotected.
                Disabled = true;
                return;
            }

            _ProtectionProfile = protectionProfile;

            _LocalKey = localKey;
            _LocalSalt = localSalt;
            _RemoteKey = remoteKey;
            _RemoteSalt = remoteSalt;

            // These master counters only derive the session material below and are cleared at the
            // end; the local pair serves sending and the remote pair receiving.
            VALMEBEX.IceLink.Aes.Counter encryptionCounterMaster = new VALMEBEX.IceLink.Aes.Counter(localKey, localSalt, 0);
            VALMEBEX.IceLink.Aes.Counter decryptionCounterMaster = new VALMEBEX.IceLink.Aes.Counter(remoteKey, remoteSalt, 0);

            #region RTP and RTCP

            // Only the two AES profiles get cipher counters; any other non-null string, the NULL
            // profiles included, leaves them null so payloads stay plaintext.
            if (protectionProfile == VALMEBEX.IceLink.Srtp.ProtectionProfile.Aes128CmHmacSha132ProtectionProfileString
                || protectionProfile == VALMEBEX.IceLink.Srtp.ProtectionProfile.Aes128CmHmacSha180ProtectionProfileString)
            {
                // Each direction gets a 16-byte session key and 14-byte session salt per stream
                // type, which seed that stream's own AES counter.
                DataBuffer rtpEncryptionKey = encryptionCounterMaster.Generate(_RtpKeyLabel, 16);
                DataBuffer rtpEncryptionSalt = encryptionCounterMaster.Generate(_RtpSaltLabel, 14);
                _RtpEncryptionCounter = new VALMEBEX.IceLink.Aes.Counter(rtpEncryptionKey, rtpEncryptionSalt, 2048);

                DataBuffer rtcpEncryptionKey = encryptionCounterMaster.Generate(_RtcpKeyLabel, 16);
                DataBuffer rtcpEncryptionSalt = encryptionCounterMaster.Generate(_RtcpSaltLabel, 14);
                _RtcpEncryption = new VALMEBEX.IceLink.Aes.Counter(rtcpEncryptionKey, rtcpEncryptionSalt, 2048);

                DataBuffer rtpDecryptionKey = decryptionCounterMaster.Generate(_RtpKeyLabel, 16);
                DataBuffer rtpDecryptionSalt = decryptionCounterMaster.Generate(_RtpSaltLabel, 14);
                _RtpDecryptionCounter = new VALMEBEX.IceLink.Aes.Counter(rtpDecryptionKey, rtpDecryptionSalt, 2048);

                DataBuffer rtcpDecryptionKey = decryptionCounterMaster.Generate(_RtcpKeyLabel, 16);
                DataBuffer rtcpDecryptionSalt = decryptionCounterMaster.Generate(_RtcpSaltLabel, 14);
                _RtcpDecryption = new VALMEBEX.IceLink.Aes.Counter(rtcpDecryptionKey, rtcpDecryptionSalt, 2048);
            }

            // Authentication keys of 20 bytes are derived for every non-null profile, so each
            // packet is tagged with HMAC-SHA1 even without a cipher.
            DataBuffer rtpEncryptionAuthKey = encryptionCounterMaster.Generate(_RtpAuthLabel, 20);
            _RtpEncryptionMacContext = new MacContext(MacType.HmacSha1, rtpEncryptionAuthKey);
            DataBuffer rtcpEncryptionAuthKey = encryptionCounterMaster.Generate(_RtcpAuthLabel, 20);
            _RtcpEncryptionMacContext = new MacContext(MacType.HmacSha1, rtcpEncryptionAuthKey);

            DataBuffer rtpDecryptionAuthKey = decryptionCounterMaster.Generate(_RtpAuthLabel, 20);
            _RtpDecryptionMacContext = new MacContext(MacType.HmacSha1, rtpDecryptionAuthKey);
            DataBuffer rtcpDecryptionAuthKey = decryptionCounterMaster.Generate(_RtcpAuthLabel, 20);
            _RtcpDecryptionMacContext = new MacContext(MacType.HmacSha1, rtcpDecryptionAuthKey);

            // Only profiles ending in 32 use a 4-byte RTP tag; the 80 profiles and any unknown
            // string use 10.
            if (protectionProfile == VALMEBEX.IceLink.Srtp.ProtectionProfile.Aes128CmHmacSha132ProtectionProfileString
                || protectionProfile == VALMEBEX.IceLink.Srtp.ProtectionProfile.NullHmacSha132ProtectionProfileString)
            {
                _RtpIntegritySize = 4;
            }
            else
            {
                _RtpIntegritySize = 10;
            }
            _RtcpIntegritySize = 10;

            #endregion

            // After this only the derived session values are used; the stored master keys and
            // salts remain in their fields.
            decryptionCounterMaster.Clear();
            encryptionCounterMaster.Clear();
        }

        /* Public Methods */

        /// <summary>
        /// Encrypts RTP.
        /// </summary>
        /// <param name="header">The header.</param>
        /// <param name="payload">The payload.</param>
        /// <returns></returns>
        public DataBuffer EncryptRtp(RtpPacketHeader header, DataBuffer payload)
        {
            // Null input returns null before any pool buffer is taken.
            if (header == null || payload == null)
            {
                return null;
            }

            var headerLength = header.CalculateHeaderLength();
            var length = headerLength + payload.Length;

            // Disabled output is the header followed by the raw payload, with no tag.
            if (Disabled)
            {
                var buffer = _DataBufferPool.Take(length);
                header.WriteTo(buffer, 0);
                buffer.Write(payload, headerLength);
                return buffer;
            }
            else
            {
                // The second check after raising the flag covers a Destroy that starts between the
                // first check and the flag being set; Destroy then sees the flag and waits.
                if (!_Clearing)
                {
                    _EncryptingRtp = true;
                    DataBuffer packetDataBuffer = null;
                    try
                    {
                        if (!_Clearing)
                        {
                            var rtpHeaderLength = 4;
                            var tagLength = _RtpIntegritySize;

                            // Layout is header, payload, then tag space: with a 12-byte header, a
                            // 160-byte payload and a 10-byte tag this is 182 bytes, with the tag
                            // at 172 to 181.
                            var buffer = _DataBufferPool.Take(length + tagLength);
                            header.WriteTo(buffer, 0);

                            // Stays 0 when there is no cipher counter, because the packet index is
                            // computed only inside the encrypt call below; then the tag covers
                            // counter 0 and the send-side sequence state is not updated.
                            long decryptionRoc = 0;
                            if (_RtpEncryptionCounter != null)
                            {
                                // The index call yields the rollover counter that the tag below
                                // must cover, so it runs before tagging.
                                var encrypted = _RtpEncryptionCounter.Encrypt(payload, header.SynchronizationSource, GetRtpEncryptionPacketIndex(header.SequenceNumber, out decryptionRoc), true);
                                try
                                {
                                    buffer.Write(encrypted, headerLength);
                                }
                                finally
                                {
                                    encrypted.Free();
                                }
                            }
                            else
                            {
                                buffer.Write(payload, headerLength);
                            }

                            // The tag covers the packet plus the first 4 bytes of the tag space,
                            // where the rollover counter is written; the tag then overwrites those
                            // bytes, so the counter itself is never sent.
                            var hmacInput = buffer.Subset(0, length + rtpHeaderLength);
                            hmacInput.Write32(decryptionRoc, length);
                            packetDataBuffer = _RtpEncryptionMacContext.Compute(hmacInput);
                            // HMAC-SHA1 output is cut to the profile's tag length.
                            var truncated = packetDataBuffer.Subset(0, tagLength);

                            buffer.Write(truncated, length);

                            return buffer;
                        }
                    }
                    catch (System.Exception ex)
                    {
                        // Any failure is logged and the method returns null.
                        _log.Error("Could not encrypt RTP packet.", ex);
                    }
                    finally
                    {
                        // Runs on every exit so Destroy is never left waiting; the full HMAC
                        // output goes back to the pool, while the returned packet buffer is not
                        // freed here.
                        _EncryptingRtp = false;
                        if (packetDataBuffer != null)
                        {
                            packetDataBuffer.Free();
                        }
                    }
                }
                // Reached when Destroy has started or an exception was caught.
                return null;
            }
        }

        /// <summary>
        /// Decrypts RTP.
        /// </summary>
        /// <param name="encryptedBuffer">The buffer.</param>
        /// <returns></returns>
        public IceLink.Rtp.PacketPair DecryptRtp(DataBuffer encryptedBuffer)
        {
            return DecryptRtp(encryptedBuffer, null);
        }

        /// <summary>
        /// Decrypts RTP.
        /// </summary>
        /// <param name="encryptedBuffer">The buffer.</param>
        /// <param name="header">The header.</param>
        /// <returns></returns>
        public IceLink.Rtp.PacketPair DecryptRtp(DataBuffer encryptedBuffer, RtpPacketHeader header)
        {
            // With no header given it is parsed from the buffer; an unreadable header yields null.
            if (header == null)
            {
                header = RtpPacketHeader.ReadFrom(encryptedBuffer);
            }
            if (header == null)
            {
                return null;
            }

            DataBuffer encryptedPayload = null;
            var headerLength = header.CalculateHeaderLength();
            var payloadLength = encryptedBuffer.Length - headerLength;

            if (Disabled)
            {
                // Disabled returns the payload as a kept subset of the input, with no tag check.
                return new IceLink.Rtp.PacketPair(header, encryptedBuffer.Subset(headerLength, payloadLength).Keep());
            }
            else
            {
                if (!_Clearing)
                {
                    _DecryptingRtp = true;
                    try
                    {
                        if (!_Clearing)
                        {
                            // Input too short for a fixed header and a tag is rejected before any
                            // state changes.
                            if (encryptedBuffer.Length < (RtpPacketHeader.FixedHeaderLength + _RtpIntegritySize))
                            {
                                return null;
                            }

                            var rtpHeaderLength = 4;
                            var tagLength = _RtpIntegritySize;
                            var rtpLength = encryptedBuffer.Length - tagLength;

                            // The payload excludes the trailing tag; if nothing remains, the
                            // encrypted payload stays null.
                            payloadLength -= tagLength;
                            if (payloadLength > 0)
                            {
                                encryptedPayload = encryptedBuffer.Subset(headerLength, payloadLength);
                            }

                            // The tag is copied out because each check writes a candidate rollover
                            // counter over the first 4 bytes of the tag region in the input, which
                            // would otherwise overwrite the received tag.
                            var originalTagSpecified = _DataBufferPool.Take(tagLength);
                            try
                            {
                                originalTagSpecified.Write(encryptedBuffer.Subset(rtpLength), 0);

                                // Saved so a packet that fails every check can put the
                                // receive-side estimate back, leaving later packets unaffected.
                                var previousHighestSequenceNumber = _RtpDecryptionHighestSequenceNumber;
                                var previousRoc = _RtpDecryptionRoc;
                                long lastDecryptionRoc = 0;
                                // Computing the index updates the receive state before
                                // authentication; the saved values above undo that on failure.
                                long decryptionIndex = GetRtpDecryptionPacketIndex(header.SequenceNumber, out lastDecryptionRoc);

                                // Covers the packet and the first 4 tag bytes, the slot that each
                                // candidate counter is written into.
                                var hmacInput = encryptedBuffer.Subset(0, rtpLength + rtpHeaderLength);
                                // The estimated rollover counter is tried first; the fallbacks run
                                // only when it fails.
                                if (RtpDecryptionTagCheck(originalTagSpecified, hmacInput, lastDecryptionRoc, tagLength, rtpLength)) //correct, calculate
                                {
                                    var decrypted = DecryptRtpPayload(encryptedPayload, header.SynchronizationSource, decryptionIndex);
                                    return new IceLink.Rtp.PacketPair(header, decrypted);
                                }
                                else if (header.SequenceNumber < 32768 && lastDecryptionRoc > 0) //wraparound case, go behind roc by 1
                                {
                                    // Tried only for a lower-half sequence number with a counter
                                    // above 0; the payload is still decrypted with the index from
                                    // the first estimate, and if this check fails the
                                    // counter-plus-one check is never tried.
                                    if (RtpDecryptionTagCheck(originalTagSpecified, hmacInput, lastDecryptionRoc - 1, tagLength, rtpLength))
                                    {
                                        var decrypted = DecryptRtpPayload(encryptedPayload, header.SynchronizationSource, decryptionIndex);

                                        if (_log.IsDebugEnabled)
                                        {
                                            _log.Debug(string.Format("Recovered RTP packet after failed decryption. Original auth check failed for sequence number {0}. Packet Header: {1}; Payload Type: {2}; Tag: {3}",
                                                header.SequenceNumber.ToString(),
                                                encryptedBuffer.Subset(0, 12).ToHexString(), //RTP header is 12 bytes
                                                header.PayloadType.ToString(),
                                                originalTagSpecified.Read32(0).ToString()));
                                        }

                                        return new IceLink.Rtp.PacketPair(header, decrypted);
                                    }
                                    else
                                    {
                                        _log.Error(string.Format("Could not decrypt RTP. Auth check failed for sequence number {0}. Packet Header: {1}; Payload Type: {2}; Tag: {3}; Packet: {4}",
                                            header.SequenceNumber.ToString(),
                                            encryptedBuffer.Subset(0, 12).ToHexString(), //RTP header is 12 bytes
                                            header.PayloadType.ToString(),
                                            originalTagSpecified.Read32(0).ToString(),
                                            encryptedBuffer.ToHexString()));
                                        // Restores the receive state saved before the index was
                                        // computed.
                                        _RtpDecryptionHighestSequenceNumber = previousHighestSequenceNumber;
                                        _RtpDecryptionRoc = previousRoc;
                                        return null;
                                    }
                                }
                                else if (RtpDecryptionTagCheck(originalTagSpecified, hmacInput, lastDecryptionRoc + 1, tagLength, rtpLength)) //we have a chrome bug
                                {
                                    //for some reason, chrome actually wants us to use "roc - 1" in this case, not "roc + 1" like the RFC says.
                                    //this is a bug in NSS actually according to:
                                    //http://stackoverflow.com/questions/22479228/webrtc-srtp-handling-of-wrapped-sequence-number

                                    if (header.SequenceNumber >= 32768)
                                    {
                                        // For upper-half sequence numbers the tag matched with the
                                        // counter plus 1, yet decryption uses the first estimate's
                                        // index and the stored counter is left unchanged.
                                        var decrypted = DecryptRtpPayload(encryptedPayload, header.SynchronizationSource, decryptionIndex);

                                        if (_log.IsDebugEnabled)
                                        {
                                            _log.Debug(string.Format("Recovered RTP packet after failed decryption due to chrome bug. Original auth check failed for sequence number {0}. Packet Header: {1}; Payload Type: {2}; Tag: {3}",
                                                header.SequenceNumber.ToString(),
                                                encryptedBuffer.Subset(0, 12).ToHexString(), //RTP header is 12 bytes
                                                header.PayloadType.ToString(),
                                                originalTagSpecified.Read32(0).ToString()));
                                        }

                                        return new IceLink.Rtp.PacketPair(header, decrypted);
                                    }
                                    else
                                    {
                                        // For lower-half numbers the stored counter is raised by
                                        // one and the index recomputed through the state machine,
                                        // so this and later packets use the higher counter.
                                        _RtpDecryptionRoc++;
                                        decryptionIndex = GetRtpDecryptionPacketIndex(header.SequenceNumber, out lastDecryptionRoc);
                                        var decrypted = DecryptRtpPayload(encryptedPayload, header.SynchronizationSource, decryptionIndex);
                                        return new IceLink.Rtp.PacketPair(header, decrypted);
                                    }
                                }
                                else
                                {
                                    _log.Error(string.Format("Could not decrypt RTP. Auth check failed for sequence number {0}. Packet Header: {1}; Payload Type: {2}; Tag: {3}; Packet: {4}",
                                        header.SequenceNumber.ToString(),
                                        encryptedBuffer.Subset(0, 12).ToHexString(), //RTP header is 12 bytes
                                        header.PayloadType.ToString(),
                                        originalTagSpecified.Read32(0).ToString(),
                                        encryptedBuffer.ToHexString()));
                                    _RtpDecryptionHighestSequenceNumber = previousHighestSequenceNumber;
                                    _RtpDecryptionRoc = previousRoc;
                                    return null;
                                }
                            }
                            finally
                            {
                                // Freed on every path, including the returns inside the try.
                                originalTagSpecified.Free();
                            }
                        }
                    }
                    catch (System.Exception ex)
                    {
                        _log.Error("Could not decrypt RTP packet.", ex);
                    }
                    finally
                    {
                        // Clearing the flag on every exit lets Destroy proceed.
                        _DecryptingRtp = false;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// With a null cipher there is no decryption counter, so the payload is kept as it is.
        /// </summary>
        private DataBuffer DecryptRtpPayload(DataBuffer encryptedPayload, long ssrc, long decryptionIndex)
        {
            if (_RtpDecryptionCounter != null)
            {
                return _RtpDecryptionCounter.Decrypt(encryptedPayload, ssrc, decryptionIndex, true);
            }
            return (encryptedPayload != null) ? encryptedPayload.Keep() : null;
        }

        /// <summary>
        /// Writes the candidate counter over the 4 bytes at rtpLength inside hmacInput, which is
        /// why DecryptRtp checks against a copied tag; returns false when no HMAC is produced and
        /// compares only the first tagLength bytes.
        /// </summary>
        private bool RtpDecryptionTagCheck(DataBuffer sourceTag, DataBuffer hmacInput, long decryptionRoc, int tagLength, int rtpLength)
        {
            hmacInput.Write32(decryptionRoc, rtpLength);
            var computed = _RtpDecryptionMacContext.Compute(hmacInput);
            if (computed == null)
            {
                return false;
            }
            try
            {
                var computedTruncated = computed.Subset(0, tagLength);
                return BitAssistant.SequencesAreEqual(sourceTag.Data, sourceTag.Index, computedTruncated.Data, computedTruncated.Index, tagLength);
            }
            finally
            {
                computed.Free();
            }
        }

        /// <summary>
        /// Joins all packets into the first packet's buffer, so that buffer is resized, overwritten
        /// and returned.
        /// </summary>
        public DataBuffer EncryptRtcp(VALMEBEX.IceLink.Rtcp.Packet[] packets)
        {
            // Disabled output is the bare concatenation, with no index or tag.
            if (Disabled)
            {
                var length = 0;
                foreach (var pkt in packets)
                {
                    length += pkt.Buffer.Length;
                }
                var buffer = packets[0].Buffer;
                var offset = buffer.Length;
                buffer.Resize(length);
                for (var i = 1; i < packets.Length; i++)
                {
                    buffer.Write(packets[i].Buffer, offset);
                    offset += packets[i].Buffer.Length;
                }
                return buffer;
            }
            else
            {
                if (!_Clearing)
                {
                    _EncryptingRtcp = true;
                    DataBuffer packetDataBuffer = null;
                    try
                    {
                        if (!_Clearing)
                        {
                            if (packets == null)
                            {
                                return null;
                            }
                            // An empty array yields DataBuffer.Empty, not null.
                            if (packets.Length == 0)
                            {
                                return DataBuffer.Empty;
                            }

                            var rtcpHeaderlength = 4;
                            var tagLength = _RtcpIntegritySize;

                            var length = 0;
                            foreach (var pkt in packets)
                            {
                                length += pkt.Buffer.Length;
                            }
                            var hmacInputLength = length + rtcpHeaderlength;

                            var buffer = packets[0].Buffer;
                            var offset = buffer.Length;
                            // Final size is the packets, then a 4-byte index, then the tag:
                            // packets of 28 and 20 bytes with a 10-byte tag give 62 bytes, with
                            // the index at 48 to 51 and the tag at 52 to 61.
                            buffer.Resize(length + rtcpHeaderlength + tagLength);
                            for (var i = 1; i < packets.Length; i++)
                            {
                                buffer.Write(packets[i].Buffer, offset);
                                offset += packets[i].Buffer.Length;
                            }

                            // The index advances with every profile, since it goes into the
                            // trailer whether or not a cipher runs.
                            var encryptionIndex = GetRtcpEncryptionPacketIndex();
                            // The sender source comes from bytes 4 to 7 of the joined buffer, so
                            // the first packet needs at least 8 bytes.
                            var ssrc = buffer.Read32(4);

                            // The first 8 bytes stay clear so the receiver can read the header and
                            // source before decrypting; in the example above, bytes 8 to 47 are
                            // encrypted.
                            var unencrypted = buffer.Subset(8, length - 8);
                            if (_RtcpEncryption != null)
                            {
                                unencrypted = _RtcpEncryption.Encrypt(unencrypted, ssrc, encryptionIndex, true);
                                try
                                {
                                    buffer.Write(unencrypted, 8);
                                }
                                finally
                                {
                                    unencrypted.Free();
                                }
                            }

                            // The index is written right after the packets; the next line then
                            // sets its top bit.
                            buffer.Write32(encryptionIndex, length);
                            buffer.Write1(true, length, 0); //set the e bit which indicates encryption

                            // The tag covers the header, the encrypted body and the index word
                            // with its flag.
                            var hmacInput = buffer.Subset(0, hmacInputLength);
                            packetDataBuffer = _RtcpEncryptionMacContext.Compute(hmacInput);
                            var truncated = packetDataBuffer.Subset(0, tagLength);

                            buffer.Write(truncated, hmacInputLength);

                            return buffer;
                        }
                    }
                    catch (System.Exception ex)
                    {
                        _log.Error("Could not encrypt RTCP packet.", ex);
                    }
                    finally
                    {
                        _EncryptingRtcp = false;
                        if (packetDataBuffer != null)
                        {
                            packetDataBuffer.Free();
                        }
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Expects the layout EncryptRtcp builds and works in place, so the input buffer is
        /// changed.
        /// </summary>
        public VALMEBEX.IceLink.Rtcp.Packet[] DecryptRtcp(DataBuffer buffer)
        {
            if (Disabled)
            {
                return VALMEBEX.IceLink.Rtcp.Packet.Parse(buffer);
            }
            else
            {
                if (!_Clearing)
                {
                    _DecryptingRtcp = true;
                    DataBuffer packetDataBuffer = null;
                    try
                    {
                        if (!_Clearing)
                        {
                            // 12 bytes cover the 8 clear header bytes and the 4-byte index;
                            // shorter input returns null before any work.
                            if (buffer.Length < (12 + _RtcpIntegritySize))
                            {
                                return null;
                            }

                            var rtcpHeaderLength = 4;
                            var tagLength = _RtcpIntegritySize;
                            // For a 62-byte input with a 10-byte tag, rtcpLength is 48, so the
                            // index sits at 48 to 51 and the tag at 52 to 61.
                            var rtcpLength = buffer.Length - rtcpHeaderLength - tagLength;
                            var hmacInputLength = rtcpLength + rtcpHeaderLength;

                            var originalTagSpecified = buffer.Subset(hmacInputLength);
                            var hmacInput = buffer.Subset(0, hmacInputLength);
                            // The tag is checked before anything is decrypted or changed, so a
                            // failed check leaves the buffer as received.
                            packetDataBuffer = _RtcpDecryptionMacContext.Compute(hmacInput);
                            var computedTruncated = packetDataBuffer.Subset(0, tagLength);

                            if (!BitAssistant.SequencesAreEqual(originalTagSpecified.Data, originalTagSpecified.Index,
                                computedTruncated.Data, computedTruncated.Index, tagLength))
                            {
                                _log.Error(string.Format("Could not decrypt RTCP. Auth check failed. Packet Header: {0}; Packet: {1}",
                                    buffer.Subset(0, 8).ToHexString(),
                                    buffer.ToHexString()));
                                return null;
                            }

                            var ssrc = buffer.Read32(4);

                            buffer.Write1(false, rtcpLength, 0); //clear the e bit
                            // Read after the flag bit is cleared, so the index comes back without
                            // it.
                            var decryptionIndex = buffer.Read32(rtcpLength);

                            var encryptedPayload = buffer.Subset(8, rtcpLength - 8);

                            // With no cipher counter the body is already plaintext and only the
                            // trailer is dropped.
                            if (_RtcpDecryption != null)
                            {
                                encryptedPayload = _RtcpDecryption.Decrypt(encryptedPayload, ssrc, decryptionIndex, true);
                                try
                                {
                                    buffer.Write(encryptedPayload, 8);
                                }
                                finally
                                {
                                    encryptedPayload.Free();
                                }
                            }

                            // Index and tag are cut off before parsing; Parse returns null on a
                            // malformed length, and that null is passed on.
                            var output = buffer.Subset(0, rtcpLength);
                            return VALMEBEX.IceLink.Rtcp.Packet.Parse(output);
                        }
                    }
                    catch (System.Exception ex)
                    {
                        _log.Error("Could not decrypt RTCP packet.", ex);
                    }
                    finally
                    {
                        _DecryptingRtcp = false;
                        if (packetDataBuffer != null)
                        {
                            packetDataBuffer.Free();
                        }
                    }
                }
                return null;
            }
        }

        public void Destroy()
        {
            // Does nothing when disabled, since no counters exist then.
            if (!Disabled)
            {
                _Clearing = true;

                // Polls every 10 ms until no call is inside a protected section; calls arriving
                // later see the flag and return at once.
                while (_EncryptingRtp || _EncryptingRtcp || _DecryptingRtp || _DecryptingRtcp)
                {
                    ManagedThread.Sleep(10);
                }

                // Only the four cipher counters are cleared and dropped; the MAC contexts and
                // stored keys stay as they are.
                if (_RtpEncryptionCounter != null)
                {
                    _RtpEncryptionCounter.Clear();
                    _RtpEncryptionCounter = null;
                }

                if (_RtcpEncryption != null)
                {
                    _RtcpEncryption.Clear();
                    _RtcpEncryption = null;
                }

                if (_RtpDecryptionCounter != null)
                {
                    _RtpDecryptionCounter.Clear();
                    _RtpDecryptionCounter = null;
                }

                if (_RtcpDecryption != null)
                {
                    _RtcpDecryption.Clear();
                    _RtcpDecryption = null;
                }
            }
        }
    }
}
