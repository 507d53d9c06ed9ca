using System.Text;

namespace VALMEBEX.IceLink
{
	/// <summary>
	/// Goodbye (BYE) packet.
	/// </summary>
	/// <remarks>
	/// See <a href="https://tools.ietf.org/html/rfc3550#section-6.6">RFC 3550 Section 6.6</a> for more information.
	/// </remarks>
	public class RTCPByePacket : RTCPPacket
	{
		internal RTCPByePacket()
			: this(new long[0])
		{
		}

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="synchronizationAndContributingSources">The sources that are leaving.</param>
		public RTCPByePacket(long[] synchronizationAndContributingSources)
		{
			SynchronizationAndContributingSources = synchronizationAndContributingSources;
		}

		/// <summary>
		/// Get or set the sources that are leaving.
		/// </summary>
		public long[] SynchronizationAndContributingSources { get; set; }

		/// <summary>
		/// Get or set the reason for leaving, or null.
		/// </summary>
		public string ReasonForLeaving { get; set; }

		/// <summary>
		/// Deserialize.
		/// </summary>
		protected internal override void Deserialize()
		{
			// The first header byte is the source count; an optional length-prefixed reason
			// follows the sources.
			int count = System.Math.Min((int)base.FirstByte, base.Payload.Length / 4);
			SynchronizationAndContributingSources = new long[count];
			for (int i = 0; i < count; i++)
			{
				SynchronizationAndContributingSources[i] = BitAssistant.ToLongFromIntegerNetwork(base.Payload, i * 4);
			}
			int offset = count * 4;
			if (offset < base.Payload.Length)
			{
				int length = System.Math.Min((int)base.Payload[offset], base.Payload.Length - offset - 1);
				ReasonForLeaving = Encoding.UTF8.GetString(base.Payload, offset + 1, length);
			}
		}

		/// <summary>
		/// Serialize.
		/// </summary>
		protected internal override void Serialize()
		{
			ByteCollection bytes = new ByteCollection();
			long[] sources = SynchronizationAndContributingSources ?? new long[0];
			foreach (long source in sources)
			{
				bytes.AddRange(BitAssistant.GetIntegerBytesFromLongNetwork(source));
			}
			if (!string.IsNullOrEmpty(ReasonForLeaving))
			{
				byte[] reasonBytes = Encoding.UTF8.GetBytes(ReasonForLeaving);
				if (reasonBytes.Length > 255)
				{
					throw new System.Exception("Cannot serialize an RTCP goodbye reason with more than 255 bytes.");
				}
				bytes.Add((byte)reasonBytes.Length);
				bytes.AddRange(reasonBytes);
				while ((bytes.Count % 4) != 0)
				{
					bytes.Add(0);
				}
			}
			base.FirstByte = (byte)sources.Length;
			base.Payload = bytes.ToArray();
		}
	}
}
