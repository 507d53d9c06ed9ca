/*
 * Multiplexes data channels over one SCTP transport and folds their states into a single transport
 * state. Incoming traffic finds channels by SCTP stream id, and unless legacy matching is on,
 * channels are also indexed by label. Legacy mode fixes stream ids by position at construction;
 * label mode leaves ids unset until Start, where the offering side numbers them, or until the
 * remote side opens a stream with a matching label. ProcessIncomingSctpMessage receives every
 * inner message, creates channels for unknown streams that carry a DCEP open request and hands the
 * message on, while ProcessChannelStateChange turns channel states into Connected or Failed.
 */
using System;
using System.Collections.Generic;
using VALMEBEX.IceLink.Sctp;
using VALMEBEX.IceLink.Reliable.Rtc;

namespace VALMEBEX.IceLink.Reliable
{
    internal class Transport
    {
        public event Action1<Transport> OnStateChange;

        public event Action1<Channel> OnDataChannel;

        public string Id { get; private set; }

        public Sctp.Transport InnerTransport { get; set; }

        public SctpProtocol Protocol { get; private set; }

        /// <summary>
        /// Supplied by the creator and passed to channels created here, so the transport maps and
        /// those channels change under one monitor.
        /// </summary>
        private object _Lock;
        private bool _IsDtlsServer;
        private bool _IsOfferer;

        /// <summary>
        /// Keys are stream ids as decimal strings; for example, stream 3 is stored under "3".
        /// </summary>
        private Dictionary<string, Channel> _ChannelsByInnerStreamId;
        /// <summary>
        /// Used only when legacy matching is off; labels must be unique because Dictionary.Add
        /// throws on a duplicate.
        /// </summary>
        private Dictionary<string, Channel> _ChannelsByLabel;

        private bool _LegacyMatching { get; set; }

        public Error Error { get; private set; }

        private TransportState _State;
        public TransportState State
        {
            get
            {
                return this._State;
            }
            // Only a real change raises OnStateChange, and it is raised while _Lock is held.
            set
            {
                lock (this._Lock)
                {
                    if (this._State != value)
                    {
                        this._State = value;
                        this.RaiseStateChange();
                    }
                }
            }
        }

        private void RaiseStateChange()
        {
            Action1<Transport> handler = this.OnStateChange;
            if (handler != null) handler(this);
        }

        /// <summary>
        /// Detaches the inbound handler first so later inner messages are no longer routed here. It
        /// unsubscribes from each channel before closing it, so the channel's Closing and Closed
        /// events do not feed back into the transport state, and it ends in Closed. Only channels
        /// with an assigned stream id are closed.
        /// </summary>
        public void Stop()
        {
            lock (this._Lock)
            {
                this.State = TransportState.Closing;

                this.InnerTransport.OnMessage = null;

                foreach (Channel channel in this._ChannelsByInnerStreamId.Values)
                {
                    channel.OnStateChange -= this.ProcessChannelStateChange;
                    channel.Close();
                }

                this.State = TransportState.Closed;
            }
        }

        /// <summary>
        /// Runs once from New and returns false otherwise. Only the offerer opens channels: legacy
        /// mode opens them on their construction-time ids, and label mode first numbers them and
        /// adds them to the stream map. The answering side opens nothing and waits for remote open
        /// requests.
        /// </summary>
        public bool Start(bool isDtlsServer, bool isOfferer)
        {
            lock(this._Lock)
            {
                this._IsDtlsServer = isDtlsServer;
                this._IsOfferer = isOfferer;
                if(this.State != TransportState.New)
                {
                    return false;
                }

                this.State = TransportState.Opening;

                if(this._IsOfferer)
                {
                    if (this._LegacyMatching)
                    {
                        foreach (Channel channel in this._ChannelsByInnerStreamId.Values)
                        {
                            this.OpenChannel(channel);
                        }
                    }
                    else
                    {
                        int i = 0;
                        foreach (Channel channel in this._ChannelsByLabel.Values)
                        {
                            // Example: as DTLS server with three channels, i = 0, 1, 2 gives ids
                            // 1, 3, 5; as client it gives 0, 2, 4.
                            channel.InnerTransportStreamId = (this._IsDtlsServer ? 1 : 0) + (i * 2);
                            this._ChannelsByInnerStreamId.Add(channel.InnerTransportStreamId.ToString(), channel);
                            this.OpenChannel(channel);
                            i++;
                        }
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Reacts only to Open and Failed. On Open it scans the channels that have a stream id: any
        /// Failed one makes the transport Failed with that channel's Error, and the last one found
        /// wins. Otherwise the transport becomes Connected once all of them are Open and stays as
        /// it is while some are still opening. A Failed channel makes the transport Failed
        /// directly.
        /// </summary>
        private void ProcessChannelStateChange(Channel channel)
        {
            ChannelState currState = channel.State;
            lock (this._Lock)
            {
                if (currState == ChannelState.Open)
                {
                    bool allChannelsOpen = true;
                    bool hasChannelFailed = false;
                    foreach (Channel childChannel in this._ChannelsByInnerStreamId.Values)
                    {
                        allChannelsOpen &= (childChannel.State == ChannelState.Open);
                        if(childChannel.State == ChannelState.Failed)
                        {
                            this.Error = childChannel.Error;
                            hasChannelFailed = true;
                        }
                    }
                    if(hasChannelFailed)
                    {
                        this.State = TransportState.Failed;
                        return;
                    }
                    if (allChannelsOpen)
                    {
                        this.State = TransportState.Connected;
                        return;
                    }
                }
                else if (currState == ChannelState.Failed)
                {
                    this.Error = channel.Error;
                    this.State = TransportState.Failed;
                }
            }
        }

        /// <summary>
        /// A known stream goes straight to its channel. An unknown stream is accepted only if the
        /// message parses as a DCEP open request: in label mode an existing channel with the same
        /// label is bound to the stream, and otherwise a new channel is created, registered and
        /// announced through OnDataChannel before the open request reaches it. Other messages on
        /// unknown streams are logged and dropped.
        /// </summary>
        private void ProcessIncomingSctpMessage(Message msg)
        {
            bool newChannel = false;
            int stream = msg.StreamId;
            string strStream = stream.ToString();
            string streamLabel = null;
            try
            {
                Channel channel = null;
                lock (this._Lock)
                {
                    if (!this._ChannelsByInnerStreamId.TryGetValue(strStream, out channel))
                    {
                        DcepDataChannelOpen dcepOpen = DcepMessage.TryParseAsDataChannelOpenMessage(msg);
                        if (dcepOpen != null)
                        {
                            bool ordered = dcepOpen.ChannelType == ChannelType.Reliable || dcepOpen.ChannelType == ChannelType.PartialReliableREXMIT || dcepOpen.ChannelType == ChannelType.PartialReliableTimed;
                            streamLabel = dcepOpen.Label;
                            if (!this._LegacyMatching && this._ChannelsByLabel.TryGetValue(streamLabel, out channel))
                            {
                                channel.InnerTransportStreamId = msg.StreamId;
                                this._ChannelsByInnerStreamId.Add(strStream, channel);
                                // Local settings win where they are set: the channel is ordered if
                                // either side asks for it, and the local subprotocol is kept
                                // unless it is null.
                                channel.Ordered = channel.Ordered || ordered;
                                channel.SubProtocol = channel.SubProtocol ?? dcepOpen.SubProtocol;
                            }

                            if (channel == null)
                            {
                                Log.Debug(string.Format("Reliable Data: remote peer requested communication on channel {0} with label {1}, which has not yet been created. Creating a new channel.", strStream, streamLabel));
                                channel = new Channel(dcepOpen.Label, ordered, dcepOpen.SubProtocol, this._Lock);
                                newChannel = true;
                                if(this._LegacyMatching)
                                {
                                    this.RegisterChannelLegacy(msg.StreamId, strStream, channel);
                                }
                                else
                                {
                                    this._ChannelsByInnerStreamId.Add(strStream, channel);
                                    channel.InnerTransportStreamId = msg.StreamId;
                                    this.RegisterChannel(channel);
                                }

                                // Raised inside the lock and before the channel answers the open
                                // request, so handlers see the channel still New, before its ack
                                // is sent.
                                Action1<Channel> onDataChannel = this.OnDataChannel;
                                if (onDataChannel != null)
                                    onDataChannel(channel);
                            }
                        }
                        else
                        {
                            Log.Debug(string.Format("Reliable Data: attempt to communicate on an unassigned channel {0}.", strStream));
                            return;
                        }

                    }
                }

                // Delivered outside the transport lock; the channel takes the shared lock itself
                // for its state changes.
                channel.ReceiveSctpMessage(msg);
            }
            catch (Exception e)
            {
                Log.Error("Reliable Data: Could not process incoming Sctp Message.", e);
                if(newChannel) //if newchannel, remove from inner lookup table as we were not able to register it in the public scope callback.
                {
                    lock (this._Lock)
                    {
                        // Label removal applies to label mode; in legacy mode the label was never
                        // added, and Remove then returns false.
                        this._ChannelsByInnerStreamId.Remove(strStream);
                        if (streamLabel != null)
                        {
                            this._ChannelsByLabel.Remove(streamLabel);
                        }
                    }
                }
            }
        }

        private void OpenChannel(Channel channel)
        {
            channel.Open();
        }

        /// <summary>
        /// Registers the given channels either by position or by label, then starts listening on
        /// the inner transport. Legacy mode gives channel i stream id 2i+1, so the third channel
        /// gets 5; label mode leaves the ids Unset and throws if registration fails, for example on
        /// a duplicate label.
        /// </summary>
        public Transport(
            object lockObject,
            Sctp.Transport innerTransport, 
            Channel[] channels, 
            bool legacyMatching)
        {
            // Must be set before State, because the State setter locks on it.
            this._Lock = lockObject;
            this.Id = Utility.GenerateId();
            this.State = TransportState.New;
            this._ChannelsByInnerStreamId = new Dictionary<string, Channel>();
            this._ChannelsByLabel = new Dictionary<string, Channel>();
            this.Protocol = SctpProtocol.RtcDataChannelSctpProtocol;
            this.InnerTransport = innerTransport;

            if (legacyMatching)
            {
                Channel channel = null;
                for (int i = 0; i < channels.Length; i++)
                {
                    channel = channels[i];
                    int intId = (2 * i) + 1;
                    this.RegisterChannelLegacy(intId, intId.ToString(), channel);
                }
            }
            else
            {
                try
                {
                    foreach (Channel channel in channels)
                    {
                        this.RegisterChannel(channel);
                    }
                }
                catch (Exception)
                {
                    throw new Exception("Could not prepare ReliableTransport for data stream. Data channels within data stream must have unique labels. If index-based matching of data channels is required, set DataStream.LegacyDataChannelMatching to true.");
                }
            }
            
            // Set after registration; neither registration helper reads it.
            this._LegacyMatching = legacyMatching;

            // Hooked last, once both maps are filled, so incoming messages can be routed from here
            // on, even before Start.
            this.InnerTransport.OnMessage = this.ProcessIncomingSctpMessage;
        }

        /// <summary>
        /// Binds a channel to a fixed stream and subscribes to its state; removing the handler
        /// before adding it keeps a single subscription if a channel is registered twice.
        /// </summary>
        private void RegisterChannelLegacy(int intId, string stringId, Channel channel)
        {
            channel.InnerTransport = this.InnerTransport;
            channel.InnerTransportStreamId = intId;
            this._ChannelsByInnerStreamId.Add(stringId, channel);
            channel.OnStateChange -= this.ProcessChannelStateChange;
            channel.OnStateChange += this.ProcessChannelStateChange;
        }

        /// <summary>
        /// Indexes by label only; the stream id is bound later by Start or by an incoming open
        /// request. Dictionary.Add throws on a duplicate or null label before the channel is
        /// changed.
        /// </summary>
        private void RegisterChannel(Channel channel)
        {
            this._ChannelsByLabel.Add(channel.Label, channel);
            channel.InnerTransport = this.InnerTransport;
            channel.OnStateChange -= this.ProcessChannelStateChange;
            channel.OnStateChange += this.ProcessChannelStateChange;
        }
    }
}
