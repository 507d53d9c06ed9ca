using System;
using System.Collections.Generic;
using VALMEBEX;

namespace VALMEBEX.IceLink.WebRTC
{
	internal class ReliableDataManager
	{
		private bool IsDTLSServer;
		private Link Link;
		private Stream Stream;
		private Dictionary<string, InternalReliableDataChannel> ChannelsByGuidMap;
		private Dictionary<string, InternalReliableDataChannel> ChannelBySCTPIDMap;
		private int StreamIndex;

		/// <summary>
		/// Requests that the manager initialize reliable channels.
		/// If client is DTLS server, then channels are opened immediately.
		/// Else if client is not DTLS server, channels are opened when channel opens are requested.
		/// All not-explicitly negotiated streams get numbered sequentially.
		/// </summary>
		/// <param name="channelInfos">The channels.</param>
		public ReliableDataManager(bool isDTLSServer, Stream stream, int streamIndex, Link link, ReliableDataChannel[] channelInfos)
		{
			ChannelsByGuidMap = new Dictionary<string, InternalReliableDataChannel>();
			ChannelBySCTPIDMap = new Dictionary<string, InternalReliableDataChannel>();
			StreamIndex = streamIndex;
			Stream = stream;

			Link = link;
			IsDTLSServer = isDTLSServer;
			
			//initial stream negotation IDs start at 1 and are numbered with odd values.
			for (int j = 0; j < channelInfos.Length; j++)
			{
				ReliableDataChannel channelInfo = channelInfos[j];
				// Ids are 1, 3, 5, ... by position in the array, so both peers must list the
				// channels in the same order for the ids to match.
				InternalReliableDataChannel channelToUse = new InternalReliableDataChannel((j * 2) + 1, ReliableChannelState.Closed, channelInfo);
				ChannelsByGuidMap[channelInfo.Identifier] = channelToUse;
				// This map is keyed by the id's string form; all lookups use ToString of the SCTP
				// channel index.
				ChannelBySCTPIDMap[channelToUse.SCTPChannelIndex.ToString()] = channelToUse;
			}
		}

		public void Stop()
		{
			Link.OnReceiveSCTP -= new SingleAction<LinkReceiveSCTPArgs>(OnLinkReceiveSCTP);
		}

		public void Start()
		{
			// Removing the handler before adding it keeps a repeated Start from subscribing twice.
			Link.OnReceiveSCTP -= new SingleAction<LinkReceiveSCTPArgs>(OnLinkReceiveSCTP);
			Link.OnReceiveSCTP += new SingleAction<LinkReceiveSCTPArgs>(OnLinkReceiveSCTP);

			//This arguably could be moved into a 'thread',
			//but it also would be very unrealistic - it's not a long waiting period.
			if (IsDTLSServer)
			{
				// Only the DTLS server sends opens; the other side waits in Closed for the peer's
				// open request.
				foreach (InternalReliableDataChannel channelToOpen in ChannelBySCTPIDMap.Values)
				{
					OpenChannel(channelToOpen);
				}
			}
		}

		

		private void OnLinkReceiveSCTP(LinkReceiveSCTPArgs e)
		{
			try
			{
				if (e.StreamIndex == StreamIndex)
				{
					ReceiveMessage(e);
				}
			}
			catch (Exception ex)
			{
				Log.Error("Could not capture remote reliable data frame.", ex);
			}
		}

		public void ReceiveMessage(LinkReceiveSCTPArgs args)
		{
			try
			{
				// Messages on ids not set up at construction are dropped.
				if (!ChannelBySCTPIDMap.ContainsKey(args.ChannelIndex.ToString()))
				{
					Log.DebugFormat("IceLink WebRTC: attempt to communicate on an unassigned channel {0}", 
						args.ChannelIndex.ToString());
					return;
				}

				InternalReliableDataChannel channel = ChannelBySCTPIDMap[args.ChannelIndex.ToString()];
				if (channel == null)
				{
					throw new Exception(string.Format("IceLink WebRTC: Channel ID {0} could not be retrieved.", args.ChannelIndex));
				}

				if ((channel.State == ReliableChannelState.Open) ||
					((channel.State == ReliableChannelState.Requested) && (args.Message.PayloadType != SCTPMessagePayloadType.PPID_WebRTC_DCEP)))
				{
					//the remote may be sending additional messages in this state.
					string strb = null;
					byte[] bytesb = null;
					// Empty messages travel with their own PPIDs and a one-byte placeholder
					// payload, which is ignored here.
					if (args.Message.PayloadType == SCTPMessagePayloadType.PPID_WebRTC_String_Empty)
					{
						strb = string.Empty;
					}
					else if (args.Message.PayloadType == SCTPMessagePayloadType.PPID_WebRTC_String)
					{
						strb = System.Text.Encoding.UTF8.GetString(args.Message.Payload, 0, args.Message.Payload.Length);
					}
					else if (args.Message.PayloadType == SCTPMessagePayloadType.PPID_WebRTC_Binary_Empty)
					{
						bytesb = new byte[] { };
					}
					else if (args.Message.PayloadType == SCTPMessagePayloadType.PPID_WebRTC_Binary)
					{
						bytesb = args.Message.Payload;
					}
					else if (args.Message.PayloadType == SCTPMessagePayloadType.PPID_WebRTC_DCEP)
					{
						// closing a channel is currently unsupported
						throw new Exception("IceLinkWebRTC: received a webrtc dcep message on an open channel. This scenario is not supported.");
					}
					else
					{
						//we don't know what the heck this is.
						throw new Exception("IceLinkWebRTC: received a webrtc message of an unknown type.");
					}

					if (strb != null)
					{
						//string message.
						channel.ChannelInfo.RaiseOnReceiveString(Link, strb);
					}
					else
					{
						//binary message.
						channel.ChannelInfo.RaiseOnReceiveBytes(Link, bytesb);
					}
				}
				else if (channel.State == ReliableChannelState.Closed)
				{
					//host not aware the channel has been opened. this is how the remote party makes a request.
					if (args.Message.PayloadType == SCTPMessagePayloadType.PPID_WebRTC_DCEP)
					{
						WebRTCDCEPMessage request = WebRTCDCEPMessage.ParseBytes(args.Message.Payload, 0);
						if ((request == null) || (request.MessageType != WebRTCDCEPMessageType.DataChannelOpen))
						{
							throw new Exception("IceLink WebRTC: received an invalid webrtc message");
						}

						try
						{
							Log.DebugFormat("IceLink WebRTC: received request to open a reliable channel {0}. Responding.", args.ChannelIndex.ToString());
							RespondToOpenChannelRequest((WebRTCDCEPDataChannelOpen)request, args.ChannelIndex);
						}
						catch (Exception ex)
						{
							Log.Error(string.Format("IceLink WebRTC: could not process incoming channel open request: {0}", ex.Message));
						}
					}
				}
				else if (channel.State == ReliableChannelState.Requested)
				{
					// In Requested state only the ack is acted on here; data that arrives before it is
					// delivered above.
					if (args.Message.PayloadType == SCTPMessagePayloadType.PPID_WebRTC_DCEP)
					{
						WebRTCDCEPMessage request = WebRTCDCEPMessage.ParseBytes(args.Message.Payload, 0);
						if ((request == null) || (request.MessageType != WebRTCDCEPMessageType.DataChannelAck))
						{
							throw new Exception("IceLinkWebRTC: received an invalid webrtc message");
						}

						try
						{
							Log.DebugFormat("IceLink WebRTC: remote party acknowledged opening reliable channel {0} for communication.", args.ChannelIndex.ToString());
							ProcessChannelOpenAck((WebRTCDCEPDataChannelAck)request, args.ChannelIndex);
						}
						catch (Exception ex)
						{
							Log.Error(string.Format("IceLink WebRTC: could not process incoming channel open request: {0}", ex.Message));
						}
					}
				}
			}
			catch (Exception ex)
			{
				Log.Error("Could not process the reliable channel onFrame event.", ex);
			}
		}

		/// <summary>
		/// Sends data on the appropreate reliable SCTP channel.
		/// </summary>
		public void SendData(ReliableDataChannel channel, byte[] payload, long ppi)
		{
			bool unordered = channel.Unordered;

			if ((ppi == SCTPMessagePayloadType.PPID_WebRTC_String_Empty) || 
				(ppi == SCTPMessagePayloadType.PPID_WebRTC_Binary_Empty))
			{
				// SCTP cannot carry a zero-length message, so empty strings or binaries are sent
				// as one byte with an empty PPID.
				payload = new byte[1];
			}

			if ((payload == null) || (payload.Length == 0)) 
			{
				throw new Exception("Reliable Data Manager: empty string or binary data must be declared with appropreate ppi.");
			}

			// Messages are queued while the channel is not yet Requested or Open, and are flushed
			// when the peer's open request is answered.
			lock (ChannelsByGuidMap[channel.Identifier])
			{
			if ((ChannelsByGuidMap[channel.Identifier].State != ReliableChannelState.Open) && 
				(ChannelsByGuidMap[channel.Identifier].State != ReliableChannelState.Requested))
			{
				ChannelsByGuidMap[channel.Identifier].OutgoingBuffer.Add(new ReliableMessage(ppi, payload));
			}
			else 
			{
				if (ChannelsByGuidMap[channel.Identifier].State == ReliableChannelState.Requested)
				{
					//messages sent before the open acknowledgement are sent ordered, so the
					//remote party does not lose message ordering data for the channel.
					unordered = false;
				}

				SendSCTP(payload, ChannelsByGuidMap[channel.Identifier].SCTPChannelIndex, unordered, ppi);
			}
			}
		}

		internal void SendSCTP(byte[] payload, int channelID, bool unordered, long ppi)
		{
			try
			{
				Link.SendSCTP(new SendSCTPArgs(Stream, channelID, new SCTPMessage(payload) { PayloadType = ppi, Unordered = unordered }));
			}
			catch (Exception ex)
			{
				Log.Error("IceLink WebRTC: Could not send data.", ex);
			}
		}

		/// <summary>
		/// Request to open the specified channel.
		/// </summary>
		public void OpenChannel(InternalReliableDataChannel channel)
		{
			Log.DebugFormat("IceLink WebRTC: requesting to open channel {0}", channel.SCTPChannelIndex.ToString());

			// State is set before sending so that an ack which arrives quickly finds the channel
			// in Requested.
			channel.State = ReliableChannelState.Requested;

			byte channelType = ReliableChannelType.DataChannelReliable;
			if (channel.ChannelInfo.Unordered) {
				channelType = ReliableChannelType.DataChannelReliableUnordered;
			}

			// DCEP control messages always go ordered.
			SendSCTP(new WebRTCDCEPDataChannelOpen(channelType, channel.ChannelInfo.Label, channel.ChannelInfo.Subprotocol).GetBytes(), channel.SCTPChannelIndex, false, SCTPMessagePayloadType.PPID_WebRTC_DCEP);
		}

		/// <summary>
		/// Respond to a channel open request.
		/// Send the channel open ack, and send all the pending messages in the transmit buffer.
		/// </summary>
		public void RespondToOpenChannelRequest(WebRTCDCEPDataChannelOpen channelOpenRequest, int incomingChannelID)
		{
			if (ChannelBySCTPIDMap[incomingChannelID.ToString()].State != ReliableChannelState.Closed)
			{
				throw new Exception(string.Format("Received channel open request on channel {0}, which is not in closed state. Check channel ownership convention.", incomingChannelID.ToString()));
			}

			Log.DebugFormat("IceLink WebRTC: opening channel {0} on request", incomingChannelID.ToString());
			lock (ChannelBySCTPIDMap[incomingChannelID.ToString()])
			{
			// Open is set and the ack sent before the queue is flushed, so queued data follows the
			// ack in order.
			ChannelBySCTPIDMap[incomingChannelID.ToString()].State = ReliableChannelState.Open;
			SendSCTP(new WebRTCDCEPDataChannelAck().GetBytes(), incomingChannelID, false, SCTPMessagePayloadType.PPID_WebRTC_DCEP);			

			foreach (ReliableMessage message in ChannelBySCTPIDMap[incomingChannelID.ToString()].OutgoingBuffer)
			{
				SendSCTP(message.Payload, incomingChannelID, ChannelBySCTPIDMap[incomingChannelID.ToString()].ChannelInfo.Unordered, message.PPI);
			}

			// The queue is replaced after the flush so no message is sent twice.
			ChannelBySCTPIDMap[incomingChannelID.ToString()].OutgoingBuffer = new List<ReliableMessage>();
			}
		}

		/// <summary>
		/// Upon receipt of a channel open acknowledgement, set the state to open.
		/// </summary>
		public void ProcessChannelOpenAck(WebRTCDCEPDataChannelAck ack, int incomingChannelID)
		{
			InternalReliableDataChannel channelToAck = ChannelBySCTPIDMap[incomingChannelID.ToString()];
			
			if (channelToAck.State == ReliableChannelState.Requested)
			{
				channelToAck.State = ReliableChannelState.Open;
			}
			else
			{
				// An ack in any state other than Requested throws; the caller logs it.
				throw new Exception(string.Format("Received channel open acknowledgement on channel {0}, but this channel is not in the channel requested state.", incomingChannelID.ToString()));
			}
		}
	}

	internal class ReliableMessage
	{
		public ReliableMessage(long ppi, byte[] payload) {
			PPI = ppi;
			Payload = payload;
		}

		public long PPI { get; set; }

		public byte[] Payload { get; set; }
	}

	internal class InternalReliableDataChannel
	{
		public InternalReliableDataChannel(int sctpChannelIndex, ReliableChannelState state, ReliableDataChannel channel)
		{
			SCTPChannelIndex = sctpChannelIndex;
			State = state;
			ChannelInfo = channel;
			OutgoingBuffer = new List<ReliableMessage>();
		}

		/// <summary>
		/// Index of the SCTP channel.
		/// </summary>
		public int SCTPChannelIndex { get; set; }
		
		public ReliableChannelState State { get; set; }
		public ReliableDataChannel ChannelInfo { get; set; }
		public List<ReliableMessage> OutgoingBuffer { get; set; }
	}

	internal enum ReliableChannelState
	{
		ReadyToOpen,
		Requested,
		Open,
		Closed
	}

	//http://rtcweb-wg.github.io/datachannel-protocol/
	internal class ReliableDataChannelOwnershipConventions
	{
		/// <summary>
		/// If the reliable channels are not explicitly negotiated, this number must be true
		/// for both Local and Remote.
		/// </summary>
		public static short RtcWebDataProtocolConvention = 1;	
	}
}
