/*
 * Tests candidate gathering against the local TURN server. One test uses a single conference for a
 * STUN binding; the others link pairs of conferences through in-process signalling to check
 * relayed links, early candidates and a failed allocation. CreatePeer builds a conference that
 * uses the server's address, adds relay credentials only when a password is given, and records
 * link up, received data and every gathered candidate line. LinkUp forwards signalling both ways,
 * starts the link from the first peer and checks that data reaches the second. Each test unlinks
 * both conferences in its finally block.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using VALMEBEX.IceLink;
using Xunit;

namespace VALMEBEX.Tests.Turn
{
    /// <summary>
    /// Server-reflexive and relayed candidates through a local coturn on 127.0.0.1 (see
    /// <see cref="LocalTurnServer"/>). Every conference gathers on 127.0.0.1 only.
    /// </summary>
    public class TurnCandidateTests : IClassFixture<LocalTurnServer>
    {
        /// <summary>
        /// Milliseconds allowed for each link-up or data wait.
        /// </summary>
        private const int Wait = 20000;
        private readonly LocalTurnServer server;

        public TurnCandidateTests(LocalTurnServer server)
        {
            this.server = server;
        }

        private class Peer
        {
            public string Id;
            public Conference Conference;
            public VALMEBEX.IceLink.Stream Stream;
            public Link UpLink;
            public ManualResetEventSlim Up = new ManualResetEventSlim();
            public ManualResetEventSlim Received = new ManualResetEventSlim();
            /// <summary>
            /// Candidate events come on other threads, so each add to the list is done under its
            /// lock.
            /// </summary>
            public List<string> Candidates = new List<string>();
        }

        private Peer CreatePeer(string id, string password)
        {
            var peer = new Peer { Id = id, Stream = new VALMEBEX.IceLink.Stream(StreamType.Application, StreamProtocol.Sctp, new StreamFormat[0], EncryptionMode.Default) };
            peer.Conference = new Conference(server.Address, peer.Stream);
            peer.Conference.PrivateIPAddresses = new[] { "127.0.0.1" };
            // Without a password the conference gets no relay credentials and uses the server for
            // STUN only.
            if (password != null)
            {
                peer.Conference.RelayUsernames = new[] { LocalTurnServer.Username };
                peer.Conference.RelayPasswords = new[] { password };
                peer.Conference.RelayRealms = new[] { LocalTurnServer.Realm };
            }
            peer.Conference.OnLinkUp += e => { peer.UpLink = e.Link; peer.Up.Set(); };
            peer.Conference.OnLinkReceiveSCTP += e => peer.Received.Set();
            peer.Conference.OnLinkCandidate += e => { lock (peer.Candidates) { peer.Candidates.Add(e.Candidate.SdpCandidateAttribute); } };
            return peer;
        }

        /// <summary>
        /// Each side's offer/answer and candidates go to the other side as JSON on a pool thread.
        /// </summary>
        private static void LinkUp(Peer a, Peer b)
        {
            InProcess.Forward(a.Conference, a.Id, b.Conference);
            InProcess.Forward(b.Conference, b.Id, a.Conference);
            // Only a starts the link; b takes part through the forwarded offer, answer and
            // candidates.
            Assert.True(a.Conference.Link(b.Id));
            Assert.True(a.Up.Wait(Wait) && b.Up.Wait(Wait), "link did not come up");
            // Sending data checks the path itself, beyond both sides reporting the link up.
            Assert.True(a.Conference.SendSCTP(new SendSCTPArgs(a.Stream, 1, new SCTPMessage(Encoding.UTF8.GetBytes("hello"))), b.Id));
            Assert.True(b.Received.Wait(Wait), "data did not arrive");
        }

        [Fact]
        public void StunBindingOnLoopbackGivesNoRedundantReflexiveCandidate()
        {
            // STUN only (no relay credentials), candidates gathered into the offer.
            var peer = CreatePeer("a", null);
            // Early mode puts the gathered candidates into the offer's SDP, so the offer can be
            // searched for them.
            peer.Conference.CandidateMode = CandidateMode.Early;
            string offer = null;
            var offered = new ManualResetEventSlim();
            peer.Conference.OnLinkOfferAnswer += e => { offer = e.OfferAnswer.SdpMessage; offered.Set(); };
            Assert.True(peer.Conference.Link("b"));
            try
            {
                Assert.True(offered.Wait(Wait));
                // The server saw the binding request from the host candidate's own port, so the
                // mapped address equals the host address: the reflexive candidate is redundant
                // with its base and is dropped (RFC 5245 4.1.3).
                string host = Array.Find(offer.Split('\n'), l => l.Contains("typ host"));
                Assert.NotNull(host);
                string log = server.ReadLog();
                // Split on spaces, an SDP candidate line has the port at index 5, after the
                // foundation, component, transport, priority and address fields; the server's
                // binding log has to show a request from that port.
                Assert.Contains("remote addr 127.0.0.1:" + host.Split(' ')[5].Trim(), log);
                Assert.Contains("BINDING processed, success", log);
                Assert.DoesNotContain("typ srflx", offer);
            }
            finally
            {
                peer.Conference.UnlinkAll();
            }
        }

        [Fact]
        public void PeersWithoutHostCandidatesLinkThroughTheRelay()
        {
            var a = CreatePeer("a", LocalTurnServer.Password);
            var b = CreatePeer("b", LocalTurnServer.Password);
            foreach (var peer in new[] { a, b })
            {
                // With private and public host candidates suppressed only relay candidates remain,
                // so the link can form only through the server.
                peer.Conference.SuppressPrivateCandidates = true;
                peer.Conference.SuppressPublicCandidates = true;
            }
            try
            {
                LinkUp(a, b);
                Assert.True(a.UpLink.IsRelayed && b.UpLink.IsRelayed);
                Assert.Contains(a.Candidates, c => c.Contains("typ relay"));
                // Confirms the suppression reached the signalled candidates, not only the chosen
                // pair.
                Assert.DoesNotContain(a.Candidates, c => c.Contains("typ host"));
            }
            finally
            {
                a.Conference.UnlinkAll();
                b.Conference.UnlinkAll();
            }
        }

        [Fact]
        public void EarlyCandidatesKeepTheRemoteRelayType()
        {
            // With early candidates the SDP's m-line carries the relay address too; the peer must still see a relay.
            var a = CreatePeer("a", LocalTurnServer.Password);
            var b = CreatePeer("b", null);
            // Only a is limited to relay candidates and has credentials; b has host candidates and
            // no relay, so a Relay type seen by b can only come from a.
            a.Conference.SuppressPrivateCandidates = true;
            a.Conference.SuppressPublicCandidates = true;
            a.Conference.CandidateMode = b.Conference.CandidateMode = CandidateMode.Early;
            try
            {
                LinkUp(a, b);
                Assert.Contains(CandidateType.Relay, b.UpLink.RemoteCandidateTypes);
                Assert.True(b.UpLink.IsRelayed);
            }
            finally
            {
                a.Conference.UnlinkAll();
                b.Conference.UnlinkAll();
            }
        }

        private class ListLog : LogProvider
        {
            public List<string> Lines = new List<string>();
            /// <summary>
            /// Logging can happen on several threads, so each line is added under the list's lock,
            /// which the test also takes to read.
            /// </summary>
            public override void WriteLine(string text) { lock (Lines) { Lines.Add(text); } }
            protected override void Log(LogLevel level, string message) { WriteLine(message); }
            protected override void Log(LogLevel level, string message, Exception ex) { WriteLine(message); }
        }

        [Fact]
        public void WrongRelayPasswordFailsTheAllocationAndLinksOverHostCandidates()
        {
            // The log provider is process-wide; it is replaced for this test and restored in the
            // finally block, and test classes run one at a time.
            var log = new ListLog();
            var previous = VALMEBEX.Log.Provider;
            VALMEBEX.Log.Provider = log;
            // a has the right username and realm but a wrong password, so the server refuses the
            // allocation.
            var a = CreatePeer("a", "wrong-password");
            var b = CreatePeer("b", null);
            try
            {
                LinkUp(a, b);
                // The link still comes up, over host candidates, because a has no relay candidate
                // to offer.
                Assert.False(a.UpLink.IsRelayed);
                Assert.DoesNotContain(a.Candidates, c => c.Contains("typ relay"));
                lock (log.Lines)
                {
                    Assert.Contains(log.Lines, l => l.StartsWith("TURN allocate request to " + server.Address) && l.Contains("failed"));
                }
            }
            finally
            {
                VALMEBEX.Log.Provider = previous;
                a.Conference.UnlinkAll();
                b.Conference.UnlinkAll();
            }
        }
    }
}
