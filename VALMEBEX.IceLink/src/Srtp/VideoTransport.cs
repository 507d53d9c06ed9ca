/*
 * Specializes the SRTP transport for video: each decrypted RTP payload becomes a VideoFrame whose
 * buffer is a PacketizedVideoBuffer that keeps the RTP header when the format is packetized, or a
 * plain VideoBuffer otherwise.
 */
using System.Collections.Generic; using System.Linq; using System.Text; using System.Security.Cryptography; using System.Threading;
namespace VALMEBEX.IceLink.Srtp {
	internal class VideoTransport : Transport<VideoFrame, VideoBuffer, VideoBufferCollection, VideoFormat, VideoFormatCollection> {
		public VideoTransport(object lockObject, VALMEBEX.IceLink.Transport rtpTransport, VALMEBEX.IceLink.Transport rtcpTransport) : base (lockObject, rtpTransport, rtcpTransport) {
		}
		public override VideoFrame DoCreateFrame(RtpPacketHeader header, DataBuffer payload, VideoFormat format) {
			return new VideoFrame((format.IsPacketized) ? (VideoBuffer)new PacketizedVideoBuffer(-1, -1, payload, format, header) : new VideoBuffer(-1, -1, payload, format));
		}
	}
}
