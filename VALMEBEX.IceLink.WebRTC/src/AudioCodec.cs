using System;

namespace VALMEBEX.IceLink.WebRTC
{
	/// <summary>
	/// An audio codec.
	/// </summary>
	public abstract class AudioCodec : Codec
	{
		#region Fields

		/// <summary>
		/// Holds leftover captured bytes that did not fill a packet, to be sent with the next
		/// frame.
		/// </summary>
		private byte[] PacketOverflow;
		private int PacketOverflowLength = 0;
		private static int MillisecondsPerSecond = 1000;
		private static int _CaptureClockRate = 48000;
		private static int _CaptureChannels = 2;

		#endregion
		#region Constructors

		/// <summary>
		/// Creates a new audio codec.
		/// </summary>
		/// <param name="packetTime">The packet time.</param>
		public AudioCodec(int packetTime)
			: this(packetTime, 2)
		{
			// DO NOTHING.
		}

		/// <summary>
		/// Creates a new audio codec.
		/// </summary>
		/// <param name="packetTime">The packet time.</param>
		/// <param name="bytesPerSample">The number of bytes per sample.</param>
		public AudioCodec(int packetTime, int bytesPerSample)
			: base()
		{
			PacketTime = packetTime;
			BytesPerSample = bytesPerSample;
			if (PacketTime > 0 && BytesPerSample > 0)
			{
				// Sized on the capture format, not the codec's: 20 ms at 48000 Hz, 2 channels, 2
				// bytes gives 48000*2*2*20/1000 = 3840 bytes.
				PacketSize = (CaptureClockRate * CaptureChannels * BytesPerSample * PacketTime) / MillisecondsPerSecond;
				PacketOverflow = new byte[PacketSize];
			}
			else
			{
				// A size of 0 turns off packet framing; each frame is then encoded as it comes.
				PacketSize = 0;
			}
		}

		#endregion
		#region Properties

		/// <summary>
		/// Gets the number of output channels.
		/// </summary>
		public int Channels
		{
			get;
			private set;
		}

		/// <summary>
		/// Gets the packet time.
		/// </summary>
		public int PacketTime
		{
			get;
			private set;
		}

		/// <summary>
		/// Gets the number of bytes per sample.
		/// </summary>
		public int BytesPerSample
		{
			get;
			private set;
		}

		/// <summary>
		/// Gets the packet size.
		/// </summary>
		public int PacketSize
		{
			get;
			private set;
		}
		
		internal Resampler _Resampler
		{
			get;
			private set;
		}

		#endregion
		#region Static Properties


		/// <summary>
		/// From:
		/// https://groups.google.com/forum/?hl=en#!topic/discuss-webrtc/5S_gg1WJLVg
		/// "We always capture audio at 48kHz in 2 channels, so I doubt you'll
		/// see 44kHz unless there is some strange device out there."
		/// The reason why it's 48kHz is because this is the exact multiple of
		/// 8kHz and 16kHz used by most codecs.
		/// </summary>
		public static int CaptureClockRate
		{
			get
			{
				return _CaptureClockRate;
			}
		}

		/// <summary>
		/// From:
		/// https://groups.google.com/forum/?hl=en#!topic/discuss-webrtc/5S_gg1WJLVg
		/// "We always capture audio at 48kHz in 2 channels, so I doubt you'll
		/// see 44kHz unless there is some strange device out there."
		/// The reason for capturing in 2 channels is a limitation of the
		/// Windows Core Audio subsystem.
		/// </summary>
		public static int CaptureChannels
		{
			get
			{
				return _CaptureChannels;
			}
		}

		#endregion
		#region Methods
		
		/// <summary>
		/// Initializes the codec.
		/// </summary>
		/// <param name="usage">The codec usage.</param>
		/// <param name="encodingName">The encoding name.</param>
		/// <param name="clockRate">The clock rate.</param>
		/// <param name="channels">The number of channels.</param>
		/// <returns><c>true</c> if initialize succeeded, <c>false</c> if initialize failed or the instance was already initialized.</returns>
		public bool Initialize(CodecUsage usage, string encodingName, int clockRate, int channels)
		{
			return Initialize(usage, null, null, null, null, encodingName, clockRate, channels);
		}

		/// <summary>
		/// Initializes the codec.
		/// </summary>
		/// <param name="usage">The codec usage.</param>
		/// <param name="conference">The conference.</param>
		/// <param name="link">The link.</param>
		/// <param name="peerId">The peer ID.</param>
		/// <param name="peerState">The peer state.</param>
		/// <param name="encodingName">The encoding name.</param>
		/// <param name="clockRate">The clock rate.</param>
		/// <param name="channels">The number of channels.</param>
		/// <returns><c>true</c> if initialize succeeded, <c>false</c> if initialize failed or the instance was already initialized.</returns>
		public virtual bool Initialize(CodecUsage usage, Conference conference, Link link, string peerId, object peerState, string encodingName, int clockRate, int channels)
		{
			if (InitializeBase(usage, conference, link, peerId, peerState, encodingName, clockRate))
			{
				if (channels <= 0)
				{
					throw new Exception("Invalid channel count.");
				}
				Channels = channels;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Gets the key that uniquely identifies the codec. This is the combination of <see cref="VALMEBEX.IceLink.WebRTC.AudioCodec.EncodingName"/>, <see cref="VALMEBEX.IceLink.WebRTC.AudioCodec.ClockRate"/> and <see cref="VALMEBEX.IceLink.WebRTC.AudioCodec.Channels"/>.
		/// </summary>
		public string Key
		{
			get
			{
				return CreateKey(EncodingName, ClockRate, Channels);
			}
		}

		/// <summary>
		/// Creates a key from the provided values.
		/// </summary>
		/// <param name="encodingName">The encoding name.</param>
		/// <param name="clockRate">The clock rate.</param>
		/// <param name="channels">The number of channels.</param>
		/// <returns>The key.</returns>
		public static string CreateKey(string encodingName, int clockRate, int channels)
		{
			// The encoding name is upper-cased so keys do not depend on case.
			return string.Format("{0}:{1}:{2}", encodingName.ToUpper(), clockRate.ToString(), channels.ToString());
		}
		
		internal byte[][] EncodeInternal(AudioBuffer frame)
		{
			if (!_Destroying)
			{
				_Encoding = true;
				try
				{
					// Checked again after setting _Encoding, so a destroy that began between the
					// two checks is not run against.
					if (!_Destroying)
					{
						var packetSize = PacketSize;
						if (packetSize == 0)
						{
							return new byte[][] { ResampleAndEncode(frame) };
						}
						else
						{
							var frameData = frame.Data;
							var frameIndex = frame.Index;
							var frameLength = frame.Length;

							// Less than one full packet: the bytes are kept and nothing is sent
							// for this frame.
							if ((PacketOverflowLength + frameLength) < packetSize)
							{
								BitAssistant.Copy(frameData, frameIndex, PacketOverflow, PacketOverflowLength, frameLength);
								PacketOverflowLength += frameLength;
								return null;
							}
							else
							{
								// Example: 1000 overflow bytes plus a 7000-byte frame with
								// 3840-byte packets gives floor(8000/3840) = 2 packets.
								var expectedPackets = (int)MathAssistant.Floor(((float)frameLength + PacketOverflowLength) / PacketSize);
								var ep = 0;
								var encodedPackets = new byte[expectedPackets][];
								if (PacketOverflowLength > 0)
								{
									var completingPacketDataSize = PacketOverflowLength;
									var remainingPacketDataSize = packetSize - completingPacketDataSize;
									var completingPacketData = new byte[PacketSize];
									BitAssistant.Copy(PacketOverflow, 0, completingPacketData, 0, completingPacketDataSize);
									// The start of this frame tops up the held bytes to make one
									// full packet.
									BitAssistant.Copy(frameData, frameIndex, completingPacketData, completingPacketDataSize, remainingPacketDataSize);
									encodedPackets[ep++] = ResampleAndEncode(frame.Clone(completingPacketData, 0, completingPacketData.Length));
									frameIndex += remainingPacketDataSize;
									frameLength -= remainingPacketDataSize;
									PacketOverflowLength = 0;
								}

								while (frameLength >= packetSize)
								{
									encodedPackets[ep++] = ResampleAndEncode(frame.Clone(frameData, frameIndex, packetSize));
									frameIndex += packetSize;
									frameLength -= packetSize;
								}

								if (frameLength > 0)
								{
									// What remains, less than a packet, is held for the next call.
									BitAssistant.Copy(frameData, frameIndex, PacketOverflow, 0, frameLength);
									PacketOverflowLength = frameLength;
								}
								
								return encodedPackets;
							}
						}
					}
				}
				catch (Exception ex)
				{
					Log.Error(string.Format("Could not encode audio frame ({0}).", Key), ex);
				}
				finally
				{
					_Encoding = false;
				}
			}
			return null;
		}

		internal byte[] ResampleAndEncode(AudioBuffer frame)
		{
			if (_Resampler == null
				&& ClockRate != CaptureClockRate)
			{
				Log.Info(string.Format(
					"Captured audio will be resampled from {0}Hz to {1}Hz for {2}.",
					CaptureClockRate.ToString(),
					ClockRate.ToString(),
					Key));
				// Made once, the first time the codec's clock rate differs from the capture rate.
				_Resampler = new Resampler(CaptureClockRate, ClockRate);
			}

			if (Resampler.ResampleAndConvert(frame, _Resampler, CaptureChannels, Channels))
			{
				return Encode(frame);
			}
			else
			{
				throw new Exception("Could not resample/convert captured audio.");
			}
		}

		/// <summary>
		/// Encodes the audio frame.
		/// </summary>
		/// <param name="frame">The frame to encode.</param>
		/// <returns>The encoded frame or <c>null</c> if an error occurred.</returns>
		public abstract byte[] Encode(AudioBuffer frame);

		internal AudioBuffer DecodeInternal(byte[] encodedFrame)
		{
			if (!_Destroying)
			{
				_Decoding = true;
				try
				{
					// Checked again after setting _Decoding, for the same reason as in
					// EncodeInternal.
					if (!_Destroying)
					{
						return Decode(encodedFrame);
					}
				}
				catch (Exception ex)
				{
					Log.Error(string.Format("Could not decode audio frame ({0}).", Key), ex);
				}
				finally
				{
					_Decoding = false;
				}
			}
			return null;
		}

		/// <summary>
		/// Decodes the encoded audio frame.
		/// </summary>
		/// <param name="encodedFrame">The encoded frame to decode.</param>
		/// <returns>The decoded frame or <c>null</c> if an error occurred.</returns>
		public abstract AudioBuffer Decode(byte[] encodedFrame);

		/// <summary>
		/// Packetizes the encoded audio frame.
		/// </summary>
		/// <param name="encodedFrame">The encoded frame to packetize.</param>
		/// <returns>The encoded packets or <c>null</c> if an error occured.</returns>
		public abstract RTPPacket[] Packetize(byte[] encodedFrame);

		/// <summary>
		/// Depacketizes the encoded packet.
		/// </summary>
		/// <param name="packet">The encoded packet to depacketize.</param>
		/// <returns>The encoded frame or <c>null</c> if the provided packet was in the incorrect format.</returns>
		public abstract byte[] Depacketize(RTPPacket packet);

		#endregion
		#region Properties

		/// <summary>
		/// Gets or sets whether or not the bitstream should be reset when the timestamp is unexpected.
		/// </summary>
		public bool ResetTimestamp
		{
			get;
			set;
		}
		#endregion
		#region Methods

		/// <summary>
		/// Gets a <see cref="string"/> that represents the current <see cref="VALMEBEX.IceLink.WebRTC.AudioCodec"/>.
		/// </summary>
		/// <returns>A <see cref="string"/> that represents the current <see cref="VALMEBEX.IceLink.WebRTC.AudioCodec"/>.</returns>
		public override string ToString()
		{
			return string.Format(
				"{0}, {1}Hz, {2}-channel",
				EncodingName,
				ClockRate.ToString(),
				Channels.ToString());
		}

		#endregion
	}
}
