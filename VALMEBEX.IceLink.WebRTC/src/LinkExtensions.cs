using System;
using System.Collections.Generic;
using System.Text;
using VALMEBEX;

namespace VALMEBEX.IceLink.WebRTC
{
	/// <summary>
	/// Per-link state of the WebRTC streams (render providers, the remote media stream, data
	/// channel providers), kept in the link's dynamic values, and the data channel sends.
	/// </summary>
	public static class LinkExtensions
	{
		private const string LocalAudioRenderProviderKey = "webrtc.localAudioRenderProvider.";
		private const string RemoteAudioRenderProviderKey = "webrtc.remoteAudioRenderProvider.";
		private const string LocalVideoRenderProviderKey = "webrtc.localVideoRenderProvider.";
		private const string RemoteVideoRenderProviderKey = "webrtc.remoteVideoRenderProvider.";
		private const string RemoteDataChannelRenderProviderKey = "webrtc.remoteDataChannelRenderProvider";
		private const string RemoteDataChannelCaptureProviderKey = "webrtc.remoteDataChannelCaptureProvider";
		private const string ReliableDataManagerKey = "webrtc.reliableDataManager";
		private const string DataChannelSsrcMapKey = "webrtc.dataChannelSsrcMap";
		private const string RemoteStreamKey = "webrtc.remoteStream";

		#region Audio and video render providers (one per stream index)

		internal static void SetLocalAudioRenderProvider(this Link link, AudioRenderProvider provider, int streamIndex)
		{
			link.SetDynamicValue(LocalAudioRenderProviderKey + streamIndex, provider);
		}

		internal static AudioRenderProvider GetLocalAudioRenderProvider(this Link link, int streamIndex)
		{
			return link.GetDynamicValue(LocalAudioRenderProviderKey + streamIndex) as AudioRenderProvider;
		}

		internal static void UnsetLocalAudioRenderProvider(this Link link, int streamIndex)
		{
			link.UnsetDynamicValue(LocalAudioRenderProviderKey + streamIndex);
		}

		internal static void SetRemoteAudioRenderProvider(this Link link, RemoteAudioRenderProvider provider, int streamIndex)
		{
			link.SetDynamicValue(RemoteAudioRenderProviderKey + streamIndex, provider);
		}

		internal static RemoteAudioRenderProvider GetRemoteAudioRenderProvider(this Link link, int streamIndex)
		{
			return link.GetDynamicValue(RemoteAudioRenderProviderKey + streamIndex) as RemoteAudioRenderProvider;
		}

		internal static void UnsetRemoteAudioRenderProvider(this Link link, int streamIndex)
		{
			link.UnsetDynamicValue(RemoteAudioRenderProviderKey + streamIndex);
		}

		internal static void SetLocalVideoRenderProvider(this Link link, VideoRenderProvider provider, int streamIndex)
		{
			link.SetDynamicValue(LocalVideoRenderProviderKey + streamIndex, provider);
		}

		internal static VideoRenderProvider GetLocalVideoRenderProvider(this Link link, int streamIndex)
		{
			return link.GetDynamicValue(LocalVideoRenderProviderKey + streamIndex) as VideoRenderProvider;
		}

		internal static void UnsetLocalVideoRenderProvider(this Link link, int streamIndex)
		{
			link.UnsetDynamicValue(LocalVideoRenderProviderKey + streamIndex);
		}

		internal static void SetRemoteVideoRenderProvider(this Link link, RemoteVideoRenderProvider provider, int streamIndex)
		{
			link.SetDynamicValue(RemoteVideoRenderProviderKey + streamIndex, provider);
		}

		internal static RemoteVideoRenderProvider GetRemoteVideoRenderProvider(this Link link, int streamIndex)
		{
			return link.GetDynamicValue(RemoteVideoRenderProviderKey + streamIndex) as RemoteVideoRenderProvider;
		}

		internal static void UnsetRemoteVideoRenderProvider(this Link link, int streamIndex)
		{
			link.UnsetDynamicValue(RemoteVideoRenderProviderKey + streamIndex);
		}

		#endregion

		#region Remote media stream (one per link, shared by the audio and video streams)

		/// <summary>
		/// Gets the link's remote media stream, creating it on first use.
		/// </summary>
		internal static MediaStream GetInsertRemoteStream(this Link link)
		{
			lock (link)
			{
				MediaStream stream = link.GetDynamicValue(RemoteStreamKey) as MediaStream;
				if (stream == null)
				{
					stream = new MediaStream(link.PeerId, link.PeerState);
					link.SetDynamicValue(RemoteStreamKey, stream);
				}
				return stream;
			}
		}

		/// <summary>
		/// Gets and removes the link's remote media stream; null once removed.
		/// </summary>
		internal static MediaStream GetDeleteRemoteStream(this Link link)
		{
			lock (link)
			{
				MediaStream stream = link.GetDynamicValue(RemoteStreamKey) as MediaStream;
				link.UnsetDynamicValue(RemoteStreamKey);
				return stream;
			}
		}

		#endregion

		#region Data channels

		internal static void SetRemoteDataChannelRenderProvider(this Link link, RemoteDataChannelRenderProvider provider)
		{
			link.SetDynamicValue(RemoteDataChannelRenderProviderKey, provider);
		}

		/// <summary>
		/// Removes the provider and destroys it; nothing else holds it.
		/// </summary>
		internal static void UnsetRemoteDataChannelRenderProvider(this Link link)
		{
			RemoteDataChannelRenderProvider provider = link.GetDynamicValue(RemoteDataChannelRenderProviderKey) as RemoteDataChannelRenderProvider;
			link.UnsetDynamicValue(RemoteDataChannelRenderProviderKey);
			if (provider != null)
			{
				provider.DestroyInternal();
			}
		}

		internal static void SetRemoteDataChannelCaptureProvider(this Link link, RemoteDataChannelCaptureProvider provider)
		{
			link.SetDynamicValue(RemoteDataChannelCaptureProviderKey, provider);
		}

		/// <summary>
		/// Removes the provider, then stops and destroys it; nothing else holds it.
		/// </summary>
		internal static void UnsetRemoteDataChannelCaptureProvider(this Link link)
		{
			RemoteDataChannelCaptureProvider provider = link.GetDynamicValue(RemoteDataChannelCaptureProviderKey) as RemoteDataChannelCaptureProvider;
			link.UnsetDynamicValue(RemoteDataChannelCaptureProviderKey);
			if (provider != null)
			{
				provider.StopInternal();
				provider.DestroyInternal();
			}
		}

		internal static void SetDataChannelSsrcMap(this Link link, Dictionary<string, string> ssrcMap)
		{
			link.SetDynamicValue(DataChannelSsrcMapKey, ssrcMap);
		}

		internal static Dictionary<string, string> GetDataChannelSsrcMap(this Link link)
		{
			return link.GetDynamicValue(DataChannelSsrcMapKey) as Dictionary<string, string>;
		}

		internal static void UnsetDataChannelSsrcMap(this Link link)
		{
			link.UnsetDynamicValue(DataChannelSsrcMapKey);
		}

		internal static void SetReliableDataManager(this Link link, ReliableDataManager manager)
		{
			link.SetDynamicValue(ReliableDataManagerKey, manager);
		}

		internal static ReliableDataManager GetReliableDataManager(this Link link)
		{
			return link.GetDynamicValue(ReliableDataManagerKey) as ReliableDataManager;
		}

		internal static void UnsetReliableDataManager(this Link link)
		{
			link.UnsetDynamicValue(ReliableDataManagerKey);
		}

		/// <summary>
		/// Sends text on an RTP data channel to this link's peer.
		/// </summary>
		/// <returns>The payload bytes sent, or -1 if the link has no data channel up or the send failed.</returns>
		public static int SendData(this Link link, DataChannelInfo channelInfo, string data)
		{
			RemoteDataChannelRenderProvider provider = link.GetDynamicValue(RemoteDataChannelRenderProviderKey) as RemoteDataChannelRenderProvider;
			if (provider == null)
			{
				return -1;
			}
			return provider.Render(new DataChannelBuffer(data, channelInfo.SynchronizationSource));
		}

		/// <summary>
		/// Sends a string on an SCTP data channel to this link's peer.
		/// </summary>
		/// <returns>False if the link has no SCTP data stream up or the send failed.</returns>
		public static bool SendReliableString(this Link link, ReliableDataChannel channel, string dataString)
		{
			if (string.IsNullOrEmpty(dataString))
			{
				return SendReliable(link, channel, null, SCTPMessagePayloadType.PPID_WebRTC_String_Empty);
			}
			return SendReliable(link, channel, Encoding.UTF8.GetBytes(dataString), SCTPMessagePayloadType.PPID_WebRTC_String);
		}

		/// <summary>
		/// Sends bytes on an SCTP data channel to this link's peer.
		/// </summary>
		/// <returns>False if the link has no SCTP data stream up or the send failed.</returns>
		public static bool SendReliableBytes(this Link link, ReliableDataChannel channel, byte[] dataBytes)
		{
			if (dataBytes == null || dataBytes.Length == 0)
			{
				return SendReliable(link, channel, null, SCTPMessagePayloadType.PPID_WebRTC_Binary_Empty);
			}
			return SendReliable(link, channel, dataBytes, SCTPMessagePayloadType.PPID_WebRTC_Binary);
		}

		private static bool SendReliable(Link link, ReliableDataChannel channel, byte[] payload, long ppi)
		{
			ReliableDataManager manager = link.GetReliableDataManager();
			if (manager == null)
			{
				return false;
			}
			try
			{
				manager.SendData(channel, payload, ppi);
				return true;
			}
			catch (Exception ex)
			{
				Log.Error("Could not send reliable data.", ex);
				return false;
			}
		}

		#endregion
	}
}
