/*
 * Wraps an inner transport in a DTLS session, acting as DTLS client or server according to the
 * negotiated role, and derives SRTP keys and salts from the handshake's keying material. Start
 * validates the parameters, builds the DTLS engine and runs the handshake on a separate thread.
 * Outgoing application data is queued until the handshake completes, then flushed through the
 * engine. Encrypted records leave through SendEncryptedData to the inner transport, and incoming
 * records arrive through ProcessReceive. A shared lock object guards the state machine and the
 * send queue, and any move to Closed or Failed tears down the engine and drops the inner
 * transport.
 */
using System;
using System.Text;
using System.Linq;

namespace VALMEBEX.IceLink
{
namespace Dtls
{
    /// <summary>
    /// DTLS transport.
    /// </summary>
    internal class Transport : VALMEBEX.IceLink.Transport
    {
        /// <summary>
        /// One logger shared by every instance; the state setter checks IsDebugEnabled before
        /// building its messages.
        /// </summary>
        private static ILog _log = Log.GetLogger(typeof(Transport));

        /// <summary>
        /// Raw SRTP keying material from the handshake, filled by ProcessKeyingMaterial; the key
        /// and salt properties cut it by fixed offsets and return null while it is unset.
        /// </summary>
        private DataBuffer _KeyingMaterial = null;
        /// <summary>
        /// Stays 0 until a handshake succeeds, when DoDtls copies the profile chosen by the engine.
        /// </summary>
        private int _SelectedSrtpProtectionProfile = 0;
        private DtlsCertificate[] _LocalCertificates = null;
        /// <summary>
        /// Filled from the engine's certificate callbacks as the peer's certificates are parsed; it
        /// is never cleared, so it keeps growing across handshakes.
        /// </summary>
        private System.Collections.Generic.List<DtlsCertificate> _RemoteCertificates = new System.Collections.Generic.List<DtlsCertificate>();

        private DtlsParameters _LocalParameters = null;
        private DtlsParameters _RemoteParameters = null;

        /// <summary>
        /// Supplied by the caller rather than created here, so the same lock may also guard code
        /// outside this class; state changes and the send queue rely on it.
        /// </summary>
        private object _Lock = null;
        private string _ConnectionId = null;
        /// <summary>
        /// Holds buffers passed to Send while the state is New or Connecting; ProcessDtlsFinished
        /// flushes it in order, and a move to Closed or Failed discards it.
        /// </summary>
        private System.Collections.Generic.List<DataBuffer> _SendQueue = new System.Collections.Generic.List<DataBuffer>();
        /// <summary>
        /// Start sets at most one of these two per call, according to the local role; most methods
        /// test the server first and fall back to the client.
        /// </summary>
        private IClient _DtlsClient = null;
        private IServer _DtlsServer = null;

        private DtlsProtocolVersion _ClientVersion;
        private DtlsProtocolVersion _ServerMinVersion;
        private DtlsProtocolVersion _ServerMaxVersion;
        private DtlsCipherSuite[] _CipherSuites;
        private ManagedThread _DtlsHandshakeThread = null;
        //Store values used by ICE so that DTLS role can be swapped if the ICE role changes (e.g. in ice-lite)
        private DtlsRole _PreferredRole;
        /// <summary>
        /// Stopwatch timestamp of the last state change; the setter uses it to log how long the
        /// Connecting-to-Connected step took.
        /// </summary>
        private long _LastStateChangeSystemTimestamp = 0;
        private TransportState _State;

        // correct the chromeDtlsShutdownRace issue
        // when peerA and peerB invoked stop and release at (almost) the same time
        // and the close timing was: peerA send finish, peerB receive finish and send back answer, peerA receive answer and send close_notify
        // then peerB seemed incorrectly throw exception when sending data thought the transport was closed, then peerA was not closed
        // with it, finish message processing was delayed but took effect so that peerA and peerB could close separately.
        private bool NextMessageDtlsFinished;
        /// <summary>
        /// Server side only: the last outgoing Change Cipher Spec record, kept so it can be joined
        /// with the handshake record that follows it.
        /// </summary>
        private DataBuffer LastDtlsChangeCipherSpec;
        /// <summary>
        /// Server side only: the stored Change Cipher Spec record plus the following handshake
        /// record, re-sent as one buffer whenever the peer sends a Change Cipher Spec.
        /// </summary>
        private DataBuffer LastDtlsFinishedFlight;

        /// <Summary>
        /// Create a new DTLS transport, using an inner transport
        /// to send and receive data.
        /// </Summary>
        /// <param name="innerTransport">Inner transport for sending and receiving encrypted data.</param>
        /// <param name="localCertificates">Local DTLS certificates.</param>
        /// <param name="cipherSuites">Enabled DTLS cipher suites.</param>
        /// <param name="serverMinVersion">The minimum version of DTLS to support as a server.</param>
        /// <param name="serverMaxVersion">The maximum version of DTLS to support as a server.</param>
        /// <param name="clientVersion">The version of DTLS to support as a client.</param>
        /// <param name="preferredRole">The preferred DTLS role.</param>
        /// <param name="connectionId">Connection ID.</param>
        public Transport(object lockObject, string connectionId, VALMEBEX.IceLink.Transport innerTransport, DtlsCertificate[] localCertificates, DtlsCipherSuite[] cipherSuites, DtlsProtocolVersion serverMinVersion, DtlsProtocolVersion serverMaxVersion, DtlsProtocolVersion clientVersion, DtlsRole preferredRole)
        {
            // The lock and the ID are assigned before the argument checks, so they are set even if
            // construction then throws.
            _Lock = lockObject;
            _ConnectionId = connectionId;
            Id = Utility.GenerateId();

            if (innerTransport == null)
            {
                throw new Exception("Inner transport cannot be null.");
            }
            if (localCertificates == null)
            {
                throw new Exception("Local certificates cannot be null.");
            }

            // A new transport starts in New, and Send queues buffers in that state.
            _State = TransportState.New;

            InnerTransport = innerTransport;
            _LocalCertificates = localCertificates;

            _ClientVersion = clientVersion;
            _ServerMinVersion = serverMinVersion;
            _ServerMaxVersion = serverMaxVersion;
            _CipherSuites = cipherSuites;
            // The versions, suites and role are only stored here; they take effect when Start
            // builds the DTLS engine.
            _PreferredRole = preferredRole;
        }

        /// <summary>
        /// Suites accepted when the first local certificate has an RSA key; IsCompatible searches
        /// this list linearly.
        /// </summary>
        private static DtlsCipherSuite[] _RsaCipherSuites = new DtlsCipherSuite[]
        {
            DtlsCipherSuite.RsaAes128Sha,
            DtlsCipherSuite.EcdheRsaAes128Sha,
            DtlsCipherSuite.RsaAes128GcmSha256,
            DtlsCipherSuite.EcdheRsaAes128GcmSha256,
            DtlsCipherSuite.RsaAes128CbcSha256,
            DtlsCipherSuite.EcdheRsaAes128CbcSha256,
        };

        /// <summary>
        /// Suites accepted when the first local certificate has an ECDSA key.
        /// </summary>
        private static DtlsCipherSuite[] _EcdsaCipherSuites = new DtlsCipherSuite[]
        {
            DtlsCipherSuite.EcdheEcdsaAes128Sha,
            DtlsCipherSuite.EcdheEcdsaAes128GcmSha256,
            DtlsCipherSuite.EcdheEcdsaAes128CbcSha256,
        };

        /// <summary>
        /// Keeps the suites that suit the key type of the first local certificate, in their
        /// original order. For example, with an ECDSA key and input [RsaAes128Sha,
        /// EcdheEcdsaAes128Sha], the result is [EcdheEcdsaAes128Sha]. A key that is neither RSA nor
        /// ECDSA gives an empty array. Start only uses this for the server role.
        /// </summary>
        private DtlsCipherSuite[] FilterCipherSuites(DtlsCipherSuite[] cipherSuites)
        {
            var key = _LocalCertificate.Key;
            var isRsaKey = key.Type == AsymmetricKeyType.Rsa;
            var isEcdsaKey = key.Type == AsymmetricKeyType.Ecdsa;

            var list = new System.Collections.Generic.List<DtlsCipherSuite>();
            foreach (var cipherSuite in cipherSuites)
            {
                if (isRsaKey && IsCompatible(cipherSuite, AsymmetricKeyType.Rsa))
                {
                    list.Add(cipherSuite);
                }
                if (isEcdsaKey && IsCompatible(cipherSuite, AsymmetricKeyType.Ecdsa))
                {
                    list.Add(cipherSuite);
                }
            }

            return list.ToArray();
        }

        /// <summary>
        /// Checks membership in the fixed list for the key type; any other key type, or a suite
        /// missing from that list, gives false.
        /// </summary>
        private static bool IsCompatible(DtlsCipherSuite cipherSuite, AsymmetricKeyType keyType)
        {
            if (keyType == AsymmetricKeyType.Rsa)
            {
                foreach (var _cipherSuite in _RsaCipherSuites)
                {
                    if (_cipherSuite == cipherSuite) return true;
                }
            }
            else if (keyType == AsymmetricKeyType.Ecdsa)
            {
                foreach (var _cipherSuite in _EcdsaCipherSuites)
                {
                    if (_cipherSuite == cipherSuite) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Gets or sets whether the transport should stop once connected.
        /// </summary>
        public bool StopOnConnected { get; set; }

        /// <summary>
        /// Gets or sets whether closing this transport should not trigger a global non-graceful shutdown.
        /// </summary>
        public bool ClosingShouldNotTriggerGlobalNonGracefulShutdown { get; set; }

        /// <summary>
        /// Gets if the transport is closed.
        /// </summary>
        public override bool IsClosed
        {
            get
            {
                // A Failed transport is not reported as closed here; only Closed counts.
                return State == TransportState.Closed;
            }
        }

        /// <summary>
        /// Fires when the transport changes state.
        /// </summary>
        public event Action1<Transport> OnStateChange;

        /// <summary>
        /// Get or set the transport's state.
        /// </summary>
        public TransportState State
        {
            get
            {
                return _State;
            }
            set
            {
                lock (_Lock)
                {
                    // Setting the current value again does nothing and raises no event.
                    if (value != _State)
                    {
                        //Prevent a closed transport from transitioning to any other state.
                        if (_State == TransportState.Closed || _State == TransportState.Failed) return;

                        // Log text is built only when debug logging is on, so these messages cost
                        // nothing otherwise.
                        if (_log.IsDebugEnabled)
                        {
                            if (_State == TransportState.Connecting && value == TransportState.Connected)
                            {
                                // The stopwatch tick difference since the last change, converted
                                // to whole milliseconds; the previous change is normally the move
                                // into Connecting, so this times the handshake.
                                var duration = (int)((ManagedStopwatch.GetTimestamp() - _LastStateChangeSystemTimestamp) / Constants.TicksPerMillisecond);
                                _log.Debug(Id, String.Format("DTLS transport took {0}ms to secure connection {1}.", duration.ToString(), _ConnectionId));
                            }
                            if (value == TransportState.Failed && Error != null)
                            {
                                _log.Debug(Id, String.Format("Setting DTLS transport state to {0} for connection {1}. ({2})", value.ToString().ToLower(), _ConnectionId, Error.Code.ToString()), Error.Exception);
                            }
                            else
                            {
                                _log.Debug(Id, String.Format("Setting DTLS transport state to {0} for connection {1}.", value.ToString().ToLower(), _ConnectionId));
                            }
                        }

                        _State = value;

                        // The timestamp is updated on every change, so the next transition's
                        // duration is measured from this point.
                        _LastStateChangeSystemTimestamp = ManagedStopwatch.GetTimestamp();

                        // Teardown for a terminal state: queued plaintext is dropped, the active
                        // engine is closed, and the inner transport and remote parameters are
                        // released. With the inner transport released, later engine output and
                        // finished-flight resends are discarded.
                        if (value == TransportState.Failed || value == TransportState.Closed)
                        {
                            _SendQueue.Clear();
                            if (_DtlsServer != null)
                            {
                                _DtlsServer.Close();
                            }
                            else if (_DtlsClient != null)
                            {
                                _DtlsClient.Close();
                            }
                            InnerTransport = null;
                            _RemoteParameters = null;
                        }
                        // The handler is copied to a local first, so an unsubscribe in between
                        // cannot leave a null delegate to invoke; it runs while _Lock is still
                        // held.
                        var onStateChange = OnStateChange;
                        if (onStateChange != null) onStateChange(this);
                    }
                }
            }
        }

        /// <Summary>
        /// Start a DTLS session using a core implementation of DTLS.
        /// </Summary>
        public bool Start()
        {
            // The whole start sequence runs under the shared lock, so state checks and engine
            // creation cannot interleave with Send or Stop.
            lock (_Lock)
            {
                // Returns false without throwing while a session is Connecting or Connected.
                if (_State != TransportState.New && _State != TransportState.Closed && _State != TransportState.Failed)
                {
                    return false;
                }

                // The LocalParameters getter builds default parameters on demand, so this check
                // only fails when null has been assigned to it explicitly.
                if (LocalParameters == null)
                {
                    throw new Exception("Cannot start DTLS transport. Local DTLS parameters are not set.");
                }
                if (RemoteParameters == null)
                {
                    throw new Exception("Cannot start DTLS transport. Remote DTLS parameters are not set.");
                }

                // Connecting is set before the engine exists, so buffers passed to Send from now
                // on are queued rather than lost.
                State = TransportState.Connecting;

                // Each encryption mode becomes an SRTP protection profile code in the same order;
                // with no modes set, null is passed to the engine.
                int[] protectionProfiles = null;
                var encryptionModes = EncryptionModes;
                if (encryptionModes != null)
                {
                    protectionProfiles = new int[encryptionModes.Length];
                    for (var i = 0; i < encryptionModes.Length; i++)
                    {
                        protectionProfiles[i] = GetSrtpProtectionProfile(encryptionModes[i]);
                    }
                }

                // The role read here is the one resolved when the remote parameters were assigned;
                // a role still set to Auto reaches the exception below.
                if (LocalParameters.Role == DtlsRole.Server)
                {
                    // The server receives only the suites that fit its certificate key. Its
                    // certificate callback parses each raw certificate into the remote list and
                    // only logs parse failures, so a bad certificate does not stop the handshake
                    // here. SendEncryptedData is the engine's output path.
                    _DtlsServer = Factory.Server(Id, _LocalCertificate, FilterCipherSuites(_CipherSuites), _ServerMinVersion, _ServerMaxVersion, RemoteParameters.Fingerprint, protectionProfiles, delegate (byte[] cert)
                    {
                        try
                        {
                            DtlsCertificate remoteCertificate = DtlsCertificate.ParseBytes(cert);
                            _RemoteCertificates.Add(remoteCertificate);
                        }
                        catch (Exception ex)
                        {
                            _log.Error(Id, "Could not parse remote DTLS certificate.", ex);
                        }
                    }, SendEncryptedData);
                    // The callbacks are attached before the handshake thread starts, so keying
                    // material and errors raised during the handshake are captured.
                    _DtlsServer.OnKeyingMaterialAvailable = ProcessKeyingMaterial;
                    _DtlsServer.OnError = ProcessCoreDtlsError;
                }
                else if (LocalParameters.Role == DtlsRole.Client)
                {
                    // The client is given the configured suite list as is, without key-type
                    // filtering.
                    _DtlsClient = Factory.Client(Id, _LocalCertificate, _CipherSuites, _ClientVersion, RemoteParameters.Fingerprint, protectionProfiles, delegate (byte[] cert)
                    {
                        try
                        {
                            DtlsCertificate remoteCertificate = DtlsCertificate.ParseBytes(cert);
                            _RemoteCertificates.Add(remoteCertificate);
                        }
                        catch (Exception ex)
                        {
                            _log.Error(Id, "Could not parse remote DTLS certificate.", ex);
                        }
                    }, SendEncryptedData);
                    _DtlsClient.OnKeyingMaterialAvailable = ProcessKeyingMaterial;
                    _DtlsClient.OnError = ProcessCoreDtlsError;
                }
                else
                {
                    throw new Exception("Local DTLS role has not been set prior to DTLS handshake.");
                }

                // The handshake runs on its own thread, so Start returns as soon as the engine is
                // built.
                _DtlsHandshakeThread = new ManagedThread(DoDtls);
                _DtlsHandshakeThread.Start();

                return true;
            }
        }

        /// <summary>
        /// Runs the handshake for whichever engine Start created. On success it records the
        /// negotiated SRTP profile and moves to Connected through ProcessDtlsFinished. Otherwise it
        /// records the error and sets Failed.
        /// </summary>
        private void DoDtls(ManagedThread thread)
        {
            try
            {
                _log.Debug(Id, "Starting DTLS key exchange.");

                Error error = null;
                if (_DtlsServer != null)
                {
                    _log.Debug(Id, "Accepting DTLS client connection.");

                    // The decrypt callback is wired before Open, so application data decrypted
                    // after the handshake goes to RaiseReceive.
                    _DtlsServer.OnDataDecrypted = ProcessDataDecrypted;
                    error = _DtlsServer.Open();

                    if (error == null)
                    {
                        _log.Debug(Id, "Accepted DTLS client connection.");
                        // The selected profile is read only after a successful Open.
                        _SelectedSrtpProtectionProfile = _DtlsServer.SelectedSrtpProtectionProfile;
                    }
                    else
                    {
                        // The error and the state are set together under the lock, so the state
                        // change handlers see the matching Error.
                        lock (_Lock)
                        {
                            Error = error;
                            State = TransportState.Failed;
                        }
                    }
                }
                else
                {
                    _log.Debug(Id, "Connecting to DTLS server.");

                    _DtlsClient.OnDataDecrypted = ProcessDataDecrypted;
                    error = _DtlsClient.Open();

                    if (error == null)
                    {
                        _log.Debug(Id, "Connected to DTLS server.");
                        _SelectedSrtpProtectionProfile = _DtlsClient.SelectedSrtpProtectionProfile;
                    }
                    else
                    {
                        lock (_Lock)
                        {
                            Error = error;
                            State = TransportState.Failed;
                        }
                    }
                }

                // Only a handshake without error moves the transport to Connected and flushes the
                // queue.
                if (error == null)
                {
                    _log.Debug(Id, "Completed DTLS key exchange.");
                    ProcessDtlsFinished();
                }
            }
            catch (Exception ex)
            {
                // Any exception thrown during the handshake becomes a DtlsKeyExchangeFailed error
                // and a Failed state.
                lock (_Lock)
                {
                    Error = new Error(ErrorCode.DtlsKeyExchangeFailed, ex);
                    State = TransportState.Failed;
                }
            }
        }

        private void ProcessKeyingMaterial(DataBuffer keyingMaterial)
        {
            // Stored without the lock; the key and salt properties read it directly.
            _KeyingMaterial = keyingMaterial;
        }

        private void ProcessRemoteCertificate(DtlsCertificate certificate)
        {
            lock (_Lock)
            {
                _RemoteCertificates.Add(certificate);
            }
        }

        /// <summary>
        /// Maps an encryption mode to its SRTP protection profile name, then to the numeric code
        /// that ProtectionProfileCodeFromString returns.
        /// </summary>
        private static int GetSrtpProtectionProfile(EncryptionMode encryptionMode)
        {
            string protectionProfile = String.Empty;
            if (encryptionMode == EncryptionMode.Aes128Strong)
            {
                protectionProfile = VALMEBEX.IceLink.Srtp.ProtectionProfile.Aes128CmHmacSha180ProtectionProfileString;
            }
            if (encryptionMode == EncryptionMode.Aes128Weak)
            {
                protectionProfile = VALMEBEX.IceLink.Srtp.ProtectionProfile.Aes128CmHmacSha132ProtectionProfileString;
            }
            if (encryptionMode == EncryptionMode.NullStrong)
            {
                protectionProfile = VALMEBEX.IceLink.Srtp.ProtectionProfile.NullHmacSha180ProtectionProfileString;
            }
            if (encryptionMode == EncryptionMode.NullWeak)
            {
                protectionProfile = VALMEBEX.IceLink.Srtp.ProtectionProfile.NullHmacSha132ProtectionProfileString;
            }

            return VALMEBEX.IceLink.Srtp.ProtectionProfile.ProtectionProfileCodeFromString(protectionProfile);
        }

        private void ProcessDtlsFinished()
        {
            // Runs under the shared lock, so no Send can queue a buffer between the move to
            // Connected and the flush.
            lock (_Lock)
            {
                //Prevent a closed transport from transitioning to any other state.
                if (_State == TransportState.Closed) return;

                // Any Send issued after this point sees Connected and goes straight to the
                // encryptor.
                State = TransportState.Connected;

                // Each queued buffer goes through Send, which now takes the Connected path, so the
                // buffers are encrypted in the order they were queued; the queue is cleared
                // afterwards.
                foreach (var bufferToSend in _SendQueue) Send(bufferToSend);
                _SendQueue.Clear();
            }
        }

        /// <summary>
        /// Stop sending and receiving.
        /// </summary>
        /// <returns>If the transport was stopped.</returns>
        public bool Stop()
        {
            // Returns false if the transport has already ended; otherwise setting Closed runs the
            // setter's teardown and returns true.
            lock (_Lock)
            {
                if (State == TransportState.Closed || State == TransportState.Failed)
                {
                    return false;
                }

                State = TransportState.Closed;

                return true;
            }
        }

        /// <summary>
        /// Indicates that the inner transport, and the connection overall, should stay alive when the transport is closed by this side.
        /// </summary>
        public bool ConnectionShouldStayAliveWhenClosed { get; set; }

        /// <summary>
        /// Disables the inner transport when the remote side closes the connection.
        /// </summary>
        public void DisableInnerTransport()
        {
            // After this, SendEncryptedData and the finished-flight resend in ProcessReceive have
            // nowhere to send and discard their data.
            InnerTransport = null;
        }

        /// <summary>
        /// Output sink for both engines. On the server it first scans each outgoing flight and
        /// joins a Change Cipher Spec record with the handshake record that follows it into
        /// LastDtlsFinishedFlight. It then forwards the data to the inner transport unless this
        /// transport or the inner one has ended.
        /// </summary>
        private void SendEncryptedData(DataBuffer data)
        {
            if (_DtlsServer != null)
            {
                // The flight is split into records so each one can be classified by content type.
                var messages = Message.ParseMultiple(data);
                foreach (var message in messages)
                {
                    // The flag was set by the previous record; only a handshake record directly
                    // after a Change Cipher Spec is joined to it.
                    if (NextMessageDtlsFinished)
                    {
                        var fragment = message.ContentType == ContentType.Handshake ? message.Raw : null;
                        if (fragment != null)
                        {
                            // The stored record and the handshake record are joined into one new
                            // buffer; for example, lengths of 14 and 61 give a 75-byte buffer with
                            // the Change Cipher Spec first.
                            var record = DataBuffer.Allocate(LastDtlsChangeCipherSpec.Length + fragment.Length);
                            BitAssistant.Copy(LastDtlsChangeCipherSpec.Data, LastDtlsChangeCipherSpec.Index, record.Data, record.Index, LastDtlsChangeCipherSpec.Length);
                            BitAssistant.Copy(fragment.Data, fragment.Index, record.Data, record.Index + LastDtlsChangeCipherSpec.Length, fragment.Length);
                            LastDtlsFinishedFlight = record;
                        }
                        // The flag is cleared whether or not the following record was a handshake
                        // record, so only the record right after is ever considered.
                        NextMessageDtlsFinished = false;
                    }

                    var changeCipherSpecRecord = message.ContentType == ContentType.ChangeCipherSpec ? message.Raw : null;
                    if (changeCipherSpecRecord != null)
                    {
                        NextMessageDtlsFinished = true;
                        // A flight of more than two records only triggers a warning; the record
                        // after the Change Cipher Spec is still stored.
                        if (messages.Length > 2)
                        {
                            _log.Warn(Id, "Outgoing DTLS flight with a Change Cipher Spec message contains more than two messages.");
                        }
                        LastDtlsChangeCipherSpec = changeCipherSpecRecord;
                    }
                    else
                    {
                        // Any record other than a Change Cipher Spec clears the flag.
                        NextMessageDtlsFinished = false;
                    }
                }
            }

            // This check comes after the flight scan, so the finished flight is recorded even when
            // the data itself is then dropped.
            if (State == TransportState.Closed || State == TransportState.Failed) return; //ignore send call after DTLS state changes to closed

            var innerTransport = InnerTransport;
            if (innerTransport != null)
            {
                if (innerTransport.IsClosed)
                {
                    //Do not send data to a closed inner transport.
                    return;
                }
                innerTransport.Send(data);
            }
        }

        /// <summary>
        /// Send a raw packet over the transport. 
        /// This call is non-blocking and does not guarantee delivery.
        /// </summary>
        /// <param name="buffer">Packet data buffer.</param>
        public override void Send(DataBuffer buffer)
        {
            // A null buffer is ignored; in Closed or Failed the buffer is also dropped without
            // error.
            if (buffer == null) return;

            // The Connected case is checked without the lock.
            if (State == TransportState.Connected)
            {
                SendToEncryptor(buffer);
            }
            else if (State == TransportState.Connecting || State == TransportState.New)
            {
                // The state is checked again under the lock, because the handshake thread may
                // flush the queue in between; without the check, a buffer could be queued after
                // the flush and never sent.
                lock (_Lock)
                {
                    if (State == TransportState.Connecting || State == TransportState.New)
                    {
                        _SendQueue.Add(buffer);
                    }
                    else if (State == TransportState.Connected)
                    {
                        SendToEncryptor(buffer);
                    }
                }
            }
        }

        /// <summary>
        /// Hands plaintext to whichever engine exists, trying the server first; it returns false
        /// when neither has been created.
        /// </summary>
        private bool SendToEncryptor(DataBuffer buffer)
        {
            if (_DtlsServer != null)
            {
                _DtlsServer.Send(buffer);
                return true;
            }
            else if (_DtlsClient != null)
            {
                _DtlsClient.Send(buffer);
                return true;
            }
            else return false;
        }

        /// <summary>
        /// Checks whether a packet may be a DTLS packet.
        /// </summary>
        /// <param name="data">Data buffer to check.</param>
        public static bool IsDtls(DataBuffer data)
        {
            //https://tools.ietf.org/html/rfc5764#section-5.1.2
            if (data.Length == 0)
            {
                return false; // not DTLS
            }

            // Classifies by first byte: for example, 22 (a handshake record) gives true, while 0
            // and 128 give false. An empty buffer is rejected before any read.
            var firstByte = data.Read8(0);
            if (firstByte < 20 || firstByte > 63)
            {
                return false; // not DTLS
            }

            return true; // possibly DTLS
        }

        /// <summary>
        /// Fires when a packet is received by the transport.
        /// </summary>
        public override event Action1<DataBuffer> OnReceive;

        internal void ProcessReceive(DataBuffer buffer)
        {
            // Buffers that fail the first-byte test are dropped without error.
            if (!IsDtls(buffer))
            {
                return;
            }

            if (_DtlsServer != null)
            {
                // Before the server engine sees the data, each incoming Change Cipher Spec record
                // makes the stored finished flight be re-sent straight to the inner transport, if
                // one has been recorded.
                var messages = Message.ParseMultiple(buffer);
                foreach (var message in messages)
                {
                    var lastRecord = LastDtlsFinishedFlight;
                    var changeCipherSpecRecord = message.ContentType == ContentType.ChangeCipherSpec ? lastRecord : null;
                    if (changeCipherSpecRecord != null)
                    {
                        var innerTransport = InnerTransport;
                        if (innerTransport != null)
                        {
                            innerTransport.Send(lastRecord);
                        }
                        // _DtlsServer.Send does not work, since _DtlsServer is waiting for an incoming flight and will throw exception as such.
                    }
                }
                // The full buffer is passed on, including any records that triggered a resend.
                _DtlsServer.Receive(buffer);
            }
            else if (_DtlsClient != null)
            {
                _DtlsClient.Receive(buffer);
            }
            else
            {
                // Data received before Start creates an engine is dropped. An error is recorded
                // and logged, but the state does not change.
                lock (_Lock)
                {
                    Error = new Error(ErrorCode.DtlsNotReady, new Exception("Neither DTLS server nor client have been prepared."));
                    _log.Debug(Id, Error.GetDescription());
                }
            }
        }

        private void ProcessDataDecrypted(DataBuffer buffer)
        {
            // Decrypted application data from either engine is raised unchanged through OnReceive.
            RaiseReceive(buffer);
        }

        private void RaiseReceive(DataBuffer buffer)
        {
            // The handler is copied to a local first, so an unsubscribe in between cannot cause a
            // null invocation.
            var onReceive = OnReceive;
            if (onReceive != null) onReceive(buffer);
        }

        /// <summary>
        /// Errors reported by the engine outside the handshake path also fail the transport, which
        /// runs the setter's teardown.
        /// </summary>
        private void ProcessCoreDtlsError(Exception ex)
        {
            lock (_Lock)
            {
                Error = new Error(ErrorCode.DtlsInternalError, ex);
                State = TransportState.Failed;
            }
        }

        /// <summary>
        /// The keying material follows the SRTP layout: client key 0..15, server key 16..31, client
        /// salt 32..45, server salt 46..59. A server therefore returns bytes 16..31 here, and a
        /// client returns bytes 0..15.
        /// </summary>
        public DataBuffer LocalKey
        {
            get
            {
                if (_KeyingMaterial == null) return null;

                if (_DtlsServer != null)
                    return _KeyingMaterial.Subset(16, 16);
                else
                    return _KeyingMaterial.Subset(0, 16);
            }
        }

        /// <summary>
        /// This is the mirror of LocalKey; a server gets the client's key at 0..15, and a client
        /// gets the server's key at 16..31.
        /// </summary>
        public DataBuffer RemoteKey
        {
            get
            {
                if (_KeyingMaterial == null) return null;

                if (_DtlsServer != null)
                    return _KeyingMaterial.Subset(0, 16);
                else
                    return _KeyingMaterial.Subset(16, 16);
            }
        }

        /// <summary>
        /// The salts are 14 bytes each: a server returns 46..59, and a client returns 32..45.
        /// </summary>
        public DataBuffer LocalSalt
        {
            get
            {
                if (_KeyingMaterial == null) return null;

                if (_DtlsServer != null)
                    return _KeyingMaterial.Subset(46, 14);
                else
                    return _KeyingMaterial.Subset(32, 14);
            }
        }

        /// <summary>
        /// The peer's salt: a server gets 32..45, and a client gets 46..59. All four properties
        /// return null until the keying material arrives.
        /// </summary>
        public DataBuffer RemoteSalt
        {
            get
            {
                if (_KeyingMaterial == null) return null;

                if (_DtlsServer != null)
                    return _KeyingMaterial.Subset(32, 14);
                else
                    return _KeyingMaterial.Subset(46, 14);
            }
        }

        /// <summary>
        /// This stays 0 until DoDtls records the profile after a successful handshake.
        /// </summary>
        public int SelectedSrtpProtectionProfile
        {
            get
            {
                return _SelectedSrtpProtectionProfile;
            }
        }

        /// <summary>
        /// The error that occured in the transport, if any.
        /// </summary>
        public Error Error { get; private set; }

        /// <summary>
        /// ID.
        /// </summary>
        public string Id { get; private set; }

        /// <summary>
        /// Inner transport.
        /// </summary>
        public VALMEBEX.IceLink.Transport InnerTransport { get; private set; }

        /// <summary>
        /// Only the first certificate is used for the handshake and for cipher filtering;
        /// FirstOrDefault returns null for an empty array.
        /// </summary>
        private DtlsCertificate _LocalCertificate
        {
            get
            {
                return _LocalCertificates.FirstOrDefault();
            }
        }

        /// <summary>
        /// Local DTLS certificates.
        /// </summary>
        public DtlsCertificate[] LocalCertificates
        {
            get
            {
                return _LocalCertificates;
            }
        }

        /// <summary>
        /// Remote DTLS certificate.
        /// </summary>
        internal DtlsCertificate RemoteCertificate
        {
            get
            {
                // The first certificate the engine reported, or null before any has been parsed.
                return _RemoteCertificates.FirstOrDefault();
            }
        }

        /// <summary>
        /// Remote DTLS certificates.
        /// </summary>
        internal DtlsCertificate[] RemoteCertificates
        {
            get
            {
                // List.ToArray returns a copy, so callers cannot change the stored list.
                return _RemoteCertificates.ToArray();
            }
        }

        /// <summary>
        /// Local DTLS parameters.
        /// </summary>
        public DtlsParameters LocalParameters
        {
            get
            {
                // Built on first access: each local certificate contributes a SHA-256 fingerprint.
                // The role starts as Auto, and the preferred role is kept so that negotiation can
                // resolve it later.
                if (_LocalParameters == null)
                {
                    DtlsFingerprint[] fingerprints = new DtlsFingerprint[_LocalCertificates.Length];
                    for (int i = 0; i < _LocalCertificates.Length; ++i)
                    {
                        fingerprints[i] = _LocalCertificates[i].CalculateFingerprint(Fingerprint.Sha256Algorithm);
                    }
                    _LocalParameters = new DtlsParameters(DtlsRole.Auto, fingerprints, _PreferredRole);
                }
                return _LocalParameters;
            }
            internal set
            {
                _LocalParameters = value;
            }

        }

        /// <summary>
        /// Remote DTLS parameters.
        /// </summary>
        public DtlsParameters RemoteParameters
        {
            get
            {
                return _RemoteParameters;
            }
            // The local parameters must exist. Two matching roles are rejected unless both are
            // Auto. The negotiated role is then written back into the remote parameters object,
            // and Start reads it from LocalParameters.
            internal set
            {
                if (LocalParameters == null)
                {
                    throw new Exception("Cannot set remote DTLS parameters. Local DTLS parameters are not set.");
                }
                // The value is assigned before the role check, so RemoteParameters below refers to
                // the new value.
                _RemoteParameters = value;
                if (LocalParameters.Role == RemoteParameters.Role && RemoteParameters.Role != DtlsRole.Auto)
                {
                    throw new Exception(String.Format("Cannot set remote DTLS parameters. Remote DTLS role matches local DTLS role: {0}", LocalParameters.Role.ToString()));
                }
                // Negotiate works from the remote role, and its result replaces the role on the
                // remote object.
                RemoteParameters.Role = LocalParameters.Negotiate(RemoteParameters.Role);
            }
        }

        /// <summary>
        /// Preferred encryption modes, in order from which
        /// they will be negotiated.
        /// </summary>
        public EncryptionMode[] EncryptionModes { get; internal set; }

        /// <summary>
        /// Update stats.
        /// </summary>
        /// <param name="stats">Stats to update.</param>
        public void UpdateStats(TransportStats stats)
        {
            // Each certificate entry is filled only when the certificate, its parameters and their
            // fingerprint are all present. The fingerprint comes from the parameters, and the
            // certificate bytes are Base64-encoded; otherwise the existing entry in stats is left
            // untouched.
            var localCert = _LocalCertificate;
            if (localCert != null)
            {
                var localParameters = LocalParameters;
                if (localParameters != null)
                {
                    var localFingerprint = localParameters.Fingerprint;
                    if (localFingerprint != null)
                    {
                        stats.LocalCertificate = new CertificateStats
                        {
                            Id = localCert.Id,
                            Timestamp = DateTime.UtcNow,
                            Fingerprint = localFingerprint.Value,
                            FingerprintAlgorithm = localFingerprint.Algorithm,
                            CertificateBase64 = Base64.Encode(localCert.GetBytes())
                        };
                    }
                }
            }

            // The remote entry uses the first parsed peer certificate and the fingerprint from the
            // remote parameters; after a terminal state clears those parameters, it is no longer
            // updated.
            var remoteCert = RemoteCertificate;
            if (remoteCert != null)
            {
                var remoteParameters = RemoteParameters;
                if (remoteParameters != null)
                {
                    var remoteFingerprint = remoteParameters.Fingerprint;
                    if (remoteFingerprint != null)
                    {
                        stats.RemoteCertificate = new CertificateStats
                        {
                            Id = remoteCert.Id,
                            Timestamp = DateTime.UtcNow,
                            Fingerprint = remoteFingerprint.Value,
                            FingerprintAlgorithm = remoteFingerprint.Algorithm,
                            CertificateBase64 = Base64.Encode(remoteCert.GetBytes())
                        };
                    }
                }
            }
        }
    }
}
}
