using System;
using VALMEBEX;

namespace VALMEBEX.IceLink.WebRTC
{
	/// <summary>
	/// Represents a reliable data channel.
	/// </summary>
	public class ReliableDataChannel
	{
		private ReliableDataChannel() {
			// Identifier is a new GUID per instance and is the key ReliableDataManager uses to
			// find the channel.
			Identifier = Guid.NewGuid().ToString();
		}

		/// <summary>
		/// <para>
		/// Initializes a new instance of the ReliableDataChannel class.
		/// </para>
		/// </summary>
		/// <param name="label">The channel label</param>
		public ReliableDataChannel(string label)
            : this(false, label) { }

		/// <summary>
		/// <para>
		/// Initializes a new instance of the ReliableDataChannel class.
		/// </para>
		/// </summary>
		/// <param name="unordered">If true, packets sent via the channel can arrive out of order.</param>
		/// <param name="label">The channel label</param>
		public ReliableDataChannel(bool unordered, string label)
			: this(unordered, label, string.Empty) { }

		/// <summary>
		/// <para>
		/// Initializes a new instance of the ReliableDataChannel class.
		/// </para>
		/// </summary>
		/// <param name="unordered">If true, packets sent via the channel can arrive out of order.</param>
		/// <param name="label">The channel label</param>
		/// <param name="subprotocol">As defined in section 4.2.1 of RFC 6455.</param>
		public ReliableDataChannel(bool unordered, string label, string subprotocol)
			: this() {
			Unordered = unordered;
			Label = label;
			Subprotocol = subprotocol;
		}

		/// <summary>
		/// If true, packets sent via the channel can arrive out of order.
		/// </summary>
		public bool Unordered { get; set; }
		
		/// <summary>
		/// The channel label.
		/// </summary>
		public string Label { get; set; }

		/// <summary>
		/// As defined in section 4.2.1 of RFC 6455.
		/// </summary>
		public string Subprotocol { get; set; }

		internal string Identifier { get; set; }

		/// <summary>
		/// Saves the channel as a JSON string.
		/// </summary>
		/// <returns>The JSON string.</returns>
		public string ToJson()
		{
			return ReliableDataChannel.ToJson(this);
		}

		/// <summary>
		/// Saves the channel as a JSON string.
		/// </summary>
		/// <returns>The JSON string.</returns>
		public static string ToJson(ReliableDataChannel channel)
		{
			return Serializer.SerializeReliableDataChannel(channel);
		}

		/// <summary>
		/// Loads the channel from a JSON string.
		/// </summary>
		/// <returns>The channel.</returns>
		public static ReliableDataChannel FromJson(string channelJson)
		{
			return Serializer.DeserializeReliableDataChannel(channelJson);
		}

		/// <summary>
		/// Saves the channels as a JSON string.
		/// </summary>
		/// <returns>The JSON string.</returns>
		public static string ToJsonMultiple(ReliableDataChannel[] channels)
		{
			return Serializer.SerializeReliableDataChannelArray(channels);
		}

		/// <summary>
		/// Loads the channels from a JSON string.
		/// </summary>
		/// <returns>The channels.</returns>
		public static ReliableDataChannel[] FromJsonMultiple(string channelsJson)
		{
			return Serializer.DeserializeReliableDataChannelArray(channelsJson);
		}

		/// <summary>
		/// Raised when an unhandled exception occurs while performing an internal operation.
		/// </summary>
		public event SingleAction<UnhandledExceptionArgs> OnUnhandledException;

		/// <summary>
		/// <para>
		/// Gets or sets the event that occurs when a reliable packet is received.
		/// </para>
		/// </summary>
		public SingleAction<ReliableDataReceiveArgs> OnReceive { get; set; }
		internal void RaiseOnReceiveString(Link link, string dataString)
		{
			// The handler is copied to a local first, so a concurrent unsubscribe cannot null it
			// between the check and the call.
			SingleAction<ReliableDataReceiveArgs> ev = OnReceive;
			if (ev != null)
			{
				try
				{
					// Link is cast to Dynamic, so it must derive from Dynamic or this throws.
					ev(new ReliableDataReceiveArgs { Link = link, Conference = link.Conference, Channel = this, DataString = dataString, DynamicProperties = ((Dynamic)link).DynamicProperties });
				}
				catch (Exception ex)
				{
					// A handler exception goes first to OnUnhandledException; it is rethrown
					// asynchronously only if no handler marks it Handled.
					if (!RaiseUnhandledException(ex))
					{
						AsyncException.AsyncThrow(ex, "ReliableDataChannel -> OnReceiveString");
					}
				}
			}
		}
		internal void RaiseOnReceiveBytes(Link link, byte[] dataBytes)
		{
			SingleAction<ReliableDataReceiveArgs> ev = OnReceive;
			if (ev != null)
			{
				try
				{
					ev(new ReliableDataReceiveArgs { Link = link, Conference = link.Conference, Channel = this, DataBytes = dataBytes, DynamicProperties = ((Dynamic)link).DynamicProperties });
				}
				catch (Exception ex)
				{
					if (!RaiseUnhandledException(ex))
					{
						AsyncException.AsyncThrow(ex, "ReliableDataChannel -> OnReceiveBytes");
					}
				}
			}
		}

		private bool RaiseUnhandledException(Exception exception)
		{
			SingleAction<UnhandledExceptionArgs> ev = OnUnhandledException;
			if (ev != null)
			{
				UnhandledExceptionArgs args = new UnhandledExceptionArgs { Exception = exception };
				try
				{
					ev(args);
				}
				catch (Exception ex)
				{
					AsyncException.AsyncThrow(ex, "ReliableDataChannel -> OnUnhandledException");
				}
				// Handled is read even if the handler threw, so a handler that sets it before
				// failing still counts as handled.
				return args.Handled;
			}
			else
			{
				return false;
			}
		}
	}
}
