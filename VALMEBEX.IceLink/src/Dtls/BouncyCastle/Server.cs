/*
 * Runs the server side of a DTLS handshake with Bouncy Castle, then carries application data over
 * the resulting connection. Open blocks in Accept over a DTLSUdpTransport, while Receive pushes
 * each incoming datagram into that transport. Outgoing handshake records are gathered into whole
 * flights before SendCallback gets them; once Connection is set, encrypted records pass straight
 * through. The client's certificate must hash to the fingerprint given at construction, an SRTP
 * profile is chosen from the client's offer, and keying material is exported when the handshake
 * completes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using VALMEBEX.IceLink;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Tls;
using Org.BouncyCastle.Math;

namespace VALMEBEX.IceLink.Dtls.BouncyCastle
{
    using ProtocolVersion = Org.BouncyCastle.Crypto.Tls.ProtocolVersion;

    internal class Server : DefaultTlsServer, IServer
    {
        /// <summary>
        /// Sized in Open to the connection's receive limit and null until then, so nothing is
        /// drained during the handshake.
        /// </summary>
        private byte[] receiveBuffer;
        private List<DTLSMessage> HandshakeFlight = new List<DTLSMessage>();
        private DTLSUdpTransport Transport;
        private DTLSServerProtocol Protocol;
        /// <summary>
        /// Null until Accept returns and again after Close; TransportCallback uses it to choose
        /// between buffering flights and passing records through.
        /// </summary>
        private DtlsTransport Connection;
        /// <summary>
        /// Held by Open's first drain and by every Receive, so only one ProcessReceived reads the
        /// connection at a time.
        /// </summary>
        private Object ConnectionLock;
        private Action1<DataBuffer> SendCallback;

        public int[] SupportedSrtpProtectionProfiles { get; private set; }
        public int[] ClientSrtpProtectionProfiles { get; private set; }
        /// <summary>
        /// Stays -1 until ProcessClientExtensions agrees a profile; GetServerExtensions adds
        /// use_srtp only when it is 0 or more.
        /// </summary>
        public int SelectedSrtpProtectionProfile { get; private set; }
        public bool Closed { get; private set; }
        public String RemoteFingerprintAlgorithm { get; private set; }
        public Certificate Certificate { get; private set; }
        public DtlsCipherSuite[] PreferredCipherSuites { get; private set; }
        public VALMEBEX.IceLink.ProtocolVersion MinVersion { get; private set; }
        public VALMEBEX.IceLink.ProtocolVersion MaxVersion { get; private set; }
        public Action1<DataBuffer> OnKeyingMaterialAvailable { get; set; }
        public String RemoteFingerprint { get; private set; }
        public Action1<DataBuffer> OnDataDecrypted { get; set; }
        public Action1<Exception> OnError { get; set; }
        public Action1<byte[]> OnRemoteCertificate { get; private set; }

        /// <summary>
        /// remoteFingerprint must not be null, since its fields are read here. The transport is
        /// created now so that Open can hand it to Accept, with TransportCallback deciding how each
        /// outgoing record leaves.
        /// </summary>
        public Server(Certificate certificate, DtlsCipherSuite[] cipherSuites, VALMEBEX.IceLink.ProtocolVersion minVersion, VALMEBEX.IceLink.ProtocolVersion maxVersion, DtlsFingerprint remoteFingerprint,
            int[] protectionProfiles, Action1<byte[]> onRemoteCertificate, Action1<DataBuffer> sendCallback)
        {
            Certificate = certificate;
            PreferredCipherSuites = cipherSuites;
            MinVersion = minVersion;
            MaxVersion = maxVersion;
            RemoteFingerprintAlgorithm = remoteFingerprint.Algorithm;
            RemoteFingerprint = remoteFingerprint.Value;
            SupportedSrtpProtectionProfiles = protectionProfiles;
            SelectedSrtpProtectionProfile = -1;
            OnRemoteCertificate = onRemoteCertificate;
            ConnectionLock = new Object();
            SendCallback = sendCallback;
            Transport = new DTLSUdpTransport(TransportCallback);
        }

        /// <summary>
        /// Blocks until the handshake finishes or fails, and returns null on success. After Accept
        /// returns, the lock is taken and ProcessReceived drains any application data already
        /// queued in the transport. If Close ran meanwhile, Closed turns the result into an error
        /// even though Accept returned.
        /// </summary>
        public Error Open()
        {
            Error error;
            try
            {
                Protocol = new DTLSServerProtocol();
                // Accept drives the whole handshake through Transport and calls back into this
                // class for cipher suites, credentials, extensions and alerts. It throws on
                // failure, including when Close closes the transport mid-handshake.
                Connection = Protocol.Accept(this, Transport);

                lock (ConnectionLock)
                {
                    receiveBuffer = new byte[Connection.GetReceiveLimit()];
                    ProcessReceived();
                }

                error = (Closed) ? new Error(ErrorCode.DtlsKeyExchangeFailed, new Exception("Could not accept DTLS client connection.")) : null;
            }
            catch (Exception e)
            {
                error = new Error(ErrorCode.DtlsKeyExchangeFailed, e);
            }
            return error;
        }

        /// <summary>
        /// Receives every datagram Bouncy Castle writes to the transport. During the handshake,
        /// records are buffered and sent as one combined datagram when a flight ends; afterwards
        /// each packet goes straight to SendCallback. The final flight is written before Accept
        /// returns, so it also passes through the buffering branch.
        /// </summary>
        private void TransportCallback(byte[] packet)
        {
            if (!Closed)
            {
                if (Connection == null)
                {
                    if (_log.IsDebugEnabled) _log.Debug(String.Format("Sending DTLS packet ({0} bytes).", packet.Length.ToString()));

                    var messages = DTLSMessage.ParseMultiple(packet);
                    if (messages != null)
                    {
                        foreach (var message in messages)
                        {
                            HandshakeFlight.Add(message);
                        }
                    }

                    // A flight ends with ServerHelloDone, HelloRequest or HelloVerifyRequest; for
                    // example, ServerHello, Certificate, ServerKeyExchange, CertificateRequest and
                    // ServerHelloDone leave as one datagram.
                    if (HandshakeFlight.Count >= 1)
                    {
                        var last = HandshakeFlight[HandshakeFlight.Count - 1];
                        if (last.ContentType == DTLSContentType.Handshake && 
                            (last.HandshakeType == DTLSHandshakeType.ServerHelloDone || last.HandshakeType == DTLSHandshakeType.HelloRequest || last.HandshakeType == DTLSHandshakeType.HelloVerifyRequest))
                        {
                            SendHandshakeFlight();
                            return;
                        }
                        // The Finished that follows ChangeCipherSpec is encrypted, so its
                        // handshake type cannot be read; the pair of content types marks the final
                        // flight instead. Records that match neither test stay buffered until one
                        // does.
                        if (HandshakeFlight.Count >= 2)
                        {
                            var previous = HandshakeFlight[HandshakeFlight.Count - 2];
                            if (previous.ContentType == DTLSContentType.ChangeCipherSpec && last.ContentType == DTLSContentType.Handshake)
                            {
                                SendHandshakeFlight();
                                return;
                            }
                        }
                    }
                }
                else
                {
                    SendCallback(DataBuffer.Wrap(packet));
                }
            }
        }

        /// <summary>
        /// Joins the raw bytes of the buffered records in order. It is only called with at least
        /// one record buffered, and the list is cleared before sending so the next flight starts
        /// empty.
        /// </summary>
        private void SendHandshakeFlight()
        {
            DataBuffer combinedFlight = DataBuffer.Wrap(HandshakeFlight[0].Raw);
            for (int i = 1; i < HandshakeFlight.Count; i++)
            {
                combinedFlight.Append(DataBuffer.Wrap(HandshakeFlight[i].Raw));
            }
            HandshakeFlight.Clear();
            SendCallback(combinedFlight);
        }

        /// <summary>
        /// Pushing the datagram wakes a transport Receive waiting inside Accept during the
        /// handshake; afterwards the drain delivers decrypted data. Exceptions are swallowed, and
        /// after Close the null Transport means the packet is dropped.
        /// </summary>
        public void Receive(DataBuffer packet)
        {
            if (Connection == null)
            {
                if (_log.IsDebugEnabled) _log.Debug(String.Format("Received DTLS packet ({0} bytes).", packet.Length.ToString()));
            }

            try
            {
                lock (ConnectionLock)
                {
                    if (Transport != null) Transport.Push(packet.ToArray());
                    ProcessReceived();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Hands each decrypted payload queued in the connection to OnDataDecrypted. Connection is
        /// copied to a local so that a concurrent Close setting it to null does not break the loop.
        /// Any exception, including one from the handler or a null handler, ends the drain and goes
        /// to OnError.
        /// </summary>
        private void ProcessReceived()
        {
            DtlsTransport connection = Connection;
            if (connection != null && receiveBuffer != null)
            {
                try
                {
                    int length = 0;
                    // The wait is 1 ms (Bouncy Castle 1.9 reads 0 as "no limit"), so Receive returns
                    // -1 soon after the queue is empty and the loop ends.
                    while (length != -1)
                    {
                        length = connection.Receive(receiveBuffer, 0, receiveBuffer.Length, 1);
                        // A zero-length read delivers nothing but keeps the loop going; only -1
                        // stops it.
                        if (length > 0)
                        {
                            OnDataDecrypted(DataBuffer.Wrap(receiveBuffer, 0, length));
                        }
                    }
                }
                catch (Exception ex)
                {
                    var action = OnError;
                    if (action != null)
                    {
                        action(new Exception(String.Format("DTLS server could not process incoming message.", ex.Message)));
                    }
                }
            }
        }

        /// <summary>
        /// Encrypts and sends application data; before Accept returns, or after Close, the packet
        /// is dropped silently. The encrypted record reaches SendCallback through
        /// TransportCallback's pass-through branch.
        /// </summary>
        public void Send(DataBuffer packet)
        {
            DtlsTransport connection = Connection;
            if (connection != null)
            {
                try
                {
                    connection.Send(packet.Data, packet.Index, packet.Length);
                }
                catch (Exception ex)
                {
                    var action = OnError;
                    if (action != null)
                    {
                        action(new Exception(String.Format("DTLS server could not process outgoing message.", ex.Message)));
                    }
                }
            }
        }

        /// <summary>
        /// Order is connection, then transport, then Closed. Closing the transport makes its
        /// Receive throw, which ends an Accept still blocked in Open, and each step swallows its
        /// own exceptions so the later steps still run.
        /// </summary>
        public void Close()
        {
            if (Connection != null)
            {
                try { Connection.Close(); }
                catch (Exception) { }
                finally { Connection = null; }
            }
            if (Protocol != null)
            {
                // Bouncy Castle's server protocol has no Cancel; closing the transport below ends a
                // running Accept.
                try { }
                catch (Exception) { }
                finally { Protocol = null; }
            }
            if (Transport != null)
            {
                try { Transport.Close(); }
                catch (Exception) { }
                finally { Transport = null; }
            }
            Closed = true;
        }

        /// <summary>
        /// Valid only after the handshake has set up mContext; asks Bouncy Castle's exporter for 60
        /// bytes under the DTLS-SRTP label with no context value.
        /// </summary>
        public byte[] GetKeyingMaterial()
        {
            return this.mContext.ExportKeyingMaterial(ExporterLabel.dtls_srtp, null, 60);
        }

        #region TlsServer

        /// <summary>
        /// Called for alerts this side sends. Only fatal alerts reach OnError; a warning
        /// close_notify is logged at debug, other warnings at warn, and any other level at debug.
        /// Nothing happens once Closed is set.
        /// </summary>
        public override void NotifyAlertRaised(byte alertLevel, byte alertDescription, string message, Exception cause)
        {
            if (!Closed)
            {
                var notifyError = false;
                var causeString = (cause == null) ? String.Empty : String.Format(", Inner exception: {0}", cause.Message);
                var error = String.Format("DTLS server raised alert. (Level: {0}, Description: {1}, Message: '{2}'{3})", alertLevel.ToString(), alertDescription.ToString(), message, causeString);
                if (alertLevel == AlertLevel.warning)
                {
                    if (alertDescription == AlertDescription.close_notify)
                    {
                        error = "Local DTLS server closed connection.";
                        if (cause == null)
                        {
                            _log.Debug(error);
                        }
                        else
                        {
                            _log.Debug(error, cause);
                        }
                        notifyError = false;
                    }
                    else
                    {
                        if (cause == null)
                        {
                            _log.Warn(error);
                        }
                        else
                        {
                            _log.Warn(error, cause);
                        }
                    }
                }
                else if (alertLevel == AlertLevel.fatal)
                {
                    notifyError = true;
                }
                else
                {
                    if (cause == null)
                    {
                        _log.Debug(error);
                    }
                    else
                    {
                        _log.Debug(error, cause);
                    }
                }

                if (notifyError)
                {
                    var action = OnError;
                    if (action != null)
                    {
                        action(new Exception(error));
                    }
                }
            }
        }

        /// <summary>
        /// Applies the same policy to alerts received from the client; a warning close_notify means
        /// the client closed and is only logged.
        /// </summary>
        public override void NotifyAlertReceived(byte alertLevel, byte alertDescription)
        {
            if (!Closed)
            {
                var notifyError = false;
                var error = String.Format("DTLS server received alert. (Level: {0}, Description: {1})", alertLevel.ToString(), alertDescription.ToString());
                if (alertLevel == AlertLevel.warning)
                {
                    if (alertDescription == AlertDescription.close_notify)
                    {
                        error = "Remote DTLS client closed connection.";
                        _log.Debug(error);
                        notifyError = false;
                    }
                    else
                    {
                        _log.Warn(error);
                    }
                }
                else if (alertLevel == AlertLevel.fatal)
                {
                    notifyError = true;
                }
                else
                {
                    _log.Debug(error);
                }

                if (notifyError)
                {
                    var action = OnError;
                    if (action != null)
                    {
                        action(new Exception(error));
                    }
                }
            }
        }

        /// <summary>
        /// Keeps the order of PreferredCipherSuites, so that order is the preference Bouncy Castle
        /// sees; a suite with no mapping becomes -1.
        /// </summary>
        protected override int[] GetCipherSuites()
        {
            int cipherSuiteCount = PreferredCipherSuites.Length;
            int[] cipherSuites = new int[cipherSuiteCount];
            for (int i = 0; i < cipherSuiteCount; i++)
            {
                cipherSuites[i] = Utility.ConvertCipherSuite(PreferredCipherSuites[i]);
            }
            return cipherSuites;
        }

        /// <summary>
        /// Requesting a client certificate is what makes NotifyClientCertificate run. RSA- and
        /// ECDSA-signing certificates are accepted, no authorities are named, and signature
        /// algorithms are listed only when the negotiated version allows that extension.
        /// </summary>
        public override CertificateRequest GetCertificateRequest()
        {
            byte[] certificateTypes = new byte[] { ClientCertificateType.rsa_sign, ClientCertificateType.ecdsa_sign };

            IList serverSigAlgs = null;
            if (TlsUtilities.IsSignatureAlgorithmsExtensionAllowed(mServerVersion))
            {
                serverSigAlgs = TlsUtilities.GetDefaultSupportedSignatureAlgorithms();
            }
            return new CertificateRequest(certificateTypes, serverSigAlgs, null);
        }

        /// <summary>
        /// Authenticates the client by fingerprint, not by chain: only the leaf, chain[0], is
        /// hashed. A missing or empty chain fails with bad_certificate, and an unknown algorithm or
        /// a mismatch fails with access_denied, which aborts Accept.
        /// </summary>
        public override void NotifyClientCertificate(global::Org.BouncyCastle.Crypto.Tls.Certificate clientCertificate)
        {
            if (clientCertificate == null)
                throw new TlsFatalAlert(AlertDescription.bad_certificate);

            X509CertificateStructure[] chain = clientCertificate.GetCertificateList();
            if (chain == null || chain.Length == 0)
                throw new TlsFatalAlert(AlertDescription.bad_certificate);

            X509CertificateStructure x509Cert = chain[0];

            String remoteFingerprint = null;
            // Names match case-insensitively, so 'SHA-256' and 'sha256' both select SHA-256.
            switch (RemoteFingerprintAlgorithm.ToLower())
            {
                case "sha2":
                case "sha256":
                case "sha-256":
                    remoteFingerprint = HashContextBase.Compute(HashType.Sha256, DataBuffer.Wrap((x509Cert).GetEncoded())).ToHexString();
                    break;
                case "sha":
                case "sha1":
                case "sha-1":
                    remoteFingerprint = HashContextBase.Compute(HashType.Sha1, DataBuffer.Wrap((x509Cert).GetEncoded())).ToHexString();
                    break;
                default:
                    throw new TlsFatalAlert(AlertDescription.access_denied);
            }

            // The expected value may be colon-separated; 'AB:CD:EF' becomes 'abcdef', and the
            // computed hex is lowercased too before comparing.
            if (remoteFingerprint.ToLower() != RemoteFingerprint.Replace(":", "").ToLower())
                throw new TlsFatalAlert(AlertDescription.access_denied);

            // The certificate is reported only after the fingerprint matched; an encoding failure
            // is logged and skips the callback.
            byte[] remoteCertificateEncoded = null;
            try
            {
                remoteCertificateEncoded = (x509Cert).GetEncoded();
            }
            catch (Exception ex)
            {
                Log.Error("Could not process remote DTLS certificate.", ex);
            }

            if (remoteCertificateEncoded != null)
            {
                var action = OnRemoteCertificate;
                if (action != null)
                {
                    action(remoteCertificateEncoded);
                }
            }
        }

        /// <summary>
        /// Any MaxVersion other than Dtls10 allows DTLS 1.2.
        /// </summary>
        protected override ProtocolVersion MaximumVersion
        {
            get
            {
                if (MaxVersion == VALMEBEX.IceLink.ProtocolVersion.Dtls10)
                {
                    return ProtocolVersion.DTLSv10;
                }
                return ProtocolVersion.DTLSv12;
            }
        }

        /// <summary>
        /// Any MinVersion other than Dtls12 allows DTLS 1.0.
        /// </summary>
        protected override ProtocolVersion MinimumVersion
        {
            get
            {
                if (MinVersion == VALMEBEX.IceLink.ProtocolVersion.Dtls12)
                {
                    return ProtocolVersion.DTLSv12;
                }
                return ProtocolVersion.DTLSv10;
            }
        }

        /// <summary>
        /// Negotiation runs only when this server has profiles and the client's use_srtp lists at
        /// least one. A failed selection goes to OnError without stopping the handshake;
        /// SelectedSrtpProtectionProfile then stays -1 and no use_srtp is sent back.
        /// </summary>
        public override void ProcessClientExtensions(IDictionary clientExtensions)
        {
            base.ProcessClientExtensions(clientExtensions);
            if (clientExtensions != null)
            {
                if (SupportedSrtpProtectionProfiles != null)
                {
                    UseSrtpData clientSrtpData = TlsSRTPUtils.GetUseSrtpExtension(clientExtensions);
                    if (clientSrtpData != null && clientSrtpData.ProtectionProfiles != null && clientSrtpData.ProtectionProfiles.Length > 0)
                    {
                        ClientSrtpProtectionProfiles = clientSrtpData.ProtectionProfiles;

                        if (!SelectSrtpProtectionProfile())
                        {
                            var action = OnError;
                            if (action != null)
                            {
                                action(new Exception("DTLS server could not select an SRTP protection profile."));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The server's order wins: with supported [1, 2] and client [2, 1], the outer loop tries 1
        /// first and selects it.
        /// </summary>
        private bool SelectSrtpProtectionProfile()
        {
            foreach (var supportedProtectionProfile in SupportedSrtpProtectionProfiles)
            {
                foreach (var clientSrtpProtectionProfile in ClientSrtpProtectionProfiles)
                {
                    if (clientSrtpProtectionProfile == supportedProtectionProfile)
                    {
                        SelectedSrtpProtectionProfile = clientSrtpProtectionProfile;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Echoes only the one selected profile, with an empty MKI.
        /// </summary>
        public override IDictionary GetServerExtensions()
        {
            IDictionary serverExtensions = TlsExtensionsUtilities.EnsureExtensionsInitialised(base.GetServerExtensions());

            if (SelectedSrtpProtectionProfile >= 0 && SupportedSrtpProtectionProfiles != null)
            {
                TlsSRTPUtils.AddUseSrtpExtension(serverExtensions,
                    new UseSrtpData(new int[] { SelectedSrtpProtectionProfile }, new byte[0]));
            }
            return serverExtensions;
        }

        /// <summary>
        /// Returns null when the key is not ECDSA, leaving no ECDSA signer. If
        /// mSupportedSignatureAlgorithms is null, no hash pair is given; otherwise the first listed
        /// pair with an ECDSA signature is used, or null if there is none.
        /// </summary>
        protected override TlsSignerCredentials GetECDsaSignerCredentials()
        {
            var privateKey = Utility.GetEcdsaPrivateKey(Certificate);
            if (privateKey != null)
            {
                if (mSupportedSignatureAlgorithms == null)
                {
                    return new DefaultTlsSignerCredentials(mContext, Utility.GetCertificate(Certificate), privateKey);
                }
                var signatureAndHashAlgorithm = Utility.GetSignatureAndHashAlgorithm(mSupportedSignatureAlgorithms, global::Org.BouncyCastle.Crypto.Tls.SignatureAlgorithm.ecdsa);
                if (signatureAndHashAlgorithm != null)
                {
                    return new DefaultTlsSignerCredentials(mContext, Utility.GetCertificate(Certificate), privateKey, signatureAndHashAlgorithm);
                }
            }
            return null;
        }

        /// <summary>
        /// Same rules as the ECDSA case, for an RSA key and RSA signatures.
        /// </summary>
        protected override TlsSignerCredentials GetRsaSignerCredentials()
        {
            var privateKey = Utility.GetRsaPrivateKey(Certificate);
            if (privateKey != null)
            {
                if (mSupportedSignatureAlgorithms == null)
                {
                    return new DefaultTlsSignerCredentials(base.mContext, Utility.GetCertificate(Certificate), privateKey);
                }
                SignatureAndHashAlgorithm signatureAndHashAlgorithm = Utility.GetSignatureAndHashAlgorithm(base.mSupportedSignatureAlgorithms, global::Org.BouncyCastle.Crypto.Tls.SignatureAlgorithm.rsa);
                if (signatureAndHashAlgorithm != null)
                {
                    return new DefaultTlsSignerCredentials(mContext, Utility.GetCertificate(Certificate), privateKey, signatureAndHashAlgorithm);
                }
            }
            return null;
        }

        /// <summary>
        /// Used by suites where the client encrypts the premaster secret to the server's RSA key;
        /// null when the key is not RSA.
        /// </summary>
        protected override TlsEncryptionCredentials GetRsaEncryptionCredentials()
        {
            var privateKey = Utility.GetRsaPrivateKey(Certificate);
            if (privateKey != null)
            {
                return new DefaultTlsEncryptionCredentials(base.mContext, Utility.GetCertificate(Certificate), privateKey);
            }
            return null;
        }

        /// <summary>
        /// Runs inside Accept, before Connection is set, so the keying material reaches its handler
        /// before Open returns.
        /// </summary>
        public override void NotifyHandshakeComplete()
        {
            base.NotifyHandshakeComplete();
            var action = OnKeyingMaterialAvailable;
            if (action != null)
            {
                var material = DataBuffer.Wrap(GetKeyingMaterial());
                action(material);
            }
        }

        #endregion
        
        #region Logging

        private static ILog _log = Log.GetLogger(typeof(Server));

        #endregion
    }
}
