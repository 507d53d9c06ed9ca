/*
 * Runs the WebSync client against a server process from a shared class fixture, checking connect
 * and disconnect, publish and subscribe, notify, service requests, bound records, batching,
 * WebSocket streaming, the Publisher and PublisherQueue helpers, and argument checks. Tests that
 * restart the server create their own process, so the shared one stays up for the rest. Each test
 * uses a fresh random channel name, so leftover subscriptions from other tests cannot deliver into
 * it. Callbacks arrive on other threads, so results are handed back through reset events and
 * blocking collections with timeouts instead of being read directly.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using VALMEBEX.WebSync;
using Xunit;

namespace VALMEBEX.Tests.WebSync
{
    /// <summary>
    /// The client's jobs, through the real Client against the stand-in server (stubs/WebSyncServer).
    /// </summary>
    public class WebSyncClientTests : IClassFixture<WebSyncServerProcess>
    {
        /// <summary>
        /// xUnit's class fixture gives every test in the class this same server process.
        /// </summary>
        private readonly WebSyncServerProcess Server;

        public WebSyncClientTests(WebSyncServerProcess server)
        {
            Server = server;
        }

        private static string Channel()
        {
            // The N format gives 32 hex digits without hyphens, so the name is a single path
            // segment under /test/.
            return "/test/" + Guid.NewGuid().ToString("N");
        }

        [Fact]
        public void ConnectGetsAClientIdAndDisconnectCompletes()
        {
            Client client = Server.Connect();
            // A non-empty id shows that the connect handshake finished.
            Assert.NotEqual(Guid.Empty, client.ClientId);

            var done = new ManualResetEventSlim();
            // Disconnect completes asynchronously, so the test waits for OnComplete instead of
            // assuming it is done on return.
            client.Disconnect(new DisconnectArgs { OnComplete = e => done.Set() });
            Assert.True(done.Wait(5000));
        }

        [Fact]
        public void ReconnectsAndResubscribesAfterTheServerDropsTheClient()
        {
            // A private server process, because restarting the shared fixture would break the
            // other tests.
            using (var server = new WebSyncServerProcess())
            {
                var restored = new ManualResetEventSlim();
                var received = new BlockingCollection<string>();
                var client = new Client(server.Url);
                var connected = new ManualResetEventSlim();
                // OnStateRestored is the signal the test waits on after the restart.
                client.Connect(new ConnectArgs { OnSuccess = e => connected.Set(), OnStateRestored = e => restored.Set() });
                Assert.True(connected.Wait(5000));
                string channel = Channel();
                WebSyncServerProcess.Subscribe(client, new SubscribeArgs(channel) { OnReceive = e => received.Add(e.DataJson) });
                Guid firstId = client.ClientId;

                // The restart drops this client's session on the server, so the client has to
                // reconnect and subscribe again on its own.
                server.Restart();

                // The wait is longer than the usual five seconds to leave time for the reconnect.
                Assert.True(restored.Wait(8000), "state was not restored");
                // The reconnected client gets a new id, so the id cannot serve as a fixed key
                // across reconnects.
                Assert.NotEqual(firstId, client.ClientId);
                // A publication from a second client, made after the restart, proves that the
                // resubscription reached the new server.
                Client other = server.Connect();
                other.Publish(new PublishArgs(channel, "\"again\""));
                string data;
                Assert.True(received.TryTake(out data, 5000));
                Assert.Equal("\"again\"", data);
                WebSyncServerProcess.Disconnect(other);
                WebSyncServerProcess.Disconnect(client);
            }
        }

        [Fact]
        public void ACustomReceiveHandlerOutlivesAReconnect()
        {
            using (var server = new WebSyncServerProcess())
            {
                var restored = new ManualResetEventSlim();
                var custom = new BlockingCollection<string>();
                var client = new Client(server.Url);
                var connected = new ManualResetEventSlim();
                client.Connect(new ConnectArgs { OnSuccess = e => connected.Set(), OnStateRestored = e => restored.Set() });
                Assert.True(connected.Wait(5000));
                string channel = Channel();
                // An empty OnReceive only creates the subscription; the custom handler set after
                // it is what has to survive the reconnect.
                WebSyncServerProcess.Subscribe(client, new SubscribeArgs(channel) { OnReceive = e => { } });
                client.SetCustomOnReceive(channel, e => custom.Add(e.DataJson));

                server.Restart();

                Assert.True(restored.Wait(8000), "state was not restored");
                Client other = server.Connect();
                other.Publish(new PublishArgs(channel, "\"again\""));
                string data;
                Assert.True(custom.TryTake(out data, 5000), "the custom receive handler got nothing after the reconnect");
                Assert.Equal("\"again\"", data);
                WebSyncServerProcess.Disconnect(other);
                WebSyncServerProcess.Disconnect(client);
            }
        }

        [Fact]
        public void SubscriberReceivesAnotherClientsPublicationUntilItUnsubscribes()
        {
            Client subscriber = Server.Connect();
            Client publisher = Server.Connect();
            // The marker channel arrives next only if nothing from the unsubscribed channel was
            // delivered before it.
            string channel = Channel(), marker = Channel();
            var received = new BlockingCollection<SubscribeReceiveArgs>();
            WebSyncServerProcess.Subscribe(subscriber, new SubscribeArgs(new[] { channel, marker }) { OnReceive = e => received.Add(e) });

            // The third argument is a tag, which is delivered along with the data.
            publisher.Publish(new PublishArgs(channel, "{\"text\":\"hello\"}", "greeting"));
            SubscribeReceiveArgs first;
            Assert.True(received.TryTake(out first, 5000));
            Assert.Equal(channel, first.Channel);
            Assert.Equal("{\"text\":\"hello\"}", first.DataJson);
            Assert.Equal("greeting", first.Tag);
            // Each delivery carries the publishing client's id, and WasSentByMe is false because
            // another client published.
            Assert.Equal(publisher.ClientId, first.PublishingClient.ClientId);
            Assert.False(first.WasSentByMe);

            var unsubscribed = new ManualResetEventSlim();
            subscriber.Unsubscribe(new UnsubscribeArgs(channel) { OnSuccess = e => unsubscribed.Set() });
            Assert.True(unsubscribed.Wait(5000));
            // Both publishes come from one client in sequence, so a delivery from the unsubscribed
            // channel would be taken before the marker.
            publisher.Publish(new PublishArgs(channel, "\"not delivered\""));
            publisher.Publish(new PublishArgs(marker, "\"marker\""));
            SubscribeReceiveArgs next;
            Assert.True(received.TryTake(out next, 5000));
            Assert.Equal(marker, next.Channel);

            WebSyncServerProcess.Disconnect(subscriber);
            WebSyncServerProcess.Disconnect(publisher);
        }

        [Fact]
        public void NotifyReachesOnlyTheTargetClient()
        {
            Client sender = Server.Connect();
            Client target = Server.Connect();
            Client bystander = Server.Connect();
            var notified = new BlockingCollection<NotifyReceiveArgs>();
            var stray = new BlockingCollection<NotifyReceiveArgs>();
            // The handlers are attached before the notify is sent, so no notification can be
            // missed.
            target.OnNotify += e => notified.Add(e);
            bystander.OnNotify += e => stray.Add(e);

            var sent = new ManualResetEventSlim();
            sender.Notify(new NotifyArgs(target.ClientId, "{\"n\":1}", "private") { OnSuccess = e => sent.Set() });
            NotifyReceiveArgs got;
            // The notification can arrive before the sender's OnSuccess, so both are awaited
            // without assuming an order.
            Assert.True(notified.TryTake(out got, 5000));
            Assert.True(sent.Wait(5000));
            Assert.Equal("{\"n\":1}", got.DataJson);
            Assert.Equal("private", got.Tag);
            Assert.Equal(sender.ClientId, got.NotifyingClient.ClientId);
            // The bystander's collection is checked after the target's delivery, with no extra
            // wait.
            Assert.Empty(stray);

            WebSyncServerProcess.Disconnect(sender);
            WebSyncServerProcess.Disconnect(target);
            WebSyncServerProcess.Disconnect(bystander);
        }

        [Fact]
        public void NotifyToAClientThatIsGoneRaisesFailure()
        {
            Client sender = Server.Connect();
            var done = new ManualResetEventSlim();
            NotifyFailureArgs failure = null;
            // A random Guid matches no connected client; either callback sets done so the test
            // cannot hang, and failure shows which one ran.
            sender.Notify(new NotifyArgs(Guid.NewGuid(), "1") { OnFailure = e => { failure = e; done.Set(); }, OnSuccess = e => done.Set() });
            Assert.True(done.Wait(5000));
            Assert.NotNull(failure);
            Assert.NotNull(failure.Exception);
            WebSyncServerProcess.Disconnect(sender);
        }

        [Fact]
        public void ServiceRequestSucceedsWithItsData()
        {
            Client client = Server.Connect();
            var done = new ManualResetEventSlim();
            ServiceSuccessArgs success = null;
            // The /echo service answers with the same channel and data it was sent.
            client.Service(new ServiceArgs("/echo", "{\"q\":2}") { OnSuccess = e => { success = e; done.Set(); } });
            Assert.True(done.Wait(5000));
            Assert.Equal("/echo", success.Channel);
            Assert.Equal("{\"q\":2}", success.DataJson);
            WebSyncServerProcess.Disconnect(client);
        }

        [Fact]
        public void BoundRecordsTravelWithPublicationsUntilUnbound()
        {
            Client publisher = Server.Connect();
            Client subscriber = Server.Connect();
            string channel = Channel();
            var received = new BlockingCollection<SubscribeReceiveArgs>();
            WebSyncServerProcess.Subscribe(subscriber, new SubscribeArgs(channel) { OnReceive = e => received.Add(e) });

            var bound = new ManualResetEventSlim();
            // Bind attaches a named record with a JSON value to the publisher, and subscribers see
            // it on later publications.
            publisher.Bind(new BindArgs("name", "\"alice\"") { OnSuccess = e => bound.Set() });
            Assert.True(bound.Wait(5000));
            publisher.Publish(new PublishArgs(channel, "1"));
            SubscribeReceiveArgs first;
            Assert.True(received.TryTake(out first, 5000));
            // Bound record values travel as raw JSON text, with the quotes included.
            Assert.Equal("\"alice\"", first.PublishingClient.BoundRecords["name"].ValueJson);

            var unbound = new ManualResetEventSlim();
            publisher.Unbind(new UnbindArgs("name") { OnSuccess = e => unbound.Set() });
            Assert.True(unbound.Wait(5000));
            publisher.Publish(new PublishArgs(channel, "2"));
            SubscribeReceiveArgs second;
            Assert.True(received.TryTake(out second, 5000));
            // After Unbind, the record no longer appears on the publisher's info.
            Assert.False(second.PublishingClient.BoundRecords.ContainsKey("name"));

            WebSyncServerProcess.Disconnect(publisher);
            WebSyncServerProcess.Disconnect(subscriber);
        }

        [Fact]
        public void BatchSendsSeveralRequestsInOnePost()
        {
            Client client = Server.Connect();
            string channel = Channel();
            var batches = new ConcurrentQueue<Message[]>();
            // OnRequestCreated reports the messages in each outgoing request, which lets the test
            // see how the publishes were grouped.
            client.OnRequestCreated += e => batches.Enqueue(e.Requests);
            // Counts down once for each publish success, so the test waits for all three.
            var done = new CountdownEvent(3);

            // Publishes made between StartBatch and EndBatch go out together in one request.
            client.StartBatch();
            for (int i = 0; i < 3; i++)
            {
                client.Publish(new PublishArgs(channel, i.ToString()) { OnSuccess = e => done.Signal() });
            }
            client.EndBatch();

            Assert.True(done.Wait(5000));
            // Single fails if the publishes were split over several requests; other requests are
            // filtered out because none of them carries this channel.
            Message[] publishes = batches.Single(b => b.Any(m => m.BayeuxChannel == channel));
            Assert.Equal(3, publishes.Length);
            WebSyncServerProcess.Disconnect(client);
        }

        [Fact]
        public void WebSocketStreamDeliversPublications()
        {
            // webSockets: true makes the fixture connect over a WebSocket stream.
            Client client = Server.Connect(webSockets: true);
            string channel = Channel();
            var received = new BlockingCollection<SubscribeReceiveArgs>();
            WebSyncServerProcess.Subscribe(client, new SubscribeArgs(channel) { OnReceive = e => received.Add(e) });

            client.Publish(new PublishArgs(channel, "\"over ws\""));
            SubscribeReceiveArgs got;
            Assert.True(received.TryTake(out got, 5000));
            Assert.Equal(ConnectionType.WebSocket, got.ConnectionType);
            // The client is subscribed to the channel it publishes on, so it receives its own
            // publication with WasSentByMe set.
            Assert.True(got.WasSentByMe);
            WebSyncServerProcess.Disconnect(client);
        }

        [Fact]
        public void PublisherAndPublisherQueueReachSubscribedClients()
        {
            Client client = Server.Connect();
            string channel = Channel();
            var received = new BlockingCollection<string>();
            WebSyncServerProcess.Subscribe(client, new SubscribeArgs(channel) { OnReceive = e => received.Add(e.DataJson) });

            // Publisher posts without a connected client and returns the server's answer directly.
            var publisher = new Publisher(Server.Url);
            Publication answer = publisher.Publish(channel, "\"direct\"");
            Assert.True(answer.Successful);
            string data;
            Assert.True(received.TryTake(out data, 5000));
            Assert.Equal("\"direct\"", data);

            var queue = new PublisherQueue(publisher);
            // The queue is started before publications are added, and it is stopped in finally so
            // a failed assertion does not leave it running.
            queue.Start();
            try
            {
                queue.AddPublication(new Publication(channel, "\"queued\""));
                Assert.True(received.TryTake(out data, 5000));
                Assert.Equal("\"queued\"", data);
            }
            finally
            {
                queue.Stop();
            }
            WebSyncServerProcess.Disconnect(client);
        }

        [Fact]
        public void SubscribeWithoutChannelIsRefusedAndTheClientGoesOn()
        {
            Client client = Server.Connect();
            // A null channel is rejected with a plain Exception, thrown from the Subscribe call
            // itself.
            var ex = Assert.Throws<Exception>(() => client.Subscribe(new SubscribeArgs((string)null)));
            Assert.Equal("channels cannot be null.", ex.Message);

            // The same client then subscribes and receives normally, which shows the refusal left
            // it usable.
            string channel = Channel();
            var received = new BlockingCollection<string>();
            WebSyncServerProcess.Subscribe(client, new SubscribeArgs(channel) { OnReceive = e => received.Add(e.DataJson) });
            client.Publish(new PublishArgs(channel, "true"));
            string data;
            Assert.True(received.TryTake(out data, 5000));
            WebSyncServerProcess.Disconnect(client);
        }
    }
}
