using System;


namespace VALMEBEX.IceLink.WebRTC
{
#pragma warning disable
    /// <summary>
    /// 
    /// </summary>
    public class FecRedPacket
    {
        /// <summary>
        /// Set by CreateHeader to the RTP header length plus the one-byte RED header. AssignPayload
        /// writes its payload starting at this offset.
        /// </summary>
        private int HeaderLength;

        /// <summary>
        /// Initializes a new instance of the <see cref="FecRedPacket" /> class.
        /// </summary>
        /// <param name="length">Parameter descriptions are not available.</param>
        public FecRedPacket(int length)
        {
            Data = new byte[length];
            Length = length;
            HeaderLength = 0;
        }

        /// <summary>
        /// 
        /// </summary>
        public static int REDForFECHeaderLength
        {
            get
            {
                return 1;
            }
        }

        /// <summary>
        /// 
        /// </summary>
        public static int MaxExcessOverhead
        {
            get
            {
                return 50;  // Max bytes overhead per RTP packet.
            }
        }

        /// <summary>
        /// 
        /// </summary>
        public static int MinimumMediaPackets
        {
            get
            {
                return 4;
            }
        }

        /// <summary>
        /// 
        /// </summary>
        public static int HighProtectionThreshold
        {
            get
            { // Number of packets above which to start high protection.
                return 80;
            }
        }

        /// <summary>
        /// Gets the Data.
        /// </summary>
        public byte[] Data { get; private set; }

        /// <summary>
        /// Gets the Length.
        /// </summary>
        public int Length { get; private set; }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="rtpHeader">Parameter descriptions are not available.</param>
        /// <param name="headerLength">Parameter descriptions are not available.</param>
        /// <param name="redPayloadType">Parameter descriptions are not available.</param>
        /// <param name="payloadType">Parameter descriptions are not available.</param>
        public void CreateHeader(byte[] rtpHeader, int headerLength, int redPayloadType, int payloadType)
        {
            // The RTP header and one RED byte must both fit inside Length, or the write at
            // Data[headerLength] would go past the end.
            if (headerLength + REDForFECHeaderLength > Length)
            {
                throw new Exception("Header length exceeds available length.");
            }

            BitAssistant.Copy(rtpHeader, 0, Data, 0, headerLength);
            // Replace payload type.
            Data[1] &= 0x80;  // Zero bottom 7 bits (payload type).
            // Adding works in place of OR only because the low 7 bits were just cleared. A
            // redPayloadType above 127 would overflow into the marker bit.
            Data[1] = (byte)(Data[1] + redPayloadType);
            // Add RED header
            Data[headerLength] = (byte)payloadType;
            HeaderLength = headerLength + REDForFECHeaderLength;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="sequenceNumber">Parameter descriptions are not available.</param>
        public void SetSequenceNumber(int sequenceNumber)
        {
            // RTP sequence numbers are 16 bits, so any value outside 0 to 65535 is rejected rather
            // than truncated.
            if (sequenceNumber < 0 || sequenceNumber > 65535)
            {
                throw new Exception("Sequence number out of range.");
            }

            NetworkBuffer.WriteData16(sequenceNumber, Data, 2);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="payload">Parameter descriptions are not available.</param>
        /// <param name="offset">Parameter descriptions are not available.</param>
        /// <param name="length">Parameter descriptions are not available.</param>
        public void AssignPayload(byte[] payload, int offset, int length)
        {
            // The payload is placed after the header, so CreateHeader must run first. Otherwise
            // HeaderLength is 0 and the payload overwrites the header.
            if (HeaderLength + length > Length)
            {
                throw new Exception("Payload length exceeds allowed length.");
            }

            BitAssistant.Copy(payload, offset, Data, HeaderLength, length);
        }

        /// <summary>
        /// 
        /// </summary>
        public void ClearMarkerBit()
        {
            Data[1] &= 0x7F;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="rtpPayload">Parameter descriptions are not available.</param>
        /// <param name="payloadType1">Parameter descriptions are not available.</param>
        /// <param name="payloadType1Offset">Parameter descriptions are not available.</param>
        /// <param name="payloadType2">Parameter descriptions are not available.</param>
        /// <param name="payloadType2Offset">Parameter descriptions are not available.</param>
        public static void GetPayloadTypes(byte[] rtpPayload, out int payloadType1, out int payloadType1Offset, out int payloadType2, out int payloadType2Offset)
        {
            // A value of -1 means not present. It is returned for an empty payload, and for the
            // second block when there is no valid second block.
            payloadType1 = -1;
            payloadType2 = -1;
            payloadType1Offset = -1;
            payloadType2Offset = -1;

            if (rtpPayload.Length > 0)
            {
                // Get payload type for first or only block.
                payloadType1Offset = 0;
                payloadType1 = BitAssistant.CastInteger(rtpPayload[payloadType1Offset]) & 0x7F;

                int blockLength = 0;
                // Check RED for more than one block.  Max 2 (hard-coded here) per RFC2198.
                if ((BitAssistant.CastInteger(rtpPayload[payloadType1Offset]) & 0x80) > 0 && rtpPayload.Length > 3)
                {
                    // Four-byte RED header of the primary block.
                    // [F bit|RED payload type|Timestamp offset|block length]

                    // Get the block length with [00000011] bitmask into the first byte.
                    blockLength = ((3 & BitAssistant.CastInteger(rtpPayload[2])) << 8) + rtpPayload[3];

                    // The one-byte header of the second block follows the four-byte header.
                    payloadType2Offset = 4;

                    // Check that the second block lies within the payload.
                    if (blockLength > 0 && rtpPayload.Length >= payloadType2Offset + 1 + blockLength)
                    {
                        // Mask with [01111111] to get the payload type of the second block.
                        payloadType2 = BitAssistant.CastInteger(rtpPayload[payloadType2Offset]) & 0x7F;
                    }
                }
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="rtpPayload">Parameter descriptions are not available.</param>
        /// <param name="sourceMediaPayloadType">Parameter descriptions are not available.</param>
        /// <param name="targetMediaPayloadType">Parameter descriptions are not available.</param>
        /// <param name="sourceFecPayloadType">Parameter descriptions are not available.</param>
        /// <param name="targetFecPayloadType">Parameter descriptions are not available.</param>
        public static void ReplacePayloadTypes(byte[] rtpPayload, int sourceMediaPayloadType, int targetMediaPayloadType, int sourceFecPayloadType, int targetFecPayloadType)
        {
            int payloadType1;
            int payloadType2;
            int payloadType1Offset;
            int payloadType2Offset;

            GetPayloadTypes(rtpPayload, out payloadType1, out payloadType1Offset, out payloadType2, out payloadType2Offset);

            if (payloadType1 > -1)
            {
                // Zero payload type while preserving "more block" 8th bit.
                rtpPayload[payloadType1Offset] &= 0x80;
                if (payloadType1 == sourceMediaPayloadType)
                {
                    rtpPayload[payloadType1Offset] |= (byte)targetMediaPayloadType;
                }
                else if (payloadType1 == sourceFecPayloadType)
                {
                    rtpPayload[payloadType1Offset] |= (byte)targetFecPayloadType;
                }
            }

            if (payloadType2 > -1)
            {
                // Zero payload type while preserving "more block" 8th bit.
                rtpPayload[payloadType2Offset] &= 0x80;
                if (payloadType2 == sourceMediaPayloadType)
                {
                    rtpPayload[payloadType2Offset] |= (byte)targetMediaPayloadType;
                }
                else if (payloadType2 == sourceFecPayloadType)
                {
                    rtpPayload[payloadType2Offset] |= (byte)targetFecPayloadType;
                }
            }
        }
    }
#pragma warning restore
}
