/*
 * Adds debug logging to a BouncyCastle DTLS server handshake without changing its behaviour. Each
 * override writes one log line naming the handshake message, then hands the same arguments to the
 * base implementation. Incoming messages pass through the Process methods and outgoing ones
 * through the Generate methods. The class adds no state of its own, so the order of calls and all
 * handshake rules remain those of the base class.
 */
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Agreement.Srp;
using Org.BouncyCastle.Crypto.IO;
using Org.BouncyCastle.Crypto.Tls;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.Utilities.IO;
using Org.BouncyCastle.Asn1.X509;

namespace VALMEBEX.IceLink {
    internal class DTLSServerProtocol : DtlsServerProtocol {
        /// <summary>
        /// Each instance gets its own SecureRandom, which the base protocol uses for the
        /// handshake's random values.
        /// </summary>
        public DTLSServerProtocol() : base(new SecureRandom()) {
        }
        protected override void ProcessCertificateVerify(ServerHandshakeState state, byte[] body, TlsHandshakeHash prepareFinishHash) {
            Log.Debug("Processing DTLS 'certificate verify' message.");
            // Logging comes before the base call, so the message still appears if the base rejects
            // a malformed body by throwing.
            base.ProcessCertificateVerify(state, body, prepareFinishHash);
        }
        protected override void ProcessClientCertificate(ServerHandshakeState state, byte[] body) {
            Log.Debug("Processing DTLS 'client certificate' message.");
            base.ProcessClientCertificate(state, body);
        }
        protected override void ProcessClientHello(ServerHandshakeState state, byte[] body) {
            Log.Debug("Processing DTLS 'client hello' message.");
            base.ProcessClientHello(state, body);
        }
        protected override void ProcessClientKeyExchange(ServerHandshakeState state, byte[] body) {
            Log.Debug("Processing DTLS 'client key exchange' message.");
            base.ProcessClientKeyExchange(state, body);
        }
        protected override void ProcessFinished(byte[] body, byte[] expected_verify_data) {
            Log.Debug("Processing DTLS 'finished' message.");
            // All checking of the received verify data against the expected value is left to the
            // base class.
            base.ProcessFinished(body, expected_verify_data);
        }
        protected override byte[] GenerateCertificateRequest(ServerHandshakeState state, CertificateRequest certificateRequest) {
            Log.Debug("Generating DTLS 'certificate request' message.");
            // The Generate overrides return the base's serialized message bytes unchanged, so
            // anything sent on the wire is exactly what the base produced.
            return base.GenerateCertificateRequest(state, certificateRequest);
        }
        protected override byte[] GenerateCertificateStatus(ServerHandshakeState state, CertificateStatus certificateStatus) {
            Log.Debug("Generating DTLS 'certificate status' message.");
            return base.GenerateCertificateStatus(state, certificateStatus);
        }
        protected override byte[] GenerateNewSessionTicket(ServerHandshakeState state, NewSessionTicket newSessionTicket) {
            Log.Debug("Generating DTLS 'new session ticket' message.");
            return base.GenerateNewSessionTicket(state, newSessionTicket);
        }
        protected override byte[] GenerateServerHello(ServerHandshakeState state) {
            Log.Debug("Generating DTLS 'server hello' message.");
            return base.GenerateServerHello(state);
        }
    }
}
