/*
 * Keeps a process-wide, lock-guarded registry of data-channel codecs and builds RTP data-channel
 * streams from it. A static constructor registers the default "google-data" codec, and each new
 * stream advertises every registered format, preferred registrations first. For each link, the
 * stream adds SSRC attributes for its channels to outgoing SDP offers and answers. When the link
 * comes up, it matches negotiated formats to registrations and maps remote SSRCs to local channel
 * SSRCs by label. It then creates the render provider, decoders and capture provider, whose frames
 * are routed to the matching channel. Link down clears what link up set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;

namespace VALMEBEX.IceLink.WebRTC
{
	/// <summary>
	/// A data-channel stream.
	/// </summary>
	public class DataChannelStream : BaseWebRTCStream
	{
		/// <summary>
		/// Serves both as the default registered encoding name and as the rtpmap name used to find
		/// the data-channel media section in SDP.
		/// </summary>
		static string _GoogleDataEncodingName = "google-data";

		/// <summary>
		/// Gets the Google data encoding name.
		/// </summary>
		public static string GoogleDataEncodingName
		{
			get { return _GoogleDataEncodingName; }
		}

		#region Registration

		/// <summary>
		/// The registry is keyed by each registration's Key. Every registration in the hash is also
		/// in exactly one of the two lists. The lists keep insertion order so that lookups return
		/// preferred entries first, and all access goes through RegistrationsLock.
		/// </summary>
		static Dictionary<string, DataChannelRegistration> RegistrationsHash = new Dictionary<string, DataChannelRegistration>();
		static List<DataChannelRegistration> RegistrationsList = new List<DataChannelRegistration>();
		static List<DataChannelRegistration> PreferredRegistrationsList = new List<DataChannelRegistration>();
		static object RegistrationsLock = new object();

		/// <summary>
		/// Runs once before the type is first used. A failure is logged rather than thrown, so the
		/// type still loads, but without the default codec.
		/// </summary>
		static DataChannelStream()
		{
			//Register the default data codecs.
			try
			{
				RegisterCodec(GoogleDataEncodingName, 90000, CreateGoogleDataCodec, false);
			}
			catch (Exception ex)
			{
				Log.Fatal("Could not register default data stream formats.", ex);
			}
		}

		static DataChannelCodec CreateGoogleDataCodec()
		{
			return new GoogleDataCodec();
		}

		/// <summary>
		/// Registers a data codec.
		/// </summary>
		/// <param name="encodingName">The encoding name.</param>
		/// <param name="createCodec">The callback for creating a codec.</param>
		public static void RegisterCodec(string encodingName, EmptyFunction<DataChannelCodec> createCodec)
		{
			// Each shorter overload fills in defaults and ends in the five-argument version: clock
			// rate 90000, static payload type -1 and not preferred.
			RegisterCodec(encodingName, createCodec, false);
		}

		/// <summary>
		/// Registers a data codec.
		/// </summary>
		/// <param name="encodingName">The encoding name.</param>
		/// <param name="createCodec">The callback for creating a codec.</param>
		/// <param name="preferred">Whether this codec is preferred.</param>
		public static void RegisterCodec(string encodingName, EmptyFunction<DataChannelCodec> createCodec, bool preferred)
		{
			RegisterCodec(encodingName, 90000, createCodec, preferred);
		}

		/// <summary>
		/// Registers a data codec.
		/// </summary>
		/// <param name="encodingName">The encoding name.</param>
		/// <param name="clockRate">The clock rate.</param>
		/// <param name="createCodec">The callback for creating a codec.</param>
		public static void RegisterCodec(string encodingName, int clockRate, EmptyFunction<DataChannelCodec> createCodec)
		{
			RegisterCodec(encodingName, clockRate, createCodec, false);
		}

		/// <summary>
		/// Registers a data codec.
		/// </summary>
		/// <param name="encodingName">The encoding name.</param>
		/// <param name="clockRate">The clock rate.</param>
		/// <param name="createCodec">The callback for creating a codec.</param>
		/// <param name="preferred">Whether this codec is preferred.</param>
		public static void RegisterCodec(string encodingName, int clockRate, EmptyFunction<DataChannelCodec> createCodec, bool preferred)
		{
			// -1 passes the payload-type checks below, because only values above 127 or within
			// 72-76 are rejected.
			RegisterCodec(encodingName, clockRate, -1, createCodec, preferred);
		}

		/// <summary>
		/// Registers a data codec.
		/// </summary>
		/// <param name="encodingName">The encoding name.</param>
		/// <param name="clockRate">The clock rate.</param>
		/// <param name="staticPayloadType">The static payload type.</param>
		/// <param name="createCodec">The callback for creating a codec.</param>
		public static void RegisterCodec(string encodingName, int clockRate, int staticPayloadType, EmptyFunction<DataChannelCodec> createCodec)
		{
			RegisterCodec(encodingName, clockRate, staticPayloadType, createCodec, false);
		}

		/// <summary>
		/// Registers a data codec.
		/// </summary>
		/// <param name="encodingName">The encoding name.</param>
		/// <param name="clockRate">The clock rate.</param>
		/// <param name="staticPayloadType">The static payload type.</param>
		/// <param name="createCodec">The callback for creating a codec.</param>
		/// <param name="preferred">Whether this codec is preferred.</param>
		public static void RegisterCodec(string encodingName, int clockRate, int staticPayloadType, EmptyFunction<DataChannelCodec> createCodec, bool preferred)
		{
			if (encodingName == null)
			{
				throw new Exception("Encoding name cannot be null.");
			}
			if (clockRate < 0)
			{
				throw new Exception("Clock rate cannot be negative.");
			}

			// Examples: 128 is rejected, 74 is rejected, and 77 or -1 is accepted. Negative values
			// are not checked here.
			if (staticPayloadType > 127)
			{
				throw new Exception("Static payload types cannot be greater than 127.");
			}
			if (staticPayloadType >= 72 && staticPayloadType <= 76)
			{
				throw new Exception("Payload types 72-76 are reserved for RTCP conflict avoidance.");
			}

			var newRegistration = new DataChannelRegistration()
			{
				EncodingName = encodingName,
				ClockRate = clockRate,
				StaticPayloadType = staticPayloadType,
				CreateCodecCallback = createCodec,
				Preferred = preferred
			};
			lock (RegistrationsLock)
			{
				DataChannelRegistration existingRegistration = null;
				// A duplicate key replaces the old registration. The old one is removed from both
				// lists because it may sit in either one. The new one is appended, so
				// re-registering a key moves it to the end of its list and possibly switches its
				// preferred status.
				if (RegistrationsHash.TryGetValue(newRegistration.Key, out existingRegistration))
				{
					Log.WarnFormat("Overwriting existing data channel codec registration ({0}).", newRegistration.Key);
					RegistrationsList.Remove(existingRegistration);
					PreferredRegistrationsList.Remove(existingRegistration);
				}
				RegistrationsHash[newRegistration.Key] = newRegistration;
				if (newRegistration.Preferred)
				{
					PreferredRegistrationsList.Add(newRegistration);
				}
				else
				{
					RegistrationsList.Add(newRegistration);
				}
			}
		}

		/// <summary>
		/// Copies into a new array under the lock so callers can iterate without holding it. The
		/// order is the preferred list and then the normal list, each in registration order.
		/// </summary>
		internal static DataChannelRegistration[] GetRegistrations()
		{
			var arr = new List<DataChannelRegistration>();
			lock (RegistrationsLock)
			{
				foreach (var reg in PreferredRegistrationsList)
				{
					arr.Add(reg);
				}
				foreach (var reg in RegistrationsList)
				{
					arr.Add(reg);
				}
			}
			return arr.ToArray();
		}

		/// <summary>
		/// Matches encoding names case-insensitively by lowering both sides, keeping the same
		/// preferred-first order. Several registrations with the same name but a different key can
		/// all be returned.
		/// </summary>
		internal static DataChannelRegistration[] GetRegistrations(string encodingName)
		{
			var arr = new List<DataChannelRegistration>();
			lock (RegistrationsLock)
			{
				foreach (var reg in PreferredRegistrationsList)
				{
					if (reg.EncodingName.ToLower() == encodingName.ToLower())
					{
						arr.Add(reg);
					}
				}
				foreach (var reg in RegistrationsList)
				{
					if (reg.EncodingName.ToLower() == encodingName.ToLower())
					{
						arr.Add(reg);
					}
				}
			}
			return arr.ToArray();
		}

		/// <summary>
		/// Produces one format per registration in GetRegistrations order, passing the static
		/// payload type through unchanged, including -1. It runs during base construction, so it
		/// reflects the registry at the moment each stream is created.
		/// </summary>
		static StreamFormat[] GetStreamFormats()
		{
			var streamFormats = new List<StreamFormat>();
			var regs = GetRegistrations();
			foreach (var reg in regs)
			{
				streamFormats.Add(new StreamFormat(reg.StaticPayloadType, reg.EncodingName, reg.ClockRate, reg.EncodingParameters));
			}
			return streamFormats.ToArray();
		}

		#endregion

		/// <summary>
		/// Retrieves the descriptions of the data channels.
		/// </summary>
		/// <value>The descriptions of the data channels.</value>
		public DataChannelInfo[] ChannelInfos
		{
			get;
			private set;
		}

		/// <summary>
		/// Creates a <see cref="DataChannelStream"/> instance.
		/// </summary>
		/// <param name="channelInfo">The data channel information.</param>
		public DataChannelStream(DataChannelInfo channelInfo)
			: this(new DataChannelInfo[] { channelInfo }) { }

		/// <summary>
		/// Creates a <see cref="DataChannelStream"/> instance.
		/// </summary>
		/// <param name="channelInfos">The data channel information collection.</param>
		public DataChannelStream(DataChannelInfo[] channelInfos)
			: this(channelInfos, true) { }

		/// <summary>
		/// Creates a <see cref="DataChannelStream"/> instance.
		/// </summary>
		/// <param name="channelInfo">The data channel information.</param>
		/// <param name="offerDtls">If set to <c>true</c>, offer Datagram Transport Layer Security (DTLS).</param>
		public DataChannelStream(DataChannelInfo channelInfo, bool offerDtls)
			: this(new DataChannelInfo[] { channelInfo }, offerDtls) { }

		/// <summary>
		/// Creates a <see cref="DataChannelStream"/> instance.
		/// </summary>
		/// <param name="channelInfos">The data channel information collection.</param>
		/// <param name="offerDtls">If set to <c>true</c>, offer Datagram Transport Layer Security (DTLS).</param>
		public DataChannelStream(DataChannelInfo[] channelInfos, bool offerDtls)
			: base(StreamType.DataChannel, StreamProtocol.Rtp, GetStreamFormats(), offerDtls)
		{
			// This check runs after the base constructor, which has already read the registry.
			if (channelInfos == null)
			{
				throw new Exception("Data channel descriptions cannot be null.");
			}
			ChannelInfos = channelInfos;
			// Handlers are attached per instance, so each stream handles only its own links.
			OnLinkInit += OnStreamLinkInit;
			OnLinkUp += OnStreamLinkUp;
			OnLinkDown += OnStreamLinkDown;
		}

		void OnStreamLinkInit(StreamLinkInitArgs e)
		{
			try
			{
				// Removing the handler before adding it keeps it attached once even if link init
				// fires more than once for the same link.
				e.Link.OnOfferAnswer -= OnLinkOfferAnswer;
				e.Link.OnOfferAnswer += OnLinkOfferAnswer;
			}
			catch (Exception ex)
			{
				Log.Error("Could not process data-channel stream link init event.", ex);
			}
		}

		private void OnLinkOfferAnswer(LinkOfferAnswerArgs e)
		{
			try
			{
				// The SDP is parsed, edited and serialized back. If parsing or editing throws, the
				// assignment below is skipped and the original SDP is kept. If no data-channel
				// section exists, the message is re-serialized without SSRC additions.
				var message = SDPMessage.Parse(e.OfferAnswer.SdpMessage);
				var media = GetDataChannelMediaDescription(message);
				if (media != null)
				{
					//Add SSRC attributes.
					foreach (var channelInfo in ChannelInfos)
					{
						media.AddMediaAttribute(new SDPSsrcAttribute(channelInfo.SynchronizationSource, "cname", channelInfo.Cname));
						// Four attributes are written per channel, and all of them carry the label
						// so the remote side can resolve SSRCs by label. For example, label "chat"
						// gives an msid of "chat chat".
						media.AddMediaAttribute(new SDPSsrcAttribute(channelInfo.SynchronizationSource, "msid", string.Format("{0} {0}", channelInfo.Label)));
						media.AddMediaAttribute(new SDPSsrcAttribute(channelInfo.SynchronizationSource, "mslabel", channelInfo.Label));
						media.AddMediaAttribute(new SDPSsrcAttribute(channelInfo.SynchronizationSource, "label", channelInfo.Label));
					}
				}
				e.OfferAnswer.SdpMessage = message.ToString();
			}
			catch (Exception ex)
			{
				Log.Error("Could not process data-channel stream link offer/answer event.", ex);
			}
		}

		/// <summary>
		/// Returns the first application media section that has an rtpmap whose encoding name
		/// equals GoogleDataEncodingName, ignoring case, or null if there is none.
		/// </summary>
		SDPMediaDescription GetDataChannelMediaDescription(SDPMessage message)
		{
			foreach (var media in message.MediaDescriptions)
			{
				if (media.Media != null && media.Media.MediaType == SDPMediaType.Application)
				{
					var attrs = media.MediaAttributes;
					foreach (var attr in attrs)
					{
						var rtpMap = attr as SDPRtpMapAttribute;
						if (rtpMap != null)
						{
							var lowerEncodingName = rtpMap.EncodingName.ToLower();
							var lowerGoogleDataEncodingName = GoogleDataEncodingName.ToLower();
							if (lowerEncodingName == lowerGoogleDataEncodingName)
							{
								return media;
							}
						}
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Scans the ssrc attributes in order, and the first label match wins. For "label" and
		/// "mslabel" the whole value is compared. For "msid" only the first space-separated token
		/// is compared, so "chat chat" gives "chat". If nothing matches, ssrc is set to 0 and the
		/// method returns false.
		/// </summary>
		bool TryGetSynchronizationSourceForLabel(string labelToMatch, SDPMediaDescription sdpMediaDescription, out long ssrc)
		{
			foreach (var attr in sdpMediaDescription.MediaAttributes)
			{
				var ssrcAttr = attr as SDPSsrcAttribute;
				if (ssrcAttr != null)
				{
					string label = null;
					if (ssrcAttr.AttributeName == "label" || ssrcAttr.AttributeName == "mslabel")
					{
						label = ssrcAttr.AttributeValue;
					}
					else if (ssrcAttr.AttributeName == "msid")
					{
						label = ssrcAttr.AttributeValue.Split(' ')[0];
					}
					if (!string.IsNullOrEmpty(label) && label == labelToMatch)
					{
						ssrc = ssrcAttr.SynchronizationSource;
						return true;
					}
				}
			}
			ssrc = 0;
			return false;
		}

		private void OnStreamLinkUp(StreamLinkUpArgs e)
		{
			try
			{
				if (e.NegotiatedStream == null)
				{
					Log.Error("Could not find negotiated data-channel stream. Perhaps the peer did not include a data-channel stream in their offer/answer.");
					return;
				}

				//Collect the negotiated formats that have a matching registration.
				var codecFormats = new List<StreamFormat>();
				var registrations = new List<DataChannelRegistration>();
				// A format is paired with every registration that has the same name, clock rate
				// and encoding parameters. The two lists therefore stay index-aligned, and one
				// format can appear several times if several registrations match.
				foreach (var format in e.NegotiatedStream.Formats)
				{
					var regs = GetRegistrations(format.EncodingName);
					foreach (var reg in regs)
					{
						if (reg.ClockRate == format.ClockRate && reg.EncodingParameters == format.EncodingParameters)
						{
							codecFormats.Add(format);
							registrations.Add(reg);
						}
					}
				}

				//Map the remote SSRCs to the local data channel SSRCs.
				var linkRemoteOfferAnswerSdpMessage = SDPMessage.Parse(e.Link.RemoteOfferAnswer.SdpMessage);
				// Keys are remote SSRCs and values are local SSRCs, both as strings. For example,
				// if the remote SDP gives label "chat" SSRC 1234 and the local "chat" channel has
				// SSRC 5678, the entry is "1234" -> "5678".
				var dataChannelDescToSsrc = new Dictionary<string, string>();
				var dataMediaDescription = GetDataChannelMediaDescription(linkRemoteOfferAnswerSdpMessage);
				if (dataMediaDescription != null)
				{
					foreach (var channelInfo in ChannelInfos)
					{
						long ssrc = 0;
						if (TryGetSynchronizationSourceForLabel(channelInfo.Label, dataMediaDescription, out ssrc))
						{
							dataChannelDescToSsrc[ssrc.ToString()] = channelInfo.SynchronizationSource.ToString();
						}
						else
						{
							Log.WarnFormat("Could not retrieve SSRC for data-channel '{0}' from media description:{1}{2}", channelInfo.Label, "\n", dataMediaDescription.ToString());
						}
					}
				}
				// The map is set even when it is empty or no data section was found. Frames are
				// then simply not routed.
				e.Link.SetDataChannelSsrcMap(dataChannelDescToSsrc);

				//Start the data capture.
				if (registrations.Count > 0)
				{
					// The render provider uses the first matched pair, which follows the
					// negotiated format order and puts preferred registrations first within each
					// format.
					var format = codecFormats[0];
					var registration = registrations[0];
					var renderProvider = new RemoteDataChannelRenderProvider(e.Conference, e.Link, this, format, registration);
					e.Link.SetRemoteDataChannelRenderProvider(renderProvider);
					try
					{
						renderProvider.InitializeInternal(new DataChannelRenderInitializeArgs());
					}
					catch (Exception ex)
					{
						Log.Error("Could not initialize remote data render provider.", ex);
					}
					var decoders = new List<DataChannelCodec>();
					// A decoder that fails to create is logged and skipped. The capture provider
					// still starts with the remaining decoders, possibly none. Each decoder takes
					// the payload type of its paired negotiated format.
					for (int c = 0; c < registrations.Count; c++)
					{
						Log.InfoFormat("Creating data-channel decoder: {0}", registrations[c].Key);
						try
						{
							var decoder = registrations[c].CreateCodec(CodecUsage.Decoder, e.Conference, e.Link, e.Link.PeerId, e.Link.PeerState);
							decoder.PayloadType = codecFormats[c].PayloadType;
							decoders.Add(decoder);
						}
						catch (Exception ex)
						{
							Log.Error(string.Format("Could not create data-channel decoder: {0}", registrations[c].Key), ex);
						}
					}
					var dataCapture = new RemoteDataChannelCaptureProvider(e.Link, e.StreamIndex, decoders.ToArray(), renderProvider);
					e.Link.SetRemoteDataChannelCaptureProvider(dataCapture);
					// The frame handler is attached before the provider starts, so frames
					// delivered as soon as it starts are not missed.
					dataCapture.OnFrame += RemoteDataCapture_OnFrame;
					try
					{
						dataCapture.StartInternal();
					}
					catch (Exception ex)
					{
						Log.Error("Could not start remote data capture provider.", ex);
					}
				}
			}
			catch (Exception ex)
			{
				Log.Error("Could not process data-channel stream link up event.", ex);
			}
		}

		/// <summary>
		/// Undoes the three link settings made on link up. No handler is detached from the capture
		/// provider here.
		/// </summary>
		private void OnStreamLinkDown(StreamLinkDownArgs e)
		{
			try
			{
				e.Link.UnsetRemoteDataChannelRenderProvider();
				e.Link.UnsetRemoteDataChannelCaptureProvider();
				e.Link.UnsetDataChannelSsrcMap();
			}
			catch (Exception ex)
			{
				Log.Error("Could not process data-channel stream link down event.", ex);
			}
		}

		/// <summary>
		/// Routes a frame in three steps: its remote SSRC is looked up in the link's map, the local
		/// SSRC string is parsed, and the first ChannelInfo with that SSRC receives the data.
		/// Frames whose SSRC is unmapped, or whose local SSRC matches no channel, are dropped
		/// silently.
		/// </summary>
		void RemoteDataCapture_OnFrame(DataChannelCaptureProvider dataCapture, DataChannelBuffer buffer)
		{
			var dataChannelDescToSsrc = ((RemoteDataChannelCaptureProvider)dataCapture).Link.GetDataChannelSsrcMap();
			if (dataChannelDescToSsrc != null)
			{
				var remoteSsrc = buffer.SynchronizationSource;
				var localSsrc = string.Empty;
				if (dataChannelDescToSsrc.TryGetValue(remoteSsrc.ToString(), out localSsrc))
				{
					// The map stores strings, so the local SSRC is parsed back to a long before it
					// is compared with each channel's SynchronizationSource.
					var localSsrcLong = VALMEBEX.ParseAssistant.ParseLongValue(localSsrc);
					foreach (var channelInfo in ChannelInfos)
					{
						if (channelInfo.SynchronizationSource == localSsrcLong)
						{
							channelInfo.RaiseOnReceive(((RemoteDataChannelCaptureProvider)dataCapture).Link, buffer.Data);
							break;
						}
					}
				}
			}
		}
	}
}
