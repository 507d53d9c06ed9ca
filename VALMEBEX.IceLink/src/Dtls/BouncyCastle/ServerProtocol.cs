/*
 * Extends Bouncy Castle's DTLS server protocol only to log each handshake message as it is
 * processed or generated. The constructor gives the base a fresh SecureRandom. Every override
 * writes one debug line, then calls the base method with the same arguments and returns its result
 * unchanged, so the handshake behaves as the base class defines it.
 */
using VALMEBEX.IceLink;
using Org.BouncyCastle.Crypto.Tls;
using Org.BouncyCastle.Security;

namespace VALMEBEX.IceLink.Dtls.BouncyCastle
{
    internal class ServerProtocol : DtlsServerProtocol
    {
        /// <summary>
        /// Each instance gets its own SecureRandom as the base protocol's random source.
        /// </summary>
        public ServerProtocol()
            : base(new SecureRandom())
        {
        }

        /// <summary>
        /// The log line comes before the base call, so when a message fails to process, the last
        /// logged name shows which message it was.
        /// </summary>
        protected override void ProcessCertificateVerify(DtlsServerProtocol.ServerHandshakeState state, byte[] body, TlsHandshakeHash prepareFinishHash)
        {
            Log.Debug("Processing DTLS 'certificate verify' message.");
            base.ProcessCertificateVerify(state, body, prepareFinishHash);
        }

        protected override void ProcessClientCertificate(DtlsServerProtocol.ServerHandshakeState state, byte[] body)
        {
            Log.Debug("Processing DTLS 'client certificate' message.");
            base.ProcessClientCertificate(state, body);
        }

        protected override void ProcessClientHello(DtlsServerProtocol.ServerHandshakeState state, byte[] body)
        {
            Log.Debug("Processing DTLS 'client hello' message.");
            base.ProcessClientHello(state, body);
        }

        protected override void ProcessClientKeyExchange(DtlsServerProtocol.ServerHandshakeState state, byte[] body)
        {
            Log.Debug("Processing DTLS 'client key exchange' message.");
            base.ProcessClientKeyExchange(state, body);
        }

        /// <summary>
        /// expected_verify_data is passed through untouched; the base compares it with the received
        /// Finished body.
        /// </summary>
        protected override void ProcessFinished(byte[] body, byte[] expected_verify_data)
        {
            Log.Debug("Processing DTLS 'finished' message.");
            base.ProcessFinished(body, expected_verify_data);
        }

        /// <summary>
        /// Generation overrides return the base's encoded message bytes as they are; logging is the
        /// only change.
        /// </summary>
        protected override byte[] GenerateCertificateRequest(DtlsServerProtocol.ServerHandshakeState state, CertificateRequest certificateRequest)
        {
            Log.Debug("Generating DTLS 'certificate request' message.");
            return base.GenerateCertificateRequest(state, certificateRequest);
        }

        protected override byte[] GenerateCertificateStatus(DtlsServerProtocol.ServerHandshakeState state, global::Org.BouncyCastle.Crypto.Tls.CertificateStatus certificateStatus)
        {
            Log.Debug("Generating DTLS 'certificate status' message.");
            return base.GenerateCertificateStatus(state, certificateStatus);
        }

        protected override byte[] GenerateNewSessionTicket(DtlsServerProtocol.ServerHandshakeState state, NewSessionTicket newSessionTicket)
        {
            Log.Debug("Generating DTLS 'new session ticket' message.");
            return base.GenerateNewSessionTicket(state, newSessionTicket);
        }

        protected override byte[] GenerateServerHello(DtlsServerProtocol.ServerHandshakeState state)
        {
            Log.Debug("Generating DTLS 'server hello' message.");
            return base.GenerateServerHello(state);
        }
    }
}
