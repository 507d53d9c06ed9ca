/*
 * Checks the link engine end to end between two peers in one process: ICE connects them on
 * loopback, DTLS or SDES keys the stream, and SCTP, RTP and RTCP then travel both ways. CreatePeer
 * builds one Conference per peer. Its event handlers record link up and down in reset events and
 * store received data in locked lists. Join forwards each side's signalling to the other, and
 * LinkUp has one side call Link and waits until both sides are up. Each test then sends data,
 * polls the lists through WaitFor within the shared Wait limit, and most tests unlink both
 * conferences in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using VALMEBEX.IceLink;
using Xunit;

namespace VALMEBEX.Tests.Engine
{
	/// <summary>
	/// Two peers in one process, each a Conference with host candidates on 127.0.0.1 only, joined by
	/// their own signalling events: OnLinkOfferAnswer and OnLinkCandidate of one side feed
	/// ReceiveOfferAnswer and ReceiveCandidate of the other, as JSON.
	/// </summary>
	public class EngineLinkTests
	{
		/// <summary>
		/// Upper limit for every event wait and every WaitFor poll in this class. Link setup runs
		/// on background threads, so the limit is kept generous.
		/// </summary>
		private const int Wait = 20000;

		/// <summary>
		/// The Conference's threads write these fields and the test thread reads them. The lists
		/// are locked on themselves by both the writers and the readers. The events stay set once
		/// signalled, so a later IsSet check still sees them.
		/// </summary>
		private class Peer
		{
			public string Id;
			public Conference Conference;
			public VALMEBEX.IceLink.Stream Stream;
			/// <summary>
			/// Set by OnLinkUp. Tests read IsSet at the end to prove that a link never came up.
			/// </summary>
			public ManualResetEventSlim Up = new ManualResetEventSlim();
			public ManualResetEventSlim Down = new ManualResetEventSlim();
			public Link UpLink;
			/// <summary>
			/// Holds the arguments of the last OnLinkDown. Tests read it only after Down has been
			/// waited on.
			/// </summary>
			public LinkDownArgs DownArgs;
			/// <summary>
			/// Entries are appended in arrival order, so a test can compare them directly with what
			/// was sent.
			/// </summary>
			public List<string> Messages = new List<string>();
			public List<RTPPacket> RtpPackets = new List<RTPPacket>();
			public List<RTCPPacket> RtcpPackets = new List<RTCPPacket>();
		}

		private static VALMEBEX.IceLink.Stream DataStream()
		{
			// Application line carrying SCTP with no formats. EncryptionMode.Default means these
			// tests key it through DTLS.
			return new VALMEBEX.IceLink.Stream(StreamType.Application, StreamProtocol.Sctp, new StreamFormat[0], EncryptionMode.Default);
		}

		private static VALMEBEX.IceLink.Stream AudioStream()
		{
			// Single opus format with payload type 111 at 48000 Hz. Tests send RTP with
			// Formats[0], so this is the format used.
			return new VALMEBEX.IceLink.Stream(StreamType.Audio, StreamProtocol.Rtp, new[] { new StreamFormat(111, "opus", 48000, "2") }, EncryptionMode.Default);
		}

		private static Peer CreatePeer(string id, VALMEBEX.IceLink.Stream stream, Certificate certificate)
		{
			var peer = new Peer { Id = id, Stream = stream };
			peer.Conference = new Conference(stream);
			// Limits candidates to loopback. The virtual-network test overwrites this after
			// CreatePeer returns and before linking starts.
			peer.Conference.PrivateIPAddresses = new[] { "127.0.0.1" };
			peer.Conference.DtlsCertificate = certificate;
			// The link and the args are stored before the event is set, so once Wait returns the
			// test can read UpLink or DownArgs.
			peer.Conference.OnLinkUp += e => { peer.UpLink = e.Link; peer.Up.Set(); };
			peer.Conference.OnLinkDown += e => { peer.DownArgs = e; peer.Down.Set(); };
			// Senders encode their text as UTF-8, so decoding with UTF-8 gives strings that
			// compare equal to the sent ones.
			peer.Conference.OnLinkReceiveSCTP += e => { lock (peer.Messages) { peer.Messages.Add(Encoding.UTF8.GetString(e.Message.Payload)); } };
			peer.Conference.OnLinkReceiveRTP += e => { lock (peer.RtpPackets) { peer.RtpPackets.Add(e.Packet); } };
			// One callback can carry several RTCP packets. AddRange flattens them into one list.
			peer.Conference.OnLinkReceiveRTCP += e => { lock (peer.RtcpPackets) { peer.RtcpPackets.AddRange(e.Packets); } };
			return peer;
		}

		/// <summary>
		/// Each side's signalling goes to the other side on a pool thread, the way a network would
		/// deliver it.
		/// </summary>
		private static void Join(Peer a, Peer b)
		{
			// Both directions are needed: without the second, the answer and b's candidates never
			// reach a and the link stalls.
			Wire(a, b);
			Wire(b, a);
		}

		private static void Wire(Peer from, Peer to)
		{
			// from.Id is the name the receiving conference knows the sender by. It matches the ids
			// the tests pass to Link, Unlink and SendSCTP.
			InProcess.Forward(from.Conference, from.Id, to.Conference);
		}

		private static void LinkUp(Peer a, Peer b)
		{
			Join(a, b);
			// Only a calls Link, so a is the offering side. b answers because its conference
			// receives the offer through the wiring.
			Assert.True(a.Conference.Link(b.Id));
			// Both sides are awaited, because one side reaching up says nothing about whether the
			// other has finished its handshake.
			Assert.True(a.Up.Wait(Wait), "offering side did not come up");
			Assert.True(b.Up.Wait(Wait), "answering side did not come up");
		}

		private static bool WaitFor(Func<bool> condition)
		{
			// Returns false if the condition is still false when Wait runs out. Callers assert on
			// the result, so a timeout becomes a test failure.
			return InProcess.WaitFor(condition, Wait);
		}

		/// <summary>
		/// Generated once and shared by all tests. Using two different certificates lets each
		/// side's RemoteDtlsCertificate be matched to the right peer.
		/// </summary>
		private static readonly Certificate CertificateA = Certificate.GenerateCertificate();
		private static readonly Certificate CertificateB = Certificate.GenerateCertificate();

		[Fact]
		public void LinkComesUpWithDtlsAndUnlinkBringsBothDown()
		{
			var a = CreatePeer("a", DataStream(), CertificateA);
			var b = CreatePeer("b", DataStream(), CertificateB);
			LinkUp(a, b);

			// Each side knows the other's certificate from the DTLS handshake.
			Assert.Equal(CertificateB.GetBytes(), a.UpLink.RemoteDtlsCertificate);
			Assert.Equal(CertificateA.GetBytes(), b.UpLink.RemoteDtlsCertificate);

			// Only a unlinks, and no signalling tells b. b's Down therefore has to come through
			// the link itself.
			Assert.True(a.Conference.Unlink("b"));
			Assert.True(a.Down.Wait(Wait), "unlinking side did not go down");
			Assert.True(b.Down.Wait(Wait), "peer did not go down");
		}

		[Fact]
		public void SctpMessagesArriveInOrderBothWays()
		{
			var a = CreatePeer("a", DataStream(), CertificateA);
			var b = CreatePeer("b", DataStream(), CertificateB);
			LinkUp(a, b);
			try
			{
				// sent holds the common text, and each side adds its own letter in front. Both
				// directions are sent within the same loop iteration.
				var sent = new List<string>();
				for (int i = 0; i < 5; i++)
				{
					sent.Add("message " + i);
					Assert.True(a.Conference.SendSCTP(new SendSCTPArgs(a.Stream, 1, new SCTPMessage(Encoding.UTF8.GetBytes("a: message " + i))), "b"));
					Assert.True(b.Conference.SendSCTP(new SendSCTPArgs(b.Stream, 1, new SCTPMessage(Encoding.UTF8.GetBytes("b: message " + i))), "a"));
				}

				// Waits for at least five messages. The Equal checks below then also catch a sixth
				// message, a duplicate or a reordering.
				Assert.True(WaitFor(() => { lock (b.Messages) { return b.Messages.Count >= 5; } }));
				Assert.True(WaitFor(() => { lock (a.Messages) { return a.Messages.Count >= 5; } }));
				// List equality compares count and order, so arrival order must match sending
				// order.
				Assert.Equal(sent.ConvertAll(m => "a: " + m), b.Messages);
				Assert.Equal(sent.ConvertAll(m => "b: " + m), a.Messages);
			}
			finally
			{
				a.Conference.UnlinkAll();
				b.Conference.UnlinkAll();
			}
		}

		[Fact]
		public void RtpAndRtcpArriveDecrypted()
		{
			var a = CreatePeer("a", AudioStream(), CertificateA);
			var b = CreatePeer("b", AudioStream(), CertificateB);
			LinkUp(a, b);
			try
			{
				var format = a.Stream.Formats[0];
				var payload = Encoding.UTF8.GetBytes("opus frame");
				// SendRTP returns a count; greater than zero means the packet went out.
				var sent = a.Conference.SendRTP(a.Stream, format, new RTPPacket(payload) { Timestamp = 960 }, "b");
				Assert.True(sent > 0);
				Assert.True(WaitFor(() => { lock (b.RtpPackets) { return b.RtpPackets.Count > 0; } }));
				// The payload equals the plaintext and the timestamp arrives unchanged, which
				// shows that b decrypted and parsed the SRTP packet.
				Assert.Equal(payload, b.RtpPackets[0].Payload);
				Assert.Equal(960L, b.RtpPackets[0].Timestamp);

				// RTCP APP packet with a four-character ASCII name and four data bytes. Only Data
				// is compared on arrival.
				var app = new RTCPAppPacket(0) { Name = Encoding.ASCII.GetBytes("TEST"), Data = new byte[] { 1, 2, 3, 4 } };
				var ownReceived = new List<RTCPPacket>();
				// Handler on b's own stream, added to check that a packet b sends is not looped
				// back to b.
				b.Stream.OnLinkReceiveRTCP += e => { lock (ownReceived) { ownReceived.AddRange(e.Packets); } };
				Assert.True(b.Conference.SendRTCP(b.Stream, app, "a") > 0);
				// Matching by type rather than by count keeps other RTCP packets that arrive at a
				// from affecting the check.
				Assert.True(WaitFor(() => { lock (a.RtcpPackets) { return a.RtcpPackets.Exists(p => p is RTCPAppPacket); } }));
				var received = (RTCPAppPacket)a.RtcpPackets.Find(p => p is RTCPAppPacket);
				Assert.Equal(app.Data, received.Data);
				// What b sends never comes back through its own stream's receive handler.
				lock (ownReceived) { Assert.DoesNotContain(app, ownReceived); }
			}
			finally
			{
				a.Conference.UnlinkAll();
				b.Conference.UnlinkAll();
			}
		}

		[Fact]
		public void LinksWithoutConferenceThroughThePerLinkApi()
		{
			var streamA = DataStream();
			var streamB = DataStream();
			// Same setup as CreatePeer, but on bare Link objects. Signalling here is the test
			// calling Link methods directly.
			var a = new Link { PrivateIPAddresses = new[] { "127.0.0.1" }, DtlsCertificate = CertificateA };
			var b = new Link { PrivateIPAddresses = new[] { "127.0.0.1" }, DtlsCertificate = CertificateB };
			var upA = new ManualResetEventSlim();
			var upB = new ManualResetEventSlim();
			var downB = new ManualResetEventSlim();
			var received = new ManualResetEventSlim();
			a.OnUp += e => upA.Set();
			b.OnUp += e => upB.Set();
			b.OnDown += e => downB.Set();
			b.OnReceiveSCTP += e => received.Set();
			// Each candidate is turned into JSON at once and added to the other link on a pool
			// thread, the same path Join gives a Conference.
			a.OnCandidate += e => { var json = e.Candidate.ToJson(); ThreadPool.QueueUserWorkItem(_ => b.AddRemoteCandidate(Candidate.FromJson(json))); };
			b.OnCandidate += e => { var json = e.Candidate.ToJson(); ThreadPool.QueueUserWorkItem(_ => a.AddRemoteCandidate(Candidate.FromJson(json))); };

			// Counts down once per Initialize callback. An offer is created only after both links
			// have finished initializing.
			var initialized = new CountdownEvent(2);
			a.Initialize(null, null, null, null, new[] { streamA }, l => initialized.Signal());
			b.Initialize(null, null, null, null, new[] { streamB }, l => initialized.Signal());
			Assert.True(initialized.Wait(Wait));

			// Signalling order: a offers, b accepts, b answers, a accepts. Each offer and answer
			// goes through JSON as it would on a wire.
			var offer = a.CreateOfferAsync(new CreateArgs()).Result.OfferAnswer;
			Assert.True(b.AcceptAsync(new AcceptArgs(OfferAnswer.FromJson(offer.ToJson()))).Wait(Wait));
			var answer = b.CreateAnswerAsync(new CreateArgs()).Result.OfferAnswer;
			Assert.True(a.AcceptAsync(new AcceptArgs(OfferAnswer.FromJson(answer.ToJson()))).Wait(Wait));

			// Because && short-circuits, upB is waited on only if upA came up.
			Assert.True(upA.Wait(Wait) && upB.Wait(Wait));
			a.SendSCTP(new SendSCTPArgs(streamA, 1, new SCTPMessage(Encoding.UTF8.GetBytes("hello"))));
			Assert.True(received.Wait(Wait));

			// Only a closes. b's Down must come from the link itself.
			Assert.True(a.CloseAsync().Wait(Wait));
			Assert.True(downB.Wait(Wait));
		}

		[Fact]
		public void LinksOverTheVirtualNetwork()
		{
			// Both adapters share this network and use different addresses, so the two conferences
			// can reach each other through it.
			var network = new VirtualNetwork();
			var a = CreatePeer("a", DataStream(), CertificateA);
			var b = CreatePeer("b", DataStream(), CertificateB);
			a.Conference.VirtualAdapters = new[] { new VirtualAdapter(network, "127.0.0.2") };
			a.Conference.PrivateIPAddresses = new[] { "127.0.0.2" };
			b.Conference.VirtualAdapters = new[] { new VirtualAdapter(network, "127.0.0.3") };
			b.Conference.PrivateIPAddresses = new[] { "127.0.0.3" };
			LinkUp(a, b);
			try
			{
				Assert.True(a.Conference.SendSCTP(new SendSCTPArgs(a.Stream, 1, new SCTPMessage(Encoding.UTF8.GetBytes("virtual"))), "b"));
				Assert.True(WaitFor(() => { lock (b.Messages) { return b.Messages.Contains("virtual"); } }));

				// The candidate's address and port are free on the real loopback interface: no real
				// socket carried the link.
				string[] parts = a.UpLink.LocalCandidates[0].SdpCandidateAttribute.Split(' ');
				Assert.Equal("127.0.0.2", parts[4]);
				// The UdpClient constructor throws SocketException if the port is already bound on
				// that address. The empty using releases the socket at once.
				using (var socket = new System.Net.Sockets.UdpClient(new System.Net.IPEndPoint(System.Net.IPAddress.Parse("127.0.0.2"), int.Parse(parts[5]))))
				{
				}
			}
			finally
			{
				a.Conference.UnlinkAll();
				b.Conference.UnlinkAll();
			}
		}

		[Fact]
		public void HarmlessMistakesLeaveTheLinkWorking()
		{
			var a = CreatePeer("a", DataStream(), CertificateA);
			var b = CreatePeer("b", DataStream(), CertificateB);
			LinkUp(a, b);
			try
			{
				// Linking again to a linked peer without unlinking is refused, and a candidate for a
				// media line that does not exist is ignored.
				Assert.False(a.Conference.Link("b", null, false));
				// Media index 5 names a line that does not exist, since these peers have a single
				// data line.
				b.Conference.ReceiveCandidate(new Candidate { SdpMediaIndex = 5, SdpCandidateAttribute = "a=candidate:1 1 udp 2130706431 127.0.0.1 9999 typ host" }, "a");

				Assert.True(a.Conference.IsLinked("b"));
				Assert.True(b.Conference.SendSCTP(new SendSCTPArgs(b.Stream, 1, new SCTPMessage(Encoding.UTF8.GetBytes("still linked"))), "a"));
				Assert.True(WaitFor(() => { lock (a.Messages) { return a.Messages.Contains("still linked"); } }));
				// Neither side went down from the refused Link or the stray candidate.
				Assert.False(a.Down.IsSet || b.Down.IsSet);
			}
			finally
			{
				a.Conference.UnlinkAll();
				b.Conference.UnlinkAll();
			}
		}

		[Fact]
		public void ForgedRtpIsDroppedBySrtpAuthentication()
		{
			var a = CreatePeer("a", AudioStream(), CertificateA);
			var b = CreatePeer("b", AudioStream(), CertificateB);
			LinkUp(a, b);
			try
			{
				// A datagram shaped like RTP (version 2, payload type 111) but without a valid tag.
				string[] parts = b.UpLink.LocalCandidates[0].SdpCandidateAttribute.Split(' ');
				var forged = new byte[] { 0x80, 111, 0, 1, 0, 0, 0, 1, 0, 0, 0, 2, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14 };
				// Ephemeral loopback socket, sending straight to b's first local candidate from
				// outside the link.
				using (var socket = new System.Net.Sockets.UdpClient(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 0)))
				{
					socket.Send(forged, forged.Length, parts[4], int.Parse(parts[5]));
				}

				var format = a.Stream.Formats[0];
				Assert.True(a.Conference.SendRTP(a.Stream, format, new RTPPacket(new byte[] { 42 }), "b") > 0);
				Assert.True(WaitFor(() => { lock (b.RtpPackets) { return b.RtpPackets.Count > 0; } }));
				// The genuine packet has arrived; the extra 200 ms lets any late delivery of the
				// forged datagram show up before the count is checked.
				Thread.Sleep(200);
				lock (b.RtpPackets)
				{
					// Exactly one packet, carrying payload 42, means the forged datagram was never
					// delivered as RTP.
					Assert.Single(b.RtpPackets);
					Assert.Equal(new byte[] { 42 }, b.RtpPackets[0].Payload);
				}
			}
			finally
			{
				a.Conference.UnlinkAll();
				b.Conference.UnlinkAll();
			}
		}

		[Fact]
		public void WrongDtlsFingerprintFailsTheLink()
		{
			var a = CreatePeer("a", DataStream(), CertificateA);
			var b = CreatePeer("b", DataStream(), CertificateB);
			// Only b to a uses the normal wiring. a to b is wired by hand below so that a's offer
			// can be altered on its way.
			Wire(b, a);
			// The offer's fingerprint is changed on its way, so it no longer matches a's certificate.
			a.Conference.OnLinkCandidate += e => { var json = e.Candidate.ToJson(); ThreadPool.QueueUserWorkItem(_ => b.Conference.ReceiveCandidate(Candidate.FromJson(json), "a")); };
			a.Conference.OnLinkOfferAnswer += e =>
			{
				var offer = OfferAnswer.FromJson(e.OfferAnswer.ToJson());
				// index points at the first hex digit after the sha-256 prefix.
				int index = offer.SdpMessage.IndexOf("a=fingerprint:sha-256 ") + "a=fingerprint:sha-256 ".Length;
				// Swaps in a different character, keeping the length: '0' becomes '1', and
				// anything else (for example 'A') becomes '0'.
				char wrong = offer.SdpMessage[index] == '0' ? '1' : '0';
				offer.SdpMessage = offer.SdpMessage.Substring(0, index) + wrong + offer.SdpMessage.Substring(index + 1);
				// b accepts the altered offer. Its answer reaches a through Wire(b, a), so the
				// handshake starts and then fails on the fingerprint.
				ThreadPool.QueueUserWorkItem(_ => b.Conference.ReceiveOfferAnswer(offer, "a"));
			};

			Assert.True(a.Conference.Link("b"));
			// Both sides must go down, and neither may ever have come up.
			Assert.True(a.Down.Wait(Wait) && b.Down.Wait(Wait));
			Assert.False(a.Up.IsSet || b.Up.IsSet);
		}

		[Fact]
		public void KeepAlivesHoldAnIdleLinkAndWithoutThemItIsDetectedDead()
		{
			var a = CreatePeer("a", AudioStream(), CertificateA);
			var b = CreatePeer("b", AudioStream(), CertificateB);
			// c and d reuse certificates A and B. They are separate conferences, so this does not
			// interfere with a and b.
			var c = CreatePeer("c", AudioStream(), CertificateA);
			var d = CreatePeer("d", AudioStream(), CertificateB);
			// Only the c–d link loses keep-alives. The a–b link is the control that must stay up.
			c.Stream.DisableKeepAliveThread = true;
			d.Stream.DisableKeepAliveThread = true;
			foreach (var peer in new[] { a, b, c, d })
			{
				// The dead-stream timeout is five keep-alive intervals (1500 = 5 × 300), so a and
				// b refresh their link well before it expires.
				peer.Conference.KeepAliveInterval = 300;
				peer.Conference.DeadStreamTimeout = 1500;
			}
			LinkUp(a, b);
			LinkUp(c, d);
			try
			{
				// Nothing is sent on either link: only the keep-alives of a and b carry traffic.
				// The side that detects it first closes the link, so the other sees a peer close.
				Assert.True(c.Down.Wait(Wait) && d.Down.Wait(Wait), "idle link without keep-alives was not detected dead");
				// Only the side that detected the dead stream reports DeadStreamDetected; the
				// other side sees a normal close.
				Assert.True(c.DownArgs.DeadStreamDetected || d.DownArgs.DeadStreamDetected);
				Assert.False(a.Down.IsSet || b.Down.IsSet);
			}
			finally
			{
				foreach (var peer in new[] { a, b, c, d })
				{
					peer.Conference.UnlinkAll();
				}
			}
		}

		[Fact]
		public void SdesKeyedStreamCarriesRtpWithoutDtls()
		{
			// Any mode but Default is keyed through SDP crypto lines (SDES) instead of DTLS; this one
			// has the 32-bit authentication tag.
			Func<VALMEBEX.IceLink.Stream> stream = () => new VALMEBEX.IceLink.Stream(StreamType.Audio, StreamProtocol.Rtp, new[] { new StreamFormat(0, "PCMU", 8000) }, EncryptionMode.Aes128Weak);
			var a = CreatePeer("a", stream(), CertificateA);
			var b = CreatePeer("b", stream(), CertificateB);
			LinkUp(a, b);
			try
			{
				// SDES keying performs no DTLS handshake, so no remote certificates are recorded.
				Assert.Empty(a.UpLink.RemoteDtlsCertificates);
				var payload = Encoding.UTF8.GetBytes("pcmu frame");
				// This time b sends to a, so the SDES keys are tested in the other direction.
				Assert.True(b.Conference.SendRTP(b.Stream, b.Stream.Formats[0], new RTPPacket(payload), "a") > 0);
				Assert.True(WaitFor(() => { lock (a.RtpPackets) { return a.RtpPackets.Count > 0; } }));
				Assert.Equal(payload, a.RtpPackets[0].Payload);

				// Without DTLS, the peer learns of the unlink from the RTCP goodbye and its reason.
				Assert.True(b.Conference.Unlink("a", "done talking"));
				Assert.True(a.Down.Wait(Wait));
				Assert.Equal("done talking", a.DownArgs.Reason);
			}
			finally
			{
				a.Conference.UnlinkAll();
				b.Conference.UnlinkAll();
			}
		}
	}
}
