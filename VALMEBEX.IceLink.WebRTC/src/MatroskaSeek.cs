using System;
using System.Linq;

namespace VALMEBEX.IceLink.WebRTC
{
    /// <summary>
    /// A Matroska seek element.
    /// </summary>
    public class MatroskaSeek : MatroskaElement
    {
        private static byte[] SeekIdId = new byte[] { 0x53, 0xAB };
        private static byte[] SeekPositionId = new byte[] { 0x53, 0xAC };

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        public MatroskaSeek()
            : base()
        {
        }

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        /// <param name="bytes">The bytes from which to create the element.</param>
        public MatroskaSeek(byte[] bytes)
            : this()
        {
            var i = 0;
            while (i < bytes.Length)
            {
                var id = ReadId(bytes, i, out i);
                var value = ReadValue(bytes, i, out i);

                // SeekId is read as an unsigned integer, not kept as raw ID bytes.
                if (Compare(id, MatroskaSeek.SeekIdId))
                {
                    SeekId = ReadUnsignedInteger(value);
                }
                else if (Compare(id, MatroskaSeek.SeekPositionId))
                {
                    SeekPosition = ReadUnsignedInteger(value);
                }
                else
                {
                    Log.Warn("Unrecognized ID in MatroskaSeek: " + BitAssistant.GetHexString(id));
                }
            }
        }

        /// <summary>
        /// The EBML ID of the element.
        /// </summary>
        public static byte[] EbmlId
        {
            get
            {
                return new Byte[] { 0x4D, 0xBB };
            }
        }

        /// <summary>
        /// The ID of the element.
        /// </summary>
        public override byte[] Id
        {
            get
            {
                return MatroskaSeek.EbmlId;
            }
        }

        /// <summary>
        /// The seek ID.
        /// </summary>
        public long SeekId
        {
            get;
            set;
        }

        /// <summary>
        /// The seek position.
        /// </summary>
        public long SeekPosition
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the inner bytes of the element.
        /// </summary>
        /// <returns>The inner bytes.</returns>
        protected override byte[] GetInnerBytes()
        {
            var outputStream = new ByteOutputStream();

            // Both fields are always written, including when they are zero.
            WriteUnsignedInteger(SeekId, MatroskaSeek.SeekIdId, outputStream);
            WriteUnsignedInteger(SeekPosition, MatroskaSeek.SeekPositionId, outputStream);

            return outputStream.ToArray();
        }
    }
}
