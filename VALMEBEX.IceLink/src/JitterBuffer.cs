using System;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Reorders incoming RTP packets by sequence number, holds at most MaxDepth of them, and drops
    /// any that arrive after their slot has been played.
    /// </summary>
    internal class JitterBuffer
    {
        private PriorityQueue<JitterBufferPacket> Queue;
        private int Empty;
        private bool OneLeft;
        /// <summary>
        /// -1 means nothing has been removed yet, so the next packet is accepted with any sequence
        /// number.
        /// </summary>
        private int LastSequenceNumber = -1;

        public JitterBuffer(int maxDepth)
        {
            MaxDepth = maxDepth;
            Name = "unknown";
            Queue = new PriorityQueue<JitterBufferPacket>(ComparePackets);
        }

        /// <summary>
        /// The name of the buffer.
        /// </summary>
        public string Name
        {
            get;
            set;
        }

        /// <summary>
        /// The maximum size of the buffer.
        /// </summary>
        public int MaxDepth
        {
            get;
            private set;
        }

        public bool AddPacket(JitterBufferPacket packet)
        {
            if (LastSequenceNumber >= 0)
            {
                int earliestSequenceNumber = packet.Packet.SequenceNumber;
                int delta = JitterBuffer.GetSequenceNumberDelta(earliestSequenceNumber, LastSequenceNumber);
                // Anything at or before the last removed number is refused; for example, with last
                // 65535, packet 0 gives delta 1 and is accepted.
                if (delta <= 0)
                {
                    Log.DebugFormat("Jitter buffer ({0}) added too late.", new string[] { Name });
                    return false;
                }
            }

            if (Queue.Exists(packet))
            {
                Log.DebugFormat("Jitter buffer ({0}) added duplicate.", new string[] { Name });
                // Duplicates report true so callers do not treat them as late.
                return true;
            }

            if (Queue.Count >= MaxDepth)
            {
                // When the buffer is full, the head is forced out first, which can return null and
                // keep the new packet waiting.
                RemovePacket();
            }

            Queue.Enqueue(packet);

            return true;
        }

        public JitterBufferPacket RemovePacket()
        {
            JitterBufferPacket topPacket = Queue.Peek();

            bool remove = true;
            if (topPacket == null)
            {
                // Counts consecutive null removals; once there are more than MaxDepth of them,
                // sequence tracking resets and any next packet is accepted.
                Empty++;
                if (Empty > MaxDepth)
                {
                    LastSequenceNumber = -1;
                }
                return null;
            }
            else
            {
                Empty = 0;
                // Wraps at 16 bits, so the packet expected after 65535 is 0.
                int expectedSequenceNumber = (LastSequenceNumber + 1) & 0xFFFF;
                int topSequenceNumber = topPacket.Packet.SequenceNumber;

                // If this is the first packet ever pulled off the buffer, it is allowed to start whereever.
                if (LastSequenceNumber >= 0)
                {
                    // If the top packet is out of sequence and it is the only one queued, hold it back once
                    // so the missing packet has a chance to arrive, then remove it anyway so playback can recover.
                    if (topSequenceNumber != expectedSequenceNumber && Queue.Count <= 1)
                    {
                        if (OneLeft)
                        {
                            OneLeft = false;
                        }
                        else
                        {
                            // First out-of-sequence removal with one packet queued holds it back;
                            // the next call releases it.
                            remove = false;
                        }
                    }
                }

                // Set LastSequenceNumber and return the packet.
                if (remove)
                {
                    LastSequenceNumber = topSequenceNumber;
                    return Queue.Dequeue();
                }
                else
                {
                    OneLeft = true;
                    return null;
                }
            }
        }

        #region Comparing

        // -1 if packet1 goes before packet2
        // 0 if they are the same
        // 1 if packet2 goes before packet1
        internal static CompareResult ComparePackets(JitterBufferPacket packet1, JitterBufferPacket packet2)
        {
            // A null packet sorts first.
            if (packet1 == null) return CompareResult.Negative;
            if (packet2 == null) return CompareResult.Positive;

            int sequenceNumber1 = packet1.Packet.SequenceNumber;
            int sequenceNumber2 = packet2.Packet.SequenceNumber;
            
            // Compares with 16-bit wraparound, so packet 65535 sorts before 0.
            int delta = JitterBuffer.GetSequenceNumberDelta(sequenceNumber1, sequenceNumber2);
            if (delta < 0)
            {
                return CompareResult.Negative;
            }
            else if (delta > 0)
            {
                return CompareResult.Positive;
            }
            else
            {
                return CompareResult.Equal;
            }
        }

        #endregion

        #region Sequence Numbers

        /// <summary>
        /// Signed distance between 16-bit sequence numbers; for example, 2 minus 65534 gives
        /// -65532, which adds 65536 to become 4.
        /// </summary>
        internal static int GetSequenceNumberDelta(int sequenceNumber, int lastSequenceNumber)
        {
            int delta = sequenceNumber - lastSequenceNumber;
            if (delta < -32768)
            {
                delta += 65536;
            }
            else if (delta > 32768)
            {
                delta -= 65536;
            }
            return delta;
        }

        #endregion
    }
}
