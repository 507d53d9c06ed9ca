using System;
using System.Linq;

namespace VALMEBEX.IceLink
{
	/// <summary>
	/// RTCP feedback control frame.
	/// </summary>
	public class GenericNackControlFrame : RtpControlFrame
	{
		/// <summary>
		/// Gets the registered feedback message type.
		/// </summary>
		public static int RegisteredFeedbackMessageType
		{
			get
			{
				return 1;
			}
		}

		/// <summary>
		/// The nack. Setting this property zero's out the existing array of nacks in the feedback control information.
		/// </summary>
		public GenericNack GenericNack
		{
			get
			{
				// The first nack, or the default value when the array is null or empty.
				return Utility.FirstOrDefault<GenericNack>(GenericNacks);
			}
			private set
			{
				GenericNacks = value == null ? null : new GenericNack[] { value };
			}
		}

		private GenericNack[] _GenericNacks;

		/// <summary>
		/// The nacks. Setting this property zero's out the existing array of nacks in the feedback control information.
		/// </summary>
		public GenericNack[] GenericNacks
		{
			get
			{
				return _GenericNacks;
			}
			private set
			{
				if (value == null)
				{
					_GenericNacks = null;
					return;
				}

				_GenericNacks = new GenericNack[value.Length];

				// Nacks sit right after the fixed header and the feedback payload header, one
				// fixed-length slot each.
				int offset = MediaControlFrame.FixedHeaderLength + FeedbackControlFrame.FixedPayloadHeaderLength;
				int nackLength = GenericNack.FixedPayloadLength;
				for (int i = 0; i < value.Length; i++)
				{
					var subset = DataBuffer.Subset(offset, nackLength);
					_GenericNacks[i] = new GenericNack(subset);

					// Copies each given nack into this frame's buffer, so the stored nacks are
					// views on this frame, not the objects passed in.
					subset.Write(value[i].DataBuffer, 0);
					offset += nackLength;
				}
			}
		}

		/// <summary>
		/// A generic NACK message control frame.
		/// </summary>
		public GenericNackControlFrame() : base(RegisteredFeedbackMessageType)
		{
		}

		/// <summary>
		/// A generic NACK message control frame.
		/// </summary>
		public GenericNackControlFrame(DataBuffer buffer)
			: base(RegisteredFeedbackMessageType, buffer)
		{
			// Shorter buffers are rejected before any field is read.
			if (buffer.Length < MediaControlFrame.FixedHeaderLength + FeedbackControlFrame.FixedPayloadHeaderLength)
			{
				throw new Exception("DataBuffer must be at least " + (MediaControlFrame.FixedHeaderLength + FeedbackControlFrame.FixedPayloadHeaderLength) + " bytes for a GenericNackControlFrame.");
			}

			var fci = FeedbackControlInformation;
			if (fci != null)
			{
				int offset = FeedbackControlInformationOffset;
				// Integer division, so trailing bytes too few for a whole nack are ignored.
				int nackCount = fci.Length / GenericNack.FixedPayloadLength;
				var nacks = new GenericNack[nackCount];
				for (int i = 0; i < nackCount; i++)
				{
					nacks[i] = new GenericNack(DataBuffer.Subset(offset, GenericNack.FixedPayloadLength));
					offset += GenericNack.FixedPayloadLength;
				}
				GenericNacks = nacks;
			}
		}

		/// <summary>
		/// A generic NACK message control frame.
		/// </summary>
		public GenericNackControlFrame(GenericNack nack) : this(DataBuffer.Allocate(MediaControlFrame.FixedHeaderLength + FeedbackControlFrame.FixedPayloadHeaderLength + GenericNack.FixedPayloadLength))
		{
			GenericNack = nack;
			// The payload length covers the feedback header and one nack, so the frame length
			// matches the buffer.
			PayloadLengthWithPadding = FeedbackControlFrame.FixedPayloadHeaderLength + GenericNack.FixedPayloadLength;
		}

		/// <summary>
		/// A generic NACK message control frame.
		/// </summary>
		public GenericNackControlFrame(GenericNack[] nacks) : this(DataBuffer.Allocate(MediaControlFrame.FixedHeaderLength + FeedbackControlFrame.FixedPayloadHeaderLength + (nacks.Length * GenericNack.FixedPayloadLength)))
		{
			GenericNacks = nacks;
			// For example, three nacks add three times the fixed nack length to the feedback
			// header length.
			PayloadLengthWithPadding = FeedbackControlFrame.FixedPayloadHeaderLength + (nacks.Length * GenericNack.FixedPayloadLength);
		}
	}
}
