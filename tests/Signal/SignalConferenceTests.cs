/*
 * Tests peer signalling through the messaging client against the fixture's server process. Each
 * test joins two or three conferences to a fresh channel, waits for their links to come up on
 * loopback, then checks sending, leaving, disconnecting, a refused join and a ShouldLink callback
 * that says no. Join blocks until the client reports the join. Link events are recorded per peer
 * id in thread-safe dictionaries. Close unlinks and disconnects every peer in the finally blocks
 * so a failed test leaves no links behind.
 */
using System;
using System.Collections.Concurrent;
using System.Text;
using System.Threading;
using VALMEBEX.IceLink;
using VALMEBEX.IceLink.WebSync;
using VALMEBEX.Tests.WebSync;
using VALMEBEX.WebSync;
using Xunit;

namespace VALMEBEX.Tests.Signal
{
	/// <summary>
	/// Peer signalling over the messaging client (001): Conferences that JoinConference one channel
	/// through the real Client and the stand-in server link up by themselves, on 127.0.0.1 only.
	/// </summary>
	public class SignalConferenceTests : IClassFixture<WebSyncServerProcess>
	{
		/// <summary>
		/// Milliseconds each WaitFor polls before giving up; joins and leaves use their own 5 s
		/// limit.
		/// </summary>
		private const int Wait = 10000;
		private readonly WebSyncServerProcess Server;

		public SignalConferenceTests(WebSyncServerProcess server)
		{
			Server = server;
		}

		private class Peer
		{
			public Client Client;
			public Conference Conference;
			public VALMEBEX.IceLink.Stream Stream;
			/// <summary>
			/// Link events arrive on other threads, so the peer ids seen going up and down, with
			/// each down reason, go into concurrent dictionaries.
			/// </summary>
			public ConcurrentDictionary<string, bool> Up = new ConcurrentDictionary<string, bool>();
			public ConcurrentDictionary<string, string> Down = new ConcurrentDictionary<string, string>();
			public string Received;

			/// <summary>
			/// The other peers' link events are keyed by this id, as AssertLinked relies on.
			/// </summary>
			public string Id
			{
				get { return Client.InstanceId.ToString(); }
			}
		}

		private static string Channel()
		{
			// A new GUID (32 hex digits, no hyphens) per test keeps the peers of one test from
			// meeting those of another on the shared server.
			return "/conference/" + Guid.NewGuid().ToString("N");
		}

		/// <summary>Connects a client, and joins a conference with one data stream to the channel.</summary>
		private Peer Join(string channel, ShouldLinkCallback shouldLink = null)
		{
			var peer = new Peer { Client = Server.Connect() };
			peer.Stream = new VALMEBEX.IceLink.Stream(StreamType.Application, StreamProtocol.Sctp, new StreamFormat[0], EncryptionMode.Default);
			peer.Conference = new Conference(peer.Stream);
			peer.Conference.PrivateIPAddresses = new[] { "127.0.0.1" };
			peer.Conference.OnLinkUp += e => peer.Up[e.PeerId] = true;
			peer.Conference.OnLinkDown += e => peer.Down[e.PeerId] = e.Reason;
			peer.Conference.OnLinkReceiveSCTP += e => peer.Received = Encoding.UTF8.GetString(e.Message.Payload);
			// The join result comes back on a callback; the event lets the test wait for it, and
			// the failure handler keeps the exception for the assertion below.
			var joined = new ManualResetEventSlim();
			Exception error = null;
			peer.Client.JoinConference(new JoinConferenceArgs(channel, peer.Conference)
			{
				ShouldLink = shouldLink,
				OnSuccess = e => joined.Set(),
				OnFailure = e => { error = e.Exception; joined.Set(); }
			});
			Assert.True(joined.Wait(5000), "join timed out");
			Assert.Null(error);
			return peer;
		}

		private static void Close(params Peer[] peers)
		{
			foreach (var peer in peers)
			{
				// Each peer unlinks its own side before its client disconnects.
				peer.Conference.UnlinkAll();
				WebSyncServerProcess.Disconnect(peer.Client);
			}
		}

		private static bool WaitFor(Func<bool> condition)
		{
			return InProcess.WaitFor(condition, Wait);
		}

		/// <summary>Waits until each peer has a link up with each other one.</summary>
		private static void AssertLinked(params Peer[] peers)
		{
			foreach (var peer in peers)
			{
				foreach (var other in peers)
				{
					// Links are reported on each side separately, so every ordered pair is
					// checked: three peers mean six waits once each peer paired with itself is
					// skipped.
					Assert.True(other == peer || WaitFor(() => peer.Up.ContainsKey(other.Id)), "a peer did not link up");
				}
			}
		}

		[Fact]
		public void TwoPeersLinkUpAndDataCrosses()
		{
			string channel = Channel();
			Peer a = Join(channel);
			Peer b = Join(channel);
			try
			{
				AssertLinked(a, b);
				// Besides the send call's result, arrival is checked by waiting for a's receive
				// handler to store the text.
				Assert.True(b.Conference.SendSCTP(new SendSCTPArgs(b.Stream, 1, new SCTPMessage(Encoding.UTF8.GetBytes("hello"))), a.Id));
				Assert.True(WaitFor(() => a.Received != null));
				Assert.Equal("hello", a.Received);
			}
			finally
			{
				Close(a, b);
			}
		}

		[Fact]
		public void ThirdPeerLinksWithBothAndALeavingPeerIsUnlinked()
		{
			string channel = Channel();
			Peer a = Join(channel);
			Peer b = Join(channel);
			Peer c = Join(channel);
			try
			{
				AssertLinked(a, b, c);
				// The leaving peer keeps its own links, so only the others' signalling can bring them down.
				var left = new ManualResetEventSlim();
				b.Client.LeaveConference(new LeaveConferenceArgs(channel) { UnlinkAllOnSuccess = false, OnSuccess = e => left.Set() });
				Assert.True(left.Wait(5000), "leave timed out");
				Assert.True(WaitFor(() => a.Down.ContainsKey(b.Id) && c.Down.ContainsKey(b.Id)), "the others did not unlink the leaving peer");
				Assert.Equal("Remote WebSync client left the conference.", a.Down[b.Id]);
				// c stays linked with a: only the peer that left is brought down.
				Assert.False(a.Down.ContainsKey(c.Id));
			}
			finally
			{
				Close(a, b, c);
			}
		}

		[Fact]
		public void APeerThatDisconnectsWithoutLeavingIsUnlinked()
		{
			string channel = Channel();
			Peer a = Join(channel);
			Peer b = Join(channel);
			try
			{
				AssertLinked(a, b);
				// Disconnects without a leave call; a is still expected to unlink b, with the same
				// reason text as for a leave.
				WebSyncServerProcess.Disconnect(b.Client);
				Assert.True(WaitFor(() => a.Down.ContainsKey(b.Id)), "the peer that disconnected was not unlinked");
				Assert.Equal("Remote WebSync client left the conference.", a.Down[b.Id]);
			}
			finally
			{
				Close(a, b);
			}
		}

		[Fact]
		public void ARefusedJoinLeavesThePeerInItsRoom()
		{
			string channel = Channel();
			Peer m = Join(channel);
			Peer n = Join(channel);
			Peer o = null;
			try
			{
				AssertLinked(m, n);
				// Dropping the leading '/' makes the channel invalid, and the call itself throws
				// rather than reporting through a callback.
				var refused = Assert.Throws<Exception>(() => m.Client.JoinConference(new JoinConferenceArgs(channel.Substring(1), m.Conference)));
				Assert.Contains("forward-slash", refused.Message);
				// A new peer joining afterwards still links with m, showing the failed join left m
				// in the channel.
				o = Join(channel);
				AssertLinked(m, n, o);
			}
			finally
			{
				Close(m, n);
				if (o != null) Close(o);
			}
		}

		[Fact]
		public void ShouldLinkReturningFalseStopsTheLink()
		{
			string channel = Channel();
			var asked = new ManualResetEventSlim();
			string askedAbout = null;
			// a's callback records whom it was asked about and refuses the link.
			Peer a = Join(channel, e => { askedAbout = e.JoinedPeer.InstanceId; asked.Set(); return false; });
			Peer b = Join(channel);
			try
			{
				Assert.True(asked.Wait(5000), "ShouldLink was not asked");
				Assert.Equal(b.Id, askedAbout);
				// Gives a link one second to form if the refusal were ignored, before checking
				// that neither side has one.
				Thread.Sleep(1000);
				Assert.Empty(a.Conference.GetPeerIds());
				Assert.Empty(b.Up);
			}
			finally
			{
				Close(a, b);
			}
		}
	}
}
