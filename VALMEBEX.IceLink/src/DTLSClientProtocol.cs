/*
 * Subclasses the Bouncy Castle DTLS client protocol so that each handshake message it processes or
 * generates is logged at debug level and then handled unchanged by the base class. Return values
 * are passed straight through. Connect saves its transport in a field before handing off to the
 * base class, which lets Cancel, called from another thread, reach a handshake that is still
 * blocked.
 */
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Crypto.Tls;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Adds debug logging around each handshake step; the behaviour is that of the base protocol,
    /// with its own SecureRandom. Cancel ends a running Connect by closing its transport.
    /// </summary>
    internal class DTLSClientProtocol : DtlsClientProtocol
    {
        /// <summary>
        /// Set by Connect and never cleared; it is null until Connect is called, so a Cancel before
        /// then does nothing.
        /// </summary>
        private DatagramTransport Transport;

        /// <summary>
        /// Each instance gives the base protocol its own new SecureRandom.
        /// </summary>
        public DTLSClientProtocol() : base(new SecureRandom())
        {
        }

        public override DtlsTransport Connect(TlsClient client, DatagramTransport transport)
        {
            // Stored before base.Connect because that call blocks for the whole handshake; if it
            // were assigned afterwards, Cancel would have nothing to close while the handshake
            // runs.
            Transport = transport;
            return base.Connect(client, transport);
        }

        /// <summary>
        /// The base protocol has no way to stop a handshake, so the transport is closed instead;
        /// its next Receive throws and Connect gives up.
        /// </summary>
        public void Cancel()
        {
            // Only a DTLSUdpTransport is closed; any other DatagramTransport passed to Connect is
            // left alone, and Cancel then returns without effect.
            DTLSUdpTransport transport = Transport as DTLSUdpTransport;
            if (transport != null)
            {
                transport.Close();
            }
        }

        /// <summary>
        /// Like every override below, it writes one debug line and then delegates with the same
        /// arguments, so handshake behaviour and failures are those of the base class.
        /// </summary>
        protected override void ProcessCertificateRequest(ClientHandshakeState state, byte[] body)
        {
            Log.Debug("Processing DTLS 'certificate request' message.");
            base.ProcessCertificateRequest(state, body);
        }

        protected override void ProcessCertificateStatus(ClientHandshakeState state, byte[] body)
        {
            Log.Debug("Processing DTLS 'certificate status' message.");
            base.ProcessCertificateStatus(state, body);
        }

        protected override void ProcessFinished(byte[] body, byte[] expected_verify_data)
        {
            Log.Debug("Processing DTLS 'finished' message.");
            base.ProcessFinished(body, expected_verify_data);
        }

        protected override byte[] ProcessHelloVerifyRequest(ClientHandshakeState state, byte[] body)
        {
            Log.Debug("Processing DTLS 'hello verify request' message.");
            return base.ProcessHelloVerifyRequest(state, body);
        }

        protected override void ProcessNewSessionTicket(ClientHandshakeState state, byte[] body)
        {
            Log.Debug("Processing DTLS 'new session ticket' message.");
            base.ProcessNewSessionTicket(state, body);
        }

        protected override Org.BouncyCastle.Crypto.Tls.Certificate ProcessServerCertificate(ClientHandshakeState state, byte[] body)
        {
            Log.Debug("Processing DTLS 'server certificate' message.");
            return base.ProcessServerCertificate(state, body);
        }

        protected override void ProcessServerHello(ClientHandshakeState state, byte[] body)
        {
            Log.Debug("Processing DTLS 'server hello' message.");
            base.ProcessServerHello(state, body);
        }

        protected override void ProcessServerKeyExchange(ClientHandshakeState state, byte[] body)
        {
            Log.Debug("Processing DTLS 'server key exchange' message.");
            base.ProcessServerKeyExchange(state, body);
        }

        protected override byte[] GenerateCertificateVerify(ClientHandshakeState state, DigitallySigned certificateVerify)
        {
            Log.Debug("Generating DTLS 'certificate verify' message.");
            return base.GenerateCertificateVerify(state, certificateVerify);
        }

        protected override byte[] GenerateClientHello(ClientHandshakeState state, TlsClient client)
        {
            Log.Debug("Generating DTLS 'client hello' message.");
            return base.GenerateClientHello(state, client);
        }

        protected override byte[] GenerateClientKeyExchange(ClientHandshakeState state)
        {
            Log.Debug("Generating DTLS 'client key exchange' message.");
            return base.GenerateClientKeyExchange(state);
        }
    }
}
