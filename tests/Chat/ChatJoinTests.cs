/*
 * Drives chat join and leave end to end with Client instances connected through the shared server
 * fixture, and checks what each side is told. Each test joins a channel named from a fresh GUID,
 * so tests never meet each other's users on the shared server. The Join and Leave helpers turn the
 * callback API into blocking calls bounded at five seconds. Events go into BlockingCollections,
 * which the callbacks may fill from any thread, and are taken with the same bound, so assertions
 * run on the test thread in a known order.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using VALMEBEX.Tests.WebSync;
using VALMEBEX.WebSync;
using VALMEBEX.WebSync.Chat;
using Xunit;

namespace VALMEBEX.Tests.Chat
{
    /// <summary>
    /// Chat Join/Leave (007), through the real Client against the stand-in server.
    /// </summary>
    public class ChatJoinTests : IClassFixture<WebSyncServerProcess>
    {
        /// <summary>
        /// xUnit builds one fixture for the whole class and passes the same instance to each test's
        /// constructor, so all tests here share one server.
        /// </summary>
        private readonly WebSyncServerProcess Server;

        public ChatJoinTests(WebSyncServerProcess server)
        {
            Server = server;
        }

        private static string Channel()
        {
            // The "N" format is 32 hex digits with no hyphens, so the name is "/chat/" followed by
            // 32 characters.
            return "/chat/" + Guid.NewGuid().ToString("N");
        }

        /// <summary>Joins and waits for the result.</summary>
        private static JoinSuccessArgs Join(Client client, JoinArgs args)
        {
            JoinSuccessArgs success = null;
            Exception error = null;
            var done = new ManualResetEventSlim();
            // Either callback releases the wait; a failure keeps its exception so that Assert.Null
            // below fails when the join failed.
            args.OnSuccess = e => { success = e; done.Set(); };
            args.OnFailure = e => { error = e.Exception; done.Set(); };
            client.Join(args);
            // A join that never answers fails the test after 5000 ms instead of hanging it.
            Assert.True(done.Wait(5000), "join timed out");
            Assert.Null(error);
            return success;
        }

        private static void Leave(Client client, string channel)
        {
            var done = new ManualResetEventSlim();
            // Only success releases the wait, so a failed leave shows up as this timeout.
            client.Leave(new LeaveArgs(channel) { OnSuccess = e => done.Set() });
            Assert.True(done.Wait(5000), "leave timed out");
        }

        [Fact]
        public void TwoUsersSeeEachOtherJoinMessageAndLeave()
        {
            Client ann = Server.Connect();
            Client bob = Server.Connect();
            string channel = Channel();
            var joins = new BlockingCollection<UserJoinArgs>();
            var leaves = new BlockingCollection<UserLeaveArgs>();
            var received = new BlockingCollection<JoinReceiveArgs>();
            // Ann joins first and alone, so bob's join result lists exactly one user, ann, and
            // ann's handlers are already in place to see bob arrive.
            Join(ann, new JoinArgs(channel)
            {
                UserId = "ann",
                UserNickname = "Ann",
                OnUserJoin = e => joins.Add(e),
                OnUserLeave = e => leaves.Add(e),
                OnReceive = e => received.Add(e)
            });

            JoinSuccessArgs joined = Join(bob, new JoinArgs(channel) { UserId = "bob", UserNickname = "Bob" });
            ChatUser there = Assert.Single(joined.Users);
            Assert.Equal("ann", there.UserId);
            Assert.Equal("Ann", there.UserNickname);
            Assert.Equal(ann.ClientId, Assert.Single(there.Clients).ClientId);

            UserJoinArgs join;
            Assert.True(joins.TryTake(out join, 5000), "ann did not see bob join");
            Assert.Equal("bob", join.JoinedUser.UserId);
            Assert.Equal("Bob", join.UserNickname);

            // The data is JSON text, so the quotes belong to the value and come back unchanged in
            // DataJson.
            bob.Publish(new PublishArgs(channel, "\"hello ann\""));
            JoinReceiveArgs message;
            Assert.True(received.TryTake(out message, 5000), "the message did not arrive");
            Assert.Equal("\"hello ann\"", message.DataJson);
            Assert.Equal("bob", message.PublishingUser.UserId);
            Assert.Equal("Bob", message.PublishingUser.UserNickname);
            // UserId names the receiving user, ann, while PublishingUser names the sender, bob.
            Assert.Equal("ann", message.UserId);

            Leave(bob, channel);
            UserLeaveArgs leave;
            Assert.True(leaves.TryTake(out leave, 5000), "ann did not see bob leave");
            Assert.Equal("bob", leave.LeftUser.UserId);
            // After leaving, bob's client holds no bound record whose key starts with "fm.chat.".
            Assert.Null(bob.GetBoundRecords().Values.FirstOrDefault(r => r.Key.StartsWith("fm.chat.")));

            WebSyncServerProcess.Disconnect(bob);
            WebSyncServerProcess.Disconnect(ann);
        }

        [Fact]
        public void AUserJoinsWithItsFirstClientAndLeavesWithItsLast()
        {
            Client ann = Server.Connect();
            Client bob1 = Server.Connect();
            Client bob2 = Server.Connect();
            string channel = Channel();
            var events = new BlockingCollection<string>();
            Join(ann, new JoinArgs(channel)
            {
                UserId = "ann",
                OnUserJoin = e => events.Add("join " + e.UserId),
                OnUserLeave = e => events.Add("leave " + e.UserId),
                OnUserClientJoin = e => events.Add("client join " + e.UserId + " " + e.JoinedUser.Clients.Length),
                OnUserClientLeave = e => events.Add("client leave " + e.UserId + " " + e.LeftUser.Clients.Length)
            });
            Join(bob1, new JoinArgs(channel) { UserId = "bob" });
            Join(bob2, new JoinArgs(channel) { UserId = "bob" });
            Leave(bob1, channel);
            Leave(bob2, channel);

            // Trace: bob1 joining makes bob a new user (join, then client join with 1 client);
            // bob2 adds a second client (2); each leave drops one (1, then 0), and the last also
            // removes the user. Events after these six are not checked.
            string[] expected = { "join bob", "client join bob 1", "client join bob 2", "client leave bob 1", "client leave bob 0", "leave bob" };
            foreach (string step in expected)
            {
                string seen;
                Assert.True(events.TryTake(out seen, 5000), "missing: " + step);
                Assert.Equal(step, seen);
            }

            WebSyncServerProcess.Disconnect(bob2);
            WebSyncServerProcess.Disconnect(bob1);
            WebSyncServerProcess.Disconnect(ann);
        }

        [Fact]
        public void AJoinWithNoChannelIsRefusedAndTheClientGoesOn()
        {
            Client client = Server.Connect();

            // The cast picks the constructor overload that takes a string. The refusal is thrown
            // from Join itself rather than passed to OnFailure.
            Exception refused = Assert.ThrowsAny<Exception>(() => client.Join(new JoinArgs((string)null) { UserId = "ann" }));
            Assert.Equal("channels cannot be null.", refused.Message);

            string channel = Channel();
            // The same client then joins normally; nobody else is in the fresh channel, so Users
            // is empty.
            JoinSuccessArgs joined = Join(client, new JoinArgs(channel) { UserId = "ann" });
            Assert.Equal(channel, joined.Channel);
            Assert.Empty(joined.Users);
            WebSyncServerProcess.Disconnect(client);
        }
    }
}
