using System;

namespace VALMEBEX.WebSync
{
	/// <summary>
	/// Contains constants for all meta channels.
	/// </summary>
	public static class MetaChannels
	{
		#region Meta Channels

		/// <summary>
		/// The Bayeux channel for meta messages.
		/// </summary>
		public const string MetaPrefix = "/meta/";

		/// <summary>
		/// The Bayeux channel for service messages.
		/// </summary>
		public const string ServicePrefix = "/service/";

		/// <summary>
		/// The Bayeux channel for handshake messages.
		/// </summary>
		public const string Handshake = "/meta/handshake";

		/// <summary>
		/// The Bayeux channel for connect messages.
		/// </summary>
		public const string Connect = "/meta/connect";

		/// <summary>
		/// The Bayeux channel for disconnect messages.
		/// </summary>
		public const string Disconnect = "/meta/disconnect";

		/// <summary>
		/// The Bayeux channel for bind messages.
		/// </summary>
		public const string Bind = "/meta/bind";

		/// <summary>
		/// The Bayeux channel for unbind messages.
		/// </summary>
		public const string Unbind = "/meta/unbind";

		/// <summary>
		/// The Bayeux channel for subscribe messages.
		/// </summary>
		public const string Subscribe = "/meta/subscribe";

		/// <summary>
		/// The Bayeux channel for unsubscribe messages.
		/// </summary>
		public const string Unsubscribe = "/meta/unsubscribe";

		/// <summary>
		/// The Bayeux channel for notify messages.
		/// </summary>
		public const string Notify = "/meta/notify";
		
		#endregion

		#region Static Methods

		/// <summary>
		/// Checks whether the channel is a reserved channel.
		/// </summary>
		/// <param name="channel">The channel.</param>
		/// <returns>True if the channel is a reserved channel, otherwise false.</returns>
		public static bool IsReservedChannel(string channel)
		{
			return IsMetaChannel(channel) || IsServiceChannel(channel);
		}

		/// <summary>
		/// Checks whether the channel is a meta channel.
		/// </summary>
		/// <param name="channel">The channel.</param>
		/// <returns>True if the channel is a meta channel, otherwise false.</returns>
		public static bool IsMetaChannel(string channel)
		{
			// The prefix includes the trailing slash, so "/meta" alone or "/metadata" is not a
			// meta channel. Null returns false.
			return channel != null && channel.StartsWith(MetaPrefix, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Checks whether the channel is a service channel,
		/// that is a channel that begins with '/service/'.
		/// </summary>
		/// <param name="channel">The channel.</param>
		/// <returns>True if the channel is a service channel, otherwise false.</returns>
		public static bool IsServiceChannel(string channel)
		{
			return channel != null && channel.StartsWith(ServicePrefix, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Converts a publication channel to a serviced channel.
		/// This is a convenience method to ensure the correct channel format is
		/// used when sending service messages.
		/// For example, ConvertChannelToServiced("/foo/bar") = "/service/foo/bar"
		/// </summary>
		/// <param name="channel">The channel.</param>
		/// <returns>The serviced channel.</returns>
		public static string ConvertChannelToServiced(string channel)
		{
			// Null or empty input gives the bare "/service/" prefix.
			if (channel == null || channel.Length < 1)
			{
				return ServicePrefix;
			}

			// The channel's first character is assumed to be its leading slash and is dropped:
			// "/foo/bar" becomes "/service/foo/bar". Without a leading slash, a real character is
			// lost.
			return ServicePrefix + channel.Substring(1);
		}

		/// <summary>
		/// Converts a serviced channel to a publication channel.
		/// For example, ConvertChannelFromServiced("/service/foo/bar") = "/foo/bar"
		/// </summary>
		/// <param name="channel">The channel.</param>
		/// <returns>The publication channel.</returns>
		public static string ConvertChannelFromServiced(string channel)
		{
			if (!IsServiceChannel(channel))
			{
				return channel;
			}

			// Length - 1 keeps the slash that ends the prefix, so "/service/foo/bar" becomes
			// "/foo/bar".
			return channel.Substring(ServicePrefix.Length - 1);
		}

		#endregion

		#region Internal Methods

		internal static MessageType GetMessageType(string bayeuxChannel)
		{
			// These comparisons are exact and case-sensitive, unlike the prefix checks below. Note
			// that handshake maps to Connect and connect maps to Stream.
			if (bayeuxChannel == MetaChannels.Handshake)
			{
				return MessageType.Connect;
			}
			else if (bayeuxChannel == MetaChannels.Connect)
			{
				return MessageType.Stream;
			}
			else if (bayeuxChannel == MetaChannels.Disconnect)
			{
				return MessageType.Disconnect;
			}
			else if (bayeuxChannel == MetaChannels.Bind)
			{
				return MessageType.Bind;
			}
			else if (bayeuxChannel == MetaChannels.Unbind)
			{
				return MessageType.Unbind;
			}
			else if (bayeuxChannel == MetaChannels.Subscribe)
			{
				return MessageType.Subscribe;
			}
			else if (bayeuxChannel == MetaChannels.Unsubscribe)
			{
				return MessageType.Unsubscribe;
			}
			else if (bayeuxChannel == MetaChannels.Notify)
			{
				return MessageType.Notify;
			}
			else if (MetaChannels.IsServiceChannel(bayeuxChannel))
			{
				return MessageType.Service;
			}
			else if (!MetaChannels.IsMetaChannel(bayeuxChannel))
			{
				return MessageType.Publish;
			}
			else
			{
				// Reached only by meta channels not listed above, or by listed ones in a different
				// letter case.
				return MessageType.Unknown;
			}
		}

		#endregion
	}
}
