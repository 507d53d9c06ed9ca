/*
 * Wraps a DataBuffer as one RTCP-style packet whose first 4 bytes are a header: 2 version bits, a
 * padding bit, 5 further bits, an 8-bit payload type and a 16-bit length that counts 4-byte words
 * and leaves out the header. Every property reads and writes the wrapped buffer directly, so no
 * header state is kept apart from it. Parse splits a compound buffer into packets by walking these
 * length fields, and Test checks the accessors against a hand-built 12-byte buffer.
 */
namespace VALMEBEX.IceLink.Rtcp
{
    internal class Packet
    {
        private const int HeaderSize = 4;

        public DataBuffer Buffer { get; private set; }

        public int Version
        {
            get
            {
                return Buffer.Read2(0, 0);
            }
            set
            {
                Buffer.Write2(value, 0, 0);
            }
        }

        public bool Padding
        {
            get
            {
                return Buffer.Read1(0, 2);
            }
            set
            {
                Buffer.Write1(value, 0, 2);
            }
        }

        public int Byte1Last5Bits
        {
            get
            {
                return Buffer.Read5(0, 3);
            }
            set
            {
                Buffer.Write5(value, 0, 3);
            }
        }

        public int PayloadType
        {
            get
            {
                return Buffer.Read8(1);
            }
            set
            {
                Buffer.Write8(value, 1);
            }
        }

        public int PayloadLength
        {
            get
            {
                return PayloadLengthWithPadding - PaddingLength;
            }
        }

        public int PayloadLengthWithPadding
        {
            get
            {
                // The field counts 4-byte words, so a stored 3 reads as 12 bytes; the setter
                // divides with truncation, so setting 10 stores 2 and reads back as 8.
                return Buffer.Read16(2) * 4;
            }
            set
            {
                Buffer.Write16(value / 4, 2);
            }
        }

        public int PaddingLength
        {
            get
            {
                if (!Padding)
                {
                    return 0;
                }
                return Buffer.Read8(Buffer.Length - 1);
            }
            private set
            {
                Padding = value > 0;
                // Fills the last value bytes with zeros and puts the count in the final byte: on a
                // 12-byte buffer, value 5 writes 0,0,0,0,5 to bytes 7 to 11. The padding bit is
                // set only when value is above zero.
                for (var i = 0; i < value; i++)
                {
                    Buffer.Write8(BitAssistant.CastByte(i < value - 1 ? 0 : value), Buffer.Length - value + i);
                }
            }
        }

        public DataBuffer Payload
        {
            get
            {
                // The subset excludes any trailing padding, because PayloadLength subtracts it.
                return Buffer.Subset(4, PayloadLength);
            }
            set
            {
                // The value is written in place after the header and the buffer is not grown, so
                // it must fit within the payload length already declared.
                if (value.Length > PayloadLength)
                {
                    throw new System.Exception("Cannot set RTCP Payload as the value length is longer than the payload length");
                }
                Buffer.Write(value, HeaderSize);
            }
        }

        public int Length
        {
            get
            {
                return HeaderSize + PayloadLengthWithPadding;
            }
        }

        public Packet()
            : this(DataBuffer.Allocate(HeaderSize))
        {
        }

        public Packet(DataBuffer buffer)
        {
            Buffer = buffer;
            if (buffer.Length < HeaderSize)
            {
                throw new System.Exception("Invalid RTCP databuffer. Length must be at least " + HeaderSize.ToString() + " bytes.");
            }
            // Version is forced to 2 in the wrapped buffer whatever it held; Test relies on this
            // when it builds a buffer with version 1.
            Version = 2;

            // A zero length field on a longer buffer is filled in from the buffer size: a 12-byte
            // buffer gets a field of 2, so PayloadLengthWithPadding reads 8, and the padding bit
            // is cleared.
            if (PayloadLengthWithPadding == 0 && buffer.Length > HeaderSize)
            {
                PayloadLengthWithPadding = buffer.Length - HeaderSize;
                PaddingLength = 0;
            }
        }

        public static int NextLength(DataBuffer buffer, int offset)
        {
            // Returns -1 when fewer than 4 header bytes remain at offset, so Parse can tell a
            // truncated header from a real length.
            if (offset + HeaderSize > buffer.Length)
            {
                return -1;
            }
            return HeaderSize + (buffer.Read16(offset + 2) * 4);
        }

        public static Packet[] Parse(DataBuffer buffer)
        {
            if (buffer == null)
            {
                return null;
            }

            var list = new System.Collections.Generic.List<Packet>();
            var offset = 0;
            while (offset < buffer.Length)
            {
                var next = NextLength(buffer, offset);
                // A declared length that runs past the end discards the whole result, not just the
                // rest, so callers get null rather than a partial list; an empty buffer gives an
                // empty array.
                if (next < 0 || next > buffer.Length - offset)
                {
                    Log.Error("Malformed RTCP packet detected. Length indicates " + next.ToString() + " but the buffer is only " + (buffer.Length - offset).ToString());
                    return null;
                }

                list.Add(new Packet(buffer.Subset(offset, next)));
                offset += next;
            }

            return list.ToArray();
        }

        public static void Test()
        {
            {
                var pkt = new Packet();
                if (pkt.Length != HeaderSize)
                {
                    throw new System.Exception("Empty constructor test failed.");
                }
            }
            {
                var buffer = DataBuffer.Allocate(12);
                buffer.Write2(1, 0, 0);
                buffer.Write5(2, 0, 3);
                buffer.Write8(202, 1);
                buffer.Write16(3, 2);
                buffer.Write32(4294967295, 4);
                var pkt = new Packet(buffer);
                if (pkt.Version != 2)
                {
                    throw new System.Exception("RTCP Version test failed.");
                }
                if (pkt.Padding)
                {
                    throw new System.Exception("RTCP Padding test failed.");
                }
                if (pkt.Byte1Last5Bits != 2)
                {
                    throw new System.Exception("RTCP Byte1Last5Bits test failed.");
                }
                if (pkt.PayloadType != 202)
                {
                    throw new System.Exception("RTCP PayloadType test failed.");
                }
                if (pkt.PayloadLengthWithPadding != 8)
                {
                    throw new System.Exception("RTCP PayloadLengthWithPadding test failed.");
                }

                // With 0xFFFFFFFF at bytes 4 to 7 of 12 bytes, padding of 5 zeroes byte 7, so the
                // word at 4 reads 4294967040.
                pkt.PaddingLength = 5;
                if (pkt.PaddingLength != 5 || pkt.Padding != true || pkt.Buffer.Read32(4) != 4294967040)
                {
                    throw new System.Exception("RTCP PaddingLength test failed.");
                }
            }
        }
    }
}
