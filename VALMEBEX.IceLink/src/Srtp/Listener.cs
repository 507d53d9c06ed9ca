using System;
using System.Linq; using System.Threading;
using VALMEBEX.IceLink;
namespace VALMEBEX.IceLink.Srtp {
	/// <summary>
	/// Attaches to the raw RTP and RTCP transports, tells RTP from RTCP by parsing, and forwards
	/// each packet only if some media transport claims its payload type and SSRC.
	/// </summary>
	internal class Listener {
		#region Properties
		private string _Id;
		public string Id {
			get {
				return _Id;
			}
		}
		internal bool BypassSsrcCheck { get; set; }
		public IMediaTransport[] MediaTransports { get; set; }
		private VALMEBEX.IceLink.Transport _RtpTransport;
		public VALMEBEX.IceLink.Transport RtpTransport {
			get {
				return _RtpTransport;
			}
		}
		private VALMEBEX.IceLink.Transport _RtcpTransport;
		public VALMEBEX.IceLink.Transport RtcpTransport {
			get {
				return _RtcpTransport;
			}
		}
		private MediaTransportState _State;
		public MediaTransportState State {
			get {
				return _State;
			}
		}
		public event Action1<DataBuffer> OnReceiveRtp;
		public event Action1<DataBuffer> OnReceiveRtcp;
		public event Action1<Listener> OnStateChange;
		#endregion

		#region Constructors
		private object _Lock;

		private DispatchQueue<DataBuffer> _ReceiveRtpDispatchQueue;
		private DispatchQueue<DataBuffer> _ReceiveRtcpDispatchQueue;
		private object _innerLocker = new object();
		private bool UseDispatchQueues;
		/// <summary>
		/// The single-transport constructors wrap their argument in one-element arrays, so the main
		/// constructor below sees only arrays.
		/// </summary>
		public Listener(object lockObject, VALMEBEX.IceLink.Transport rtpTransport, VALMEBEX.IceLink.Transport rtcpTransport, VideoTransport videoTransport) : this(lockObject, rtpTransport, rtcpTransport, new VideoTransport[] { videoTransport }, new AudioTransport[] { }) {
		}
		public Listener(object lockObject, VALMEBEX.IceLink.Transport rtpTransport, VALMEBEX.IceLink.Transport rtcpTransport, AudioTransport audioTransport) : this(lockObject, rtpTransport, rtcpTransport, new VideoTransport[] { }, new AudioTransport[] { audioTransport }) {
		}
		public Listener(object lockObject, VALMEBEX.IceLink.Transport rtpTransport, VALMEBEX.IceLink.Transport rtcpTransport, VideoTransport videoTransport, AudioTransport audioTransport) : this(lockObject, rtpTransport, rtcpTransport, new VideoTransport[] { videoTransport }, new AudioTransport[] { audioTransport }) {
		}
		/// <summary>
		/// Video transports get this listener assigned right away; audio transports are only
		/// recorded, so their Listener must be set elsewhere before they start.
		/// </summary>
		public Listener(object lockObject, VALMEBEX.IceLink.Transport rtpTransport, VALMEBEX.IceLink.Transport rtcpTransport, VideoTransport[] videoTransports, AudioTransport[] audioTransports) {
			var id = Guid.NewGuid();
			// A GUID without its dashes gives a 32-character hex id, used only for logging here.
			_Id = id.ToString().Replace("-", "");
			_State = MediaTransportState.New;
			_Lock = lockObject;

			//accept all media transports (attach listener if transport is of type VideoTransport)
			MediaTransports = new IMediaTransport[videoTransports.Length + audioTransports.Length];
			var i = 0;
			foreach (var videoTransport in videoTransports) {
				videoTransport.Listener = this;
				MediaTransports[i++] = videoTransport;
			}
			foreach (var audioTransport in audioTransports) {
				MediaTransports[i++] = audioTransport;
			}

			_RtpTransport = rtpTransport;
			_RtcpTransport = rtcpTransport;

			_ReceiveRtpDispatchQueue = new DispatchQueue<DataBuffer>(this.DispatchReceiveRtp);
			_ReceiveRtcpDispatchQueue = new DispatchQueue<DataBuffer>(this.DispatchReceiveRtcp);
		}
		#endregion

		/// <summary>
		/// Returns false when already started, so the transport events are never attached twice;
		/// the state-change event fires while the shared lock is held.
		/// </summary>
		public bool Start() {
			lock (_Lock) {
				if (_State == MediaTransportState.Started) {
					return false;
				}

				AttachTransportEvents();

				_State = MediaTransportState.Started;

				var onStateChange = OnStateChange;
				if (onStateChange != null) {
					onStateChange(this);
				}
			}
			
			return true;
		}
		/// <summary>
		/// The transport references are cleared outside the lock and after detaching, so a receive
		/// already in progress may see MediaTransports as null; RaiseReceive checks for that.
		/// </summary>
		public bool Stop() {
			lock (_Lock) {
				if (_State == MediaTransportState.Stopped) {
					return false;
				}

				DetachTransportEvents();

				_State = MediaTransportState.Stopped;

				var onStateChange = OnStateChange;
				if (onStateChange != null) {
					onStateChange(this);
				}
			}

			Log.Debug(string.Format("Listener {0} shut down.", Id));

			_RtcpTransport = null;
			_RtpTransport = null;
			MediaTransports = null;
			
			return true;
		}

		private void AttachTransportEvents() {
			_RtpTransport.OnReceive += ProcessReceive;
			// When RTP and RTCP share one transport (RTCP multiplexing), subscribing twice would
			// deliver every packet twice.
			if (_RtcpTransport != null && _RtcpTransport != _RtpTransport) {
				_RtcpTransport.OnReceive += ProcessReceive;
			}
		}

		//this method will do nothing if we have alrady detached our events
		private void DetachTransportEvents() {
			_RtpTransport.OnReceive -= ProcessReceive ;
			if (_RtcpTransport != null && _RtcpTransport != _RtpTransport) {
				_RtcpTransport.OnReceive -= ProcessReceive;
			}
		}

		/// <summary>
		/// RTP parsing is tried first; anything that fails it is treated as RTCP, and a packet that
		/// passes neither throws on the transport's receive path.
		/// </summary>
		private void ProcessReceive(DataBuffer buffer) {
			//note: if we detect an ssrc change in the incoming stream, we may need to reset the jitter buffer, etc.
			//https://datatracker.ietf.org/doc/draft-ietf-avtcore-rfc5506bis/?include_text=1
			//section 5.2 recommends detecting ssrc changes in a stream as part of a timeout of three consecutive sr/rr packets

			bool valid;
			lock (_innerLocker) {
				valid = ProcessRtp(buffer);
			}
			if (!valid) {
				//we need to parse the packet to see if it's RTP or RTCP
				valid = ProcessRtcp(buffer);
				if (!valid) {
					throw new Exception("Could not validate packet.");
				}
			}
		}
		private bool ProcessRtp(DataBuffer buffer) {
			var packet = RtpPacketHeader.ReadFrom(buffer);
			if (packet != null && packet.Version == 2) {
				//audio and video loop
				if (packet.PayloadType < 72 || packet.PayloadType > 85) {
					RaiseReceive(buffer, packet.SynchronizationSource, packet.PayloadType);
					return true;
				}
			}
			return false;
		}
		private bool ProcessRtcp(DataBuffer buffer) {
			var packet = new VALMEBEX.IceLink.Rtcp.Packet(buffer);
			if (packet != null) {
				//guard against RTCP packets that contain no PayloadType or SynchronizationSource.
				//the SRTP library does not guard against buffer overflows.
				if (packet.Buffer.Length >= 8) {
					var synchronizationSource = packet.Buffer.Read32(4);
					RaiseReceive(packet.Buffer, synchronizationSource);
					return true;
				} else {
					Log.Warn("Discarding RTCP packet as it contains no SSRC or Payload.");
				}
			}
			return false;
		}
		private void RaiseReceive(DataBuffer buffer, long synchronizationSource) {
			// A payload type of -1 marks the packet as RTCP; RaiseReceive skips the payload-type
			// check for it and picks the RTCP event.
			RaiseReceive(buffer, synchronizationSource, -1);
		}
		/// <summary>
		/// The packet goes to every matching media transport, so a transport set that matches more
		/// than once will deliver it more than once.
		/// </summary>
		private void RaiseReceive(DataBuffer buffer, long synchronizationSource, int rtpPayloadType) {
			var isValid = false;
			var foundSSRC = false;

			var mediaTransports = MediaTransports;
			if (mediaTransports != null) {
				foreach (var mediaTransport in mediaTransports) {
					if (rtpPayloadType == -1 || mediaTransport.HasNegotiatedPayloadType(rtpPayloadType)) {
						//we've found a valid payload type
						isValid = true;

						//all audio/video streams MUST be negotiated, unless
						//the stream ends up being a bundle stream,
						//in which case it doesn't make sense for us to check payload type
						if (rtpPayloadType == -1 && mediaTransport.RemoteSynchronizationSources.Length == 0 ||
                                mediaTransport.HasRemoteSynchronizationSource(synchronizationSource) ||
                                    BypassSsrcCheck) {
							//there are no explicit remote sync sources, or our synchronization source is in the list
							foundSSRC = true;


							// UseDispatchQueues is never set here, so it stays false and delivery
							// stays synchronous on the receiving thread.
							if (UseDispatchQueues) {
								//we need to explicitly keep the buffer since we're going async
								//keep/free calls need to match
								buffer.Keep();

								if (rtpPayloadType >= 0) {
									_ReceiveRtpDispatchQueue.Enqueue(buffer);
								}
								else {
									_ReceiveRtcpDispatchQueue.Enqueue(buffer);
								}
							}
							else {
								var onReceive = (rtpPayloadType >= 0) ? OnReceiveRtp : OnReceiveRtcp;
								if (onReceive != null) {
									onReceive(buffer);
								}
							}
						}
					}
				}

				if (!isValid) {
					Log.Warn(string.Format("Discarding RTP packet with unrecognized payload type '{0}'.", rtpPayloadType.ToString()));
				} else if (!foundSSRC) {
					if (rtpPayloadType >= 0) {
						Log.Debug(string.Format("Discarding RTP packet with unrecognized synchronization source of {0} for payload type {1}.", synchronizationSource.ToString(), rtpPayloadType.ToString()));
					}
					else {
						// 16777216 is 2^24, which is SSRC 1 read with its bytes in the opposite
						// order.
						if (synchronizationSource == 0 || synchronizationSource == 16777216) {
							//weird, but seen in practice
							//so, log as a debug. it's better than spamming users with warnings that are ok
							Log.Debug(string.Format("Discarding RTCP packet with unrecognized synchronization source '{0}'.", synchronizationSource.ToString()));
						}
						else {
							Log.Warn(string.Format("Discarding RTCP packet with unrecognized synchronization source '{0}'.", synchronizationSource.ToString()));
						}
					}
				}
			}
		}
		/// <summary>
		/// Runs on the dispatch queue. Free pairs with the Keep done before Enqueue, even if a
		/// handler throws.
		/// </summary>
		private void DispatchReceiveRtp(DataBuffer buffer) {
			try {
				var onReceiveRtp = OnReceiveRtp;
				if (onReceiveRtp != null) {
					onReceiveRtp(buffer);
				}
			}
			finally {
				//free our buffer, as we're done sending it
				buffer.Free();
			}
		}
		private void DispatchReceiveRtcp(DataBuffer buffer) {
			try {
				var onReceiveRtcp = OnReceiveRtcp;
				if (onReceiveRtcp != null) {
					onReceiveRtcp(buffer);
				}
			}
			finally {
				//free our buffer, as we're done sending it
				buffer.Free();
			}
		}
	}
}
