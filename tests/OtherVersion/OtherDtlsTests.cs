/*
 * Runs an IceLink DTLS client and server against each other, with a Pipe queueing each side's
 * outgoing datagrams to the other's Receive. Run builds both endpoints with fresh certificates and
 * a pinned fingerprint for the peer. It starts both Open calls on pool tasks, hands them to a
 * test's check, and closes everything afterwards. One test completes a handshake and exchanges
 * data; the other pins a certificate on the server that the client cannot match.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using VALMEBEX.IceLink;
using Xunit;

namespace VALMEBEX.Tests.OtherVersion
{
    /// <summary>
    /// The other version's DTLS endpoints (Dtls.BouncyCastle Client and Server) talking over an
    /// in-memory datagram link.
    /// </summary>
    public class OtherDtlsTests
    {
        /// <summary>
        /// Delivers datagrams in order on a thread of its own, so a sender never runs the receiver's code.
        /// </summary>
        private class Pipe
        {
            /// <summary>
            /// Adding to an unbounded collection does not block, so Send returns at once and the
            /// sender carries on while the pipe's thread delivers.
            /// </summary>
            private readonly BlockingCollection<byte[]> _Queue = new BlockingCollection<byte[]>();

            public Pipe(Action<DataBuffer> receive)
            {
                new Thread(() =>
                {
                    // The loop, and the thread with it, ends once Close calls CompleteAdding and
                    // the queue is empty.
                    foreach (var datagram in _Queue.GetConsumingEnumerable())
                    {
                        receive(DataBuffer.Wrap(datagram));
                    }
                }) { IsBackground = true }.Start();
            }

            public void Send(DataBuffer datagram)
            {
                _Queue.Add(datagram.ToArray());
            }

            public void Close()
            {
                _Queue.CompleteAdding();
            }
        }

        private static DtlsFingerprint Fingerprint(Certificate certificate)
        {
            // BitConverter gives upper-case hex pairs joined by hyphens, such as AB-CD, which
            // become AB:CD in the form of an SDP fingerprint.
            return new DtlsFingerprint("sha-256", BitConverter.ToString(certificate.GetSha256Fingerprint()).Replace("-", ":"));
        }

        /// <summary>
        /// A null serverExpects pins the server to the client's real certificate; any other
        /// certificate makes the server's check fail.
        /// </summary>
        private static void Run(Certificate serverExpects, BlockingCollection<byte[]> keys, Action<VALMEBEX.IceLink.Dtls.BouncyCastle.Client, VALMEBEX.IceLink.Dtls.BouncyCastle.Server, Task<Error>, Task<Error>> check)
        {
            var clientCertificate = Certificate.GenerateCertificate();
            var serverCertificate = Certificate.GenerateCertificate();
            var suites = new[] { DtlsCipherSuite.EcdheRsaAes128GcmSha256, DtlsCipherSuite.RsaAes128Sha };
            var profiles = new[] { 1 }; // SRTP_AES128_CM_HMAC_SHA1_80

            VALMEBEX.IceLink.Dtls.BouncyCastle.Client client = null;
            VALMEBEX.IceLink.Dtls.BouncyCastle.Server server = null;
            // The pipes are created first because each endpoint's constructor takes the other
            // pipe's Send. The lambdas read client and server only when a datagram arrives, which
            // is after both are assigned.
            var toServer = new Pipe(b => server.Receive(b));
            var toClient = new Pipe(b => client.Receive(b));
            client = new VALMEBEX.IceLink.Dtls.BouncyCastle.Client(clientCertificate, suites, ProtocolVersion.Dtls12,
                Fingerprint(serverCertificate), profiles, null, toServer.Send);
            server = new VALMEBEX.IceLink.Dtls.BouncyCastle.Server(serverCertificate, suites, ProtocolVersion.Dtls10, ProtocolVersion.Dtls12,
                Fingerprint(serverExpects ?? clientCertificate), profiles, null, toClient.Send);
            // The keying material can only be exported during the handshake (Bouncy Castle clears
            // the master secret afterwards), so it is handed out by this callback.
            client.OnKeyingMaterialAvailable = b => keys.Add(b.ToArray());
            server.OnKeyingMaterialAvailable = b => keys.Add(b.ToArray());
            try
            {
                // Open blocks until the handshake ends and returns an Error, which is null on
                // success, so each side runs on a task of its own.
                check(client, server, Task.Run(() => client.Open()), Task.Run(() => server.Open()));
            }
            finally
            {
                // Closing in finally also ends the pipe threads when an assertion fails.
                client.Close();
                server.Close();
                toServer.Close();
                toClient.Close();
            }
        }

        [Fact]
        public void DtlsClientAndServerHandshakeAndExchangeApplicationData()
        {
            var keys = new BlockingCollection<byte[]>();
            Run(null, keys, (client, server, clientOpen, serverOpen) =>
            {
                Assert.True(Task.WhenAll(clientOpen, serverOpen).Wait(8000), "handshake did not end");
                Assert.Null(clientOpen.Result);
                Assert.Null(serverOpen.Result);
                byte[] first, second;
                Assert.True(keys.TryTake(out first, 1000));
                Assert.True(keys.TryTake(out second, 1000));
                // 60 bytes is two 16-byte keys plus two 14-byte salts for the
                // SRTP_AES128_CM_HMAC_SHA1_80 profile. Both sides must export the same bytes.
                Assert.Equal(60, first.Length);
                Assert.Equal(first, second);
                Assert.Equal(1, client.SelectedSrtpProtectionProfile);
                Assert.Equal(1, server.SelectedSrtpProtectionProfile);

                var received = new BlockingCollection<string>();
                // The handlers are set after the handshake and before any application data is
                // sent.
                server.OnDataDecrypted = b => received.Add("server:" + b.ReadUtf8String(0, b.Length));
                client.OnDataDecrypted = b => received.Add("client:" + b.ReadUtf8String(0, b.Length));
                client.Send(DataBuffer.Wrap(System.Text.Encoding.UTF8.GetBytes("hello server")));
                string message;
                Assert.True(received.TryTake(out message, 5000));
                Assert.Equal("server:hello server", message);
                server.Send(DataBuffer.Wrap(System.Text.Encoding.UTF8.GetBytes("hello client")));
                Assert.True(received.TryTake(out message, 5000));
                Assert.Equal("client:hello client", message);
            });
        }

        [Fact]
        public void DtlsServerRefusesAClientWithAnotherCertificate()
        {
            // The server pins a freshly generated certificate that the client does not hold, so
            // the client's certificate fails the fingerprint check.
            Run(Certificate.GenerateCertificate(), new BlockingCollection<byte[]>(), (client, server, clientOpen, serverOpen) =>
            {
                Assert.True(serverOpen.Wait(8000), "server did not give up");
                Assert.NotNull(serverOpen.Result);
                Assert.Equal(ErrorCode.DtlsKeyExchangeFailed, serverOpen.Result.Code);
                // The client is closed here so that its Open returns, and the test then requires
                // an error from it.
                client.Close();
                Assert.True(clientOpen.Wait(8000), "client did not give up");
                Assert.NotNull(clientOpen.Result);
            });
        }
    }
}
