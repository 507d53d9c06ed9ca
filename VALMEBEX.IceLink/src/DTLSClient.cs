/*
 * Runs the client side of a DTLS handshake over a packet channel the caller supplies, then carries
 * encrypted application data both ways. Open creates the protocol and transport and calls
 * Protocol.Connect, whose result becomes Connection. Handshake records the protocol writes reach
 * TransportCallback, which groups them into flights and passes each flight to the send callback.
 * Incoming packets enter through Receive and are pushed into the transport. Once Connection is
 * set, outgoing records go straight to the send callback and ProcessReceived drains decrypted
 * records into SctpReceiveCallback. The base-class overrides choose the version, cipher suites and
 * use_srtp profile, and capture the keying material and session when the handshake completes.
 */
using System;
using System.Collections;
using System.Linq;
using Org.BouncyCastle.Crypto.Tls;
using System.Collections.Generic;

namespace VALMEBEX.IceLink
{
    internal class DTLSClient : DefaultTlsClient
    {
        /// <summary>
        /// Session offered through GetSessionToResume. It is null until a handshake completes with
        /// a resumable session, so the first handshake always starts a new session.
        /// </summary>
        private TlsSession mSession;

        /// <summary>
        /// Creates a new instance of the class.
        /// </summary>
        public DTLSClient(Certificate certificate, CipherSuite[] cipherSuites, ProtocolVersion version, string remoteFingerprintAlgorithm, string remoteFingerprint, StreamProtocol protocol, SingleAction<byte[]> onRemoteCertificate)
        {
            mSession = null;

            this.Certificate = certificate;
            this.PreferredCipherSuites = cipherSuites;
            this.Version = version;
            this.RemoteFingerprintAlgorithm = remoteFingerprintAlgorithm;
            this.RemoteFingerprint = remoteFingerprint;
            this.OnRemoteCertificate = onRemoteCertificate;
            this.streamProtocol = protocol;
            this.ConnectionLock = new object();
        }

        /// <summary>
        /// Sized in Open to Connection.GetReceiveLimit(), so one decrypted record fits.
        /// ProcessReceived reuses it for every record, so SctpReceiveCallback must consume the
        /// bytes before it returns.
        /// </summary>
        private byte[] receiveBuffer;
        private StreamProtocol streamProtocol;

        private DTLSUdpTransport Transport;
        private DTLSClientProtocol Protocol;
        private DtlsTransport Connection;
        /// <summary>
        /// Held by Open while it allocates receiveBuffer and by Receive while it pushes and drains,
        /// so only one ProcessReceived pass reads from Connection at a time.
        /// </summary>
        private object ConnectionLock;
        private SingleAction<byte[]> SendCallback;
        /// <summary>
        /// Handshake messages the protocol has written but that have not been sent yet;
        /// SendHandshakeFlight empties it each time it sends.
        /// </summary>
        private List<DTLSMessage> HandshakeFlight = new List<DTLSMessage>();

        /// <summary>
        /// Set only by Close. Once it is true, Open returns false and both alert handlers stop
        /// logging.
        /// </summary>
        public bool Closed { get; private set; }

        /// <summary>
        /// Must be set before Open when the stream protocol is Rtp, because GetClientExtensions
        /// offers these profiles and ValidateSelectedSrtpProtectionProfile checks the server's
        /// choice against them.
        /// </summary>
        public int[] SupportedSrtpProtectionProfiles { get; set; }

        /// <summary>
        /// Stays 0 unless ProcessServerExtensions finds a use_srtp extension from the server.
        /// </summary>
        public int SelectedSrtpProtectionProfile { get; private set; }

        public string RemoteFingerprintAlgorithm { get; private set; }

        public string RemoteFingerprint { get; private set; }

        public SingleAction<byte[]> OnRemoteCertificate { get; private set; }

        public Certificate Certificate { get; private set; }

        public global::VALMEBEX.IceLink.CipherSuite[] PreferredCipherSuites { get; private set; }

        public ProtocolVersion Version { get; private set; }

        /// <summary>
        /// Gets each decrypted record as the shared receiveBuffer plus its byte count, starting at
        /// index 0. It is called from ProcessReceived while ConnectionLock is held.
        /// </summary>
        public DoubleAction<byte[], IntegerHolder> SctpReceiveCallback { get; set; }

        /// <summary>
        /// Begins handshaking.
        /// </summary>
        public bool Open(SingleAction<byte[]> sendCallback)
        {
            try
            {
                // Stored first because TransportCallback needs it as soon as Connect writes the
                // first ClientHello.
                SendCallback = sendCallback;

                // create protocol and transport
                Protocol = new DTLSClientProtocol();
                // The transport is given TransportCallback as its path for outgoing packets.
                Transport = new DTLSUdpTransport(TransportCallback);

                // connect
                Connection = Protocol.Connect(this, Transport);
                // Records that arrived after Connect returned but before receiveBuffer existed
                // were left unread, because ProcessReceived does nothing while receiveBuffer is
                // null. Draining them here under the lock keeps them in order with later Receive
                // calls.
                lock (ConnectionLock)
                {
                    // allocate receive buffers
                    receiveBuffer = new byte[Connection.GetReceiveLimit()];

                    // process any already received data
                    ProcessReceived();
                }
                // Close may have run during Connect or inside the drain's callbacks; in that case
                // Open reports failure even though the handshake itself finished.
                return !Closed;
            }
            catch (Exception ex)
            {
                Log.Error("Could not open DTLS client.", ex);
                return false;
            }
        }

        private void TransportCallback(byte[] packet)
        {
            // Connection is assigned only after Connect returns, so every packet written before
            // then is buffered into a flight instead of being sent at once.
            if (Connection == null) // handshaking
            {
                Log.DebugFormat("Sending DTLS packet ({0} bytes).", packet.Length.ToString());

                // collect flight packets
                DTLSMessage[] messages = DTLSMessage.ParseMultiple(packet);
                // When ParseMultiple returns null, nothing is added and the checks below look only
                // at messages already buffered.
                if (messages != null)
                {
                    foreach (DTLSMessage message in messages)
                    {
                        HandshakeFlight.Add(message);
                    }
                }

                // client hello
                if (HandshakeFlight.Count >= 1)
                {
                    // A flight is flushed when its last message is a ClientHello, an alert, or a
                    // Handshake record right after a ChangeCipherSpec, which is the encrypted
                    // Finished. Any other message, such as a Certificate or ClientKeyExchange
                    // alone, waits for more. Example: Certificate, ClientKeyExchange,
                    // CertificateVerify, ChangeCipherSpec and Finished are buffered one at a time
                    // and go out together as one packet when Finished arrives.
                    DTLSMessage last1 = HandshakeFlight[HandshakeFlight.Count - 1];
                    if (last1.ContentType == DTLSContentType.Handshake && last1.HandshakeType == DTLSHandshakeType.ClientHello)
                    {
                        // send now
                        SendHandshakeFlight();
                    }
                    else if (last1.ContentType == DTLSContentType.Alert)
                    {
                        // an alert ends the handshake, so the server must see it now
                        SendHandshakeFlight();
                    }
                    else if (HandshakeFlight.Count >= 2) // client key exchange
                    {
                        DTLSMessage last2 = HandshakeFlight[HandshakeFlight.Count - 2];
                        if (last2.ContentType == DTLSContentType.ChangeCipherSpec && last1.ContentType == DTLSContentType.Handshake)
                        {
                            // send now
                            SendHandshakeFlight();
                        }
                    }
                }
            }
            else // handshake is complete
            {
                // After the handshake, each record goes out immediately with no buffering.
                SendCallback(packet);
            }
        }

        /// <summary>
        /// Concatenates the raw bytes of every buffered message, in order, into one packet.
        /// Example: messages of 100 and 40 bytes give a 140-byte array, with the second message
        /// copied at offset 100. The list is cleared before the callback runs, so a packet written
        /// during the callback starts a new flight.
        /// </summary>
        private void SendHandshakeFlight()
        {
            int length = 0;
            foreach (DTLSMessage message in HandshakeFlight)
            {
                byte[] messageBytes = message.Raw;
                length += messageBytes.Length;
            }
            byte[] flightBytes = new byte[length];
            int offset = 0;
            foreach (DTLSMessage message in HandshakeFlight)
            {
                byte[] messageBytes = message.Raw;
                BitAssistant.Copy(messageBytes, 0, flightBytes, offset, messageBytes.Length);
                offset += messageBytes.Length;
            }

            HandshakeFlight.Clear();
            SendCallback(flightBytes);
        }

        /// <summary>
        /// Sends a packet to the DTLS server associated with the DTLS client.
        /// </summary>
        public void Send(byte[] packet)
        {
            // Before the handshake completes and after Close, Connection is null and the packet is
            // dropped silently. Send failures are logged and not thrown.
            if (Connection != null)
            {
                try
                {
                    Connection.Send(packet, 0, packet.Length);
                }
                catch (Exception ex)
                {
                    Log.Error("DTLS client could not process outgoing message.", ex);
                }
            }
        }

        /// <summary>
        /// Receives a packet from the DTLS server associated with the DTLS client.
        /// </summary>
        public void Receive(byte[] packet)
        {
            // Packets are only logged while handshaking, but they are pushed into the transport in
            // every case, including during the handshake.
            if (Connection == null) // handshaking
            {
                Log.DebugFormat("Received DTLS packet ({0} bytes).", packet.Length.ToString());
            }

            lock (ConnectionLock)
            {
                // After Close, Transport is null and late packets are discarded. ProcessReceived
                // then does nothing because Connection is also null.
                if (Transport != null)
                {
                    Transport.Push(packet);
                }

                ProcessReceived();
            }
        }

        /// <summary>
        /// Drains every record that is ready. The loop stops when Receive returns -1, and a return
        /// of 0 carries no data and is skipped. The wait is 1 ms: BouncyCastle 1.9 reads a wait of 0
        /// as no timeout and would block here.
        /// </summary>
        private void ProcessReceived()
        {
            if (Connection != null && receiveBuffer != null)
            {
                try
                {
                    // offset holds the byte count returned by Connection.Receive, not a position
                    // in the buffer.
                    int offset = 0;
                    while (offset != -1)
                    {
                        offset = Connection.Receive(receiveBuffer, 0, receiveBuffer.Length, 1);
                        if (offset > 0)
                        {
                            SctpReceiveCallback(receiveBuffer, new IntegerHolder(offset));
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure is logged and ends this drain; neither Receive nor Open sees the
                    // exception.
                    Log.Error("DTLS client could not process incoming message.", ex);
                }
            }
        }

        /// <summary>
        /// Gracefully shuts down the DTLS client.
        /// </summary>
        public void Close()
        {
            // Each teardown step has its own try, so a failure in one step still lets the next
            // step run. The order is: close the connection, cancel the protocol, close the
            // transport. Because the fields are nulled, a second Close only sets Closed again.
            if (Connection != null)
            {
                try
                {
                    Connection.Close();
                }
                catch (Exception) { }
                Connection = null;
            }
            if (Protocol != null)
            {
                try
                {
                    Protocol.Cancel();
                }
                catch (Exception) { }
                Protocol = null;
            }
            if (Transport != null)
            {
                try
                {
                    Transport.Close();
                }
                catch (Exception) { }
                Transport = null;
            }

            Closed = true;
        }

        /// <summary>
        /// Gets the keying material from the TLS connection.
        /// </summary>
        /// <returns>The keying material from the TLS connection.</returns>
        public byte[] GetKeyingMaterial()
        {
            // 60 bytes exported with the DTLS-SRTP label. The caller splits them into SRTP keys and
            // salts. This is only valid after the handshake has completed.
            return KeyingMaterial;
        }

        /// <summary>
        /// Null until NotifyHandshakeComplete runs; GetKeyingMaterial returns it as is.
        /// </summary>
        private byte[] KeyingMaterial;

        public override TlsSession GetSessionToResume()
        {
            return mSession;
        }

        /// <summary>
        /// Alerts this side raises are logged by level. A close_notify warning goes to Debug with a
        /// fixed text, other warnings to Warn, fatal alerts to Error, and anything else to Debug.
        /// The cause is attached when there is one, and nothing is logged after Close.
        /// </summary>
        public override void NotifyAlertRaised(byte alertLevel, byte alertDescription, string message, Exception cause)
        {
            if (!Closed)
            {
                string logMessage = string.Format("DTLS client raised alert. (Level: {0}, Description: {1}, Message: '{2}')", alertLevel.ToString(), alertDescription.ToString(), message);
                if (alertLevel == AlertLevel.warning)
                {
                    if (alertDescription == AlertDescription.close_notify)
                    {
                        logMessage = "Local DTLS client closed connection.";
                        if (cause == null)
                        {
                            Log.Debug(logMessage);
                        }
                        else
                        {
                            Log.Debug(logMessage, cause);
                        }
                    }
                    else
                    {
                        if (cause == null)
                        {
                            Log.Warn(logMessage);
                        }
                        else
                        {
                            Log.Warn(logMessage, cause);
                        }
                    }
                }
                else if (alertLevel == AlertLevel.fatal)
                {
                    if (cause == null)
                    {
                        Log.Error(logMessage);
                    }
                    else
                    {
                        Log.Error(logMessage, cause);
                    }
                }
                else
                {
                    if (cause == null)
                    {
                        Log.Debug(logMessage);
                    }
                    else
                    {
                        Log.Debug(logMessage, cause);
                    }
                }
            }
        }

        /// <summary>
        /// Alerts from the server use the same level mapping, without a cause to attach.
        /// </summary>
        public override void NotifyAlertReceived(byte alertLevel, byte alertDescription)
        {
            if (!Closed)
            {
                string logMessage = string.Format("DTLS client received alert. (Level: {0}, Description: {1})", alertLevel.ToString(), alertDescription.ToString());
                if (alertLevel == AlertLevel.warning)
                {
                    if (alertDescription == AlertDescription.close_notify)
                    {
                        logMessage = "Remote DTLS server closed connection.";
                        Log.Debug(logMessage);
                    }
                    else
                    {
                        Log.Warn(logMessage);
                    }
                }
                else if (alertLevel == AlertLevel.fatal)
                {
                    Log.Error(logMessage);
                }
                else
                {
                    Log.Debug(logMessage);
                }
            }
        }

        public override Org.BouncyCastle.Crypto.Tls.ProtocolVersion ClientVersion
        {
            get
            {
                // Only Dtls12 maps to DTLSv12; every other Version value offers DTLSv10.
                if (Version == global::VALMEBEX.IceLink.ProtocolVersion.Dtls12)
                {
                    return Org.BouncyCastle.Crypto.Tls.ProtocolVersion.DTLSv12;
                }
                else
                {
                    return Org.BouncyCastle.Crypto.Tls.ProtocolVersion.DTLSv10;
                }
            }
        }

        /// <summary>
        /// With the floor at DTLSv10, a client that offers DTLSv12 still accepts a server that
        /// answers with DTLSv10.
        /// </summary>
        public override Org.BouncyCastle.Crypto.Tls.ProtocolVersion MinimumVersion
        {
            get
            {
                return Org.BouncyCastle.Crypto.Tls.ProtocolVersion.DTLSv10;
            }
        }

        public override int[] GetCipherSuites()
        {
            // Keeps the caller's order, which becomes the preference order in the ClientHello.
            int cipherSuitesLength = PreferredCipherSuites.Length;
            int[] cipherSuites = new int[cipherSuitesLength];
            for (int c = 0; c < cipherSuitesLength; c++)
            {
                cipherSuites[c] = ConvertCipherSuite(PreferredCipherSuites[c]);
            }
            return cipherSuites;
        }

        /// <summary>
        /// Maps each library cipher suite to BouncyCastle's code. The covered suites are AES-128
        /// CBC with SHA-1 and AES-128 GCM with SHA-256, across RSA, DH, ECDH, DHE and ECDHE key
        /// exchange. Any other value yields -1.
        /// </summary>
        internal static int ConvertCipherSuite(global::VALMEBEX.IceLink.CipherSuite cipherSuite)
        {
            if (cipherSuite == global::VALMEBEX.IceLink.CipherSuite.Aes128Sha)
            {
                return Org.BouncyCastle.Crypto.Tls.CipherSuite.TLS_RSA_WITH_AES_128_CBC_SHA;
            }
            else if (cipherSuite == global::VALMEBEX.IceLink.CipherSuite.DhRsaAes128Sha)
            {
                return Org.BouncyCastle.Crypto.Tls.CipherSuite.TLS_DH_RSA_WITH_AES_128_CBC_SHA;
            }
            else if (cipherSuite == global::VALMEBEX.IceLink.CipherSuite.EcdhRsaAes128Sha)
            {
                return Org.BouncyCastle.Crypto.Tls.CipherSuite.TLS_ECDH_RSA_WITH_AES_128_CBC_SHA;
            }
            else if (cipherSuite == global::VALMEBEX.IceLink.CipherSuite.DheRsaAes128Sha)
            {
                return Org.BouncyCastle.Crypto.Tls.CipherSuite.TLS_DHE_RSA_WITH_AES_128_CBC_SHA;
            }
            else if (cipherSuite == global::VALMEBEX.IceLink.CipherSuite.EcdheRsaAes128Sha)
            {
                return Org.BouncyCastle.Crypto.Tls.CipherSuite.TLS_ECDHE_RSA_WITH_AES_128_CBC_SHA;
            }
            else if (cipherSuite == global::VALMEBEX.IceLink.CipherSuite.EcdheEcdsaAes128Sha)
            {
                return Org.BouncyCastle.Crypto.Tls.CipherSuite.TLS_ECDHE_ECDSA_WITH_AES_128_CBC_SHA;
            }
            else if (cipherSuite == global::VALMEBEX.IceLink.CipherSuite.Aes128GcmSha256)
            {
                return Org.BouncyCastle.Crypto.Tls.CipherSuite.TLS_RSA_WITH_AES_128_GCM_SHA256;
            }
            else if (cipherSuite == global::VALMEBEX.IceLink.CipherSuite.DhRsaAes128GcmSha256)
            {
                return Org.BouncyCastle.Crypto.Tls.CipherSuite.TLS_DH_RSA_WITH_AES_128_GCM_SHA256;
            }
            else if (cipherSuite == global::VALMEBEX.IceLink.CipherSuite.EcdhRsaAes128GcmSha256)
            {
                return Org.BouncyCastle.Crypto.Tls.CipherSuite.TLS_ECDH_RSA_WITH_AES_128_GCM_SHA256;
            }
            else if (cipherSuite == global::VALMEBEX.IceLink.CipherSuite.DheRsaAes128GcmSha256)
            {
                return Org.BouncyCastle.Crypto.Tls.CipherSuite.TLS_DHE_RSA_WITH_AES_128_GCM_SHA256;
            }
            else if (cipherSuite == global::VALMEBEX.IceLink.CipherSuite.EcdheRsaAes128GcmSha256)
            {
                return Org.BouncyCastle.Crypto.Tls.CipherSuite.TLS_ECDHE_RSA_WITH_AES_128_GCM_SHA256;
            }
            else if (cipherSuite == global::VALMEBEX.IceLink.CipherSuite.EcdheEcdsaAes128GcmSha256)
            {
                return Org.BouncyCastle.Crypto.Tls.CipherSuite.TLS_ECDHE_ECDSA_WITH_AES_128_GCM_SHA256;
            }
            else
            {
                return -1;
            }
        }

        public override IDictionary GetClientExtensions()
        {
            // EnsureExtensionsInitialised supplies a dictionary even when the base returns null,
            // so use_srtp can always be added.
            IDictionary clientExtensions = TlsExtensionsUtilities.EnsureExtensionsInitialised(base.GetClientExtensions());
            if (streamProtocol == StreamProtocol.Rtp) // SRTP only
            {
                // The empty array is the MKI field, so no master key identifier is requested.
                TlsSRTPUtils.AddUseSrtpExtension(clientExtensions, new UseSrtpData(this.SupportedSrtpProtectionProfiles, new byte[0]));
            }
            return clientExtensions;
        }

        public override void ProcessServerExtensions(IDictionary serverExtensions)
        {
            base.ProcessServerExtensions(serverExtensions);

            if (serverExtensions != null && streamProtocol == StreamProtocol.Rtp) // SRTP only
            {
                UseSrtpData useSrtpData = TlsSRTPUtils.GetUseSrtpExtension(serverExtensions);
                // A server that omits use_srtp is accepted and leaves
                // SelectedSrtpProtectionProfile unchanged. Otherwise the server's first listed
                // profile is taken. An empty list fails the handshake with decode_error, and a
                // profile that is not supported fails it with illegal_parameter. Example: with
                // supported profiles {1, 2}, a server list of {2} selects 2 and a list of {5} is
                // rejected.
                if (useSrtpData != null)
                {
                    if (useSrtpData.ProtectionProfiles == null || useSrtpData.ProtectionProfiles.Length == 0)
                    {
                        throw new TlsFatalAlert(AlertDescription.decode_error);
                    }
                    SelectedSrtpProtectionProfile = useSrtpData.ProtectionProfiles[0];
                    if (!ValidateSelectedSrtpProtectionProfile())
                    {
                        throw new TlsFatalAlert(AlertDescription.illegal_parameter);
                    }
                }
            }
        }

        /// <summary>
        /// A linear search of SupportedSrtpProtectionProfiles for the selected profile.
        /// </summary>
        private bool ValidateSelectedSrtpProtectionProfile()
        {
            int[] protectionProfiles = this.SupportedSrtpProtectionProfiles;
            for (int i = 0; i < protectionProfiles.Length; i++)
            {
                if (SelectedSrtpProtectionProfile == protectionProfiles[i])
                {
                    return true;
                }
            }
            return false;
        }

        public override TlsAuthentication GetAuthentication()
        {
            // Built for each handshake from the local certificate, the expected remote fingerprint
            // and its algorithm, and the remote-certificate callback; the checks themselves are
            // left to DTLSClientAuthentication.
            return new DTLSClientAuthentication(mContext, Certificate, RemoteFingerprintAlgorithm, RemoteFingerprint, OnRemoteCertificate);
        }

        public override void NotifyHandshakeComplete()
        {
            base.NotifyHandshakeComplete();
            // BouncyCastle clears the master secret when Connect returns, so the export is done here.
            KeyingMaterial = mContext.ExportKeyingMaterial(ExporterLabel.dtls_srtp, null, 60);
            // A handshake that yields no resumable session keeps the previous one for the next
            // GetSessionToResume.
            TlsSession newSession = mContext.ResumableSession;
            if (newSession != null)
            {
                this.mSession = newSession;
            }
        }
    }
}
