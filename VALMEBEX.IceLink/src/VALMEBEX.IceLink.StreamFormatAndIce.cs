/*
 * Describes media stream formats with validation and equivalence matching, holds ICE creation
 * results, keeps lock-guarded lists of candidate pairs, and runs STUN transactions over UDP. The
 * broker registers each outgoing request under the base64 form of its transaction ID. One static
 * background thread, shared by every started broker, sends requests that are due, reschedules them
 * with exponential backoff and times them out. A receive loop unwraps TURN data indications and
 * matches STUN responses to active transactions, removing each match. It hands unsolicited binding
 * requests and non-STUN data to handlers, then raises the request's success, failure and complete
 * callbacks. Outgoing traffic with a relay is wrapped in a send indication and sent to the relay
 * address.
 */
using System;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Generic;
using System.Runtime.Serialization.Json;

namespace VALMEBEX.IceLink
{
	#region StreamFormat

	/// <summary>
	/// One media encoding. Constructors that omit the payload type pass -1, which gets through both
	/// payload range checks; those that omit the clock rate pass 0.
	/// </summary>
	public class StreamFormat : Dynamic
	{
		/// <summary>
		/// Skips every check, so EncodingName stays null and PayloadType and ClockRate stay 0 until
		/// they are set internally.
		/// </summary>
		internal StreamFormat()
		{
		}

		public StreamFormat(string encodingName)
			: this(-1, encodingName, 0, null)
		{
		}

		public StreamFormat(string encodingName, int clockRate)
			: this(-1, encodingName, clockRate, null)
		{
		}

		public StreamFormat(string encodingName, int clockRate, string encodingParameters)
			: this(-1, encodingName, clockRate, encodingParameters)
		{
		}

		public StreamFormat(int payloadType, string encodingName)
			: this(payloadType, encodingName, 0, null)
		{
		}

		public StreamFormat(int payloadType, string encodingName, int clockRate)
			: this(payloadType, encodingName, clockRate, null)
		{
		}

		/// <summary>
		/// Any negative payload type is accepted, as are 0 through 71 and 77 through 127.
		/// EncodingParameters may be null, but EncodingName may not. Each violation throws a plain
		/// Exception before any property is assigned.
		/// </summary>
		public StreamFormat(int payloadType, string encodingName, int clockRate, string encodingParameters)
		{
			if (payloadType > 127)
			{
				throw new Exception("Payload types greater than 127 are not allowed.");
			}

			if (payloadType >= 72 && payloadType <= 76)
			{
				throw new Exception("Payload types 72-76 are reserved for RTCP conflict avoidance.");
			}

			if (encodingName == null)
			{
				throw new Exception("Encoding name cannot be null.");
			}

			if (clockRate < 0)
			{
				throw new Exception("Clock rate cannot be negative.");
			}

			PayloadType = payloadType;
			EncodingName = encodingName;
			ClockRate = clockRate;
			EncodingParameters = encodingParameters;
		}

		public int PayloadType { get; internal set; }

		public string EncodingName { get; internal set; }

		public int ClockRate { get; internal set; }

		public string EncodingParameters { get; internal set; }

		/// <summary>
		/// Returns the negotiated instance rather than this one, so the caller picks up the
		/// negotiated payload type. The first equivalent entry wins. An empty array logs a warning
		/// with a count of 0 and returns null.
		/// </summary>
		internal StreamFormat GetMatchingNegotiatedFormat(StreamFormat[] negotiatedStreamFormats)
		{
			if (negotiatedStreamFormats != null)
			{
				foreach (var negotiatedStreamFormat in negotiatedStreamFormats)
				{
					if (negotiatedStreamFormat.IsEquivalent(this))
					{
						return negotiatedStreamFormat;
					}
				}
				Log.WarnFormat("Could not find a matching negotiated stream format ({0} stream formats compared).", negotiatedStreamFormats.Length.ToString());
			}
			else
			{
				Log.Warn("Could not find any negotiated stream formats for comparison.");
			}
			return null;
		}

		/// <summary>
		/// Payload type is ignored. For example, PT 111 "opus"/48000/"2" matches PT 96
		/// "opus"/48000/"2". String comparison is ordinal and case-sensitive, and null parameters
		/// match only null.
		/// </summary>
		public bool IsEquivalent(StreamFormat format)
		{
			if (format == null)
			{
				return false;
			}
			return format.EncodingName == EncodingName &&
				format.ClockRate == ClockRate &&
				format.EncodingParameters == EncodingParameters;
		}

		public string ToJson()
		{
			return ToJson(this);
		}

		/// <summary>
		/// All JSON conversion is delegated to Serializer; these wrappers add no checks of their
		/// own.
		/// </summary>
		public static string ToJson(StreamFormat streamFormat)
		{
			return Serializer.SerializeStreamFormat(streamFormat);
		}

		public static StreamFormat FromJson(string streamFormatJson)
		{
			return Serializer.DeserializeStreamFormat(streamFormatJson);
		}

		public static string ToJsonMultiple(StreamFormat[] streamFormats)
		{
			return Serializer.SerializeStreamFormatArray(streamFormats);
		}

		public static StreamFormat[] FromJsonMultiple(string streamFormatsJson)
		{
			return Serializer.DeserializeStreamFormatArray(streamFormatsJson);
		}
	}

	#endregion
}

namespace VALMEBEX.IceLink
{
	#region ICECreateArgs

	/// <summary>
	/// Carries the three callbacks for an ICE creation request; the args types below are what those
	/// callbacks receive.
	/// </summary>
	internal class ICECreateArgs : Dynamic
	{
		public ICECreateArgs()
		{
		}

		public SingleAction<ICECreateSuccessArgs> OnSuccess { get; set; }

		public SingleAction<ICECreateFailureArgs> OnFailure { get; set; }

		public SingleAction<ICECreateCompleteArgs> OnComplete { get; set; }
	}

	#endregion
}

namespace VALMEBEX.IceLink
{
	#region ICECreateCompleteArgs

	internal class ICECreateCompleteArgs : Dynamic
	{
		public ICECreateCompleteArgs()
		{
		}

		public ICEMediaStream[] MediaStreams { get; internal set; }

		public string TurnUsername { get; internal set; }

		public string TurnRealm { get; internal set; }

		public string TurnPassword { get; internal set; }
	}

	#endregion
}

namespace VALMEBEX.IceLink
{
	#region ICECreateFailureArgs

	/// <summary>
	/// Same result fields as the complete args, plus the exception that ended creation.
	/// </summary>
	internal class ICECreateFailureArgs : Dynamic
	{
		public ICECreateFailureArgs()
		{
		}

		public ICEMediaStream[] MediaStreams { get; internal set; }

		public string TurnUsername { get; internal set; }

		public string TurnRealm { get; internal set; }

		public string TurnPassword { get; internal set; }

		public Exception Exception { get; internal set; }
	}

	#endregion
}

namespace VALMEBEX.IceLink
{
	#region ICECreateSuccessArgs

	/// <summary>
	/// Same result fields as the complete args, plus the resulting offer or answer.
	/// </summary>
	internal class ICECreateSuccessArgs : Dynamic
	{
		public ICECreateSuccessArgs()
		{
		}

		public ICEMediaStream[] MediaStreams { get; internal set; }

		public string TurnUsername { get; internal set; }

		public string TurnRealm { get; internal set; }

		public string TurnPassword { get; internal set; }

		public OfferAnswer OfferAnswer { get; internal set; }
	}

	#endregion
}

namespace VALMEBEX.IceLink
{
	#region ICEValidList

	/// <summary>
	/// Every access to the pair list goes through _CandidatePairsLock. Readers get an array copy,
	/// so iterating it is unaffected by a later Add or Remove.
	/// </summary>
	internal class ICEValidList
	{
		private List<ICECandidatePair> _CandidatePairs = new List<ICECandidatePair>();
		private object _CandidatePairsLock = new object();

		public ICEValidList()
		{
		}

		public ICECandidatePair[] CandidatePairs
		{
			get
			{
				lock (_CandidatePairsLock)
				{
					return _CandidatePairs.ToArray();
				}
			}
		}

		/// <summary>
		/// Scans a snapshot, so a pair added during the scan is not seen. An empty list yields
		/// false.
		/// </summary>
		public bool HasNominated
		{
			get
			{
				foreach (var candidatePair in CandidatePairs)
				{
					if (candidatePair.Nominated)
					{
						return true;
					}
				}
				return false;
			}
		}

		public void AddCandidatePair(ICECandidatePair candidatePair)
		{
			lock (_CandidatePairsLock)
			{
				_CandidatePairs.Add(candidatePair);
			}
		}

		/// <summary>
		/// Uses the pair's Equals and removes only the first match. Returns false when no stored
		/// pair matches.
		/// </summary>
		public bool RemoveCandidatePair(ICECandidatePair candidatePair)
		{
			lock (_CandidatePairsLock)
			{
				return _CandidatePairs.Remove(candidatePair);
			}
		}
	}

	#endregion
}

namespace VALMEBEX.IceLink
{
	#region ICECheckList

	internal class ICECheckList
	{
		private List<ICECandidatePair> _CandidatePairs = new List<ICECandidatePair>();
		private object _CandidatePairsLock = new object();

		public ICECheckList()
		{
		}

		public ICECandidatePair[] CandidatePairs
		{
			get
			{
				lock (_CandidatePairsLock)
				{
					return _CandidatePairs.ToArray();
				}
			}
		}

		public ICECheckListState State { get; set; }

		/// <summary>
		/// Logging sits in its own try so that a throwing ToString cannot stop the add. A null pair
		/// skips the log but is still appended.
		/// </summary>
		public void AddCandidatePair(ICECandidatePair candidatePair)
		{
			lock (_CandidatePairsLock)
			{
				try
				{
					if (candidatePair != null && candidatePair.LocalCandidate != null)
					{
						Log.DebugFormat("Adding candidate pair {0} for {1} stream.", candidatePair.ToString(), candidatePair.LocalCandidate.SdpMediaType);
					}
				}
				catch
				{ }
				_CandidatePairs.Add(candidatePair);
			}
		}

		/// <summary>
		/// Returns the local candidate of the first pair with the same IP string and port, or null.
		/// The address comparison is textual, so two different spellings of one address do not
		/// match. Several pairs can share a local candidate; the first one found is returned.
		/// </summary>
		public ICECandidate FindMatchingLocalCandidate(string ipAddress, int port)
		{
			lock (_CandidatePairsLock)
			{
				foreach (var candidatePair in _CandidatePairs)
				{
					if (candidatePair.LocalCandidate.IPAddress == ipAddress &&
						candidatePair.LocalCandidate.Port == port)
					{
						return candidatePair.LocalCandidate;
					}
				}
				return null;
			}
		}

		/// <summary>
		/// Same search as the local variant, applied to each pair's remote candidate.
		/// </summary>
		public ICECandidate FindMatchingRemoteCandidate(string ipAddress, int port)
		{
			lock (_CandidatePairsLock)
			{
				foreach (var candidatePair in _CandidatePairs)
				{
					if (candidatePair.RemoteCandidate.IPAddress == ipAddress &&
						candidatePair.RemoteCandidate.Port == port)
					{
						return candidatePair.RemoteCandidate;
					}
				}
				return null;
			}
		}

		/// <summary>
		/// Returns the stored instance rather than cp, so callers act on the list's own object.
		/// Matching relies on ICECandidatePair.Equals.
		/// </summary>
		public ICECandidatePair FindMatchingCandidatePair(ICECandidatePair cp)
		{
			lock (_CandidatePairsLock)
			{
				foreach (var candidatePair in _CandidatePairs)
				{
					if (candidatePair.Equals(cp))
					{
						return candidatePair;
					}
				}
				return null;
			}
		}

		/// <summary>
		/// Writes one pair per line and trims the trailing newline; an empty list gives an empty
		/// string.
		/// </summary>
		public override string ToString()
		{
			var builder = new StringBuilder();
			foreach (var candidatePair in CandidatePairs)
			{
				builder.Append(candidatePair.ToString() + "\n");
			}
			return builder.ToString().TrimEnd('\n');
		}
	}

	#endregion
}

namespace VALMEBEX.IceLink
{
	#region ICEUdpMessageBroker
	
	internal class ICEUdpMessageBroker : ICEMessageBroker
	{
		/// <summary>
		/// Base interval for retransmission backoff, doubled per attempt.
		/// </summary>
		private static int RetransmissionTimeout = 100; // in milliseconds

		/// <summary>
		/// Keyed by the base64 transaction ID. An entry lives from SendRequest until a matching
		/// response, a timeout or a send failure removes it.
		/// </summary>
		private Dictionary<string, ICESendRequestArgs> ActiveTransactions = new Dictionary<string, ICESendRequestArgs>();
		private object ActiveTransactionsLock = new object();

		/// <summary>
		/// Static state shared by all brokers. _ThreadLock guards _Brokers and _Pending, and is the
		/// condition the loop halts and pulses on.
		/// </summary>
		private static ManagedCondition _ThreadLock = new ManagedCondition();
		private static volatile bool _Active;
		private static volatile ManagedThread _Thread;
		/// <summary>
		/// Set by SendRequest so that the loop scans again instead of halting when a request
		/// arrives after its snapshot.
		/// </summary>
		private static bool _Pending;
		private static List<ICEUdpMessageBroker> _Brokers = new List<ICEUdpMessageBroker>();

		/// <summary>
		/// Rebuilt on every pass by the loop thread only.
		/// </summary>
		private List<ICESendRequestArgs> _PendingArgs = new List<ICESendRequestArgs>();
		private List<ICESendRequestArgs> _TimedOutArgs = new List<ICESendRequestArgs>();

		/// <summary>
		/// Bound once in the constructor and reused by every receive.
		/// </summary>
		private SingleAction<UdpReceiveSuccessArgs> ListenReceiveSuccessEvent;
		private SingleAction<UdpReceiveFailureArgs> ListenReceiveFailureEvent;
        private SingleAction<UdpReceiveCompleteArgs> ListenReceiveCompleteEvent;
		private bool Listening;
		private object ListeningLock = new object();
		private UdpReceiveArgs ListenArgs;

		/// <summary>
		/// At least one socket is required. When both are given, Socket is used in every send and
		/// receive path.
		/// </summary>
		public ICEUdpMessageBroker(UdpSocket socket, VirtualUdpSocket virtualSocket, StreamProtocol protocol)
		{
			if (socket == null && virtualSocket == null)
			{
				throw new Exception("socket cannot be null.");
			}
			Protocol = protocol;
			Socket = socket;
			VirtualSocket = virtualSocket;
			ListenReceiveSuccessEvent = ListenReceiveSuccess;
			ListenReceiveFailureEvent = ListenReceiveFailure;
            ListenReceiveCompleteEvent = ListenReceiveComplete;
		}

		/// <summary>
		/// Only differences between timestamps are used, so any fixed base works.
		/// </summary>
		private static DateTime BaseTime = new DateTime(1970, 1, 1, 0, 0, 0);

		internal StreamProtocol Protocol { get; private set; }

		internal SingleAction<ICESendRequestArgs> OnSendRequest { get; set; }

		internal SingleAction<ICESendResponseArgs> OnSendResponse { get; set; }

		internal Action4<STUNMessage, TransportAddress, bool, int> OnSTUNRequest { get; set; }
		
		internal Action4<STUNMessage, TransportAddress, bool, int> OnSTUNResponse { get; set; }

        internal Action4<byte[], TransportAddress, bool, int> OnData { get; set; }

		public VirtualUdpSocket VirtualSocket { get; private set; }

		public UdpSocket Socket { get; private set; }

		/// <summary>
		/// True if either present socket reports closed.
		/// </summary>
		public bool IsClosed
		{
			get
			{
				return Socket != null && Socket.IsClosed || VirtualSocket != null && VirtualSocket.IsClosed;
			}
		}

		/// <summary>
		/// Returns false if this broker is already registered. Only the first broker starts the
		/// thread, and assigning a new _Thread makes any older loop fail its while check and exit.
		/// </summary>
		public bool Start()
		{
			lock (_ThreadLock)
			{
				if (_Brokers.Contains(this))
				{
					return false;
				}
				_Brokers.Add(this);
				if (_Brokers.Count == 1)
				{
					_Active = true;
					var thread = new ManagedThread(ThreadLoop);
					thread.IsBackground = true;
					_Thread = thread;
					thread.Start();
				}
			}
			return true;
		}

		/// <summary>
		/// When the last broker leaves, _Active is cleared and the condition is pulsed so that a
		/// halted loop wakes and exits. Transactions left in this broker's dictionary are no longer
		/// scanned.
		/// </summary>
		public bool Stop()
		{
			lock (_ThreadLock)
			{
				if (!_Brokers.Contains(this))
				{
					return false;
				}
				_Brokers.Remove(this);
				if (_Brokers.Count == 0)
				{
					_Active = false;
					_ThreadLock.Pulse();
				}
			}
			return true;
		}

		public void SendRequest(ICESendRequestArgs sendRequestArgs)
		{
			if (sendRequestArgs == null)
			{
				throw new Exception("sendRequestArgs cannot be null.");
			}

			// When stopped, failure and then complete are raised synchronously on the caller's
			// thread.
			if (_Active == false)
			{
				RaiseSendRequestFailure(sendRequestArgs, new Exception("Message broker has stopped."));
				RaiseSendRequestComplete(sendRequestArgs);
				return;
			}

			// The address family check applies only to a real socket; the virtual socket path
			// skips it.
			if (Socket != null && Socket.IPv6 != (LocalNetwork.GetAddressType(sendRequestArgs.Address.IPAddress) == AddressType.IPv6))
			{
				if (Socket.IPv6)
				{
					RaiseSendRequestFailure(sendRequestArgs, new Exception("Cannot send to IPv4 address from IPv6 socket."));
				}
				else
				{
					RaiseSendRequestFailure(sendRequestArgs, new Exception("Cannot send to IPv6 address from IPv4 socket."));
				}
				RaiseSendRequestComplete(sendRequestArgs);
				return;
			}

			// A reused transaction ID overwrites the earlier entry, which then receives no further
			// callbacks from this broker.
			var transactionId = Convert.ToBase64String(sendRequestArgs.Request.TransactionId);
			// Sets the request as due now, so the next loop pass sends it.
			sendRequestArgs.EarliestTimeToSend = GetCurrentTimestampInMilliSeconds();
			lock (ActiveTransactionsLock)
			{
				ActiveTransactions[transactionId] = sendRequestArgs;
			}
			lock (_ThreadLock)
			{
				_Pending = true;
				_ThreadLock.Pulse();
			}
		}

		/// <summary>
		/// Returns true when the send was started, and also when OnBeforeSend cancels it. A
		/// cancelled attempt still counts, and the entry stays to retry after its backoff. Returns
		/// false only when the socket is closed or something throws; the caller then ends the
		/// transaction.
		/// </summary>
		private bool TryDispatchStunRequest(ICESendRequestArgs sendRequestArgs, out Exception exception)
		{
			try
			{
                var raiseSendRequest = RaiseSendRequestBeforeSend(sendRequestArgs);
                if (raiseSendRequest)
                {
				    if (IsClosed)
				    {
					    exception = new Exception("Socket closed.");
					    return false;
				    }
				    byte[] buffer = sendRequestArgs.Request.GetBytes();
				    TransportAddress remoteAddress = sendRequestArgs.Address;
				    // With a relay, both the buffer and the destination are replaced.
				    PreProcess(buffer, remoteAddress, sendRequestArgs.TurnRelay, out buffer, out remoteAddress);
				    UdpSendArgs sendArgs;
				    if (Socket != null)
				    {
					    var _socket = Socket;
					    sendArgs = new UdpSendArgs(buffer, remoteAddress.IPAddress, remoteAddress.Port, sendRequestArgs);
					    sendArgs.OnSuccess = SendRequestSuccess;
					    sendArgs.OnFailure = SendRequestFailure;
					    _socket.SendAsync(sendArgs);
				    }
				    else
				    {
					    var _virtualSocket = VirtualSocket;
					    sendArgs = new UdpSendArgs(buffer, remoteAddress.IPAddress, remoteAddress.Port, sendRequestArgs);
					    sendArgs.OnSuccess = SendRequestSuccess;
					    sendArgs.OnFailure = SendRequestFailure;
					    _virtualSocket.SendAsync(sendArgs);
				    }
                }
				exception = null;
				return true;
			}
			catch (Exception ex)
			{
				exception = ex;
				return false;
			}
		}

		private static void ThreadLoop(ManagedThread thread)
		{
			while (_Active && _Thread == thread)
			{
				thread.LoopBegin();

				ICEUdpMessageBroker[] brokersCopy;
				lock (_ThreadLock)
				{
					// Taking the snapshot and clearing _Pending under the lock lets brokers start,
					// stop or queue requests while the loop calls into them.
					brokersCopy = _Brokers.ToArray();
					_Pending = false;
				}
				long now = GetCurrentTimestampInMilliSeconds();
				long sleepUntilTime = -1;
				foreach (var broker in brokersCopy)
				{
					// Each broker lowers sleepUntilTime to its earliest due time. A result of -1
					// means no broker has an active transaction.
					sleepUntilTime = broker.DoStunRequestTransaction(now, sleepUntilTime);
				}
				if (sleepUntilTime < 0)
				{
				    lock (_ThreadLock)
				    {
				        // Checking _Active, _Thread and _Pending again under the lock keeps a Stop
				        // or SendRequest made after the snapshot from being missed before an
				        // untimed halt.
				        if (_Active && _Thread == thread && !_Pending)
				        {
				            _ThreadLock.Halt();
				        }
				    }
				}
				else
				{
					// Example: with the earliest due time 1,000,200 and now 1,000,000, the halt
					// lasts 200 ms. Overdue entries clamp the wait to 0.
					long sleepTime = sleepUntilTime - now;
					if (sleepTime < 0)
					{
						sleepTime = 0;
					}
					lock (_ThreadLock)
					{
						if (_Thread == thread && !_Pending)
						{
							_ThreadLock.Halt((int)sleepTime);
						}
					}
				}

				thread.LoopEnd();
			}
		}

		private long DoStunRequestTransaction(long now, long sleepUntilTime)
		{
			_PendingArgs = new List<ICESendRequestArgs>();
			_TimedOutArgs = new List<ICESendRequestArgs>();
			_PendingArgs.Clear();
			_TimedOutArgs.Clear();
			lock (ActiveTransactionsLock)
			{
				// Keys are copied first so that entries can be removed while walking them.
				var removeList = new List<string>();
				foreach (var transactionId in ActiveTransactions.Keys)
				{
					removeList.Add(transactionId);
				}
				for (var i = 0; i < removeList.Count; i++)
				{
					var transactionId = removeList[i];
					var args = ActiveTransactions[transactionId];
					// A MaxAttempts of 0 or less never times out. Example with MaxAttempts 3 and
					// Attempt starting at 0: sends happen at Attempt 0, 1, 2 and 3. Once Attempt
					// reaches 4, the entry times out on the next pass whether or not its backoff
					// has elapsed.
					if (args.Attempt > args.MaxAttempts && args.MaxAttempts > 0)
					{
						ActiveTransactions.Remove(transactionId);
						_TimedOutArgs.Add(args);
					}
					else
					{
						if (args.EarliestTimeToSend <= now)
						{
							_PendingArgs.Add(args);
							args.Attempt++;
							// Example: Attempt 1 waits 200 ms and Attempt 2 waits 400 ms. The
							// exponent caps at 16, giving 100 × 65,536 = 6,553,600 ms.
							int exponent = MathAssistant.Min(args.Attempt, 16);
							int backoff = RetransmissionTimeout * (int)MathAssistant.Pow(2, exponent);
							args.EarliestTimeToSend = now + backoff;
							// The send just scheduled also counts toward the wake-up time, so the
							// loop wakes for the retransmission.
							if (sleepUntilTime == -1 || args.EarliestTimeToSend < sleepUntilTime)
							{
								sleepUntilTime = args.EarliestTimeToSend;
							}
						}
						else
						{
							if (sleepUntilTime == -1 || args.EarliestTimeToSend < sleepUntilTime)
							{
								sleepUntilTime = args.EarliestTimeToSend;
							}
						}
					}
				}
			}
			// Callbacks run after ActiveTransactionsLock is released, so handlers do not run while
			// holding it.
			foreach (var args in _TimedOutArgs)
			{
				RaiseSendRequestFailure(args, new Exception("Request timed out."));
				RaiseSendRequestComplete(args);
			}
			foreach (var args in _PendingArgs)
			{
				Exception exception = null;
				// The failure is raised only if this removal succeeded, so it fires once even if a
				// response or send failure already ended the transaction.
				if (!TryDispatchStunRequest(args, out exception))
				{
					var transactionId = Convert.ToBase64String(args.Request.TransactionId);
					bool hasRemovedId = false;
					lock (ActiveTransactionsLock)
					{
						hasRemovedId = ActiveTransactions.Remove(transactionId);
					}
					if (hasRemovedId)
					{
						RaiseSendRequestFailure(args, exception);
						RaiseSendRequestComplete(args);
					}
				}
			}

			return sleepUntilTime;
		}

		/// <summary>
		/// Only the datagram was sent. The transaction stays active and keeps retransmitting until
		/// a response or timeout. OnSendRequest is called without a null check.
		/// </summary>
		private void SendRequestSuccess(UdpSendSuccessArgs e)
		{
			var args = (ICESendRequestArgs)e.State;
			OnSendRequest(args);
		}

		/// <summary>
		/// A closed socket replaces the reported error. The same remove-once guard keeps the
		/// failure from being raised twice.
		/// </summary>
		private void SendRequestFailure(UdpSendFailureArgs e)
		{
			var args = (ICESendRequestArgs)e.State;
			var ex = e.Exception;
			if (IsClosed)
			{
				ex = new Exception("Socket closed.");
			}
			var transactionId = Convert.ToBase64String(args.Request.TransactionId);
			bool hasRemovedId = false;
			lock (ActiveTransactionsLock)
			{
				hasRemovedId = ActiveTransactions.Remove(transactionId);
			}
			if (hasRemovedId)
			{
				RaiseSendRequestFailure(args, new Exception(string.Format("Could not send request. {0}", ex.Message), ex));
				RaiseSendRequestComplete(args);
			}
		}

		/// <summary>
		/// Responses are not tracked or retransmitted. There is one send, and the outcome comes
		/// from the send callbacks or from the catch block.
		/// </summary>
		public void SendResponse(ICESendResponseArgs sendResponseArgs)
		{
			if (sendResponseArgs == null)
			{
				throw new Exception("sendResponseArgs cannot be null.");
			}

			try
			{
				if (IsClosed)
				{
					var ex = new Exception("Socket closed.");
					RaiseSendResponseFailure(sendResponseArgs, new Exception(string.Format("Could not send response. {0}", ex.Message), ex));
					RaiseSendResponseComplete(sendResponseArgs);
					return;
				}
				byte[] buffer = sendResponseArgs.Response.GetBytes();
				TransportAddress remoteAddress = sendResponseArgs.Address;
				PreProcess(buffer, remoteAddress, sendResponseArgs.TurnRelay, out buffer, out remoteAddress);
				UdpSendArgs sendArgs;
				if (Socket != null)
				{
					var _socket = Socket;
					sendArgs = new UdpSendArgs(buffer, remoteAddress.IPAddress, remoteAddress.Port, sendResponseArgs);
					sendArgs.OnSuccess = SendResponseSuccess;
					sendArgs.OnFailure = SendResponseFailure;
					_socket.SendAsync(sendArgs);
				}
				else
				{
					var _virtualSocket = VirtualSocket;
					sendArgs = new UdpSendArgs(buffer, remoteAddress.IPAddress, remoteAddress.Port, sendResponseArgs);
					sendArgs.OnSuccess = SendResponseSuccess;
					sendArgs.OnFailure = SendResponseFailure;
					_virtualSocket.SendAsync(sendArgs);
				}
			}
			catch (Exception ex)
			{
				RaiseSendResponseFailure(sendResponseArgs, new Exception(string.Format("Could not send response. {0}", ex.Message), ex));
				RaiseSendResponseComplete(sendResponseArgs);
			}
		}

		/// <summary>
		/// OnSendResponse runs first and has no null check; success and then complete follow.
		/// </summary>
		private void SendResponseSuccess(UdpSendSuccessArgs e)
		{
			var args = (ICESendResponseArgs)e.State;
			OnSendResponse(args);
			RaiseSendResponseSuccess(args);
			RaiseSendResponseComplete(args);
		}

		private void SendResponseFailure(UdpSendFailureArgs e)
		{
			var args = (ICESendResponseArgs)e.State;
			Exception ex = e.Exception;
			if (IsClosed)
			{
				ex = new Exception("Socket closed.");
			}
			RaiseSendResponseFailure(args, new Exception(string.Format("Could not end sending response. {0}", ex.Message), ex));
			RaiseSendResponseComplete(args);
		}

		/// <summary>
		/// With a relay, the original datagram becomes the data attribute of a send indication that
		/// names the real peer in an XOR-peer-address, and the result is sent to the relay. Without
		/// a relay, both values pass through unchanged.
		/// </summary>
		private void PreProcess(byte[] buffer, TransportAddress address, TransportAddress relay, out byte[] newBuffer, out TransportAddress newAddress)
		{
			if (relay != null)
			{
				var sendIndication = new STUNSendIndication();
				sendIndication.SetXorPeerAddress(new STUNXorPeerAddressAttribute(address.IPAddress, address.Port, sendIndication.TransactionId));
				sendIndication.SetData(new STUNDataAttribute(buffer));
				newBuffer = sendIndication.GetBytes();
				newAddress = relay;
			}
			else
			{
				newBuffer = buffer;
				newAddress = address;
			}
		}

		/// <summary>
		/// Returns null when parsing yields nothing or throws, which marks non-STUN data. A data
		/// indication is unwrapped to its inner payload and peer address, with relayed set to true,
		/// and the payload is parsed. If any step throws, the original buffer and sender come back
		/// with relayed set to false, along with whatever had been parsed before the throw.
		/// </summary>
		private STUNMessage PostProcess(byte[] buffer, TransportAddress address, out byte[] newBuffer, out TransportAddress newAddress, out bool relayed)
		{
			STUNMessage response = null;
			try
			{
				response = STUNMessage.ParseBytes(buffer);
				if (response is STUNDataIndication)
				{
					var dataAttribute = ((STUNDataIndication)response).GetData();
					var xorPeerAddressAttribute = ((STUNDataIndication)response).GetXorPeerAddress();
					newBuffer = dataAttribute.Data;
					newAddress = new TransportAddress(xorPeerAddressAttribute.IPAddress, xorPeerAddressAttribute.Port);
					relayed = true;
					response = STUNMessage.ParseBytes(newBuffer);
                    return response;
				}
			}
			catch
			{ }

			newBuffer = buffer;
			newAddress = address;
			relayed = false;
            return response;
		}

		/// <summary>
		/// Only the first call starts the receive loop; later calls return at once.
		/// </summary>
		public void StartListening()
		{
			lock (ListeningLock)
			{
				if (Listening)
				{
					return;
				}
				Listening = true;
			}

			DoListen();
		}

		/// <summary>
		/// Keeps receiving while results arrive through Listen's out parameters. Otherwise the loop
		/// ends here and ListenReceiveComplete restarts it. Once the socket is closed, pending
		/// transactions are dropped without callbacks.
		/// </summary>
		private void DoListen()
		{
			while (!IsClosed && Listen())
			{ }
			if (IsClosed)
			{
				lock (ActiveTransactionsLock)
				{
					ActiveTransactions.Clear();
				}
			}
		}

		/// <summary>
		/// One UdpReceiveArgs is created lazily and reused for every receive.
		/// </summary>
		private bool Listen()
		{
			try
			{
				if (ListenArgs == null)
				{
					ListenArgs = new UdpReceiveArgs(null);
                    ListenArgs.OnSuccess = ListenReceiveSuccessEvent;
                    ListenArgs.OnFailure = ListenReceiveFailureEvent;
					ListenArgs.OnComplete = ListenReceiveCompleteEvent;
				}

                UdpReceiveSuccessArgs successArgs = null;
                UdpReceiveFailureArgs failureArgs = null;
                UdpReceiveCompleteArgs completeArgs = null;

				if (Socket != null)
				{
                    // When this returns true, the result came back through the out parameters and
                    // is handled here, and DoListen loops again. When it returns false, the
                    // outcome arrives through the ListenArgs callbacks.
                    if (Socket.ReceiveAsync(ListenArgs, out successArgs, out failureArgs, out completeArgs))
                    {
                        if (successArgs != null)
                        {
                            ListenReceiveSuccessEvent(successArgs);
                        }
                        else
                        {
                            ListenReceiveFailureEvent(failureArgs);
                        }
                        return true;
                    }
                    return false;
				}
				else
				{
					// The virtual socket always reports through the callbacks, so the loop stops
					// here until the complete callback runs.
					VirtualSocket.ReceiveAsync(ListenArgs);
					return false;
				}
			}
			catch (Exception ex)
			{
				if (Log.IsDebugEnabled)
				{
					Log.Debug(string.Format("Could not receive on socket. {0}", ex.Message));
				}
				// Any receive exception closes the socket, which makes IsClosed true and lets
				// DoListen clear the transactions.
				if (Socket != null)
				{
					Socket.Close();
				}
				else
				{
					VirtualSocket.Close();
				}
				return false;
			}
		}

		/// <summary>
		/// Runs once per received datagram. After unwrapping, fromAddress is the peer's address and
		/// not the relay's.
		/// </summary>
		private void ListenReceiveSuccess(UdpReceiveSuccessArgs e)
		{
			bool relayed = false;
			var buffer = e.Buffer;
			var fromAddress = new TransportAddress(e.RemoteIPAddress, e.RemotePort);
            STUNMessage response = PostProcess(buffer, fromAddress, out buffer, out fromAddress, out relayed);
            if (response == null)
            {
                //not a stun message, call on data event
                OnData(buffer, fromAddress, relayed, e.DiscardedPacketCount);
                return;
            }
			var transactionId = Convert.ToBase64String(response.TransactionId);
			ICESendRequestArgs sendRequestArgs = null;
            lock (ActiveTransactionsLock)
            {
                // A matched transaction is removed, which stops its retransmission. A late
                // duplicate response is then treated as unsolicited.
                if (!ActiveTransactions.TryGetValue(transactionId, out sendRequestArgs))
                {
                    sendRequestArgs = null;
                }
                else
                {
                    ActiveTransactions.Remove(transactionId);
                }
            }
            if (sendRequestArgs == null)
            {
                // Unsolicited binding requests go to OnSTUNRequest; other unmatched STUN messages
                // are dropped.
                if (response is STUNBindingRequest)
                {
                    OnSTUNRequest(response, fromAddress, relayed, e.DiscardedPacketCount);
                }
            }
            else
            {
                // OnSTUNResponse sees only binding responses. Any matched message, including an
                // error response, then goes through validation before success or failure is
                // raised.
                if (response is STUNBindingResponse)
                {
                    OnSTUNResponse(response, fromAddress, relayed, e.DiscardedPacketCount);
                }
                RaiseSendRequestSuccess(sendRequestArgs, response, fromAddress, relayed, e.DiscardedPacketCount);
                RaiseSendRequestComplete(sendRequestArgs);
            }
		}

		/// <summary>
		/// Receive failures are ignored; the loop continues through DoListen or the complete
		/// callback.
		/// </summary>
		private void ListenReceiveFailure(UdpReceiveFailureArgs e)
		{
		}

        private void ListenReceiveComplete(UdpReceiveCompleteArgs e)
        {
            DoListen();
        }

		/// <summary>
		/// Returns null when the response is acceptable, otherwise the exception to report. A
		/// binding request must get a binding response. An error response maps its code through
		/// STUNException.CreateException and falls back to an unknown-code exception.
		/// </summary>
		private Exception ValidateResponse(ICESendRequestArgs sendRequestArgs, STUNMessage response, TransportAddress remoteAddress)
		{
			if (sendRequestArgs.Request is STUNBindingRequest)
			{
				if (!(response is STUNBindingResponse))
				{
					return new STUNInvalidResponseTypeException("Response type is invalid.");
				}
			}

			for (int i = 0; i < sendRequestArgs.Request.TransactionId.Length; i++)
			{
				if (sendRequestArgs.Request.TransactionId[i] != response.TransactionId[i])
				{
					return new STUNInvalidTransactionIdException("Response transaction ID does not match request transaction ID.");
				}
			}

			if (response.MessageType == STUNMessageType.ErrorResponse)
			{
				var errorCode = response.GetErrorCode();
				if (errorCode == null)
				{
					return new STUNInvalidErrorCodeException("Error response received, but no error code was supplied.");
				}
				var stunEx = STUNException.CreateException(errorCode.Code, response);
				if (stunEx != null)
				{
					return stunEx;
				}
				return new STUNUnknownErrorCodeException(string.Format("Server responded with an unknown error code ({0}).", errorCode.Code.ToString()), errorCode.Code);
			}

			return null;
		}

        /// <summary>
        /// Sends synchronously and returns the byte count, or -1 when the socket is closed or the
        /// send throws. A throw also closes the socket.
        /// </summary>
        public int SendData(byte[] buffer, TransportAddress address, TransportAddress relay)
        {
            if (buffer == null)
            {
                throw new Exception("buffer cannot be null.");
            }

            if (address == null)
            {
                throw new Exception("address cannot be null.");
            }

			if (IsClosed)
			{
				return -1;
			}

			try
			{
				int sent = 0;
				PreProcess(buffer, address, relay, out buffer, out address);
				if (Socket != null)
				{
					sent = Socket.Send(buffer, address.IPAddress, address.Port);
				}
				else
				{
					sent = VirtualSocket.Send(buffer, address.IPAddress, address.Port);
				}
				return sent;
			}
			catch (Exception ex)
			{
				if (Log.IsDebugEnabled)
				{
					Log.Debug("Could not send on socket.", ex);
				}
				if (Socket != null)
				{
					Socket.Close();
				}
				else
				{
					VirtualSocket.Close();
				}
				return -1;
			}
        }

		/// <summary>
		/// Uses UTC ticks, so local clock zone changes do not shift the schedule.
		/// </summary>
		private static long GetCurrentTimestampInMilliSeconds()
		{
			return (long)new TimeSpan(DateTime.UtcNow.Ticks - BaseTime.Ticks).TotalMilliseconds;
		}

        /// <summary>
        /// Attempt reflects the increment already made by the loop, so the first send reports 1
        /// when Attempt starts at 0. A handler sets Cancel to skip this send only.
        /// </summary>
        private bool RaiseSendRequestBeforeSend(ICESendRequestArgs sendRequestArgs)
        {
            if (sendRequestArgs.OnBeforeSend != null)
            {
                var args = new ICESendRequestBeforeSendArgs
                {
                    MessageBroker = this,
                    Request = sendRequestArgs.Request,
                    Address = sendRequestArgs.Address,
                    Attempt = sendRequestArgs.Attempt,
                    TurnRelay = sendRequestArgs.TurnRelay,
                    DynamicProperties = sendRequestArgs.DynamicProperties,
                    Cancel = false
                };
                sendRequestArgs.OnBeforeSend(args);
                return !args.Cancel;
            }
            return true;
		}

		/// <summary>
		/// Stopped is always false here.
		/// </summary>
		private void RaiseSendRequestFailure(ICESendRequestArgs sendRequestArgs, Exception ex)
		{
			if (sendRequestArgs.OnFailure != null)
			{
				sendRequestArgs.OnFailure(new ICESendRequestFailureArgs
				{
					MessageBroker = this,
					Request = sendRequestArgs.Request,
					Address = sendRequestArgs.Address,
					Attempt = sendRequestArgs.Attempt,
					MaxAttempts = sendRequestArgs.MaxAttempts,
					TurnRelay = sendRequestArgs.TurnRelay,
					DynamicProperties = sendRequestArgs.DynamicProperties,
					Exception = ex,
					Stopped = false
				});
			}
		}

		/// <summary>
		/// A response that fails ValidateResponse is reported through OnFailure instead, and
		/// complete is still raised by the caller.
		/// </summary>
		private void RaiseSendRequestSuccess(ICESendRequestArgs sendRequestArgs, STUNMessage response, TransportAddress remoteAddress, bool relayed, int discardedPacketCount)
		{
			var ex = ValidateResponse(sendRequestArgs, response, remoteAddress);
			if (ex == null)
			{
				if (sendRequestArgs.OnSuccess != null)
				{
					sendRequestArgs.OnSuccess(new ICESendRequestSuccessArgs
					{
						MessageBroker = this,
						Request = sendRequestArgs.Request,
						Address = sendRequestArgs.Address,
						Attempt = sendRequestArgs.Attempt,
						MaxAttempts = sendRequestArgs.MaxAttempts,
						TurnRelay = sendRequestArgs.TurnRelay,
						DynamicProperties = sendRequestArgs.DynamicProperties,
						Response = response,
						RemoteAddress = remoteAddress,
						Relayed = relayed,
						DiscardedPacketCount = discardedPacketCount
					});
				}
			}
			else
			{
				RaiseSendRequestFailure(sendRequestArgs, ex);
			}
		}

		private void RaiseSendRequestComplete(ICESendRequestArgs sendRequestArgs)
		{
			if (sendRequestArgs.OnComplete != null)
			{
				sendRequestArgs.OnComplete(new ICESendRequestCompleteArgs
				{
					MessageBroker = this,
					Request = sendRequestArgs.Request,
					Address = sendRequestArgs.Address,
					Attempt = sendRequestArgs.Attempt,
					MaxAttempts = sendRequestArgs.MaxAttempts,
					TurnRelay = sendRequestArgs.TurnRelay,
					DynamicProperties = sendRequestArgs.DynamicProperties
				});
			}
		}

		private void RaiseSendResponseFailure(ICESendResponseArgs sendResponseArgs, Exception ex)
		{
			if (sendResponseArgs.OnFailure != null)
			{
				sendResponseArgs.OnFailure(new ICESendResponseFailureArgs
				{
					Response = sendResponseArgs.Response,
					Address = sendResponseArgs.Address,
					TurnRelay = sendResponseArgs.TurnRelay,
					DynamicProperties = sendResponseArgs.DynamicProperties,
					Exception = ex
				});
			}
		}

		private void RaiseSendResponseSuccess(ICESendResponseArgs sendResponseArgs)
		{
			if (sendResponseArgs.OnSuccess != null)
			{
				sendResponseArgs.OnSuccess(new ICESendResponseSuccessArgs
				{
					Response = sendResponseArgs.Response,
					Address = sendResponseArgs.Address,
					TurnRelay = sendResponseArgs.TurnRelay,
					DynamicProperties = sendResponseArgs.DynamicProperties
				});
			}
		}

		private void RaiseSendResponseComplete(ICESendResponseArgs sendResponseArgs)
		{
			if (sendResponseArgs.OnComplete != null)
			{
				sendResponseArgs.OnComplete(new ICESendResponseCompleteArgs
				{
					Response = sendResponseArgs.Response,
					Address = sendResponseArgs.Address,
					TurnRelay = sendResponseArgs.TurnRelay,
					DynamicProperties = sendResponseArgs.DynamicProperties
				});
			}
		}
	}

	#endregion
}
