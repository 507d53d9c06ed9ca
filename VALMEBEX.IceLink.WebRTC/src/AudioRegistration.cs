/*
 * Describes one audio codec choice and builds codecs from it: CreateCodec calls the factory
 * callback, then initializes the new codec with the inherited encoding name and clock rate plus
 * the channel count, which together also form the key.
 */
using System;
using VALMEBEX;

namespace VALMEBEX.IceLink.WebRTC
{
	internal class AudioRegistration : Registration
	{
		public AudioRegistration()
			: base()
		{
		}

		public int Channels
		{
			get;
			set;
		}

        public EmptyFunction<AudioCodec> CreateCodecCallback
        {
            get;
            set;
        }

        public String EncodingParameters
		{
			get
			{
				// Mono yields null, while two channels yield "2".
				if (Channels > 1)
				{
					return Channels.ToString();
				}
				else
				{
					return (null);
				}
			}
		}

		public String Key
		{
			get
			{
				return (AudioCodec.CreateKey(EncodingName, ClockRate, Channels));
			}
		}

		public AudioCodec CreateCodec(CodecUsage usage, Conference conference, Link link, String peerId, Object peerState)
		{
			AudioCodec codec = CreateCodecCallback();
			codec.Initialize(usage, conference, link, peerId, peerState, EncodingName, ClockRate, Channels);
			return (codec);
		}

		public override String ToString()
		{
			return (Key);
		}
	}
}
