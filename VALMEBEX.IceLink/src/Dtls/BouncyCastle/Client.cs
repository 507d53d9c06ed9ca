/*
 * Runs the client side of a DTLS handshake and session over an in-memory datagram transport, while
 * the caller moves the actual packets. Incoming datagrams go into Receive, which pushes them into
 * the transport and, once connected, drains decrypted records to OnDataDecrypted. Outgoing bytes
 * from the protocol arrive in TransportCallback, which batches handshake records into whole
 * flights before passing them to SendCallback. Open blocks in the protocol's Connect until the
 * handshake ends, so Receive must be fed from another thread meanwhile. The TLS client overrides
 * offer the configured cipher suites, DTLS version, SRTP profiles and an ECDSA curve matching the
 * certificate, and export SRTP keying material on completion; Close tears everything down and can
 * run while Open is still waiting.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.IO;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Crypto.Tls;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.Asn1.Ocsp;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Security.Certificates;
using Org.BouncyCastle.X509.Store;

namespace VALMEBEX.IceLink.Dtls.BouncyCastle
{
    using ProtocolVersion = Org.BouncyCastle.Crypto.Tls.ProtocolVersion;

    internal class Client : DefaultTlsClient, IClient
    {
        private static ILog _log = Log.GetLogger(typeof(Client));
        /// <summary>
        /// Session saved by NotifyHandshakeComplete and offered back by GetSessionToResume; it is
        /// null until a handshake on this instance completes, so the first Connect has no session
        /// to resume.
        /// </summary>
        private TlsSession mSession = null;
        /// <summary>
        /// Sized by Open to the connection's receive limit once the handshake ends; while it is
        /// null, ProcessReceived does nothing.
        /// </summary>
        private byte[] receiveBuffer;

        /// <summary>
        /// Outgoing handshake records held by TransportCallback until a flight is complete; emptied
        /// by SendHandshakeFlight.
        /// </summary>
        private List<DTLSMessage> HandshakeFlight = new List<DTLSMessage>();
        private DTLSUdpTransport Transport;
        private DTLSClientProtocol Protocol;
        private DtlsTransport Connection;
        
        /// <summary>
        /// Taken by Open and Receive so that pushing a datagram and draining decrypted records
        /// never overlap with each other or with Open's first drain.
        /// </summary>
        private object ConnectionLock;

        private Action1<DataBuffer> SendCallback;

        public int[] SupportedSrtpProtectionProfiles
        {
            get;
            private set;
        }

        public int SelectedSrtpProtectionProfile
        {
            get;
            private set;
        }

        public bool Closed
        {
            get;
            private set;
        }

        public string RemoteFingerprintAlgorithm
        {
            get;
            private set;
        }

        public string RemoteFingerprint
        {
            get;
            private set;
        }

        public Certificate Certificate
        {
            get;
            private set;
        }
        
        public DtlsCipherSuite[] PreferredCipherSuites
        {
            get;
            private set;
        }

        public VALMEBEX.IceLink.ProtocolVersion Version
        {
            get;
            private set;
        }

        public Action1<DataBuffer> OnDataDecrypted
        {
            get;
            set;
        }

        public Action1<DataBuffer> OnKeyingMaterialAvailable
        {
            get;
            set;
        }

        public Action1<Exception> OnError
        {
            get;
            set;
        }

        public Action1<byte[]> OnRemoteCertificate
        {
            get;
            private set;
        }

        public Client(Certificate certificate, DtlsCipherSuite[] cipherSuites, VALMEBEX.IceLink.ProtocolVersion version, DtlsFingerprint remoteFingerprint, int[] protectionProfiles, Action1<byte[]> onRemoteCertificate, Action1<DataBuffer> sendCallback)
        {
            Certificate = certificate;
            PreferredCipherSuites = cipherSuites;
            Version = version;
            RemoteFingerprintAlgorithm = remoteFingerprint.Algorithm;
            RemoteFingerprint = remoteFingerprint.Value;
            SupportedSrtpProtectionProfiles = protectionProfiles;
            OnRemoteCertificate = onRemoteCertificate;
            ConnectionLock = new object();
            SendCallback = sendCallback;

            // The transport's outlet is TransportCallback, so every byte the protocol writes
            // passes through the flight batching below before it reaches sendCallback.
            Transport = new DTLSUdpTransport(TransportCallback);
        }

        public Error Open()
        {
            try
            {
                // Stored before Connect starts blocking so that Close can cancel it through
                // Protocol.
                Protocol = new DTLSClientProtocol();
                // Blocks until the handshake finishes or fails; meanwhile Connection stays null,
                // so Receive only queues datagrams and TransportCallback batches flights.
                Connection = Protocol.Connect(this, Transport);

                lock (ConnectionLock)
                {
                    receiveBuffer = new byte[Connection.GetReceiveLimit()];
                    // Records that arrived right after the handshake may already be queued, so
                    // they are drained here instead of waiting for the next Receive.
                    ProcessReceived();
                }

                // Close may have run while Connect was blocking or during the drain; a set Closed
                // flag reports failure even though Connect returned.
                if (Closed)
                {
                    return new Error(ErrorCode.DtlsKeyExchangeFailed, new Exception("Could not connect to DTLS server."));
                }

                return null;
            }
            catch (Exception ex)
            {
                return new Error(ErrorCode.DtlsKeyExchangeFailed, ex);
            }
        }

        private void TransportCallback(byte[] packet)
        {
            // After Close, output from the protocol is dropped.
            if (!Closed)
            {
                // Connection is null only until Connect returns, so this branch handles handshake
                // output.
                if (Connection == null)
                {
                    if (_log.IsDebugEnabled)
                    {
                        _log.Debug(String.Format("Sending DTLS packet ({0} bytes).", packet.Length.ToString()));
                    }

                    // One packet may hold several records; if parsing yields null, nothing is
                    // queued, but the flight check below still runs on the records already held.
                    DTLSMessage[] messages = DTLSMessage.ParseMultiple(packet);
                    if (messages != null)
                    {
                        foreach (DTLSMessage message in messages)
                        {
                            HandshakeFlight.Add(message);
                        }
                    }

                    // A flight is sent when its last record is a ClientHello, or a Handshake
                    // record right after a ChangeCipherSpec; otherwise the records wait for the
                    // next packet. For example, with Certificate, ClientKeyExchange and
                    // ChangeCipherSpec held, a Handshake record arriving next finds
                    // ChangeCipherSpec second to last, and all four go out in one buffer.
                    if (HandshakeFlight.Count >= 1)
                    {
                        DTLSMessage message = HandshakeFlight[HandshakeFlight.Count - 1];
                        if (message.ContentType == DTLSContentType.Handshake && message.HandshakeType == DTLSHandshakeType.ClientHello)
                        {
                            SendHandshakeFlight();
                            return;
                        }
                        else if (HandshakeFlight.Count >= 2)
                        {
                            DTLSMessage penultimateMessage = HandshakeFlight[HandshakeFlight.Count - 2];
                            if (penultimateMessage.ContentType == DTLSContentType.ChangeCipherSpec && message.ContentType == DTLSContentType.Handshake)
                            {
                                SendHandshakeFlight();
                                return;
                            }
                        }
                    }
                }
                else
                {
                    // After the handshake, each packet goes straight out without batching.
                    SendCallback(DataBuffer.Wrap(packet));
                }
            }
        }

        /// <summary>
        /// Joins the raw bytes of every held record, in order, into one buffer; it reads index 0
        /// first, so callers call it only when at least one record is held.
        /// </summary>
        private void SendHandshakeFlight()
        {
            DataBuffer dataBuffer = DataBuffer.Wrap(HandshakeFlight[0].Raw);

            for (int i = 1; i < HandshakeFlight.Count; i++)
            {
                dataBuffer.Append(DataBuffer.Wrap(HandshakeFlight[i].Raw));
            }

            // Cleared before the callback, so the list starts empty for the next flight even if
            // SendCallback throws.
            HandshakeFlight.Clear();

            SendCallback(dataBuffer);
        }

        public void Send(DataBuffer packet)
        {
            // Before the handshake completes, and after Close, packets are dropped.
            if (Connection != null)
            {
                try
                {
                    Connection.Send(packet.Data, packet.Index, packet.Length);
                }
                catch (Exception ex)
                {
                    if (OnError != null)
                        OnError(new Exception(String.Format("DTLS client could not process outgoing message.", ex.Message)));
                }
            }
        }

        public void Receive(DataBuffer packet)
        {
            // Only datagrams that arrive during the handshake are logged.
            if (Connection == null)
            {
                if (_log.IsDebugEnabled)
                {
                    _log.Debug(String.Format("Received DTLS packet ({0} bytes).", packet.Length.ToString()));
                }
            }

            try
            {
                lock (ConnectionLock)
                {
                    if (Transport != null)
                    {
                        // Queues the bytes for the transport, where a blocking Connect or the
                        // drain below reads them; Transport is null after Close.
                        Transport.Push(packet.ToArray());
                    }

                    // Does nothing during the handshake, because Connection is still null.
                    ProcessReceived();
                }
            }
            catch (Exception)
            {

            }
        }

        private void ProcessReceived()
        {
            // Read once into a local, so a concurrent Close that nulls Connection cannot change it
            // in the middle of the loop.
            DtlsTransport connection = Connection;

            if (connection != null && receiveBuffer != null)
            {
                try
                {
                    int receiveBytes = 0;

                    // Loops until Receive returns -1 after a 1 ms wait (Bouncy Castle 1.9 reads a
                    // wait of 0 as "no limit"), so every record already queued is decrypted in one pass.
                    while (receiveBytes != -1)
                    {
                        receiveBytes = connection.Receive(receiveBuffer, 0, receiveBuffer.Length, 1);

                        // Only positive byte counts reach OnDataDecrypted; empty records are
                        // skipped.
                        if (receiveBytes > 0)
                        {
                            OnDataDecrypted(DataBuffer.Wrap(receiveBuffer, 0, receiveBytes));
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (OnError != null)
                        OnError(new Exception(String.Format("DTLS client could not process incoming message.", ex.Message)));
                }
            }
        }

        public void Close()
        {
            // Each resource is closed in its own try, with the field nulled in finally, so a
            // failure in one step does not skip the rest and a second Close finds nothing left to
            // close.
            if (Connection != null)
            {
                try
                {
                    Connection.Close();
                }
                catch (Exception)
                {
                }
                finally
                {
                    Connection = null;
                }
            }

            if (Protocol != null)
            {
                try
                {
                    // Closing the protocol's transport aborts a Connect that is still blocking in
                    // Open.
                    Protocol.Cancel();
                }
                catch (Exception)
                {
                }
                finally
                {
                    Protocol = null;
                }
            }

            if (Transport != null)
            {
                try
                {
                    Transport.Close();
                }
                catch (Exception)
                {
                }
                finally
                {
                    Transport = null;
                }
            }

            // Set last; TransportCallback and both alert handlers stop acting once it is true, and
            // Open reports failure if it sees it.
            Closed = true;
        }

		public byte[] GetKeyingMaterial()
		{
			// Exports 60 bytes under the DTLS-SRTP exporter label with no context value; it needs
			// a completed handshake, which is why NotifyHandshakeComplete is the caller.
			return mContext.ExportKeyingMaterial(
				ExporterLabel.dtls_srtp, null, 60);
        }

        public override TlsSession GetSessionToResume()
        {
            return mSession;
        }

        /// <summary>
        /// Handles alerts this side raises. A warning close_notify is logged at debug and is not an
        /// error, other warnings are logged as warnings, fatal alerts go only to OnError, and any
        /// other level is logged at debug. Nothing is reported once Closed is set.
        /// </summary>
        public override void NotifyAlertRaised(byte alertLevel, byte alertDescription, string message, Exception cause)
        {
            if (!Closed)
            {
                bool error = false;
                string causeMessage = cause == null
                    ? String.Empty
                    : String.Format(", Inner exception: {0}", cause.Message);
                string errorMessage = String.Format("DTLS client raised alert. (Level: {0}, Description: {1}, Message: '{2}'{3})", alertLevel.ToString(), alertDescription.ToString(), message, causeMessage);

                if (alertLevel == AlertLevel.warning)
                {
                    if (alertDescription == AlertDescription.close_notify)
                    {
                        // Replaces the generic message, so the log line for a local close omits
                        // the level and description; the cause is still passed separately.
                        errorMessage = "Local DTLS client closed connection.";
                        if (cause == null)
                        {
                            _log.Debug(errorMessage);
                        }
                        else
                        {
                            _log.Debug(errorMessage, cause);
                        }
                        error = false;
                    }
                    else
                    {
                        if (cause == null)
                        {
                            _log.Warn(errorMessage);
                        }
                        else
                        {
                            _log.Warn(errorMessage, cause);
                        }
                    }
                }
                else if (alertLevel == AlertLevel.fatal)
                {
                    error = true;
                }
                else
                {
                    if (cause == null)
                    {
                        _log.Debug(errorMessage);
                    }
                    else
                    {
                        _log.Debug(errorMessage, cause);
                    }
                }

                if (error && OnError != null)
                {
                    OnError(new Exception(errorMessage));
                }
            }
        }

        /// <summary>
        /// Same level rules as NotifyAlertRaised, applied to alerts sent by the server; no cause is
        /// available here.
        /// </summary>
        public override void NotifyAlertReceived(byte alertLevel, byte alertDescription)
        {
            if (!Closed)
            {
                bool error = false;
                string errorMessage = String.Format("DTLS client received alert. (Level: {0}, Description: {1})", alertLevel.ToString(), alertDescription.ToString());

                if (alertLevel == AlertLevel.warning)
                {
                    if (alertDescription == AlertDescription.close_notify)
                    {
                        errorMessage = "Remote DTLS server closed connection.";
                        _log.Debug(errorMessage);
                        error = false;
                    }
                    else
                    {
                        _log.Warn(errorMessage);
                    }
                }
                else if (alertLevel == AlertLevel.fatal)
                {
                    error = true;
                }
                else
                {
                    _log.Debug(errorMessage);
                }

                if (error && OnError != null)
                {
                    OnError(new Exception(errorMessage));
                }
            }
        }

        public override IDictionary GetClientExtensions()
        {
            // Starts from the base extensions and creates the table if the base returns none.
            IDictionary clientExtensions = TlsExtensionsUtilities.EnsureExtensionsInitialised(base.GetClientExtensions());

            if (SupportedSrtpProtectionProfiles != null)
            {
                // Offers every configured SRTP profile with an empty MKI; when no profiles were
                // given this is skipped, which also turns off the check in
                // ProcessServerExtensions.
                TlsSRTPUtils.AddUseSrtpExtension(clientExtensions, new UseSrtpData(SupportedSrtpProtectionProfiles, new byte[0]));
            }

            // Curve and point-format extensions are added only when an ECC suite is offered and
            // the certificate key is ECDSA, and only the certificate's own curve is listed; for
            // any other curve, mNamedCurves keeps its prior value.
            if (TlsEccUtilities.ContainsEccCipherSuites(GetCipherSuites()))
            {
                AsymmetricKey certificateKey = Certificate.Key;
                if (certificateKey.Type == AsymmetricKeyType.Ecdsa)
                {
                    EcdsaKey certificateEcdsaKey = (EcdsaKey)certificateKey;
                    if (certificateEcdsaKey.NamedCurve == EcdsaNamedCurve.P256)
                    {
                        mNamedCurves = new int[] { NamedCurve.secp256r1 };
                    }
                    else if (certificateEcdsaKey.NamedCurve == EcdsaNamedCurve.P384)
                    {
                        mNamedCurves = new int[] { NamedCurve.secp384r1 };
                    }
                    else if (certificateEcdsaKey.NamedCurve == EcdsaNamedCurve.P521)
                    {
                        mNamedCurves = new int[] { NamedCurve.secp521r1 };
                    }

                    // One entry with value 0, which is ECPointFormat.uncompressed.
                    mClientECPointFormats = new byte[1];
                    TlsEccUtilities.AddSupportedEllipticCurvesExtension(clientExtensions, mNamedCurves);
                    TlsEccUtilities.AddSupportedPointFormatsExtension(clientExtensions, mClientECPointFormats);
                }
            }

            return clientExtensions;
        }

        public override void ProcessServerExtensions(IDictionary serverExtensions)
        {
            base.ProcessServerExtensions(serverExtensions);

            if (serverExtensions != null && SupportedSrtpProtectionProfiles != null)
            {
                // Takes the server's first profile, which must be one of those offered; otherwise
                // the handshake ends with a fatal illegal_parameter alert. If the reply has no
                // use_srtp extension, SelectedSrtpProtectionProfile stays 0.
                UseSrtpData bcUseSrtp = TlsSRTPUtils.GetUseSrtpExtension(serverExtensions);

                if (bcUseSrtp != null && bcUseSrtp.ProtectionProfiles != null && bcUseSrtp.ProtectionProfiles.Length > 0)
                {
                    SelectedSrtpProtectionProfile = bcUseSrtp.ProtectionProfiles[0];
                    if (!ValidateSelectedSrtpProtectionProfile())
                    {
                        throw new TlsFatalAlert(AlertDescription.illegal_parameter);
                    }
                }
            }
        }

        /// <summary>
        /// Linear scan of the offered profiles; it is only called when
        /// SupportedSrtpProtectionProfiles is not null.
        /// </summary>
        private bool ValidateSelectedSrtpProtectionProfile()
        {
            for (int i = 0; i < SupportedSrtpProtectionProfiles.Length; i++)
            {
                if (SelectedSrtpProtectionProfile == SupportedSrtpProtectionProfiles[i])
                {
                    return true;
                }
            }
            return false;
        }

        public override ProtocolVersion ClientVersion
        {
            get
            {
                // MinimumVersion returns the same value, so Dtls12 allows only DTLS 1.2 and any
                // other setting allows only DTLS 1.0.
                if (Version == VALMEBEX.IceLink.ProtocolVersion.Dtls12)
                {
                    return ProtocolVersion.DTLSv12;
                }
                else
                {
                    return ProtocolVersion.DTLSv10;
                }
            }
        }

        public override ProtocolVersion MinimumVersion
        {
            get
            {
                if (Version == VALMEBEX.IceLink.ProtocolVersion.Dtls12)
                {
                    return ProtocolVersion.DTLSv12;
                }
                else
                {
                    return ProtocolVersion.DTLSv10;
                }
            }
        }

        public override int[] GetCipherSuites()
        {
            // Converted in the given order, so the preference order is kept; an empty setting
            // offers no suites.
            int cipherSuiteCount = PreferredCipherSuites.Length;
            int[] cipherSuites = new int[cipherSuiteCount];
            for (int i = 0; i < cipherSuiteCount; i++)
            {
                cipherSuites[i] = Utility.ConvertCipherSuite(PreferredCipherSuites[i]);
            }
            return cipherSuites;
        }

        public override TlsAuthentication GetAuthentication()
        {
            // Passes the expected remote fingerprint algorithm and value, and the certificate
            // callback wrapped in a SingleAction, or null if no callback was given.
            return new DTLSClientAuthentication(mContext, Certificate, RemoteFingerprintAlgorithm, RemoteFingerprint, OnRemoteCertificate == null ? null : new SingleAction<byte[]>(OnRemoteCertificate));
        }

        public override void NotifyHandshakeComplete()
        {
            base.NotifyHandshakeComplete();
            // The session is replaced only when this handshake produced a resumable one; otherwise
            // the earlier one is kept.
            TlsSession context = mContext.ResumableSession;
            if (context != null)
            {
                mSession = context;
            }

            // Keying material is exported only when a listener is set.
            if (OnKeyingMaterialAvailable != null)
            {
                DataBuffer dataBuffer = DataBuffer.Wrap(GetKeyingMaterial());
                OnKeyingMaterialAvailable(dataBuffer);
            }
        }
    }
}
