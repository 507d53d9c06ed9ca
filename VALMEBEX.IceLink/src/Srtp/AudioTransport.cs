using System.Collections.Generic; using System.Linq; using System.Text; using System.Security.Cryptography; using System.Threading;
namespace VALMEBEX.IceLink.Srtp {
	/// <summary>
	/// Audio specialization of the SRTP transport; the only media-specific step is wrapping a
	/// decrypted payload in an audio frame.
	/// </summary>
	internal class AudioTransport : Transport<AudioFrame, AudioBuffer, AudioBufferCollection, AudioFormat, AudioFormatCollection> {
		public AudioTransport(object lockObject, VALMEBEX.IceLink.Transport rtpTransport, VALMEBEX.IceLink.Transport rtcpTransport) : base (lockObject, rtpTransport, rtcpTransport) {
		}
		public override AudioFrame DoCreateFrame(RtpPacketHeader header, DataBuffer payload, AudioFormat format) {
			//SRTP is always big endian. If the format is supposed to be little
			//endian, the samples will need to be swapped at a higher layer. In
			//the case of Opus, we don't need to do anything.
			payload.LittleEndian = false;
			AudioBuffer buffer = (format.IsPacketized) ? new PacketizedAudioBuffer(payload, format, header) : new AudioBuffer(payload, format);
			// The -1 passed here is an unset placeholder; the base GenerateFrame fills in the
			// timestamps and sequence numbers after this returns.
			return new AudioFrame(-1, buffer);
		}
	}
}
