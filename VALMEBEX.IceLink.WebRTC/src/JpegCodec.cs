/*
 * Sends each video frame as a standalone JPEG. Encode turns the buffer into a bitmap and saves it
 * at quality 50, and Decode loads the bytes back into a 24-bit RGB buffer. Packetizing is handed
 * to the JPEG packetizer along with the codec's clock rate.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace VALMEBEX.IceLink.WebRTC {
	public class JpegCodec : VideoCodec {
		private JpegPadep Padep;

		private ImageCodecInfo EncoderInfo;
		private EncoderParameters EncoderParameters;

		public JpegCodec() {
			Padep = new JpegPadep();

			// If no installed encoder reports the JPEG format GUID, EncoderParameters stays null
			// and Encode falls back to a plain JPEG save with no quality setting.
			EncoderInfo = GetJpegEncoder();
			if (EncoderInfo != null) {
				EncoderParameters = new EncoderParameters(1);
				EncoderParameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 50L);
			}
		}

		private ImageCodecInfo GetJpegEncoder() {
			foreach (ImageCodecInfo enc in ImageCodecInfo.GetImageEncoders()) {
				if (enc.FormatID == ImageFormat.Jpeg.Guid) {
					return enc;
				}
			}
			return null;
		}

		public override byte[] Encode(VideoBuffer frame) {
			using (Bitmap bitmap = ImageUtility.BufferToBitmap(frame)) {
				using (MemoryStream memStream = new MemoryStream()) {
					if (EncoderInfo == null) {
						bitmap.Save(memStream, ImageFormat.Jpeg);
					}
					else {
						bitmap.Save(memStream, EncoderInfo, EncoderParameters);
					}
					return memStream.ToArray();
				}
			}
		}

		public override VideoBuffer Decode(byte[] encodedFrame) {
			using (MemoryStream memStream = new MemoryStream(encodedFrame)) {
				// The bitmap copy is made while the stream is still open, since an image from
				// FromStream needs its stream for its whole lifetime.
				using (Image image = Image.FromStream(memStream))
				using (Bitmap bitmap = new Bitmap(image)) {
					return ImageUtility.BitmapToBuffer(bitmap);
				}
			}
		}

		/// <summary>
		/// Each encoded frame is a complete JPEG that decodes on its own.
		/// </summary>
		public override bool DecoderNeedsKeyFrame() {
			return false;
		}

		public override RTPPacket[] Packetize(byte[] encodedFrame) {
			return Padep.Packetize(encodedFrame, ClockRate);
		}

		public override byte[] Depacketize(RTPPacket packet) {
			return Padep.Depacketize(packet);
		}

		public override void ProcessRTCP(RTCPPacket[] packets) {
			return;
		}

		public override void Destroy() {
			return;
		}
	}
}
