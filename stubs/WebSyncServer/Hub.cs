// Stand-in for the messaging server that the WebSync client talks to; the real server is not part of
// this repository and cannot be had here. This file holds its state and answers the messages: handshake,
// connect (the held stream), subscribe, unsubscribe, publish with fan-out, bind, unbind, notify, service,
// disconnect, clients that time out, and the subscribers extension ("/fm/subscribers<channel>").
using System;
using System.Collections.Generic;
using System.Json;
using System.Linq;
using System.Threading;

namespace WebSyncServer
{
    internal class Member
    {
        public Guid Id = Guid.NewGuid();
        public Guid SessionId = Guid.NewGuid();
        public Dictionary<string, string> Channels = new Dictionary<string, string>();
        public Dictionary<string, JsonValue> Records = new Dictionary<string, JsonValue>();
        public HashSet<string> PrivateKeys = new HashSet<string>();
        public List<JsonValue> Queue = new List<JsonValue>();
        public object Poll;
        public DateTime LastSeen = DateTime.UtcNow;
        public bool Gone;
    }

    internal class Hub
    {
        private const string SubscribersPrefix = "/fm/subscribers";
        private static readonly string[] ServerConnectionTypes = { "websocket", "long-polling" };
        private static readonly string[] InternalExtensions = { "fm.sessionId", "fm.ack", "fm.dbin", "fm.lcid", "fm.lsid", "fm.timeout" };
        private readonly object StateLock = new object();
        private readonly Dictionary<Guid, Member> Members = new Dictionary<Guid, Member>();
        private readonly int Timeout;

        public Hub(int timeout)
        {
            Timeout = timeout;
            new Thread(Sweep) { IsBackground = true }.Start();
        }

        /// <summary>Wakes held streams so that they see a closed connection.</summary>
        public void Wake()
        {
            lock (StateLock) { Monitor.PulseAll(StateLock); }
        }

        /// <summary>Answers a JSON array of messages in order, one reply each; a lone /meta/connect is held.</summary>
        public string Handle(string body, Func<bool> closed)
        {
            JsonValue parsed = JsonValue.Parse(body);
            JsonArray requests = parsed as JsonArray ?? new JsonArray(parsed);
            if (requests.Count == 1 && Str(requests[0], "channel") == "/meta/connect")
            {
                return Compact(Connect((JsonObject)requests[0], closed));
            }
            var replies = new JsonArray();
            lock (StateLock)
            {
                foreach (JsonValue request in requests) replies.Add(Answer((JsonObject)request));
            }
            return Compact(replies);
        }

        private JsonObject Answer(JsonObject m)
        {
            string channel = Str(m, "channel");
            JsonObject reply = Base(m);
            if (channel == null) return Fail(reply, "channel is missing.");
            if (channel == "/meta/handshake") return Handshake(m, reply);
            Member c = Find(m);
            bool anonymous = Str(m, "clientId") == null;
            if (c == null && !(anonymous && (channel == "/meta/notify" || !channel.StartsWith("/meta/", StringComparison.Ordinal))))
            {
                reply["advice"] = new JsonObject { { "interval", 0 }, { "reconnect", "handshake" } };
                return Fail(reply, "402::Unknown client");
            }
            if (c != null) c.LastSeen = DateTime.UtcNow;
            switch (channel)
            {
                case "/meta/connect":
                    reply["clientId"] = c.Id.ToString();
                    reply["advice"] = new JsonObject { { "interval", 0 }, { "reconnect", "retry" } };
                    return Succeed(reply);
                case "/meta/disconnect":
                    Remove(c);
                    return Succeed(reply);
                case "/meta/subscribe":
                    return Subscribe(c, m, reply);
                case "/meta/unsubscribe":
                    return Unsubscribe(c, m, reply);
                case "/meta/bind":
                case "/meta/unbind":
                    return Bind(c, m, reply, channel == "/meta/bind");
                case "/meta/notify":
                    return Notify(c, m, reply);
            }
            if (channel.StartsWith("/service/", StringComparison.Ordinal))
            {
                // No server-side handler is hooked in here; the request is acknowledged with its data.
                if (m.ContainsKey("data")) reply["data"] = m["data"];
                return Succeed(reply);
            }
            if (channel.StartsWith("/meta/", StringComparison.Ordinal)) return Fail(reply, "Unknown meta channel " + channel + ".");
            return Publish(c, m, reply, channel);
        }

        private JsonObject Handshake(JsonObject m, JsonObject reply)
        {
            var offered = (m.ContainsKey("supportedConnectionTypes") ? m["supportedConnectionTypes"] as JsonArray : null) ?? new JsonArray();
            var types = offered.Where(t => t != null && t.JsonType == JsonType.String && ServerConnectionTypes.Contains((string)t)).ToArray();
            if (types.Length == 0) return Fail(reply, "No supported connection type was offered.");
            var c = new Member();
            Members[c.Id] = c;
            reply["clientId"] = c.Id.ToString();
            reply["supportedConnectionTypes"] = new JsonArray(types);
            reply["version"] = "1.0";
            reply["advice"] = new JsonObject { { "interval", 0 }, { "reconnect", "retry" } };
            Ext(reply)["fm.sessionId"] = c.SessionId.ToString();
            Ext(reply)["fm.timeout"] = Timeout;
            return Succeed(reply);
        }

        private JsonArray Connect(JsonObject m, Func<bool> closed)
        {
            lock (StateLock)
            {
                JsonObject reply = Base(m);
                Member c = Find(m);
                if (c == null)
                {
                    reply["advice"] = new JsonObject { { "interval", 0 }, { "reconnect", "handshake" } };
                    return new JsonArray(Fail(reply, "402::Unknown client"));
                }
                var poll = new object();
                c.Poll = poll;
                Monitor.PulseAll(StateLock);
                DateTime deadline = DateTime.UtcNow.AddMilliseconds(Timeout);
                while (c.Queue.Count == 0 && !c.Gone && c.Poll == poll && !closed())
                {
                    TimeSpan left = deadline - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero) break;
                    Monitor.Wait(StateLock, left < TimeSpan.FromSeconds(1) ? left : TimeSpan.FromSeconds(1));
                }
                if (c.Poll == poll) c.Poll = null;
                c.LastSeen = DateTime.UtcNow;
                if (c.Queue.Count > 0 && !closed())
                {
                    // Deliveries go out alone: the client reads a reply that holds the connect answer
                    // as nothing to deliver.
                    var deliveries = new JsonArray(c.Queue);
                    c.Queue.Clear();
                    return deliveries;
                }
                reply["clientId"] = c.Id.ToString();
                reply["advice"] = new JsonObject { { "interval", 0 }, { "reconnect", "retry" } };
                return new JsonArray(Succeed(reply));
            }
        }

        private JsonObject Subscribe(Member c, JsonObject m, JsonObject reply)
        {
            string[] channels = Channels(m);
            if (channels.Length == 0) return Fail(reply, "subscription is missing.");
            string tag = Str(Ext(m), "fm.tag") ?? string.Empty;
            foreach (string channel in channels)
            {
                if (c.Channels.ContainsKey(channel)) continue;
                c.Channels[channel] = tag;
                if (!channel.StartsWith(SubscribersPrefix, StringComparison.Ordinal)) AnnounceChange(c, channel, "subscribe");
            }
            var subscribers = new JsonObject();
            foreach (string channel in channels.Where(ch => ch.StartsWith(SubscribersPrefix + "/", StringComparison.Ordinal)))
            {
                string plain = channel.Substring(SubscribersPrefix.Length);
                subscribers[plain] = new JsonArray(Members.Values.Where(o => o.Channels.ContainsKey(plain)).Select(Describe).Cast<JsonValue>());
            }
            if (subscribers.Count > 0) Ext(reply)["fm.subscribers"] = subscribers;
            reply["subscription"] = new JsonArray(channels.Select(ch => (JsonValue)ch));
            return Succeed(reply);
        }

        private JsonObject Unsubscribe(Member c, JsonObject m, JsonObject reply)
        {
            string[] channels = Channels(m);
            foreach (string channel in channels)
            {
                if (c.Channels.Remove(channel) && !channel.StartsWith(SubscribersPrefix, StringComparison.Ordinal)) AnnounceChange(c, channel, "unsubscribe");
            }
            reply["subscription"] = new JsonArray(channels.Select(ch => (JsonValue)ch));
            return Succeed(reply);
        }

        private JsonObject Bind(Member c, JsonObject m, JsonObject reply, bool bind)
        {
            var binding = (m.ContainsKey("binding") ? m["binding"] as JsonArray : null) ?? new JsonArray();
            foreach (JsonObject record in binding.OfType<JsonObject>())
            {
                string key = Str(record, "key");
                if (string.IsNullOrEmpty(key)) return Fail(reply, "A record has no key.");
                if (bind)
                {
                    c.Records[key] = record.ContainsKey("value") ? record["value"] : null;
                    if (record.ContainsKey("private") && record["private"] != null && (bool)record["private"]) c.PrivateKeys.Add(key);
                    else c.PrivateKeys.Remove(key);
                }
                else
                {
                    c.Records.Remove(key);
                    c.PrivateKeys.Remove(key);
                }
            }
            reply["binding"] = binding;
            return Succeed(reply);
        }

        private JsonObject Publish(Member c, JsonObject m, JsonObject reply, string channel)
        {
            var delivery = new JsonObject { { "channel", channel } };
            if (m.ContainsKey("data")) delivery["data"] = reply["data"] = m["data"];
            delivery["ext"] = CleanExt(m);
            if (c != null) Ext(delivery)["fm.publishing"] = Describe(c);
            foreach (Member o in Members.Values.Where(o => o.Channels.ContainsKey(channel))) Enqueue(o, delivery);
            return Succeed(reply);
        }

        private JsonObject Notify(Member c, JsonObject m, JsonObject reply)
        {
            Guid targetId;
            Member target;
            if (!Guid.TryParse(Str(Ext(m), "fm.notify") ?? string.Empty, out targetId) || !Members.TryGetValue(targetId, out target))
            {
                return Fail(reply, "The client to notify is not connected.");
            }
            var delivery = new JsonObject { { "channel", "/meta/notify" } };
            if (m.ContainsKey("data")) delivery["data"] = reply["data"] = m["data"];
            delivery["ext"] = CleanExt(m);
            if (c != null) Ext(delivery)["fm.notifying"] = Describe(c);
            Enqueue(target, delivery);
            return Succeed(reply);
        }

        /// <summary>Tells the clients on "/fm/subscribers&lt;channel&gt;" that a client joined or left the channel.</summary>
        private void AnnounceChange(Member c, string channel, string type)
        {
            var change = new JsonObject { { "channel", SubscribersPrefix + channel }, { "data", new JsonObject { { "client", Describe(c) }, { "type", type } } } };
            foreach (Member o in Members.Values.Where(o => o != c && o.Channels.ContainsKey(SubscribersPrefix + channel))) Enqueue(o, change);
        }

        private void Remove(Member c)
        {
            c.Gone = true;
            Members.Remove(c.Id);
            foreach (string channel in c.Channels.Keys.Where(ch => !ch.StartsWith(SubscribersPrefix, StringComparison.Ordinal)).ToArray())
            {
                AnnounceChange(c, channel, "unsubscribe");
            }
            c.Channels.Clear();
            Monitor.PulseAll(StateLock);
        }

        /// <summary>Drops clients that have held no stream for a while, as if they had disconnected.</summary>
        private void Sweep()
        {
            while (true)
            {
                Thread.Sleep(1000);
                lock (StateLock)
                {
                    DateTime limit = DateTime.UtcNow.AddMilliseconds(-Math.Max(Timeout, 10000));
                    foreach (Member c in Members.Values.Where(o => o.Poll == null && o.LastSeen < limit).ToArray()) Remove(c);
                }
            }
        }

        private void Enqueue(Member c, JsonValue message)
        {
            c.Queue.Add(message);
            Monitor.PulseAll(StateLock);
        }

        private Member Find(JsonObject m)
        {
            Guid id;
            Member c;
            return Guid.TryParse(Str(m, "clientId") ?? string.Empty, out id) && Members.TryGetValue(id, out c) ? c : null;
        }

        private static JsonObject Describe(Member c)
        {
            var records = new JsonObject();
            foreach (var record in c.Records.Where(r => !c.PrivateKeys.Contains(r.Key))) records[record.Key] = record.Value;
            return new JsonObject { { "clientId", c.Id.ToString() }, { "boundRecords", records } };
        }

        /// <summary>A reply starts with the request's channel, id, client and extensions (less the session fields).</summary>
        private static JsonObject Base(JsonObject m)
        {
            // A request with no channel gets a reply with none (System.Json would write null as "").
            var reply = Str(m, "channel") == null ? new JsonObject() : new JsonObject { { "channel", Str(m, "channel") } };
            if (m.ContainsKey("id")) reply["id"] = m["id"];
            if (Str(m, "clientId") != null) reply["clientId"] = m["clientId"];
            reply["ext"] = CleanExt(m);
            return reply;
        }

        private static JsonObject CleanExt(JsonObject m)
        {
            var ext = new JsonObject();
            foreach (var pair in Ext(m).Where(p => !InternalExtensions.Contains(p.Key))) ext[pair.Key] = pair.Value;
            return ext;
        }

        private static JsonObject Ext(JsonObject m)
        {
            return (m.ContainsKey("ext") ? m["ext"] as JsonObject : null) ?? new JsonObject();
        }

        private static string[] Channels(JsonObject m)
        {
            JsonValue value = m.ContainsKey("subscription") ? m["subscription"] : null;
            if (value == null) return new string[0];
            if (value.JsonType == JsonType.String) return new[] { (string)value };
            return ((value as JsonArray) ?? new JsonArray()).Where(v => v != null && v.JsonType == JsonType.String).Select(v => (string)v).ToArray();
        }

        private static string Str(JsonValue o, string key)
        {
            var obj = o as JsonObject;
            return obj != null && obj.ContainsKey(key) && obj[key] != null && obj[key].JsonType == JsonType.String ? (string)obj[key] : null;
        }

        /// <summary>Writes JSON with no spaces; the client splits some arrays on bare commas.</summary>
        private static string Compact(JsonValue v)
        {
            if (v == null) return "null";
            if (v is JsonObject) return "{" + string.Join(",", ((JsonObject)v).Select(p => new JsonPrimitive(p.Key).ToString() + ":" + Compact(p.Value))) + "}";
            if (v is JsonArray) return "[" + string.Join(",", ((JsonArray)v).Select(Compact)) + "]";
            return v.ToString();
        }

        private static JsonObject Succeed(JsonObject reply)
        {
            reply["successful"] = true;
            return reply;
        }

        private static JsonObject Fail(JsonObject reply, string error)
        {
            reply["successful"] = false;
            reply["error"] = error;
            return reply;
        }
    }
}
