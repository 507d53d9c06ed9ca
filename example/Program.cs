// The one short example: two clients connect to the messaging server and join one conference with a
// data stream; once the two peers are linked, Bob sends a line of text to Ann, who prints it.
// Start the stand-in server first (see the README), then: mono example/bin/Debug/net48/Example.exe [url]
using System;
using System.Text;
using System.Threading;
using VALMEBEX;
using VALMEBEX.IceLink;
using VALMEBEX.IceLink.WebSync;
using VALMEBEX.WebSync;

namespace Example
{
    public static class Program
    {
        private const string Channel = "/example";

        public static int Main(string[] args)
        {
            string url = args.Length > 0 ? args[0] : "http://127.0.0.1:8080/websync.ashx";
            var linked = new CountdownEvent(2);
            var arrived = new ManualResetEventSlim();
            string annPeerId = null;

            Client ann = Join(url, "Ann", e => linked.Signal(), e =>
            {
                Console.WriteLine("Ann received: " + Encoding.UTF8.GetString(e.Message.Payload));
                arrived.Set();
            });
            Client bob = Join(url, "Bob", e => { annPeerId = e.PeerId; linked.Signal(); }, e => { });
            bool ok = false;
            if (ann != null && bob != null && linked.Wait(30000))
            {
                Console.WriteLine("Ann and Bob are linked.");
                var bobConference = (Conference)bob.GetDynamicValue("conference");
                var message = new SCTPMessage(Encoding.UTF8.GetBytes("Hello Ann, this is Bob."));
                ok = bobConference.SendSCTP(new SendSCTPArgs(bobConference.Streams[0], 1, message), annPeerId) && arrived.Wait(10000);
            }
            Console.WriteLine(ok ? "Done." : "No text arrived.");
            Leave(ann);
            Leave(bob);
            // Exit here rather than return: Mono's shutdown can wait on an idle thread-pool worker for up to a minute.
            Environment.Exit(ok ? 0 : 1);
            return ok ? 0 : 1;
        }

        /// <summary>Connects a client, and joins it to the conference with a new Conference that has one data stream.</summary>
        private static Client Join(string url, string name, SingleAction<LinkUpArgs> onLinkUp, SingleAction<LinkReceiveSCTPArgs> onReceive)
        {
            var client = new Client(url);
            var done = new ManualResetEventSlim();
            client.Connect(new ConnectArgs
            {
                OnSuccess = e => done.Set(),
                OnFailure = e => { Console.WriteLine(name + " could not connect: " + e.Exception.Message); e.Retry = false; done.Set(); }
            });
            if (!done.Wait(10000) || !client.IsConnected)
            {
                return null;
            }
            var conference = new Conference(new VALMEBEX.IceLink.Stream(StreamType.Application, StreamProtocol.Sctp, new StreamFormat[0], EncryptionMode.Default));
            conference.PrivateIPAddresses = new[] { "127.0.0.1" }; // host candidates on this machine only
            conference.OnLinkUp += onLinkUp;
            conference.OnLinkReceiveSCTP += onReceive;
            client.SetDynamicValue("conference", conference);
            bool joined = false;
            done.Reset();
            client.JoinConference(new JoinConferenceArgs(Channel, conference)
            {
                OnSuccess = e => { joined = true; done.Set(); },
                OnFailure = e => { Console.WriteLine(name + " could not join: " + e.Exception.Message); done.Set(); }
            });
            done.Wait(10000);
            Console.WriteLine(name + (joined ? " joined " : " did not join ") + Channel + ".");
            return joined ? client : null;
        }

        /// <summary>Leaves the conference (which unlinks its peers) and disconnects.</summary>
        private static void Leave(Client client)
        {
            if (client == null)
            {
                return;
            }
            var done = new ManualResetEventSlim();
            client.LeaveConference(new LeaveConferenceArgs(Channel) { OnComplete = e => done.Set() });
            done.Wait(10000);
            done.Reset();
            client.Disconnect(new DisconnectArgs { OnComplete = e => done.Set() });
            done.Wait(10000);
        }
    }
}
