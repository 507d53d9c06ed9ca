/*
 * Splits a buffer of DTLS records into DTLSMessage objects and renders them as readable text for
 * logging. Parse reads one record header at a given offset, copies the record bytes and payload,
 * and reports where the next record begins. ParseMultiple calls Parse repeatedly from offset zero
 * until a record no longer fits. DTLSContentType and DTLSHandshakeType hold the numeric codes that
 * Parse compares against and that ToString turns into names through their GetDisplayName methods.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace VALMEBEX.IceLink
{
    // https://tools.ietf.org/html/rfc5246#section-6.2.1

    internal class DTLSContentType
    {
        public static int ChangeCipherSpec { get { return 20; } }
        public static int Alert { get { return 21; } }
        public static int Handshake { get { return 22; } }
        public static int ApplicationData { get { return 23; } }

        /// <summary>
        /// Compares the code against each property in turn; any code other than the four listed
        /// yields "Unknown" rather than throwing.
        /// </summary>
        public static string GetDisplayName(int contentType)
        {
            if (contentType == ChangeCipherSpec)
            {
                return "ChangeCipherSpec";
            }
            else if (contentType == Alert)
            {
                return "Alert";
            }
            else if (contentType == Handshake)
            {
                return "Handshake";
            }
            else if (contentType == ApplicationData)
            {
                return "ApplicationData";
            }
            else
            {
                return "Unknown";
            }
        }
    }

    // https://tools.ietf.org/html/rfc5246#section-7.4

    internal class DTLSHandshakeType
    {
        public static int HelloRequest { get { return 0; } }
        public static int ClientHello { get { return 1; } }
        public static int ServerHello { get { return 2; } }
        public static int HelloVerifyRequest { get { return 3; } }
        public static int Certificate { get { return 11; } }
        public static int ServerKeyExchange { get { return 12; } }
        public static int CertificateRequest { get { return 13; } }
        public static int ServerHelloDone { get { return 14; } }
        public static int CertificateVerify { get { return 15; } }
        public static int ClientKeyExchange { get { return 16; } }
        public static int Finished { get { return 20; } }

        /// <summary>
        /// Works the same way for handshake message codes; any other value, including the -1 that
        /// Parse stores for non-handshake records, gives "Unknown".
        /// </summary>
        public static string GetDisplayName(int handshakeType)
        {
            if (handshakeType == HelloRequest)
            {
                return "HelloRequest";
            }
            else if (handshakeType == ClientHello)
            {
                return "ClientHello";
            }
            else if (handshakeType == ServerHello)
            {
                return "ServerHello";
            }
            else if (handshakeType == HelloVerifyRequest)
            {
                return "HelloVerifyRequest";
            }
            else if (handshakeType == Certificate)
            {
                return "Certificate";
            }
            else if (handshakeType == ServerKeyExchange)
            {
                return "ServerKeyExchange";
            }
            else if (handshakeType == CertificateRequest)
            {
                return "CertificateRequest";
            }
            else if (handshakeType == ServerHelloDone)
            {
                return "ServerHelloDone";
            }
            else if (handshakeType == CertificateVerify)
            {
                return "CertificateVerify";
            }
            else if (handshakeType == ClientKeyExchange)
            {
                return "ClientKeyExchange";
            }
            else if (handshakeType == Finished)
            {
                return "Finished";
            }
            else
            {
                return "Unknown";
            }
        }
    }

    // https://tools.ietf.org/html/rfc6347#section-4.1

    internal class DTLSMessage
    {
        /// <summary>
        /// The fixed record header is 1 byte of content type, 2 of version, 2 of epoch, 6 of
        /// sequence number and 2 of length, which makes 13.
        /// </summary>
        private const int HeaderLength = 13;

        public byte[] Raw { get; set; }
        public int ContentType { get; set; }
        public int ProtocolVersionMajor { get; set; }
        public int ProtocolVersionMinor { get; set; }
        public int Epoch { get; set; }
        public long SequenceNumber { get; set; }
        public int Length { get; set; }
        public byte[] Payload { get; set; }

        /// <summary>
        /// Of these handshake fields, Parse sets only HandshakeType.
        /// </summary>
        public int HandshakeType { get; set; }
        public int HandshakeLength { get; set; }
        public int HandshakeMessageSequence { get; set; }
        public int HandshakeFragmentOffset { get; set; }
        public int HandshakeFragmentLength { get; set; }
        public byte[] HandshakePayload { get; set; }

        /// <summary>
        /// When the buffer is too short for the header, or for the payload the header announces,
        /// this returns null and sets offsetPlus equal to offset. Otherwise offsetPlus is the index
        /// just past this record, so calls can be chained.
        /// </summary>
        public static DTLSMessage Parse(byte[] data, int offset, out int offsetPlus)
        {
            if (data.Length < (offset + HeaderLength))
            {
                // Not enough data to be considered a valid message.
                offsetPlus = offset;
                return null;
            }

            // The length field follows 1 + 2 + 2 + 6 header bytes, and it must be read before the
            // full-size check below can be made.
            var length = NetworkBuffer.FromData16(data, offset + 11 /* content_type + version + epoch + sequence_number */);
            // Example: at offset 0 with length 5, the buffer needs at least 18 bytes; with only
            // 17, the partial record is left unparsed.
            if (data.Length < (offset + HeaderLength + length))
            {
                // Not enough data to be considered a valid message.
                offsetPlus = offset;
                return null;
            }

            var msg = new DTLSMessage();
            msg.Raw = BitAssistant.SubArray(data, offset, HeaderLength + length);
            msg.ContentType = data[offset];
            msg.ProtocolVersionMajor = data[offset + 1];
            msg.ProtocolVersionMinor = data[offset + 2];
            msg.Epoch = NetworkBuffer.FromData16(data, offset + 3);
            // The sequence number is 48 bits: the 16-bit part at offset 5 becomes the high bits
            // above the 32-bit part at offset 7, so a high part of 1 and a low part of 2 give
            // 4294967298.
            msg.SequenceNumber = ((long)NetworkBuffer.FromData16(data, offset + 5) << 32) | NetworkBuffer.FromData32(data, offset + 7);
            msg.Length = length;
            // Advancing past the header and then the payload yields the start of the next record,
            // for example 0 + 13 + 5 = 18.
            offset += HeaderLength;
            msg.Payload = BitAssistant.SubArray(data, offset, msg.Length);
            offset += msg.Length;

            // The first payload byte is the handshake message type. A zero-length payload has no
            // such byte, so that case and every non-handshake record get -1.
            if (msg.ContentType == DTLSContentType.Handshake && msg.Length > 0)
            {
                msg.HandshakeType = msg.Payload[0];
            }
            else
            {
                msg.HandshakeType = -1;
            }

            offsetPlus = offset;
            return msg;
        }

        /// <summary>
        /// Stops at the first record that does not fit, so trailing partial bytes are dropped and
        /// an empty buffer gives an empty array. A zero-length record still advances by 13 bytes,
        /// so each pass moves forward.
        /// </summary>
        public static DTLSMessage[] ParseMultiple(byte[] data)
        {
            var offset = 0;
            var msgs = new List<DTLSMessage>();
            while (true)
            {
                // offset goes in by value and is overwritten through out with the start of the
                // next record.
                var msg = Parse(data, offset, out offset);
                if (msg == null)
                {
                    break;
                }
                msgs.Add(msg);
            }
            return msgs.ToArray();
        }

        /// <summary>
        /// Produces text such as "Handshake - ClientHello (epoch: 0; sequence number: 1; length:
        /// 50)"; the handshake name is added only for handshake records.
        /// </summary>
        public override string ToString()
        {
            var output = new StringBuilder();
            output.Append(DTLSContentType.GetDisplayName(this.ContentType));
            if (this.ContentType == DTLSContentType.Handshake)
            {
                output.Append(" - " + DTLSHandshakeType.GetDisplayName(this.HandshakeType));
            }
            output.Append(
                " (epoch: " + Epoch.ToString() +
                "; sequence number: " + SequenceNumber.ToString() +
                "; length: " + Length.ToString() + ")"
            );
            return output.ToString();
        }
    }
}
