/*
 * Creates DTLS client and server endpoints, backing both with the BouncyCastle implementation. The
 * certificate, cipher suites, version limits, expected remote fingerprint, protection profiles and
 * callbacks are passed straight through to the chosen class.
 */
using VALMEBEX.IceLink;
using VALMEBEX.IceLink.Dtls.BouncyCastle;

namespace VALMEBEX.IceLink.Dtls
{
    internal class Factory
    {
        /// <summary>
        /// The client is given a single protocol version, whereas Server below takes a minimum and
        /// a maximum version instead.
        /// </summary>
        public static IClient Client(string logScope, DtlsCertificate certificate, DtlsCipherSuite[] cipherSuites, DtlsProtocolVersion version, DtlsFingerprint remoteFingerprint, int[] protectionProfiles, Action1<byte[]> onRemoteCertificate, Action1<DataBuffer> sendCallback)
        {
            var cryptoLibrary = Platform.Instance.CryptoLibrary;

            return new BouncyCastle.Client(certificate, cipherSuites, version, remoteFingerprint, protectionProfiles, onRemoteCertificate, sendCallback);
        }

        public static IServer Server(string logScope, DtlsCertificate certificate, DtlsCipherSuite[] cipherSuites, DtlsProtocolVersion minVersion, DtlsProtocolVersion maxVersion, DtlsFingerprint remoteFingerprint, int[] protectionProfiles, Action1<byte[]> onRemoteCertificate, Action1<DataBuffer> sendCallback)
        {
            var cryptoLibrary = Platform.Instance.CryptoLibrary;

            return new BouncyCastle.Server(certificate, cipherSuites, minVersion, maxVersion, remoteFingerprint, protectionProfiles, onRemoteCertificate, sendCallback);
        }
    }
}
