using System;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Represents an RTCP SDES item.
    /// </summary>
    public class SdesItem
    {
        /// <summary>
        /// The fixed payload header length.
        /// </summary>
        public static int FixedPayloadHeaderLength 
        {
            get
            {
                return 2;
            }
        }

        /// <summary>
        /// The underlying data buffer.
        /// </summary>
        public DataBuffer DataBuffer
        {
            get;
            private set;
        }

        /// <summary>
        /// The type of this SDES item.
        /// </summary>
        public int Type
        {
            get
            {
                return DataBuffer.Read8(0);
            }
        }

        /// <summary>
        /// The length of the text of this SDES item.
        /// </summary>
        public int Length
        {
            get
            {
                return DataBuffer.Read8(1);
            }
        }

        /// <summary>
        /// The text of the item.
        /// </summary>
        public string Text
        {
            get
            {
                // Decodes only the bytes given by the length octet, so any bytes after them in the
                // buffer are ignored.
                return Utf8.Decode(DataBuffer.Subset(2, Length).ToArray());
            }
        }

        /// <summary>
        /// Constructs an RTCP SDES item using the given item type and text.
        /// </summary>
        /// <param name="type">The type of SDES item.</param>
        /// <param name="text">The text.</param>
        public SdesItem(int type, string text)
        {
            // Null text is rejected, but empty text is allowed and gives a 2-byte item.
            if(text == null)
            {
                throw new Exception("SDES item text cannot be null.");
            }

            byte[] textBytes = Utf8.Encode(text);
            int length = textBytes.Length;
            // The length is a single octet, so the limit is 255 encoded UTF-8 bytes, not
            // characters. Multibyte text reaches the limit sooner.
            if (length > 255)
            {
                throw new Exception("Cannot serialize an RTCP SDES chunk item with more than 255 bytes of text. Text string too long.");
            }
            int dataBufferLength = 2 + length;

            DataBuffer = DataBuffer.Allocate(dataBufferLength);
            // Layout: type octet, length octet, then the text with no terminator or padding.
            DataBuffer.Write8(type, 0);
            DataBuffer.Write8(length, 1);
            DataBuffer.WriteBytes(textBytes, 2);
        }

        /// <summary>
        /// Parses the given RTCP SDES item.
        /// </summary>
        /// <param name="buffer">The data buffer.</param>
        public SdesItem(DataBuffer buffer)
        {
            // The buffer is kept as given, with no checks; Type, Length and Text read from it when
            // accessed.
            DataBuffer = buffer;
        }
    }
}
