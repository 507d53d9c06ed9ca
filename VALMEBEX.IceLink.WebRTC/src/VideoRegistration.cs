/*
 * Describes one video codec choice; CreateCodec calls the factory callback and initializes the
 * result with the inherited encoding name and clock rate.
 */
using System;

namespace VALMEBEX.IceLink.WebRTC
{
	internal class VideoRegistration : Registration
	{
		public VideoRegistration()
			: base()
		{
		}

        public EmptyFunction<VideoCodec> CreateCodecCallback
        {
            get;
            set;
        }

        public String EncodingParameters
		{
			get
			{
				return (null);
			}
		}

		public String Key
		{
			get
			{
				// Built by VideoCodec.CreateKey, so "vp8" at 90000 becomes "VP8:90000".
				return (VideoCodec.CreateKey(EncodingName, ClockRate));
			}
		}

		public VideoCodec CreateCodec(CodecUsage usage, Conference conference, Link link, String peerId, Object peerState)
		{
			VideoCodec codec = CreateCodecCallback();
			codec.Initialize(usage, conference, link, peerId, peerState, EncodingName, ClockRate);
			return (codec);
		}

		public override String ToString()
		{
			return (Key);
		}
	}
}
