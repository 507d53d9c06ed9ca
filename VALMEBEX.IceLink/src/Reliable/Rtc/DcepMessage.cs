/*
 * Encodes and decodes the DCEP control messages that set up a data channel. The first payload byte
 * selects the message kind, and ParseBytes dispatches on it to the open or ack parser, returning
 * null for any other value. Channel types map to one byte: 0, 1 and 2 for the ordered types, with
 * 128 added for each unordered counterpart. Both converters throw for any value outside these six.
 */
using System;
using VALMEBEX.IceLink.Sctp;

namespace VALMEBEX.IceLink.Reliable.Rtc
{
    internal class DcepMessageType
    {
        public const int DataChannelOpen = 3;
        public const int DataChannelAck = 2;
    }

    internal abstract class DcepMessage
    {
        public abstract byte[] GetBytes();

        public int MessageType { get; protected set; }

        public static DcepMessage ParseBytes(DataBuffer buffer)
        {
            int byte0 = buffer.Read8(0);
            if (byte0 == DcepMessageType.DataChannelOpen)
            {
                return DcepDataChannelOpen.ParseBytes(buffer);
            }
            else if (byte0 == DcepMessageType.DataChannelAck)
            {
                return DcepDataChannelAck.ParseBytes(buffer);
            }
            return null;
        }

        public static ChannelType ParseChannelTypeByte(int typeByte)
        {
            if (typeByte == 0)
            {
                return ChannelType.Reliable;
            }
            else if (typeByte == 128)
            {
                return ChannelType.ReliableUnordered;
            }
            else if (typeByte == 1)
            {
                return ChannelType.PartialReliableREXMIT;
            }
            else if (typeByte == 129)
            {
                return ChannelType.PartialReliableREXMITUnordered;
            }
            else if (typeByte == 2)
            {
                return ChannelType.PartialReliableTimed;
            }
            else if (typeByte == 130)
            {
                return ChannelType.PartialReliableTimedUnordered;
            }

            // DcepDataChannelOpen.ParseBytes catches this and returns null.
            throw new Exception("Reliable Data: unknow channel type.");
        }

        public static int GetByteFromChannelType(ChannelType type)
        {
            if (type == ChannelType.Reliable)
            {
                return (0);
            }
            else if (type == ChannelType.ReliableUnordered)
            {
                return BitAssistant.CastByte(128);
            }
            else if (type == ChannelType.PartialReliableREXMIT)
            {
                return 1;
            }
            else if (type == ChannelType.PartialReliableREXMITUnordered)
            {
                return BitAssistant.CastByte(129);
            }
            else if (type == ChannelType.PartialReliableTimed)
            {
                return 2;
            }
            else if (type == ChannelType.PartialReliableTimedUnordered)
            {
                return BitAssistant.CastByte(130);
            }

            throw new Exception("Reliable Data: unknown channel type.");
        }

        /// <summary>
        /// Returns null both for an unknown first byte and for an ack, so any non-null result is an
        /// open request.
        /// </summary>
        internal static DcepDataChannelOpen TryParseAsDataChannelOpenMessage(Message msg)
        {
            DcepMessage foo = ParseBytes(msg.Payload);
            if (foo == null)
                return null;

            return (foo.MessageType == DcepMessageType.DataChannelOpen) ? (DcepDataChannelOpen)foo : null;
        }
    }
}
