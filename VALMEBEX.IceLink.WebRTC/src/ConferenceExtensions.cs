using System;
using VALMEBEX;

namespace VALMEBEX.IceLink.WebRTC
{
	/// <summary>
	/// Extension methods for Conference.
	/// </summary>
	public static class ConferenceExtensions
	{
		/// <summary>
		/// Sends data to all peers in the conference.
		/// </summary>
		/// <param name="conference"></param>
		/// <param name="channelInfo"></param>
		/// <param name="data"></param>
		public static IntegerMap SendData(this Conference conference, DataChannelInfo channelInfo, String data)
		{
			// Results are keyed by PeerId, and each value is what that link's SendData returned.
			var links = conference.GetLinks();
			IntegerMap results = new IntegerMap();
			foreach (var link in links)
			{
				results[link.PeerId] = link.SendData(channelInfo, data);
			}
			return results;
		}

		/// <summary>
		/// Sends data to the peer in the conference with the specified "to" identifier.
		/// </summary>
		/// <param name="conference"></param>
		/// <param name="channelInfo"></param>
		/// <param name="data"></param>
		/// <param name="peerId"></param>
		public static Int32 SendData(this Conference conference, DataChannelInfo channelInfo, String data, String peerId)
		{
			var link = conference.GetLink(peerId);
			if (link != null)
			{
				return link.SendData(channelInfo, data);
			}
			// -1 means there is no link for peerId.
			return -1;
		}

		/// <summary>
		/// Sends a reliable string to all peers in the conference.
		/// </summary>
		/// <param name="conference"></param>
		/// <param name="channel"></param>
		/// <param name="dataString"></param>
		public static Boolean SendReliableString(this Conference conference, ReliableDataChannel channel, String dataString)
		{
			var links = conference.GetLinks();
			Boolean all = true;
			foreach (var link in links)
			{
				// The send comes before && so every link is attempted even after a failure; the
				// result is true only if all succeed, and also true when there are no links.
				all = link.SendReliableString(channel, dataString) && all;
			}
			return all;
		}

		/// <summary>
		/// Sends a reliable string to the peer in the conference with the specified
		/// "to" identifier.
		/// </summary>
		/// <param name="conference"></param>
		/// <param name="channel"></param>
		/// <param name="dataString"></param>
		/// <param name="peerId"></param>
		public static Boolean SendReliableString(this Conference conference, ReliableDataChannel channel, String dataString, String peerId)
		{
			var link = conference.GetLink(peerId);
			if (link != null)
			{
				return link.SendReliableString(channel, dataString);
			}
			return false;
		}

		/// <summary>
		/// Sends reliable bytes to all peers in the conference.
		/// </summary>
		/// <param name="conference"></param>
		/// <param name="channel"></param>
		/// <param name="dataBytes"></param>
		public static Boolean SendReliableBytes(this Conference conference, ReliableDataChannel channel, Byte[] dataBytes)
		{
			var links = conference.GetLinks();
			Boolean all = true;
			foreach (var link in links)
			{
				// The same pattern applies: every peer is tried, and an empty conference returns
				// true.
				all = link.SendReliableBytes(channel, dataBytes) && all;
			}
			return all;
		}

		/// <summary>
		/// Sends reliable bytes to the peer in the conference with the specified
		/// "to" identifier.
		/// </summary>
		/// <param name="conference"></param>
		/// <param name="channel"></param>
		/// <param name="dataBytes"></param>
		/// <param name="peerId"></param>
		public static Boolean SendReliableBytes(this Conference conference, ReliableDataChannel channel, Byte[] dataBytes, String peerId)
		{
			var link = conference.GetLink(peerId);
			if (link != null)
			{
				return link.SendReliableBytes(channel, dataBytes);
			}
			return false;
		}
	}
}
