namespace VALMEBEX.IceLink
{
	/// <summary>
	/// One generic NACK: a lost packet ID and a bitmask of the 16 packets after it that are also
	/// lost.
	/// </summary>
	/// <remarks>
	/// See <a href="https://tools.ietf.org/html/rfc4585#section-6.2.1">RFC 4585 Section 6.2.1</a> for more information.
	/// </remarks>
	public class RTCPFbGenericNack
	{
		private bool[] Handled = new bool[17];

		/// <summary>
		/// Constructor.
		/// </summary>
		public RTCPFbGenericNack()
		{
		}

		/// <summary>
		/// Get or set the packet ID (RTP sequence number) of the lost packet.
		/// </summary>
		public int PacketId { get; set; }

		/// <summary>
		/// Get or set the bitmask of following lost packets (bit i-1 is packet ID + i).
		/// </summary>
		public int BitmaskOfLostPackets { get; set; }

		/// <summary>
		/// Gets whether packet ID + plus (1 to 16) is lost.
		/// </summary>
		public bool GetLostPacketIdPlus(int plus)
		{
			return (BitmaskOfLostPackets & (1 << (plus - 1))) != 0;
		}

		/// <summary>
		/// Sets whether packet ID + plus (1 to 16) is lost.
		/// </summary>
		public void SetLostPacketIdPlus(int plus, bool lost)
		{
			if (lost)
			{
				BitmaskOfLostPackets |= (1 << (plus - 1));
			}
			else
			{
				BitmaskOfLostPackets &= ~(1 << (plus - 1));
			}
		}

		/// <summary>
		/// Sets whether the resend of packet ID + plus (0 to 16) was handled.
		/// </summary>
		public void SetLostPacketIdPlusHandled(int plus, bool handled)
		{
			Handled[plus] = handled;
		}
	}
}
