namespace VALMEBEX.IceLink.Rtp
{
	/// <summary>
	/// A send buffer used to cache packets that have been sent.
	/// </summary>
	internal class SendBuffer<TFrame, TBuffer, TBufferCollection, TFormat>
		where TFrame : MediaFrame<TBuffer, TBufferCollection, TFormat, TFrame>
		where TBuffer : MediaBuffer<TFormat, TBuffer>
		where TBufferCollection : MediaBufferCollection<TBuffer, TBufferCollection, TFormat>
		where TFormat : MediaFormat<TFormat>
	{
		#region Fields

		/// <summary>
		/// A ring indexed by sequence number modulo size. With size 512, sequence numbers 1000 and
		/// 1512 share slot 488, so a newer packet evicts an older one. Size must be above zero and
		/// sequence numbers non-negative.
		/// </summary>
		private PacketPair[] _RtpPacketCache;
		private object _IoLock = new object();

		#endregion

		#region Construtors

		/// <summary>
		/// Initializes a new instance of the <see cref="SendBuffer{TFrame, TBuffer, TBufferCollection, TFormat}"/> class.
		/// </summary>
		public SendBuffer(string name, int size)
		{
			Name = name;
			_RtpPacketCache = new PacketPair[size];
		}

		#endregion

		#region Properties

		/// <summary>
		/// Gets the name.
		/// </summary>
		/// <value>An string.</value>
		public string Name
		{
			get;
			private set;
		}

		/// <summary>
		/// Gets the length.
		/// </summary>
		/// <value>An int.</value>
		public int Length
		{
			get
			{
				return _RtpPacketCache.Length;
			}
		}

		#endregion

		#region Methods

		/// <summary>
		/// Write header and payload to the buffer
		/// </summary>
		/// <param name="frame">frame</param>
		/// <returns>true if successful</returns>
		public bool Write(TFrame frame)
		{
			bool success = false;
			lock (_IoLock)
			{
				// Only the last packetized buffer in the frame is cached.
				int index = frame.Buffers.Length - 1;
				DataBuffer[] dataBuffers = null;
				TBuffer packetizedBuffer = null;
				PacketPair newPacketPair = null;
				//Iterate backwards thru all buffers til we find a packetized one
				for (; dataBuffers == null && index >= 0; index--)
				{
					TBuffer buffer = frame.Buffers[index];
					if (buffer.Format.IsPacketized)
					{
						dataBuffers = buffer.DataBuffers;
						packetizedBuffer = buffer;
					}
				}
				//Save the packet (header, datapayload) to the buffer
				if (dataBuffers != null)
				{
					for (int i = 0; i < dataBuffers.Length; i++)
					{
						// The cache takes its own hold on the payload, released by Free when a
						// later packet evicts it from the slot.
						dataBuffers[i].Keep();
						// Headers from the packetized buffer are paired by position with its data buffers, so
						// it needs at least as many headers.
						newPacketPair = new PacketPair(packetizedBuffer.RtpHeaders[i], dataBuffers[i]);
						int rtpSequenceNumber = newPacketPair.Header.SequenceNumber;
						PacketPair oldPacketPair = _RtpPacketCache[rtpSequenceNumber % Length];
						//Free the old data payload stored in the index
                        if (oldPacketPair != null)
                        {
                            oldPacketPair.Payload.Free();
                        }
						//Save the new payload in the buffer instead
						_RtpPacketCache[rtpSequenceNumber % Length] = newPacketPair;
						success = true;
					}
				}
				else
				{
					success = false;
				}
			}
			return success;
		}

		/// <summary>
		/// Read the packetpair based on rtp sequence number
		/// </summary>
		/// <param name="rtpSequenceNumber">number</param>
		/// <returns> packet pair</returns>
		public PacketPair Read(int rtpSequenceNumber)
		{
			PacketPair result = null;
			lock (_IoLock)
			{
				result = _RtpPacketCache[rtpSequenceNumber % Length];
			}
			// The slot may hold a different packet that maps to the same index. Returns null
			// rather than that packet.
			if (result != null && result.Header.SequenceNumber != rtpSequenceNumber)
			{
				return null;
			}
			return result;
		}

		#endregion
	}
}
