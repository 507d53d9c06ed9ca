/*
 * Routes every datagram that arrives on one ICE transport by its first byte: DTLS goes to the DTLS
 * transport, RTP and RTCP are demultiplexed to registered RTP listeners, and everything else is
 * logged and dropped. Listeners are found through a chain of lookup tables keyed by SSRC, mid and
 * payload type, and the mid and payload-type steps record the SSRCs they match so later packets
 * are found by SSRC. RTCP is decrypted with a per-remote-SSRC SRTP context once
 * SetProtectionParameters has supplied both parameter sets. Until then, RTCP buffers are cached
 * and replayed in arrival order. Stop waits for in-flight RTP/RTCP processing, then tears down all
 * tables, contexts and transport links.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VALMEBEX.IceLink
{
	/// <summary>
	/// Holds the listener tables, SRTP contexts and RTCP cache for one bundled ICE/DTLS path; Id is
	/// a generated value used as the logging scope.
	/// </summary>
	class BundleTransport {

		/// <summary>
		/// Key under which each SR frame carries the byte length of the whole compound RTCP buffer
		/// it arrived in (set in ParseMediaControlFrames).
		/// </summary>
		public const string RtcpPacketLengthTag = "VALMEBEX.IceLink.BundleTransport.RtcpPacketLengthKey";
		
		// ------------------------------------------------------------
		// Public Fields
		// ------------------------------------------------------------

		public String Id {
			// Generated once in the constructor and passed as the scope of most log messages.
			get;
			private set;
		}

		/// <summary>
		/// Volatile so that receive threads see the flag as soon as Stop sets it; once true, every
		/// entry point returns early.
		/// </summary>
		volatile bool _Stopped;

		/// <summary>
		/// Called with each RTCP buffer before its header is checked or decrypted, including
		/// buffers replayed from the cache.
		/// </summary>
		internal Action1<DataBuffer> OnProcessRtcpBuffer;

		/// <summary>
		/// Most recently added listener; used as the fast path when exactly one listener is
		/// registered, and re-chosen by RemoveRtpListener.
		/// </summary>
		VALMEBEX.IceLink.Rtp.Listener _LastListener;

		 
		/// <summary>
		/// The transport whose OnReceive event feeds ProcessIncomingData; the setter keeps that
		/// subscription in step with the field.
		/// </summary>
		VALMEBEX.IceLink.Ice.Transport _IceTransport;
		/// <summary>
		/// Assigning null (as Stop does) unsubscribes the handler from the previous transport, so
		/// no further data arrives through it.
		/// </summary>
		internal VALMEBEX.IceLink.Ice.Transport IceTransport {
			get {
				return _IceTransport;
			}
			set {
				if (value != _IceTransport) {
					if (_IceTransport != null) {
						_IceTransport.OnReceive -= ProcessIncomingData;
					}
					if (value != null) {
						// Removing before adding keeps the handler from being attached twice if
						// the same transport is already subscribed.
						value.OnReceive -= ProcessIncomingData;
						value.OnReceive += ProcessIncomingData;
					}
				}
				// Assigned even when unchanged, which has no effect beyond rewriting the same
				// reference.
				_IceTransport = value;
			}
		}


		/// <summary>
		/// Receives every datagram whose first byte is 20 to 63.
		/// </summary>
		VALMEBEX.IceLink.Dtls.Transport _DtlsTransport;
		internal VALMEBEX.IceLink.Dtls.Transport DtlsTransport {
			get {
				return _DtlsTransport;
			}
			set {
				_DtlsTransport = value;
			}
		}

		/// <summary>
		/// Needed by ProcessRtp to parse header extensions; when null or with no negotiated
		/// extensions, no mid is read from RTP packets.
		/// </summary>
		VALMEBEX.IceLink.Rtp.HeaderExtensionRegistry _HeaderExtensionRegistry;
		public VALMEBEX.IceLink.Rtp.HeaderExtensionRegistry HeaderExtensionRegistry {
			get {
				return _HeaderExtensionRegistry;
			}
			set {
				_HeaderExtensionRegistry = value;
			}
		}

		/// <summary>
		/// Local key, salt and profile string; with the remote set below, both must be non-null
		/// before any SRTP context is created or any RTCP is processed rather than cached.
		/// </summary>
		VALMEBEX.IceLink.Srtp.ProtectionParameters _LocalProtectionParameters;

		VALMEBEX.IceLink.Srtp.ProtectionParameters _RemoteProtectionParameters;

		/// <summary>
		/// Setting these does not itself replay cached RTCP; the cache is drained on the next RTCP
		/// buffer that ProcessRtcp receives.
		/// </summary>
		public void SetProtectionParameters(VALMEBEX.IceLink.Srtp.ProtectionParameters localProtectionParameters, VALMEBEX.IceLink.Srtp.ProtectionParameters remoteProtectionParameters) {
			_LocalProtectionParameters = localProtectionParameters;
			_RemoteProtectionParameters = remoteProtectionParameters;
		}

		/// <summary>
		/// Optional sink; when set, DoProcessRtcp writes each decrypted RTCP packet set to it.
		/// </summary>
		public HexDump HexDump {
			get;
			private set;
		}

		// ------------------------------------------------------------
		// Content
		// ------------------------------------------------------------

		object _Lock = new Object();

		/// <summary>
		/// Every registered listener by its own Id; all other tables store Ids that must be
		/// resolved here, so a removed listener is no longer found through them.
		/// </summary>
		Dictionary<String, VALMEBEX.IceLink.Rtp.Listener> _Listeners = new Dictionary<String, VALMEBEX.IceLink.Rtp.Listener>();
		/// <summary>
		/// Filled by the mid-based AddRtpListener; read in FindListener for packets whose header
		/// extension carries a mid.
		/// </summary>
		Dictionary<String, String> _ListenerIdByMid = new Dictionary<String, String>();
		/// <summary>
		/// Local and remote SSRCs declared at registration, plus SSRCs learned from a mid match;
		/// the primary lookup for both RTP and RTCP.
		/// </summary>
		Dictionary<long, String> _ListenerIdBySsrc = new Dictionary<long, String>();
		/// <summary>
		/// Listener Ids per payload type; a list with more than one Id marks a collision, and
		/// payload-type matching then stays off for that type.
		/// </summary>
		Dictionary<int, List<String>> _ListenerIdsByPt = new Dictionary<int, List<String>>();
		/// <summary>
		/// Last remote SSRC learned through payload-type matching, kept per type so a later
		/// collision can remove its learned association.
		/// </summary>
		Dictionary<int, LongHolder> _RemoteSsrcByPt = new Dictionary<int, LongHolder>();
		/// <summary>
		/// Remote SSRCs learned through payload-type matching; consulted after the SSRC table and
		/// also when routing RTCP by SSRC.
		/// </summary>
		Dictionary<long, String> _ListenerIdByRemoteSsrcViaPt = new Dictionary<long, String>();

		/// <summary>
		/// Copy-on-write array: readers iterate the current reference without locking, and writers
		/// build a new array under _SrtpContextsLock and swap it in.
		/// </summary>
		VALMEBEX.IceLink.Srtp.Context[] _SrtpContexts = new VALMEBEX.IceLink.Srtp.Context[0];
		/// <summary>
		/// Serialises creation of SRTP contexts so two threads cannot both add a context for the
		/// same remote SSRC.
		/// </summary>
		object _SrtpContextsLock = new Object();
		
		/// <summary>
		/// RTCP buffers received before both protection parameter sets are known; each is held with
		/// Keep and released with Free.
		/// </summary>
		List<DataBuffer> _CachedRtcpBuffers = new List<DataBuffer>();

		// ------------------------------------------------------------
		// Constructors
		// ------------------------------------------------------------

		static ILog _log = Log.GetLogger(typeof(BundleTransport));

		/// <summary>
		/// Assigning IceTransport through its setter subscribes ProcessIncomingData, so data may be
		/// delivered as soon as this returns.
		/// </summary>
		public BundleTransport(VALMEBEX.IceLink.Ice.Transport iceTransport, VALMEBEX.IceLink.Dtls.Transport dtlsTransport, HexDump hexDump) {
			Id = Utility.GenerateId();
			IceTransport = iceTransport;
			DtlsTransport = dtlsTransport;
			HexDump = hexDump;
		}

		// ------------------------------------------------------------
		// Flow
		// ------------------------------------------------------------

		public void ProcessIncomingData(DataBuffer buffer) {

			// The first-byte ranges below follow the standard scheme for sharing one port between
			// STUN, ZRTP, DTLS, TURN channels and RTP/RTCP.
			if (buffer == null) {
				return;
			}

			if (_Stopped) {
				return;
			}

			// Example: byte 0x80 (128, RTP version 2 with no padding, extension or CSRCs) falls in
			// 128 to 191 and goes to DemultiplexIncomingRtpPayload.
			int firstByte = buffer.Read8(0);

			if (firstByte <= 3) {
				// 0-3: STUN
				_log.Debug(Id, "Discarding packet with unexpected first byte " + firstByte.ToString() + " (indicates STUN).");
				return;
			}

			if (firstByte >= 16 && firstByte <= 19) {
				_log.Debug(Id, "Discarding packet with unexpected first byte " + firstByte.ToString() + " (indicates ZRTP).");
				return;
			}

			// DTLS record content types (for example 22 for a handshake) fall in this range.
			if (firstByte >= 20 && firstByte <= 63) {
				// 20-63: DTLS
				_DtlsTransport.ProcessReceive(buffer);
				return;
			}

			if (firstByte >= 64 && firstByte <= 79) {
				_log.Debug(Id, "Discarding packet with unexpected first byte " + firstByte.ToString() + " (indicates TURN).");
				return;
			}

			// Version 2 sets the top two bits to 10, which gives exactly 128 to 191 for both RTP
			// and RTCP.
			if (firstByte >= 128 && firstByte <= 191) {
				// 128-191: RTP or RTCP
				DemultiplexIncomingRtpPayload(buffer);
				return;
			}

			// Values 4 to 15, 80 to 127 and 192 to 255 reach this line.
			_log.Debug(Id, "Discarding packet with unexpected first byte " + firstByte.ToString() + ".");

			if (_Stopped) {
				Stop();
			}
		}

		/// <summary>
		/// Registers a listener matched by mid only; SSRCs for it are learned later, when
		/// FindListener matches a packet's mid.
		/// </summary>
		public void AddRtpListener(VALMEBEX.IceLink.Rtp.Listener listener, String mid) {
	
			if (_Stopped) {
				return;
			}

			// Set before the Id table is updated, so the single-listener fast path points at this
			// listener.
			_LastListener = listener;
			_Listeners[listener.Id] = listener;

			// A later registration with the same mid overwrites the earlier mapping.
			if (mid != null) {
				_ListenerIdByMid[mid] = listener.Id;
			}

			if (_Stopped) {
				Stop();
			}
		}

		/// <summary>
		/// Removes only the listener mapped to this mid; a null or unknown mid leaves the tables
		/// unchanged apart from the _LastListener check below.
		/// </summary>
		public void RemoveRtpListener(String mid) {
	
			if (_Stopped) {
				return;
			}

			if (mid != null) {
				String listenerId = null;
				if (_ListenerIdByMid.TryGetValue(mid, out listenerId)) {
					_Listeners.Remove(listenerId);
					_ListenerIdByMid.Remove(mid);
				}
			}

			// If the fast-path listener was removed, it is replaced only when exactly one listener
			// remains. Example: with A and B registered and B last, removing B's mid sets
			// _LastListener to A.
			if (_LastListener != null && !_Listeners.ContainsKey(_LastListener.Id)) {
				_LastListener = (_Listeners.Count == 1) ? _Listeners.Values.First() : null;
			}

			if (_Stopped) {
				Stop();
			}
		}

		/// <summary>
		/// Registers a listener with explicit SSRCs and payload types; null arrays are skipped.
		/// </summary>
		public void AddRtpListener(VALMEBEX.IceLink.Rtp.Listener listener, long[] localSsrcs, long[] remoteSsrcs, int[] payloadTypes) {

			if (_Stopped) {
				return;
			}

			_Listeners[listener.Id] = listener;
			_LastListener = listener;

			// Local and remote SSRCs share one table; an SSRC already mapped to another listener
			// is reassigned to this one.
			if (localSsrcs != null) {
				foreach (long localSsrc in localSsrcs) {
					_ListenerIdBySsrc[localSsrc] = listener.Id;
				}
			}
			if (remoteSsrcs != null) {
				foreach (long remoteSsrc in remoteSsrcs) {
					_ListenerIdBySsrc[remoteSsrc] = listener.Id;
				}
			}
			if (payloadTypes != null) {
				foreach (int payloadType in payloadTypes) {
					// Taken per payload type because FindListener reads and writes the
					// payload-type tables under the same lock.
					lock (_Lock) {
						bool hasPtCollision = false;
						// Example: A registered 96, giving [A]; B registering 96 appends B to give
						// [A, B], which disables payload-type matching for 96 because FindListener
						// needs exactly one Id.
						foreach (int pt in _ListenerIdsByPt.Keys) {
							if (pt == payloadType) {
								List<String> listenerIdList = _ListenerIdsByPt[payloadType];
								// When the first Id is this same listener, no collision is flagged
								// and the else branch replaces the list with a fresh
								// [listener.Id].
								if (listenerIdList.Count > 0 && listenerIdList[0] != listener.Id) {
									hasPtCollision = true;
									listenerIdList.Add(listener.Id);
								}
							}
						}
						if (hasPtCollision) {
							_log.Debug("Payload type " + payloadType.ToString() + " is already registered for an RTP Listener. Payload type matching will not be available for this payload type.");
							// Drops the SSRC already learned for this payload type, so packets
							// from it no longer reach the first listener through the payload-type
							// table.
							LongHolder remoteSsrc = null;
							if (_RemoteSsrcByPt.TryGetValue(payloadType, out remoteSsrc)) {
								_RemoteSsrcByPt.Remove(payloadType);
								_ListenerIdByRemoteSsrcViaPt.Remove(remoteSsrc.Value);
							}
						} else {
							List<String> listenerIdList = new List<String>();
							listenerIdList.Add(listener.Id);
							_ListenerIdsByPt[payloadType] = listenerIdList;
						}
					}
				}
			}

			if (_Stopped) {
				Stop();
			}
		}

		/// <summary>
		/// Polled by Stop, which waits until it is false before clearing the tables.
		/// </summary>
		volatile bool _ProcessingRtpRtcp;

		/// <summary>
		/// Returns false only when stopped; discarded or unmatched packets still count as handled.
		/// </summary>
		internal bool DemultiplexIncomingRtpPayload(DataBuffer buffer) {

			if (_Stopped) {
				return false;
			}

			// Set before the second stop check: if Stop ran in between and saw the flag still
			// false, the recheck below catches _Stopped and returns without touching the tables.
			_ProcessingRtpRtcp = true;

			try {
				
				if (_Stopped) {
					return false;
				}

				// Inspect to see if it is RTP or RTCP.
				if (!ProcessRtp(buffer)) {
					// ProcessRtp returns false for anything that does not look like RTP, so RTCP
					// is tried only after RTP parsing rejects the buffer.
					ProcessRtcp(buffer);
				}
			}
			finally {
				_ProcessingRtpRtcp = false;
			}

			return true;
		}

		/// <summary>
		/// Matches by SSRC without learning anything; used for RTP and for the sender of SR frames.
		/// </summary>
		VALMEBEX.IceLink.Rtp.Listener FindListener(long ssrc) {

			VALMEBEX.IceLink.Rtp.Listener listener = null;

			// Make a faster channel for the most common session types: those with a single media channel.
			if (_Listeners.Count == 1 && _LastListener != null) {
				// With one listener every packet goes to it, even with an unknown SSRC.
				listener = _LastListener;
			}
			
			// The first check is by SSRC.
			if (listener == null) {
				String listenerId = null;
				if (_ListenerIdBySsrc.TryGetValue(ssrc, out listenerId)) {
					_Listeners.TryGetValue(listenerId, out listener);
				}
			}
			
			// The second check is by remote SSRC associated via payload type.
			if (listener == null) {
				// Only SSRCs learned through payload-type matching in the three-argument overload
				// are found here.
				String listenerId = null;
				if (_ListenerIdByRemoteSsrcViaPt.TryGetValue(ssrc, out listenerId)) {
					_Listeners.TryGetValue(listenerId, out listener);
				}
			}

			return listener;
		}

		/// <summary>
		/// Extends the SSRC lookup with mid and then payload-type matching. Each success records
		/// the SSRC, so later packets are found by the faster SSRC lookup.
		/// </summary>
		VALMEBEX.IceLink.Rtp.Listener FindListener(long ssrc, int pt, String mid) {

			VALMEBEX.IceLink.Rtp.Listener listener = FindListener(ssrc);

			// The third check is by mid.
			if (listener == null && mid != null) {
				String listenerId = null;
				if (_ListenerIdByMid.TryGetValue(mid, out listenerId) && _Listeners.TryGetValue(listenerId, out listener)) {
					_log.Debug(Id, "Associated SSRC " + ssrc.ToString() + " with stream having mid " + mid + ".");
					// Records the SSRC, so later packets from it match by SSRC even without a mid.
					_ListenerIdBySsrc[ssrc] = listenerId;
				}
			}

			// The last check is by payload type, if only one listener registered it.
			if (listener == null) {
				lock (_Lock) {
					List<String> listenerIdList = null;
					// Matching by payload type needs exactly one registered listener for it; a
					// collision list of two or more Ids never matches.
					if (_ListenerIdsByPt.TryGetValue(pt, out listenerIdList) && (listenerIdList != null) && listenerIdList.Count == 1 && _Listeners.TryGetValue(listenerIdList[0], out listener)) {
						_log.Debug(Id, "Associated SSRC " + ssrc.ToString() + " with stream having payload type " + pt.ToString() + ".");
						// Only the most recent SSRC per payload type is kept here, while every
						// learned SSRC stays in the table below.
						_RemoteSsrcByPt[pt] = new LongHolder(ssrc);
						_ListenerIdByRemoteSsrcViaPt[ssrc] = listenerIdList[0];
					}
				}
			}

			return listener;
		}

		/// <summary>
		/// Returns false if the buffer is not RTP.
		/// </summary>
		/// <param name="buffer"></param>
		/// <returns></returns>
		bool ProcessRtp(DataBuffer buffer) {

			// First decode the RTP header.
			RtpPacketHeader header = RtpPacketHeader.ReadFrom(buffer);

			// Do extra checking to see if this is RTCP.
			if (header == null || header.Version != 2 || (header.PayloadType >= 66 && header.PayloadType <= 95)) {
				// RTCP packet types put their low seven bits in the RTP payload-type field.
				// Example: an SR (type 200) reads as payload type 72, inside 66 to 95, so false is
				// returned and the caller tries RTCP.
				return false;
			}

			// Captured before listener lookup so the listener gets the receive time, not the
			// dispatch time.
			long networkSystemTimestamp = ManagedStopwatch.GetTimestamp();

			long ssrc = header.SynchronizationSource;

			String remoteMid = null;

			VALMEBEX.IceLink.Rtp.RawHeaderExtension rawHeaderExtension = header.HeaderExtension as VALMEBEX.IceLink.Rtp.RawHeaderExtension;
			if (rawHeaderExtension != null) {
				VALMEBEX.IceLink.Rtp.HeaderExtensionRegistry headerExtensionRegistry = HeaderExtensionRegistry;
				// The mid is read from the SDES MID header extension only when a registry with at
				// least one negotiated extension is set.
				if (headerExtensionRegistry != null && headerExtensionRegistry.NumberOfNegotiatedExtensions > 0) {
					VALMEBEX.IceLink.Rtp.HeaderExtension parsedHeaderExtension = VALMEBEX.IceLink.Rtp.HeaderExtension.ParseRawHeaderExtension(rawHeaderExtension, headerExtensionRegistry);
					if (parsedHeaderExtension != null) {
						VALMEBEX.IceLink.Rtp.HeaderSdesMid headerSdesMid = parsedHeaderExtension.SdesMid;
						if (headerSdesMid != null) {
							remoteMid = headerSdesMid.Text;
						}
					}
				}
			}

			int pt = header.PayloadType;
			VALMEBEX.IceLink.Rtp.Listener listener = FindListener(ssrc, pt, remoteMid);

			// Reached only when FindListener found nothing; repeats the single-listener fallback.
			if (listener == null && _Listeners.Count == 1 && _LastListener != null) {
				listener = _LastListener;
			}

			if (listener == null) {
				if (remoteMid == null) {
					_log.Debug(Id, "Discarding RTP packet with unrecognized SSRC " + ssrc.ToString() + " and payload type " + pt.ToString() + ".");
				}
				else {
					_log.Debug(Id, "Discarding RTP packet with unrecognized SSRC " + ssrc.ToString() + ", payload type " + pt.ToString() + " and mid " + remoteMid + ".");
				}
			}
			else {
				// Each matched packet is delivered to exactly one listener.
				listener.ProcessRtp(new VALMEBEX.IceLink.Rtp.InboundRtp() {
					Header = header,
					Buffer = buffer,
					NetworkSystemTimestamp = networkSystemTimestamp
				});
			}

			// True even for discarded packets, so the caller does not pass them to RTCP
			// processing.
			return true;
		}

		/// <summary>
		/// Groups frames by listener Id; a frame already in a listener's list is not added again,
		/// so a frame naming two SSRCs of the same listener is delivered once.
		/// </summary>
		void AddToDistributionList(Dictionary<String, List<MediaControlFrame>> distributionHash, String id, MediaControlFrame frame) {
			
			List<MediaControlFrame> distributionList = null;
			if (distributionHash.TryGetValue(id, out distributionList)) {
				if (!distributionList.Contains(frame)) {
					distributionList.Add(frame);
				}
			} else {
				distributionList = new List<MediaControlFrame>();
				distributionList.Add(frame);
				distributionHash[id] = distributionList;
			}
		}

		/// <summary>
		/// Resolves the SSRC through the declared or mid-learned table first, then the
		/// payload-type-learned table; frames for an unknown SSRC are silently dropped.
		/// </summary>
		void AddToDistributionList(Dictionary<String, List<MediaControlFrame>> distributionHash, long ssrc, MediaControlFrame frame) {
			String listenerId = null;
			if (_ListenerIdBySsrc.TryGetValue(ssrc, out listenerId) || _ListenerIdByRemoteSsrcViaPt.TryGetValue(ssrc, out listenerId)) {
				AddToDistributionList(distributionHash, listenerId, frame);
			}
		}

		/// <summary>
		/// Like AddToDistributionList but without the duplicate check, since each entry object
		/// appears once in its frame.
		/// </summary>
		static void AddEntryToEntries(Dictionary<string, List<ControlFrameEntry>> entries, String id, ControlFrameEntry entry) {
			
			List<ControlFrameEntry> distributionList = null;
			if (entries.TryGetValue(id, out distributionList)) {
				distributionList.Add(entry);
			} else {
				distributionList = new List<ControlFrameEntry>();
				distributionList.Add(entry);
				entries[id] = distributionList;
			}
		}

		/// <summary>
		/// Splits report blocks by the listener owning each block's SSRC, keeping their order; only
		/// the SSRC table is consulted here, not the payload-type-learned one.
		/// </summary>
		Dictionary<String, List<ControlFrameEntry>> ProcessReportControlFrame(ReportControlFrame frame) {

			long rrSsrc = frame.SynchronizationSource;

			ReportBlock[] reportBlocks = frame.ReportBlocks;

			Dictionary<String, List<ControlFrameEntry>> entries = new Dictionary<string, List<ControlFrameEntry>>();

			foreach (ReportBlock reportBlock in reportBlocks) {

				long reportBlockSsrc = reportBlock.SynchronizationSource;

				String listenerId = null;
				if (_ListenerIdBySsrc.TryGetValue(reportBlockSsrc, out listenerId)) {

					// Populate the entry and add it to the response.
					AddEntryToEntries(entries, listenerId, reportBlock);
				}
				else {

					// Otherwise, no listener exists. Discard the entry.
					_log.Warn(rrSsrc.ToString(), "Discarding report block for unrecognized SSRC " + reportBlockSsrc.ToString() + ".");
				}
			}

			return entries;
		}


		/// <summary>
		/// Same grouping as ProcessReportControlFrame, for LRR entries.
		/// </summary>
		Dictionary<String, List<ControlFrameEntry>> ProcessLrrControlFrame(LrrControlFrame frame) {
						
			long lrrSsrc = frame.PacketSenderSynchronizationSource;
			
			LrrEntry[] lrrEntries = frame.Entries;
						
			Dictionary<String, List<ControlFrameEntry>> entries = new Dictionary<string, List<ControlFrameEntry>>();
			
			foreach (LrrEntry lrrEntry in lrrEntries) {
			
				long lrrFieldsSsrc = lrrEntry.SynchronizationSource;

				String listenerId = null;
				if (_ListenerIdBySsrc.TryGetValue(lrrFieldsSsrc, out listenerId)) {
					
					// Populate the entry and add it to the response.
					AddEntryToEntries(entries, listenerId, lrrEntry);
				}
				else {
					
					// Otherwise, no listener exists.
					_log.Warn(lrrSsrc.ToString(), "Discarding LRR entry for unrecognized SSRC " + lrrFieldsSsrc.ToString() + ".");
				}
			}

			return entries;
		}

		/// <summary>
		/// Same grouping for FIR entries; the two SSRC locals hold the same value.
		/// </summary>
		Dictionary<String, List<ControlFrameEntry>> ProcessFirControlFrame(FirControlFrame frame) {

			long firSsrc = frame.PacketSenderSynchronizationSource;

			FirEntry[] firEntries = frame.Entries;
	
			Dictionary<String, List<ControlFrameEntry>> entries = new Dictionary<string, List<ControlFrameEntry>>();
	
			foreach (FirEntry firEntry in firEntries) {
	
				long firFieldsSsrc = firEntry.SynchronizationSource;

				long ssrc = firEntry.SynchronizationSource;
				String listenerId = null;
				if (_ListenerIdBySsrc.TryGetValue(ssrc, out listenerId)) {

					// Populate the entry and add it to the response.
					AddEntryToEntries(entries, listenerId, firEntry);
				}
				else {
		
					// Otherwise, no listener exists.
					_log.Warn(firSsrc.ToString(), "Discarding FIR entry for unrecognized SSRC " + firFieldsSsrc.ToString() + ".");
				}
			}

			return entries;
		}

		/// <summary>
		/// Same grouping for TMMBR entries.
		/// </summary>
		Dictionary<String, List<ControlFrameEntry>> ProcessTmmbrControlFrame(TmmbrControlFrame frame) {

			long tmmbrSsrc = frame.PacketSenderSynchronizationSource;

			TmmbrEntry[] tmmbrEntries = frame.Entries;
	
			Dictionary<String, List<ControlFrameEntry>> entries = new Dictionary<string, List<ControlFrameEntry>>();
	
			foreach (TmmbrEntry tmmbrEntry in tmmbrEntries) {

				long tmmbrFieldsSsrc = tmmbrEntry.SynchronizationSource;
		
				long ssrc = tmmbrEntry.SynchronizationSource;
				String listenerId = null;
				if (_ListenerIdBySsrc.TryGetValue(ssrc, out listenerId)) {
		
					// Populate the entry and add it to the response.
					AddEntryToEntries(entries, listenerId, tmmbrEntry);
				}
				else {
		
					// Otherwise, no listener exists.
					_log.Warn(tmmbrSsrc.ToString(), "Discarding TMMBR entry for unrecognized SSRC " + tmmbrFieldsSsrc.ToString() + ".");
				}
			}

			return entries;
		}

		/// <summary>
		/// Same grouping for TMMBN entries.
		/// </summary>
		Dictionary<String, List<ControlFrameEntry>> ProcessTmmbnControlFrame(TmmbnControlFrame frame) {

			long tmmbnSsrc = frame.PacketSenderSynchronizationSource;

			TmmbnEntry[] tmmbnEntries = frame.Entries;
	
			Dictionary<String, List<ControlFrameEntry>> entries = new Dictionary<string, List<ControlFrameEntry>>();
	
			foreach (TmmbnEntry tmmbnEntry in tmmbnEntries) {

				long tmmbnFieldsSsrc = tmmbnEntry.SynchronizationSource;

				long ssrc = tmmbnEntry.SynchronizationSource;

				String listenerId = null;
				if (_ListenerIdBySsrc.TryGetValue(ssrc, out listenerId)) {

					// Populate the entry and add it to the response.
					AddEntryToEntries(entries, listenerId, tmmbnEntry);
				}
				else {

					// Otherwise, no listener exists.
					_log.Warn(tmmbnSsrc.ToString(), "Discarding TMMBN entry for unrecognized SSRC " + tmmbnFieldsSsrc.ToString() + ".");
				}
			}

			return entries;
		}

		/// <summary>
		/// Turns one compound RTCP packet into per-listener frame lists; remoteSsrc is the SSRC
		/// from the first RTCP header and is used for frames with no SSRC of their own.
		/// </summary>
		Dictionary<String, List<MediaControlFrame>> ParseMediaControlFrames(MediaControlFrame[] frames, long remoteSsrc, int length) {

			Dictionary<String, List<MediaControlFrame>> distributionHash = new Dictionary<string, List<MediaControlFrame>>();

			foreach (MediaControlFrame frame in frames) {

				int pt = frame.PayloadType;

				// The checks below compare frame.PayloadType with each frame type's
				// RegisteredPayloadType; feedback frames are further split by the low five bits of
				// byte 1.
				if (pt == SRControlFrame.RegisteredPayloadType) {

					SRControlFrame srFrame = (SRControlFrame)frame;
					// length is the whole buffer's length, not this frame's.
					srFrame.SetDynamicValue(RtcpPacketLengthTag, new IntegerHolder(length));

					long ssrc = srFrame.SynchronizationSource;
					
					// The sender report part goes to the listener that owns the sender's SSRC, as
					// a new SR without report blocks.
					VALMEBEX.IceLink.Rtp.Listener listener = FindListener(ssrc);
					if (listener != null) {
						// Report blocks are not copied into this SR; they go out in the
						// per-listener RR frames built below.
						SRControlFrame dispatchedSrFrame = new SRControlFrame(ssrc, srFrame.NtpTimestamp, srFrame.RtpTimestamp, srFrame.PacketCount, srFrame.OctetCount);
						AddToDistributionList(distributionHash, listener.Id, dispatchedSrFrame);
					}

					// Process the report control frame.
					Dictionary<String, List<ControlFrameEntry>> entries = ProcessReportControlFrame(srFrame);
					foreach (String listenerId in entries.Keys) {
						List<ControlFrameEntry> distributionList = entries[listenerId];
						ReportBlock[] reportBlocks = new ReportBlock[distributionList.Count];
						for (int ii = 0; ii < reportBlocks.Length; ii++) {
							reportBlocks[ii] = (ReportBlock)distributionList[ii];
						}
						RRControlFrame dispatchedRrFrame = new RRControlFrame(reportBlocks);
						// The RR frames built from an SR carry the sender's SSRC; RR frames built
						// from an RR in the next branch do not set one.
						dispatchedRrFrame.SynchronizationSource = ssrc;
						AddToDistributionList(distributionHash, listenerId, dispatchedRrFrame);
					}
				}
				else if (pt == RRControlFrame.RegisteredPayloadType) {
					
					RRControlFrame rrFrame = (RRControlFrame)frame;

					// Process the report control frame.
					Dictionary<String, List<ControlFrameEntry>> entries = ProcessReportControlFrame(rrFrame);
					foreach (String listenerId in entries.Keys) {
						List<ControlFrameEntry> distributionList = entries[listenerId];
						ReportBlock[] reportBlocks = new ReportBlock[distributionList.Count];
						for (int ii = 0; ii < reportBlocks.Length; ii++) {
							reportBlocks[ii] = (ReportBlock)distributionList[ii];
						}
						RRControlFrame dispatchedRrFrame = new RRControlFrame(reportBlocks);
						AddToDistributionList(distributionHash, listenerId, dispatchedRrFrame);
					}
				}
				else if (pt == SdesControlFrame.RegisteredPayloadType) {
					// SDES frames go to the listener owning the first header's SSRC.
					AddToDistributionList(distributionHash, remoteSsrc, frame);
				}
				else if (pt == ByeControlFrame.RegisteredPayloadType) {
					// BYE goes to each listener owning any listed source, once per listener.
					ByeControlFrame byeFrame = (ByeControlFrame)frame;
					long[] sources = byeFrame.Sources;
					foreach (long source in sources) {
						AddToDistributionList(distributionHash, source, frame);
					}
				}
				else if (pt == AppControlFrame.RegisteredPayloadType) {
					AppControlFrame appFrame = (AppControlFrame)frame;
					long source = appFrame.SynchronizationSource;
					AddToDistributionList(distributionHash, source, frame);
				}
				else if (pt == PayloadSpecificControlFrame.RegisteredPayloadType) {

					// REMB is delivered whole to every listener owning any of its SSRC entries.
					if (frame.Byte1Last5Bits == RembControlFrame.RegisteredFeedbackMessageType) {
						RembControlFrame rembFrame = (RembControlFrame)frame;
						long[] ssrcs = rembFrame.SsrcEntries;
						foreach (long ssrc in ssrcs) {
							AddToDistributionList(distributionHash, ssrc, frame);
						}
					}
					else if (frame.Byte1Last5Bits == FirControlFrame.RegisteredFeedbackMessageType) {

						FirControlFrame firFrame = (FirControlFrame)frame;

						// Process the control frame.
						Dictionary<String, List<ControlFrameEntry>> entries = ProcessFirControlFrame(firFrame);
						foreach (String listenerId in entries.Keys) {
							List<ControlFrameEntry> distributionList = entries[listenerId];
							FirEntry[] firEntries = new FirEntry[distributionList.Count];
							// The rebuilt frame's media source is the SSRC of the last entry in
							// this listener's group, or 0 if the group were empty.
							long mediaSourceRawSynchronizationSource = 0;
							for (int ii = 0; ii < firEntries.Length; ii++) {
								firEntries[ii] = (FirEntry)distributionList[ii];
								mediaSourceRawSynchronizationSource = firEntries[ii].SynchronizationSource;
							}
							FirControlFrame dispatchedFirFrame = new FirControlFrame(firEntries);
							// Example: entries for SSRCs 11 and 22 owned by one listener produce
							// one FIR with entries [11, 22], media source 22 and packet sender
							// remoteSsrc.
							dispatchedFirFrame.MediaSourceSynchronizationSource = mediaSourceRawSynchronizationSource;
							dispatchedFirFrame.PacketSenderSynchronizationSource = remoteSsrc;
							AddToDistributionList(distributionHash, listenerId, dispatchedFirFrame);
						}
					}
					else if (frame.Byte1Last5Bits == LrrControlFrame.RegisteredFeedbackMessageType) {
						
						LrrControlFrame lrrFrame = (LrrControlFrame)frame;

						// Process the control frame.
						Dictionary<String, List<ControlFrameEntry>> entries = ProcessLrrControlFrame(lrrFrame);
						foreach (String listenerId in entries.Keys) {
							List<ControlFrameEntry> distributionList = entries[listenerId];
							LrrEntry[] lrrEntries = new LrrEntry[distributionList.Count];
							long mediaSourceRawSynchronizationSource = 0;
							for (int ii = 0; ii < lrrEntries.Length; ii++) {
								lrrEntries[ii] = (LrrEntry)distributionList[ii];
								mediaSourceRawSynchronizationSource = lrrEntries[ii].SynchronizationSource;
							}
							LrrControlFrame dispatchedLrrFrame = new LrrControlFrame(lrrEntries);
							dispatchedLrrFrame.MediaSourceSynchronizationSource = mediaSourceRawSynchronizationSource;
							dispatchedLrrFrame.PacketSenderSynchronizationSource = remoteSsrc;
							AddToDistributionList(distributionHash, listenerId, dispatchedLrrFrame);
						}
					}
					else {
						// Other payload-specific feedback is routed whole by its media source
						// SSRC.
						long ssrc = ((PayloadSpecificControlFrame)frame).MediaSourceSynchronizationSource;
						AddToDistributionList(distributionHash, ssrc, frame);
					}
				}
				else if (pt == RtpControlFrame.RegisteredPayloadType) {

					// TMMBR and TMMBN are split per listener exactly like FIR and LRR above.
					if (frame.Byte1Last5Bits == TmmbrControlFrame.RegisteredFeedbackMessageType) {

						TmmbrControlFrame tmmbrFrame = (TmmbrControlFrame)frame;

						// Process the control frame.
						Dictionary<String, List<ControlFrameEntry>> entries = ProcessTmmbrControlFrame(tmmbrFrame);
						foreach (String listenerId in entries.Keys) {
							List<ControlFrameEntry> distributionList = entries[listenerId];
							TmmbrEntry[] tmmbrEntries = new TmmbrEntry[distributionList.Count];
							long mediaSourceRawSynchronizationSource = 0;
							for (int ii = 0; ii < tmmbrEntries.Length; ii++) {
								tmmbrEntries[ii] = (TmmbrEntry)distributionList[ii];
								mediaSourceRawSynchronizationSource = tmmbrEntries[ii].SynchronizationSource;
							}
							TmmbrControlFrame dispatchedTmmbrFrame = new TmmbrControlFrame(tmmbrEntries);
							dispatchedTmmbrFrame.MediaSourceSynchronizationSource = mediaSourceRawSynchronizationSource;
							dispatchedTmmbrFrame.PacketSenderSynchronizationSource = remoteSsrc;
							AddToDistributionList(distributionHash, listenerId, dispatchedTmmbrFrame);
						}
					}
					else if (frame.Byte1Last5Bits == TmmbnControlFrame.RegisteredFeedbackMessageType) {
						
						TmmbnControlFrame tmmbnFrame = (TmmbnControlFrame)frame;

						// Process the control frame.
						Dictionary<String, List<ControlFrameEntry>> entries = ProcessTmmbnControlFrame(tmmbnFrame);
						foreach (String listenerId in entries.Keys) {
							List<ControlFrameEntry> distributionList = entries[listenerId];
							TmmbnEntry[] tmmbnEntries = new TmmbnEntry[distributionList.Count];
							long mediaSourceRawSynchronizationSource = 0;
							for (int ii = 0; ii < tmmbnEntries.Length; ii++) {
								tmmbnEntries[ii] = (TmmbnEntry)distributionList[ii];
								mediaSourceRawSynchronizationSource = tmmbnEntries[ii].SynchronizationSource;
							}
							TmmbnControlFrame dispatchedTmmbnFrame = new TmmbnControlFrame(tmmbnEntries);
							dispatchedTmmbnFrame.MediaSourceSynchronizationSource = mediaSourceRawSynchronizationSource;
							dispatchedTmmbnFrame.PacketSenderSynchronizationSource = remoteSsrc;
							AddToDistributionList(distributionHash, listenerId, dispatchedTmmbnFrame);
						}
					}
					else {
						// Other transport-layer feedback is routed whole by its media source SSRC.
						long ssrc = ((RtpControlFrame)frame).MediaSourceSynchronizationSource;
						AddToDistributionList(distributionHash, ssrc, frame);
					}
				}
				else {
					// Any other frame type is routed by the first header's SSRC.
					AddToDistributionList(distributionHash, remoteSsrc, frame);
				}
			}

			// An empty result means no frame matched a listener, and DoProcessRtcp then delivers
			// nothing.
			return distributionHash;
		}

		// ------------------------------------------------------------
		// SRTP
		// ------------------------------------------------------------

		VALMEBEX.IceLink.Srtp.Context GetSrtpContext(long remoteSynchronizationSource) {
			// Lookup only; never creates a context.
			return GetSrtpContext(remoteSynchronizationSource, false);
		}

		VALMEBEX.IceLink.Srtp.Context GetSrtpContext(long remoteSynchronizationSource, bool create) {
			// Iterates the current array reference without a lock; a concurrent writer replaces
			// the array rather than changing it.
			foreach (VALMEBEX.IceLink.Srtp.Context srtpContext in _SrtpContexts) {
				if (srtpContext.RemoteSynchronizationSource == remoteSynchronizationSource) {
					return srtpContext;
				}
			}
			// With create set, a miss falls through to the locked add, which can still return null
			// if protection parameters are missing.
			if (!create) {
				return null;
			}
			return GetOrAddSrtpContextWithLock(remoteSynchronizationSource);
		}

		VALMEBEX.IceLink.Srtp.Context GetOrAddSrtpContextWithLock(long remoteSynchronizationSource) {
			lock (_SrtpContextsLock) {
				// Rechecks under the lock, since another thread may have added the context after
				// the unlocked search.
				VALMEBEX.IceLink.Srtp.Context srtpContext = GetSrtpContext(remoteSynchronizationSource);
				if (srtpContext == null) {
					srtpContext = CreateSrtpContext(remoteSynchronizationSource);
					if (srtpContext == null) {
						return null;
					}
					// A new array is built so readers iterating the old one never see it change.
					List<VALMEBEX.IceLink.Srtp.Context> updatedSrtpContexts = new List<VALMEBEX.IceLink.Srtp.Context>();
					foreach (VALMEBEX.IceLink.Srtp.Context updatedSrtpContext in _SrtpContexts) {
						updatedSrtpContexts.Add(updatedSrtpContext);
					}
					updatedSrtpContexts.Add(srtpContext);
					_SrtpContexts = updatedSrtpContexts.ToArray();
				}
				return srtpContext;
			}
		}

		/// <summary>
		/// Destroys the matching context; the array keeps its reference.
		/// </summary>
		bool RemoveSrtpContext(long remoteSynchronizationSource) {
			lock (_SrtpContextsLock) {
				VALMEBEX.IceLink.Srtp.Context srtpContext = GetSrtpContext(remoteSynchronizationSource);
				if (srtpContext == null) {
					return false;
				}
				DestroySrtpContext(srtpContext);
				return true;
			}
		}

		/// <summary>
		/// Returns null when either parameter set is missing.
		/// </summary>
		VALMEBEX.IceLink.Srtp.Context CreateSrtpContext(long remoteSynchronizationSource) {
			VALMEBEX.IceLink.Srtp.ProtectionParameters localProtectionParameters = _LocalProtectionParameters;
			if (localProtectionParameters == null) {
				return null;
			}
			VALMEBEX.IceLink.Srtp.ProtectionParameters remoteProtectionParameters = _RemoteProtectionParameters;
			if (remoteProtectionParameters == null) {
				return null;
			}
			// One context pairs the local profile, key and salt with the remote key and salt, and
			// is tagged with the remote SSRC it serves.
			VALMEBEX.IceLink.Srtp.Context srtpContext = new VALMEBEX.IceLink.Srtp.Context(localProtectionParameters.ProtectionProfileString, localProtectionParameters.Key, localProtectionParameters.Salt, remoteProtectionParameters.Key, remoteProtectionParameters.Salt);
			srtpContext.RemoteSynchronizationSource = remoteSynchronizationSource;
			return srtpContext;
		}

		void DestroySrtpContext(VALMEBEX.IceLink.Srtp.Context srtpContext) {
			srtpContext.Destroy();
		}

		// ------------------------------------------------------------
		// Full RTCP Cache.
		// ------------------------------------------------------------

		internal int CachedRtcpBufferCount {
			// Count of RTCP buffers still waiting for protection parameters.
			get {
				return _CachedRtcpBuffers.Count;
			}
		}

		bool CacheRtcp(VALMEBEX.IceLink.DataBuffer rtcpBuffer) {
			// Paired with the Free in ClearCachedRtcpBuffers.
			rtcpBuffer.Keep();
			_CachedRtcpBuffers.Add(rtcpBuffer);
			return true;
		}

		void ClearCachedRtcpBuffers() {
			foreach (VALMEBEX.IceLink.DataBuffer cachedRtcpBuffer in _CachedRtcpBuffers) {
				cachedRtcpBuffer.Free();
			}
			_CachedRtcpBuffers.Clear();
		}

		/// <summary>
		/// Replays cached buffers in arrival order, then frees and empties the cache.
		/// </summary>
		void UncacheRtcpPackets() {
			foreach (VALMEBEX.IceLink.DataBuffer cachedRtcpBuffer in _CachedRtcpBuffers) {
				DoProcessRtcp(cachedRtcpBuffer);
			}
			ClearCachedRtcpBuffers();
		}

		/// <summary>
		/// Serialises DecryptRtcp across all contexts, so only one RTCP buffer is decrypted at a
		/// time.
		/// </summary>
		readonly object _DecryptRtcpLock = new Object();

		// ------------------------------------------------------------
		// Process RTCP
		// ------------------------------------------------------------

		bool ProcessRtcp(VALMEBEX.IceLink.DataBuffer rtcpBuffer) {
			// Returns true in both paths; cached buffers are handled later by UncacheRtcpPackets.
			if (_LocalProtectionParameters == null || _RemoteProtectionParameters == null) {
				
				// Local and remote protection parameters must be known in
				// order to create SRTP contexts and decrypt media. Cache the incoming buffers until
				// the parameters are known.
				CacheRtcp(rtcpBuffer);
				
				return true;
			}

			// Cached buffers are replayed before the current one so listeners receive RTCP in
			// arrival order.
			if (_CachedRtcpBuffers.Count > 0) {
				UncacheRtcpPackets();
			}
			
			DoProcessRtcp(rtcpBuffer);
			return true;
		}

		/// <summary>
		/// Returns false when the header is invalid, no context can be created, or decryption
		/// fails; each case but the header check is logged.
		/// </summary>
		private bool DoProcessRtcp(DataBuffer rtcpBuffer) {

			// Copied to a local so the null check and the call use the same delegate.
			Action1<DataBuffer> onProcessRtcpBuffer = OnProcessRtcpBuffer;
			if (onProcessRtcpBuffer != null) {
				onProcessRtcpBuffer(rtcpBuffer);
			}

			VALMEBEX.IceLink.Rtcp.ReportPacketHeader rtcpHeader = VALMEBEX.IceLink.Rtcp.ReportPacketHeader.ReadFrom(rtcpBuffer);
			// The length field counts 32-bit words minus one. Example: a length of 6 needs (6 + 1)
			// * 4 = 28 bytes, so a 20-byte buffer is rejected.
			if (rtcpHeader == null || rtcpHeader.Version != 2 || ((rtcpHeader.Length + 1) * 4) > rtcpBuffer.Length) {
				return false;
			}
			
			long networkSystemTimestamp = ManagedStopwatch.GetTimestamp();

			long ssrc = rtcpHeader.SynchronizationSource;
			// The first RTCP header's SSRC selects the context, which is created on first use.
			VALMEBEX.IceLink.Srtp.Context srtpContext = GetSrtpContext(ssrc, true);

			if (srtpContext == null) {
				_log.Warn(ssrc.ToString(), "Discarding inbound control frame(s). Missing decryption context.");
				return false;
			}

			VALMEBEX.IceLink.Rtcp.Packet[] rtcpPackets;
			
			lock (_DecryptRtcpLock) {
				rtcpPackets = srtpContext.DecryptRtcp(rtcpBuffer);
			}

			if (rtcpPackets == null) {
				_log.Warn(ssrc.ToString(), "Discarding inbound control frame(s). Decryption failed.");
				return false;
			}

			// Copied once so a concurrent reset of HexDump cannot cause a null dereference here.
			HexDump hexDump = HexDump;
			if (hexDump != null) {
				hexDump.WriteRtcp(false, ManagedStopwatch.GetTimestamp(), rtcpPackets);
			}

			// Frames are parsed from the decrypted packets, not from the raw buffer.
			MediaControlFrame[] mediaControlFrames = MediaControlFrame.Parse(rtcpPackets);

			// The buffer length passed here ends up on SR frames under RtcpPacketLengthTag.
			Dictionary<String, List<MediaControlFrame>> listenerIdRtcpPackets = ParseMediaControlFrames(mediaControlFrames, ssrc, rtcpBuffer.Length);

			foreach (String listenerId in listenerIdRtcpPackets.Keys) {
				List<MediaControlFrame> mediaControlFramesForListenerId = listenerIdRtcpPackets[listenerId];

				VALMEBEX.IceLink.Rtp.Listener listener = null;
				// Ids removed since grouping are skipped; each remaining listener gets one
				// InboundRtcp with all its frames and a shared receive timestamp.
				if (_Listeners.TryGetValue(listenerId, out listener)) {
					listener.ProcessRtcp(new VALMEBEX.IceLink.Rtp.InboundRtcp {
						Frames = mediaControlFramesForListenerId.ToArray(),
						NetworkSystemTimestamp = networkSystemTimestamp
					});
				}
			}

			return true;
		}

		// ------------------------------------------------------------
		// Stop
		// ------------------------------------------------------------

		public bool Stop() {

			// Returns false on repeat calls, so teardown runs once.
			if (_Stopped) {
				return false;
			}
			_Stopped = true;

			// Polls every 10 ms until DemultiplexIncomingRtpPayload finishes, so tables are not
			// cleared under a packet being routed.
			while (_ProcessingRtpRtcp) {
				ManagedThread.Sleep(10);
			}

			_LastListener = null;
			
			_Listeners.Clear();
			_ListenerIdByMid.Clear();
			_ListenerIdBySsrc.Clear();

			_ListenerIdsByPt.Clear();
			_ListenerIdByRemoteSsrcViaPt.Clear();
			_RemoteSsrcByPt.Clear();

			// Frees cached buffers without processing them.
			ClearCachedRtcpBuffers();
			
			// Destroys every context; the array reference itself is left as is.
			foreach (VALMEBEX.IceLink.Srtp.Context srtpContext in _SrtpContexts) {
				DestroySrtpContext(srtpContext);
			}

			DtlsTransport = null;
			// Setting null through the property unsubscribes ProcessIncomingData from the ICE
			// transport.
			IceTransport = null;

			return true;
		}
	}
}
