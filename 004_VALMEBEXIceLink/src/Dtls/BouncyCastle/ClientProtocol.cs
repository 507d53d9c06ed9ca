using Org.BouncyCastle.Security;
using Org.BouncyCastle.Crypto.Tls;

namespace VALMEBEX.IceLink.Dtls.BouncyCastle
{
    /// <summary>
    /// Adds debug logging around each handshake step; the behaviour is that of the base protocol,
    /// with its own SecureRandom.
    /// </summary>
    internal class ClientProtocol : DtlsClientProtocol
    {
        public ClientProtocol() : base(new SecureRandom())
        {
        }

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

        /// <summary>
        /// Its return value is the cookie for the repeated ClientHello, so the base result must be
        /// passed on.
        /// </summary>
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

        /// <summary>
        /// Returns the parsed certificate, which the base class then hands to ClientAuthentication
        /// for the fingerprint check.
        /// </summary>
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
