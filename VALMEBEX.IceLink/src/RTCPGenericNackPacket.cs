using System.Collections.Generic;

namespace VALMEBEX.IceLink
{
	/// <summary>
	/// Transport-layer feedback message: generic NACK.
	/// </summary>
	/// <remarks>
	/// See <a href="https://tools.ietf.org/html/rfc4585#section-6.2.1">RFC 4585 Section 6.2.1</a> for more information.
	/// </remarks>
	public class RTCPGenericNackPacket : RTCPFeedbackPacket
	{
		private List<RTCPFbGenericNack> _GenericNACKs = new List<RTCPFbGenericNack>();

		/// <summary>
		/// Constructor.
		/// </summary>
		public RTCPGenericNackPacket()
			: base(FeedbackMessageTypeByte)
		{
		}

		/// <summary>
		/// Get the feedback message type byte.
		/// </summary>
		public static byte FeedbackMessageTypeByte
		{
			get
			{
				return 1;
			}
		}

		/// <summary>
		/// Get the generic NACKs.
		/// </summary>
		public RTCPFbGenericNack[] GenericNACKs
		{
			get { return _GenericNACKs.ToArray(); }
		}

		/// <summary>
		/// Add a generic NACK.
		/// </summary>
		/// <param name="genericNack">The generic NACK.</param>
		public void AddGenericNACK(RTCPFbGenericNack genericNack)
		{
			_GenericNACKs.Add(genericNack);
		}

		/// <summary>
		/// Deserialize the FCI.
		/// </summary>
		protected internal override void DeserializeFCI()
		{
			// Each FCI entry is 4 bytes: the packet ID then the bitmask, both 16 bits.
			_GenericNACKs.Clear();
			for (int index = 0; index + 4 <= base.FCIPayload.Length; index += 4)
			{
				_GenericNACKs.Add(new RTCPFbGenericNack()
				{
					PacketId = BitAssistant.ToIntegerFromShortNetwork(base.FCIPayload, index),
					BitmaskOfLostPackets = BitAssistant.ToIntegerFromShortNetwork(base.FCIPayload, index + 2)
				});
			}
		}

		/// <summary>
		/// Serialize the FCI.
		/// </summary>
		protected internal override void SerializeFCI()
		{
			ByteCollection bytes = new ByteCollection();
			foreach (RTCPFbGenericNack genericNack in _GenericNACKs)
			{
				bytes.AddRange(BitAssistant.GetShortBytesFromIntegerNetwork(genericNack.PacketId));
				bytes.AddRange(BitAssistant.GetShortBytesFromIntegerNetwork(genericNack.BitmaskOfLostPackets));
			}
			base.FCIPayload = bytes.ToArray();
		}
	}
}
