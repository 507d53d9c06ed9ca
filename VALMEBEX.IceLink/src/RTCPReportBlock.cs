using System;

namespace VALMEBEX.IceLink
{
	/// <summary>
	/// A reception report block of a sender or receiver report. Fields left at -1 are filled in by
	/// the media stream before the report is sent.
	/// </summary>
	/// <remarks>
	/// See <a href="https://tools.ietf.org/html/rfc3550#section-6.4.1">RFC 3550 Section 6.4.1</a> for more information.
	/// </remarks>
	public class RTCPReportBlock
	{
		/// <summary>
		/// Constructor.
		/// </summary>
		public RTCPReportBlock()
		{
			FractionLost = -1;
			CumulativeNumberOfPacketsLost = -1;
			ExtendedHighestSequenceNumberReceived = -1;
			InterarrivalJitter = -1;
			LastSenderReportTimestamp = -1;
			DelaySinceLastSenderReport = -1;
		}

		/// <summary>
		/// Gets the length of a report block in bytes.
		/// </summary>
		public static int Length
		{
			get { return 24; }
		}

		/// <summary>
		/// Get or set the synchronization source this block reports on.
		/// </summary>
		public long SynchronizationSource { get; set; }

		/// <summary>
		/// Get or set the fraction lost, in 256ths.
		/// </summary>
		public short FractionLost { get; set; }

		/// <summary>
		/// Get the fraction lost as a value from 0 to 1.
		/// </summary>
		public double PercentLost
		{
			get { return (FractionLost < 0) ? 0 : FractionLost / 256.0; }
		}

		/// <summary>
		/// Get or set the cumulative number of packets lost (24 bits, signed).
		/// </summary>
		public int CumulativeNumberOfPacketsLost { get; set; }

		/// <summary>
		/// Get or set the extended highest sequence number received.
		/// </summary>
		public long ExtendedHighestSequenceNumberReceived { get; set; }

		/// <summary>
		/// Get or set the interarrival jitter.
		/// </summary>
		public long InterarrivalJitter { get; set; }

		/// <summary>
		/// Get or set the middle 32 bits of the NTP timestamp of the last sender report received.
		/// </summary>
		public long LastSenderReportTimestamp { get; set; }

		/// <summary>
		/// Get or set the delay since the last sender report, in 1/65536 seconds.
		/// </summary>
		public long DelaySinceLastSenderReport { get; set; }

		/// <summary>
		/// Gets the 24 bytes of the block; unset (-1) fields are written as 0.
		/// </summary>
		/// <returns>The bytes.</returns>
		public byte[] GetBytes()
		{
			ByteCollection bytes = new ByteCollection();
			bytes.AddRange(BitAssistant.GetIntegerBytesFromLongNetwork(SynchronizationSource));
			bytes.Add((byte)Math.Max((short)0, FractionLost));
			int cumulativeNumberOfPacketsLost = Math.Max(0, CumulativeNumberOfPacketsLost);
			bytes.Add((byte)(cumulativeNumberOfPacketsLost >> 16));
			bytes.Add((byte)(cumulativeNumberOfPacketsLost >> 8));
			bytes.Add((byte)cumulativeNumberOfPacketsLost);
			bytes.AddRange(BitAssistant.GetIntegerBytesFromLongNetwork(Math.Max(0, ExtendedHighestSequenceNumberReceived)));
			bytes.AddRange(BitAssistant.GetIntegerBytesFromLongNetwork(Math.Max(0, InterarrivalJitter)));
			bytes.AddRange(BitAssistant.GetIntegerBytesFromLongNetwork(Math.Max(0, LastSenderReportTimestamp)));
			bytes.AddRange(BitAssistant.GetIntegerBytesFromLongNetwork(Math.Max(0, DelaySinceLastSenderReport)));
			return bytes.ToArray();
		}

		/// <summary>
		/// Parses a block.
		/// </summary>
		/// <param name="bytes">The bytes.</param>
		/// <param name="offset">The offset of the block.</param>
		/// <returns>The block.</returns>
		public static RTCPReportBlock ParseBytes(byte[] bytes, int offset)
		{
			// The cumulative count is a signed 24-bit value.
			int cumulativeNumberOfPacketsLost = (bytes[offset + 5] << 16) | (bytes[offset + 6] << 8) | bytes[offset + 7];
			if ((cumulativeNumberOfPacketsLost & 0x800000) != 0)
			{
				cumulativeNumberOfPacketsLost -= 0x1000000;
			}
			return new RTCPReportBlock()
			{
				SynchronizationSource = BitAssistant.ToLongFromIntegerNetwork(bytes, offset),
				FractionLost = bytes[offset + 4],
				CumulativeNumberOfPacketsLost = cumulativeNumberOfPacketsLost,
				ExtendedHighestSequenceNumberReceived = BitAssistant.ToLongFromIntegerNetwork(bytes, offset + 8),
				InterarrivalJitter = BitAssistant.ToLongFromIntegerNetwork(bytes, offset + 12),
				LastSenderReportTimestamp = BitAssistant.ToLongFromIntegerNetwork(bytes, offset + 16),
				DelaySinceLastSenderReport = BitAssistant.ToLongFromIntegerNetwork(bytes, offset + 20)
			};
		}

		/// <summary>
		/// Writes the report blocks after a header and sets the report count.
		/// </summary>
		internal static byte GetBytes(RTCPReportBlock[] reportBlocks, ByteCollection bytes)
		{
			if (reportBlocks == null)
			{
				return 0;
			}
			if (reportBlocks.Length > 31)
			{
				throw new Exception("A report cannot have more than 31 report blocks.");
			}
			foreach (RTCPReportBlock reportBlock in reportBlocks)
			{
				bytes.AddRange(reportBlock.GetBytes());
			}
			return (byte)reportBlocks.Length;
		}

		/// <summary>
		/// Reads count report blocks starting at offset (fewer if the payload ends first).
		/// </summary>
		internal static RTCPReportBlock[] ParseBytes(byte[] bytes, int offset, int count)
		{
			count = Math.Min(count, (bytes.Length - offset) / Length);
			RTCPReportBlock[] reportBlocks = new RTCPReportBlock[Math.Max(0, count)];
			for (int i = 0; i < reportBlocks.Length; i++)
			{
				reportBlocks[i] = ParseBytes(bytes, offset + i * Length);
			}
			return reportBlocks;
		}
	}
}
