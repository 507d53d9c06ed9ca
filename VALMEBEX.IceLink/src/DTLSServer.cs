using System;
using System.Collections;
using System.Collections.Generic;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Tls;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// DTLS server (the passive side) over a packet callback instead of a socket. Outbound records
    /// pass through the send callback given to Open, and inbound packets arrive via Receive. The
    /// client certificate is authenticated only by the fingerprint from the remote SDP.
    /// </summary>
    internal class DTLSServer : DefaultTlsServer
    {
        private byte[] receiveBuffer;
        private StreamProtocol streamProtocol;

        private DTLSUdpTransport Transport;
        private DTLSServerProtocol Protocol;
        private DtlsTransport Connection;
        private object ConnectionLock;
        private SingleAction<byte[]> SendCallback;

        /// <summary>
        /// Records produced during the handshake are held here and sent together as one flight.
        /// </summary>
        private List<DTLSMessage> HandshakeFlight = new List<DTLSMessage>();

        /// <summary>
        /// Creates a new instance of the class. The transport is created here, so packets that
        /// arrive before Open are queued for the handshake.
        /// </summary>
        public DTLSServer(Certificate certificate, CipherSuite[] cipherSuites, ProtocolVersion minVersion, ProtocolVersion maxVersion, string remoteFingerprintAlgorithm, string remoteFingerprint, StreamProtocol protocol, SingleAction<byte[]> onRemoteCertificate)
        {
            Certificate = certificate;
            PreferredCipherSuites = cipherSuites;
            MinVersion = minVersion;
            MaxVersion = maxVersion;
            RemoteFingerprintAlgorithm = remoteFingerprintAlgorithm;
            RemoteFingerprint = remoteFingerprint;
            OnRemoteCertificate = onRemoteCertificate;
            streamProtocol = protocol;
            SelectedSrtpProtectionProfile = -1;
            ConnectionLock = new object();
            Transport = new DTLSUdpTransport(TransportCallback);
        }

        public bool Closed { get; private set; }

        /// <summary>
        /// Must be set before Open when the stream protocol is Rtp.
        /// </summary>
        public int[] SupportedSrtpProtectionProfiles { get; set; }

        public int SelectedSrtpProtectionProfile { get; private set; }

        public string RemoteFingerprintAlgorithm { get; private set; }

        public string RemoteFingerprint { get; private set; }

        public SingleAction<byte[]> OnRemoteCertificate { get; private set; }

        public Certificate Certificate { get; private set; }

        public CipherSuite[] PreferredCipherSuites { get; private set; }

        public ProtocolVersion MinVersion { get; private set; }

        public ProtocolVersion MaxVersion { get; private set; }

        /// <summary>
        /// Called for each decrypted record with the shared receive buffer and the record length.
        /// </summary>
        public DoubleAction<byte[], IntegerHolder> SctpReceiveCallback { get; set; }

        /// <summary>
        /// Accepts the client handshake. Blocks until the handshake is done; returns false on any
        /// failure, and also when Close ran during the handshake.
        /// </summary>
        public bool Open(SingleAction<byte[]> sendCallback)
        {
            try
            {
                SendCallback = sendCallback;
                Protocol = new DTLSServerProtocol();
                DTLSUdpTransport transport = Transport;
                if (transport == null)
                {
                    return false;
                }
                Connection = Protocol.Accept(this, transport);
                lock (ConnectionLock)
                {
                    receiveBuffer = new byte[Connection.GetReceiveLimit()];
                    // Application records may have arrived with the client's final flight.
                    ProcessReceived();
                }
                return !Closed;
            }
            catch (Exception ex)
            {
                if (!Closed)
                {
                    Log.Error("Could not accept DTLS client connection.", ex);
                }
                return false;
            }
        }

        /// <summary>
        /// While Connection is null the handshake is in progress and records are batched into
        /// flights. Afterwards each packet goes straight to the send callback.
        /// </summary>
        private void TransportCallback(byte[] packet)
        {
            if (Closed || SendCallback == null)
            {
                return;
            }
            if (Connection == null) // handshaking
            {
                Log.DebugFormat("Sending DTLS packet ({0} bytes).", packet.Length.ToString());

                DTLSMessage[] messages = DTLSMessage.ParseMultiple(packet);
                if (messages != null)
                {
                    foreach (DTLSMessage message in messages)
                    {
                        HandshakeFlight.Add(message);
                    }
                }

                // A flight is sent whole when it ends in a message the client must answer, in
                // ChangeCipherSpec followed by Finished, or in an alert that ends the handshake.
                if (HandshakeFlight.Count >= 1)
                {
                    DTLSMessage last1 = HandshakeFlight[HandshakeFlight.Count - 1];
                    if (last1.ContentType == DTLSContentType.Alert || last1.ContentType == DTLSContentType.Handshake && (last1.HandshakeType == DTLSHandshakeType.ServerHelloDone || last1.HandshakeType == DTLSHandshakeType.HelloRequest || last1.HandshakeType == DTLSHandshakeType.HelloVerifyRequest))
                    {
                        SendHandshakeFlight();
                    }
                    else if (HandshakeFlight.Count >= 2)
                    {
                        DTLSMessage last2 = HandshakeFlight[HandshakeFlight.Count - 2];
                        if (last2.ContentType == DTLSContentType.ChangeCipherSpec && last1.ContentType == DTLSContentType.Handshake)
                        {
                            SendHandshakeFlight();
                        }
                    }
                }
            }
            else
            {
                SendCallback(packet);
            }
        }

        private void SendHandshakeFlight()
        {
            int length = 0;
            foreach (DTLSMessage message in HandshakeFlight)
            {
                length += message.Raw.Length;
            }
            byte[] flightBytes = new byte[length];
            int offset = 0;
            foreach (DTLSMessage message in HandshakeFlight)
            {
                BitAssistant.Copy(message.Raw, 0, flightBytes, offset, message.Raw.Length);
                offset += message.Raw.Length;
            }
            HandshakeFlight.Clear();
            SendCallback(flightBytes);
        }

        /// <summary>
        /// Sends a packet to the DTLS client. Packets sent before the handshake completes, or after
        /// Close, are dropped.
        /// </summary>
        public void Send(byte[] packet)
        {
            DtlsTransport connection = Connection;
            if (connection != null)
            {
                try
                {
                    connection.Send(packet, 0, packet.Length);
                }
                catch (Exception ex)
                {
                    Log.Error("DTLS server could not process outgoing message.", ex);
                }
            }
        }

        /// <summary>
        /// Receives a packet from the DTLS client.
        /// </summary>
        public void Receive(byte[] packet)
        {
            if (Connection == null)
            {
                Log.DebugFormat("Received DTLS packet ({0} bytes).", packet.Length.ToString());
            }

            lock (ConnectionLock)
            {
                DTLSUdpTransport transport = Transport;
                if (transport != null)
                {
                    transport.Push(packet);
                }
                ProcessReceived();
            }
        }

        /// <summary>
        /// Drains every record that is ready. The wait is 1 ms, since BouncyCastle reads 0 as no
        /// timeout.
        /// </summary>
        private void ProcessReceived()
        {
            DtlsTransport connection = Connection;
            if (connection != null && receiveBuffer != null)
            {
                try
                {
                    int length = 0;
                    while (length != -1)
                    {
                        length = connection.Receive(receiveBuffer, 0, receiveBuffer.Length, 1);
                        if (length > 0 && SctpReceiveCallback != null)
                        {
                            SctpReceiveCallback(receiveBuffer, new IntegerHolder(length));
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (!Closed)
                    {
                        Log.Error("DTLS server could not process incoming message.", ex);
                    }
                }
            }
        }

        /// <summary>
        /// Shuts the server down: the connection (close_notify) first, then the transport, which
        /// also ends a handshake that is still running.
        /// </summary>
        public void Close()
        {
            if (Connection != null)
            {
                try
                {
                    Connection.Close();
                }
                catch (Exception) { }
                Connection = null;
            }
            Closed = true;
            Protocol = null;
            if (Transport != null)
            {
                try
                {
                    Transport.Close();
                }
                catch (Exception) { }
                Transport = null;
            }
        }

        /// <summary>
        /// Exports 60 bytes with the DTLS-SRTP label: two 16-byte keys, then two 14-byte salts,
        /// client first. Only valid after the handshake.
        /// </summary>
        public byte[] GetKeyingMaterial()
        {
            return KeyingMaterial;
        }

        private byte[] KeyingMaterial;

        /// <summary>
        /// BouncyCastle clears the master secret when Accept returns, so the export is done here.
        /// </summary>
        public override void NotifyHandshakeComplete()
        {
            base.NotifyHandshakeComplete();
            KeyingMaterial = mContext.ExportKeyingMaterial(ExporterLabel.dtls_srtp, null, 60);
        }

        public override void NotifyAlertRaised(byte alertLevel, byte alertDescription, string message, Exception cause)
        {
            if (!Closed)
            {
                string logMessage = string.Format("DTLS server raised alert. (Level: {0}, Description: {1}, Message: '{2}')", alertLevel.ToString(), alertDescription.ToString(), message);
                if (alertLevel == AlertLevel.fatal)
                {
                    Log.Error(logMessage, cause);
                }
                else
                {
                    Log.Debug(logMessage);
                }
            }
        }

        public override void NotifyAlertReceived(byte alertLevel, byte alertDescription)
        {
            if (!Closed)
            {
                string logMessage = string.Format("DTLS server received alert. (Level: {0}, Description: {1})", alertLevel.ToString(), alertDescription.ToString());
                if (alertLevel == AlertLevel.fatal)
                {
                    Log.Error(logMessage);
                }
                else
                {
                    Log.Debug(logMessage);
                }
            }
        }

        protected override int[] GetCipherSuites()
        {
            int[] cipherSuites = new int[PreferredCipherSuites.Length];
            for (int i = 0; i < PreferredCipherSuites.Length; i++)
            {
                cipherSuites[i] = DTLSClient.ConvertCipherSuite(PreferredCipherSuites[i]);
            }
            return cipherSuites;
        }

        protected override Org.BouncyCastle.Crypto.Tls.ProtocolVersion MaximumVersion
        {
            get
            {
                if (MaxVersion == ProtocolVersion.Dtls10)
                {
                    return Org.BouncyCastle.Crypto.Tls.ProtocolVersion.DTLSv10;
                }
                return Org.BouncyCastle.Crypto.Tls.ProtocolVersion.DTLSv12;
            }
        }

        protected override Org.BouncyCastle.Crypto.Tls.ProtocolVersion MinimumVersion
        {
            get
            {
                if (MinVersion == ProtocolVersion.Dtls12)
                {
                    return Org.BouncyCastle.Crypto.Tls.ProtocolVersion.DTLSv12;
                }
                return Org.BouncyCastle.Crypto.Tls.ProtocolVersion.DTLSv10;
            }
        }

        /// <summary>
        /// A client certificate is always requested, since the fingerprint check needs it.
        /// </summary>
        public override CertificateRequest GetCertificateRequest()
        {
            byte[] certificateTypes = new byte[] { ClientCertificateType.rsa_sign };
            IList serverSigAlgs = null;
            if (TlsUtilities.IsSignatureAlgorithmsExtensionAllowed(mServerVersion))
            {
                serverSigAlgs = TlsUtilities.GetDefaultSupportedSignatureAlgorithms();
            }
            return new CertificateRequest(certificateTypes, serverSigAlgs, null);
        }

        public override void NotifyClientCertificate(Org.BouncyCastle.Crypto.Tls.Certificate clientCertificate)
        {
            DTLSClientAuthentication.VerifyRemoteCertificate(clientCertificate, RemoteFingerprintAlgorithm, RemoteFingerprint, OnRemoteCertificate);
        }

        /// <summary>
        /// use_srtp is answered only for RTP streams: the first locally supported profile that the
        /// client also offers is chosen.
        /// </summary>
        public override void ProcessClientExtensions(IDictionary clientExtensions)
        {
            base.ProcessClientExtensions(clientExtensions);
            if (clientExtensions != null && streamProtocol == StreamProtocol.Rtp && SupportedSrtpProtectionProfiles != null)
            {
                UseSrtpData clientSrtpData = TlsSRTPUtils.GetUseSrtpExtension(clientExtensions);
                if (clientSrtpData != null && clientSrtpData.ProtectionProfiles != null)
                {
                    foreach (int supportedProtectionProfile in SupportedSrtpProtectionProfiles)
                    {
                        if (Array.IndexOf(clientSrtpData.ProtectionProfiles, supportedProtectionProfile) >= 0)
                        {
                            SelectedSrtpProtectionProfile = supportedProtectionProfile;
                            return;
                        }
                    }
                    throw new TlsFatalAlert(AlertDescription.illegal_parameter);
                }
            }
        }

        public override IDictionary GetServerExtensions()
        {
            IDictionary serverExtensions = TlsExtensionsUtilities.EnsureExtensionsInitialised(base.GetServerExtensions());
            if (SelectedSrtpProtectionProfile >= 0)
            {
                TlsSRTPUtils.AddUseSrtpExtension(serverExtensions, new UseSrtpData(new int[] { SelectedSrtpProtectionProfile }, new byte[0]));
            }
            return serverExtensions;
        }

        protected override TlsSignerCredentials GetRsaSignerCredentials()
        {
            AsymmetricKeyParameter privateKey = DTLSClientAuthentication.GetRsaPrivateKey(Certificate);
            if (privateKey != null)
            {
                if (mSupportedSignatureAlgorithms == null)
                {
                    return new DefaultTlsSignerCredentials(mContext, Dtls.BouncyCastle.Utility.GetCertificate(Certificate), privateKey);
                }
                SignatureAndHashAlgorithm signatureAndHashAlgorithm = Dtls.BouncyCastle.Utility.GetSignatureAndHashAlgorithm(mSupportedSignatureAlgorithms, SignatureAlgorithm.rsa);
                if (signatureAndHashAlgorithm != null)
                {
                    return new DefaultTlsSignerCredentials(mContext, Dtls.BouncyCastle.Utility.GetCertificate(Certificate), privateKey, signatureAndHashAlgorithm);
                }
            }
            return null;
        }

        protected override TlsEncryptionCredentials GetRsaEncryptionCredentials()
        {
            AsymmetricKeyParameter privateKey = DTLSClientAuthentication.GetRsaPrivateKey(Certificate);
            if (privateKey != null)
            {
                return new DefaultTlsEncryptionCredentials(mContext, Dtls.BouncyCastle.Utility.GetCertificate(Certificate), privateKey);
            }
            return null;
        }
    }
}
