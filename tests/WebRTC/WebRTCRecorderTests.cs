/*
 * Writes short recordings with the IVF, Ogg Opus and Matroska writers into unique temporary files,
 * then parses the bytes back with minimal in-test readers. Vp8KeyFrameCodec supplies deterministic
 * VP8 key frames whose size is known, so frame sizes and payloads can be checked exactly. WalkEbml
 * and ReadVint form the EBML reader used for the Matroska files. Each test deletes its files in a
 * finally block, and the last two tests check what Open returns when reopening or when the path
 * already exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VALMEBEX.IceLink;
using VALMEBEX.IceLink.WebRTC;
using Xunit;

namespace VALMEBEX.Tests.WebRTC
{
	public class WebRTCRecorderTests
	{
		/// <summary>
		/// Test-made VP8 "encoder": every frame becomes a key frame header (RFC 6386 9.1) with the
		/// frame's size, followed by one byte per pixel row.
		/// </summary>
		private class Vp8KeyFrameCodec : VideoCodec
		{
			/// <summary>
			/// Bytes 0-2 stay zero, and a zero frame-type bit marks a key frame; bytes 3-5 are the
			/// start code, and 6-9 hold width and height in little-endian order. Length is 10 plus
			/// the height, so a 240-row frame gives 250 bytes.
			/// </summary>
			public override byte[] Encode(VideoBuffer frame)
			{
				byte[] data = new byte[10 + frame.Height];
				data[3] = 0x9d; data[4] = 0x01; data[5] = 0x2a;
				data[6] = (byte)frame.Width; data[7] = (byte)(frame.Width >> 8);
				data[8] = (byte)frame.Height; data[9] = (byte)(frame.Height >> 8);
				return data;
			}
			/// <summary>
			/// The tests only call Encode; the other overrides return empty results.
			/// </summary>
			public override VideoBuffer Decode(byte[] encodedFrame) { return null; }
			public override bool DecoderNeedsKeyFrame() { return false; }
			public override RTPPacket[] Packetize(byte[] encodedFrame) { return null; }
			public override byte[] Depacketize(RTPPacket packet) { return null; }
			public override void ProcessRTCP(RTCPPacket[] packets) { }
			public override void Destroy() { }
		}

		private static string TempPath(string extension)
		{
			// The "N" format gives 32 hex digits with no hyphens, so each call yields a fresh file
			// name.
			return Path.Combine(Path.GetTempPath(), "webrtc-recorder-" + Guid.NewGuid().ToString("N") + extension);
		}

		[Fact]
		public void IvfVideoRenderProviderWritesAParsableFile()
		{
			string path = TempPath(".ivf");
			Vp8KeyFrameCodec codec = new Vp8KeyFrameCodec();
			codec.Initialize(CodecUsage.Encoder, null, null, null, null, VideoStream.Vp8EncodingName, 90000);
			IvfVideoRenderProvider provider = new IvfVideoRenderProvider(path, codec);
			provider.Initialize(null);
			for (int i = 0; i < 3; i++)
			{
				// Timestamps 0, 3000 and 6000, which the frame headers must carry unchanged.
				provider.Render(new VideoBuffer(320, 240, new VideoPlane(new byte[320 * 240 * 3]), VideoFormat.RGB) { PresentationTimestamp = i * 3000 });
			}
			// The file is read only after Destroy, which the test relies on to have completed and
			// closed it.
			provider.Destroy();
			try
			{
				byte[] file = System.IO.File.ReadAllBytes(path);
				// The IVF header has "DKIF" at 0, header length at 6, FourCC at 8, width and
				// height at 12 and 14, the time base rate at 16 and the frame count at 24.
				Assert.Equal("DKIF", System.Text.Encoding.ASCII.GetString(file, 0, 4));
				Assert.Equal(32, BitConverter.ToUInt16(file, 6));
				Assert.Equal("VP80", System.Text.Encoding.ASCII.GetString(file, 8, 4));
				Assert.Equal(320, BitConverter.ToUInt16(file, 12));
				Assert.Equal(240, BitConverter.ToUInt16(file, 14));
				Assert.Equal(90000, BitConverter.ToInt32(file, 16));
				Assert.Equal(3, BitConverter.ToInt32(file, 24));
				int offset = 32;
				for (int i = 0; i < 3; i++)
				{
					// Each frame has a 12-byte header, a 4-byte size then an 8-byte timestamp,
					// followed by the frame bytes.
					int size = BitConverter.ToInt32(file, offset);
					Assert.Equal(250, size);
					Assert.Equal(i * 3000L, BitConverter.ToInt64(file, offset + 4));
					Assert.Equal(320, Vp8Padep.GetWidth(new ArraySegment<byte>(file, offset + 12, size).ToArray()));
					offset += 12 + size;
				}
				// The last frame must end exactly at the end of the file, with no trailing bytes.
				Assert.Equal(file.Length, offset);
			}
			finally
			{
				System.IO.File.Delete(path);
			}
		}

		[Fact]
		public void OggAudioRecorderWritesParsablePages()
		{
			string path = TempPath(".ogg");
			OggAudioRecorder recorder = new OggAudioRecorder(path, AudioStream.OpusEncodingName, 48000, 2);
			recorder.Open();
			// Opus TOC 0xFC: configuration 31 (20 ms CELT), one frame.
			byte[] packet = new byte[] { 0xFC, 1, 2, 3, 4, 5 };
			for (int i = 0; i < 3; i++)
			{
				Assert.True(recorder.Write(packet));
			}
			recorder.Close();
			try
			{
				byte[] file = System.IO.File.ReadAllBytes(path);
				List<byte[]> payloads = new List<byte[]>();
				List<long> granules = new List<long>();
				int offset = 0;
				// Ogg page layout: "OggS" at 0, granule position at 6, page sequence number at 18,
				// segment count at 26 and the lacing table from 27. The payload length is the sum
				// of the lacing values, read here as one packet per page.
				while (offset < file.Length)
				{
					Assert.Equal("OggS", System.Text.Encoding.ASCII.GetString(file, offset, 4));
					granules.Add(BitConverter.ToInt64(file, offset + 6));
					// The sequence number equals the page index, so pages are numbered from 0 with
					// no gaps.
					Assert.Equal(payloads.Count, BitConverter.ToInt32(file, offset + 18));
					int segments = file[offset + 26];
					int length = 0;
					for (int s = 0; s < segments; s++)
					{
						length += file[offset + 27 + s];
					}
					payloads.Add(new ArraySegment<byte>(file, offset + 27 + segments, length).ToArray());
					offset += 27 + segments + length;
				}
				Assert.Equal(offset, file.Length);
				// Five pages: OpusHead, OpusTags, then one page for each of the three audio
				// packets.
				Assert.Equal(5, payloads.Count);
				Assert.Equal("OpusHead", System.Text.Encoding.ASCII.GetString(payloads[0], 0, 8));
				// Byte 9 of OpusHead is the channel count given to the recorder.
				Assert.Equal(2, payloads[0][9]);
				Assert.Equal("OpusTags", System.Text.Encoding.ASCII.GetString(payloads[1], 0, 8));
				Assert.Equal(packet, payloads[4]);
				// Header pages carry granule 0; each 20 ms packet at 48 kHz adds 960 samples, so
				// the pages end at 960, 1920 and 2880.
				Assert.Equal(new long[] { 0, 0, 960, 1920, 2880 }, granules.ToArray());
			}
			finally
			{
				System.IO.File.Delete(path);
			}
		}

		/// <summary>
		/// Walks EBML elements, descending into the master elements of a recording, and collects
		/// the SimpleBlocks.
		/// </summary>
		private static void WalkEbml(byte[] data, int offset, int end, List<byte[]> blocks, List<long> ids)
		{
			// IDs of the elements to descend into; any other element is skipped whole by its size.
			long[] masters = new long[] { 0x18538067, 0x1F43B675, 0x1654AE6B, 0xAE, 0xE0, 0xE1 };
			while (offset < end)
			{
				// IDs keep their length marker bits, while sizes have the marker stripped.
				long id = ReadVint(data, ref offset, false);
				long size = ReadVint(data, ref offset, true);
				ids.Add(id);
				if (Array.IndexOf(masters, id) >= 0)
				{
					// The child range ends at offset+size; offset is passed by value, so the loop
					// below still steps over the whole element.
					WalkEbml(data, offset, (int)(offset + size), blocks, ids);
				}
				else if (id == 0xA3)
				{
					blocks.Add(new ArraySegment<byte>(data, offset, (int)size).ToArray());
				}
				offset += (int)size;
			}
		}

		/// <summary>
		/// length is the position of the first set bit in the first byte. For example, 0x81 gives
		/// length 1 and, stripped, value 1; 0x1A 0x45 0xDF 0xA3 gives length 4 and, unstripped,
		/// 0x1A45DFA3.
		/// </summary>
		private static long ReadVint(byte[] data, ref int offset, bool stripMarker)
		{
			int length = 1;
			while ((data[offset] & (0x80 >> (length - 1))) == 0)
			{
				length++;
			}
			// 0xFF >> length clears the marker bit and the zero bits before it, for example 0x81 &
			// 0x7F = 1.
			long value = stripMarker ? (data[offset] & (0xFF >> length)) : data[offset];
			for (int i = 1; i < length; i++)
			{
				value = (value << 8) | data[offset + i];
			}
			offset += length;
			return value;
		}

		[Fact]
		public void MatroskaRecordersWriteParsableFiles()
		{
			// Audio: three 20 ms frames that the PCMU codec produced.
			string audioPath = TempPath(".mka");
			MatroskaAudioRecorder audio = new MatroskaAudioRecorder(audioPath, AudioStream.PcmuEncodingName, 8000, 1);
			audio.Open();
			byte[] frame = new PcmuCodec().Encode(new AudioBuffer(new byte[320]));
			for (int i = 0; i < 3; i++)
			{
				Assert.True(audio.Write(frame));
			}
			audio.Close();

			// Video: three VP8 key frames.
			string videoPath = TempPath(".mkv");
			MatroskaVideoRecorder video = new MatroskaVideoRecorder(videoPath, VideoStream.Vp8EncodingName);
			video.Open();
			Vp8KeyFrameCodec codec = new Vp8KeyFrameCodec();
			// The empty plane is enough, since Encode reads only width and height; the frame is 10
			// + 48 = 58 bytes.
			byte[] keyFrame = codec.Encode(new VideoBuffer(64, 48, new VideoPlane(new byte[0]), VideoFormat.RGB));
			for (int i = 0; i < 3; i++)
			{
				Assert.True(video.Write(keyFrame, 64, 48, i * 3000));
			}
			video.Close();
			try
			{
				foreach (string path in new string[] { audioPath, videoPath })
				{
					byte[] file = System.IO.File.ReadAllBytes(path);
					List<byte[]> blocks = new List<byte[]>();
					List<long> ids = new List<long>();
					WalkEbml(file, 0, file.Length, blocks, ids);
					// 0x1A45DFA3 is the EBML header ID, which must open the file.
					Assert.Equal(0x1A45DFA3, ids[0]);
					Assert.Contains(0x18538067L, ids);
					// Exactly three SimpleBlocks must be found, one for each Write.
					Assert.Equal(3, blocks.Count);
					byte[] payload = (path == audioPath) ? frame : keyFrame;
					foreach (byte[] block in blocks)
					{
						// Track number 1 (one-byte vint), 16-bit relative timecode, flags, data.
						Assert.Equal(0x81, block[0]);
						Assert.Equal(payload, new ArraySegment<byte>(block, 4, block.Length - 4).ToArray());
					}
				}
			}
			finally
			{
				System.IO.File.Delete(audioPath);
				System.IO.File.Delete(videoPath);
			}
		}

		[Fact]
		public void MatroskaSignedIntegersDecodeAsTwosComplement()
		{
			// Big-endian two's complement: 0x00 0x80 is 128 because of the leading zero, and 0xFF
			// 0x7F is -129.
			Assert.Equal(5L, MatroskaElement.ReadSignedInteger(new byte[] { 0x05 }));
			Assert.Equal(-1L, MatroskaElement.ReadSignedInteger(new byte[] { 0xFF }));
			Assert.Equal(128L, MatroskaElement.ReadSignedInteger(new byte[] { 0x00, 0x80 }));
			Assert.Equal(-129L, MatroskaElement.ReadSignedInteger(new byte[] { 0xFF, 0x7F }));
			Assert.Equal(1000L, MatroskaElement.ReadSignedInteger(new byte[] { 0, 0, 0, 0, 0, 0, 0x03, 0xE8 }));
		}

		[Fact]
		public void MatroskaAudioWritesSamplingFrequenciesAsFloats()
		{
			// The Audio ID 0xE1 is followed by size 0x8D, which is 13 with the marker stripped.
			// That covers the 0xB5 element with a 4-byte float (6 bytes) and the 0x78B5 element
			// with a 4-byte float (7 bytes).
			byte[] bytes = new MatroskaAudio() { SamplingFrequency = 48000, OutputSamplingFrequency = 44100 }.GetBytes();
			// Both rates are 4-byte EBML floats: 48000 is 0x473B8000 and 44100 is 0x472C4400.
			Assert.Equal(new byte[] { 0xE1, 0x8D, 0xB5, 0x84, 0x47, 0x3B, 0x80, 0x00, 0x78, 0xB5, 0x84, 0x47, 0x2C, 0x44, 0x00 }, bytes);
			// Skipping the two bytes of ID and size hands the constructor only the child elements.
			MatroskaAudio parsed = new MatroskaAudio(BitAssistant.SubArray(bytes, 2));
			Assert.Equal(48000L, parsed.SamplingFrequency);
			Assert.Equal(44100L, parsed.OutputSamplingFrequency);
		}

		[Fact]
		public void MatroskaRecordersRecordAgainAfterReopen()
		{
			string audioPath = TempPath(".mka");
			string videoPath = TempPath(".mkv");
			MatroskaAudioRecorder audio = new MatroskaAudioRecorder(audioPath, AudioStream.PcmuEncodingName, 8000, 1);
			MatroskaVideoRecorder video = new MatroskaVideoRecorder(videoPath, VideoStream.Vp8EncodingName);
			byte[] frame = new byte[160];
			byte[] keyFrame = new Vp8KeyFrameCodec().Encode(new VideoBuffer(64, 48, new VideoPlane(new byte[0]), VideoFormat.RGB));
			List<string> paths = new List<string>();
			try
			{
				for (int round = 0; round < 2; round++)
				{
					// Open returns the path it actually opened, which is collected for cleanup
					// since it may differ from the path passed to the constructor.
					paths.Add(audio.Open());
					paths.Add(video.Open());
					Assert.True(audio.Write(frame));
					Assert.True(video.Write(keyFrame, 64, 48, 0));
					audio.Close();
					video.Close();
				}
			}
			finally
			{
				foreach (string path in paths)
				{
					System.IO.File.Delete(path);
				}
			}
		}

		[Fact]
		public void MatroskaRecordersOpenAnExistingPathWithoutExtension()
		{
			string audioPath = TempPath(string.Empty);
			string videoPath = TempPath(string.Empty);
			// Creating the files first makes each path already exist, so Open must choose another
			// name instead of overwriting.
			System.IO.File.WriteAllBytes(audioPath, new byte[0]);
			System.IO.File.WriteAllBytes(videoPath, new byte[0]);
			MatroskaAudioRecorder audio = new MatroskaAudioRecorder(audioPath, AudioStream.PcmuEncodingName, 8000, 1);
			MatroskaVideoRecorder video = new MatroskaVideoRecorder(videoPath, VideoStream.Vp8EncodingName);
			try
			{
				// The recorder appends "-1" to the taken path, since there is no extension to
				// place it before.
				Assert.Equal(audioPath + "-1", audio.Open());
				audio.Close();
				Assert.Equal(videoPath + "-1", video.Open());
				video.Close();
			}
			finally
			{
				// Deletes both the pre-created files and the ones Open created.
				foreach (string path in new string[] { audioPath, audioPath + "-1", videoPath, videoPath + "-1" })
				{
					System.IO.File.Delete(path);
				}
			}
		}
	}
}
