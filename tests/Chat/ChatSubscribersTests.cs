/*
 * Checks, through real clients on the server fixture, that a channel's subscribers are told when
 * another client joins and leaves, and that a newcomer is given the list of clients already on the
 * channel. The first client subscribes with join and leave handlers that push each event into a
 * blocking collection. The second subscribes, captures the subscriber map in its success callback,
 * and later unsubscribes. The test thread waits on those collections and on an event, each with a
 * 5-second limit.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using VALMEBEX.Tests.WebSync;
using VALMEBEX.WebSync;
using VALMEBEX.WebSync.Subscribers;
using Xunit;

namespace VALMEBEX.Tests.Chat
{
    /// <summary>
    /// The subscriber list (002), through the real Client against the stand-in server.
    /// </summary>
    public class ChatSubscribersTests : IClassFixture<WebSyncServerProcess>
    {
        private readonly WebSyncServerProcess Server;

        public ChatSubscribersTests(WebSyncServerProcess server)
        {
            Server = server;
        }

        [Fact]
        public void AnotherClientJoiningAndLeavingIsReportedAndTheListShowsWhoWasThere()
        {
            Client first = Server.Connect();
            Client second = Server.Connect();
            // A fresh GUID in "N" form makes the channel unique to this run, so clients from the
            // class's other tests never show up in the list or raise events here.
            string channel = "/subscribers/" + Guid.NewGuid().ToString("N");
            // The handlers run on the client's threads, and BlockingCollection lets the test
            // thread wait for them with a timeout in TryTake.
            var joined = new BlockingCollection<ClientSubscribeArgs>();
            var left = new BlockingCollection<ClientUnsubscribeArgs>();
            WebSyncServerProcess.Subscribe(first, new SubscribeArgs(channel)
                .SetOnClientSubscribe(e => joined.Add(e))
                .SetOnClientUnsubscribe(e => left.Add(e)));

            Dictionary<string, SubscribedClient[]> there = null;
            var subscribed = new ManualResetEventSlim();
            // The map is stored before the event is set, so once Wait returns true, there is
            // filled in.
            SubscribeArgs secondArgs = new SubscribeArgs(channel) { OnSuccess = e => { there = e.GetSubscribedClients(); subscribed.Set(); } }
                .SetOnClientSubscribe(e => { });
            second.Subscribe(secondArgs);
            Assert.True(subscribed.Wait(5000), "subscribe timed out");
            // The first client subscribed earlier, so it must appear under the channel key.
            Assert.Contains(there[channel], c => c.ClientId == first.ClientId);
            Assert.Equal(new[] { channel }, secondArgs.Channels);

            ClientSubscribeArgs join;
            Assert.True(joined.TryTake(out join, 5000), "the join was not reported");
            Assert.Equal(channel, join.Channel);
            Assert.Equal(second.ClientId, join.SubscribedClient.ClientId);

            second.Unsubscribe(new UnsubscribeArgs(channel));
            ClientUnsubscribeArgs leave;
            Assert.True(left.TryTake(out leave, 5000), "the leave was not reported");
            Assert.Equal(channel, leave.Channel);
            Assert.Equal(second.ClientId, leave.UnsubscribedClient.ClientId);
            // Nothing is left after the one join taken above, so exactly one join was reported,
            // the second client's, and none for the first client's own subscription.
            Assert.Empty(joined);

            WebSyncServerProcess.Disconnect(second);
            WebSyncServerProcess.Disconnect(first);
        }
    }
}
