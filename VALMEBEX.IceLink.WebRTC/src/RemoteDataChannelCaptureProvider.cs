/*
 * Turns RTP arriving on one data-channel stream of a Link into decoded frames. Start subscribes to
 * the link's RTP and RTCP events and Stop unsubscribes. An RTP packet whose stream type and index
 * match goes by payload type to a codec, which depacketizes and decodes it, and the result is
 * raised through OnFrame. RTCP goes to every codec and to the render provider.
 */
using System;
using System.Collections.Generic;

namespace VALMEBEX.IceLink.WebRTC
{
	internal class RemoteDataChannelCaptureProvider : DataChannelCaptureProvider
	{
		public Link Link { get; private set; }
		public Int32 StreamIndex { get; private set; }
		public DataChannelCodec[] Codecs { get; private set; }
		public RemoteDataChannelRenderProvider RenderProvider { get; private set; }
		private Dictionary<String, DataChannelCodec> CodecHash = new Dictionary<String, DataChannelCodec>();

		public RemoteDataChannelCaptureProvider(Link link, Int32 streamIndex,
			DataChannelCodec[] codecs, RemoteDataChannelRenderProvider renderProvider)
		{
			Link = link;
			StreamIndex = streamIndex;
			Codecs = codecs;
			RenderProvider = renderProvider;
			foreach (var codec in codecs)
			{
				// Keys are payload types as strings; a later codec with the same payload type
				// replaces an earlier one.
				CodecHash[codec.PayloadType.ToString()] = codec;
			}

			// Built once so Start and Stop add and remove these same delegate objects.
			OnLinkReceiveRTPEvent = new SingleAction<LinkReceiveRTPArgs>(OnLinkReceiveRTP);
			OnLinkReceiveRTCPEvent = new SingleAction<LinkReceiveRTCPArgs>(OnLinkReceiveRTCP);
		}

		public override string GetLabel()
		{
			var codecNames = new List<String>();
			foreach (var codec in Codecs)
			{
				codecNames.Add(codec.EncodingName);
			}
			return String.Format("Remote Data Channel Capture ({0})", String.Join(", ", codecNames.ToArray()));
		}

		public override void Initialize(DataChannelCaptureInitializeArgs captureArgs)
		{
		}

		private SingleAction<LinkReceiveRTPArgs> OnLinkReceiveRTPEvent;
		private SingleAction<LinkReceiveRTCPArgs> OnLinkReceiveRTCPEvent;
		public override void Start()
		{
			// Removing first keeps a repeated Start from subscribing the handlers twice.
			Link.OnReceiveRTP -= OnLinkReceiveRTPEvent;
			Link.OnReceiveRTCP -= OnLinkReceiveRTCPEvent;
			Link.OnReceiveRTP += OnLinkReceiveRTPEvent;
			Link.OnReceiveRTCP += OnLinkReceiveRTCPEvent;
		}

		public override void Stop()
		{
			Link.OnReceiveRTP -= OnLinkReceiveRTPEvent;
			Link.OnReceiveRTCP -= OnLinkReceiveRTCPEvent;
		}

		private void OnLinkReceiveRTP(LinkReceiveRTPArgs e)
		{
			try
			{
				if (e.Stream.Type == StreamType.DataChannel && e.StreamIndex == StreamIndex)
				{
					DataChannelCodec codec = null;
					// Packets with an unknown payload type are dropped without logging.
					if (CodecHash.TryGetValue(e.Packet.PayloadType.ToString(), out codec))
					{
						var encodedData = codec.Depacketize(e.Packet);
						// A null from Depacketize, or from DecodeInternal (which returns null on
						// failure or while destroying), raises no frame.
						if (encodedData != null)
						{
							var frame = codec.DecodeInternal(encodedData, e.Packet);
							if (frame != null)
							{
								RaiseFrame(frame);
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				// Catching here keeps a bad packet from throwing into the link's event dispatch.
				Log.Error("Could not capture remote data channel frame.", ex);
			}
		}

		private void OnLinkReceiveRTCP(LinkReceiveRTCPArgs e)
		{
			try
			{
				// RTCP is filtered by stream type only, not by StreamIndex.
				if (e.Stream.Type == StreamType.DataChannel)
				{
					foreach (var codec in Codecs)
					{
						codec.ProcessRTCP(e.Packets);
					}

					if (RenderProvider != null) RenderProvider.EnqueueRtcpPackets(e.Packets);
				}
			}
			catch (Exception ex)
			{
				Log.Error("Could not capture remote data channel RTCP frame.", ex);
			}
		}

		public override void Destroy()
		{
			foreach (var codec in Codecs)
			{
				Log.InfoFormat("Destroying data-channel decoder: {0}", codec.Key);
				// Each codec is destroyed in its own try, so one failure is logged and the
				// remaining codecs are still destroyed.
				try
				{
					codec.DestroyInternal();
				}
				catch (Exception ex)
				{
					Log.Error(String.Format("Could not destroy data-channel decoder: {0}", codec.Key), ex);
				}
			}
		}
	}
}
