using System;
using System.Linq;
using System.Text;

namespace VALMEBEX.IceLink.WebRTC
{
    /// <summary>
    /// A Matroska content encoding element.
    /// </summary>
    public class MatroskaContentEncoding : MatroskaElement
    {
        private static byte[] ContentEncodingOrderId = new byte[] { 0x50, 0x31 };
        private static byte[] ContentEncodingScopeId = new byte[] { 0x50, 0x32 };
        private static byte[] ContentEncodingTypeId = new byte[] { 0x50, 0x33 };

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        public MatroskaContentEncoding()
            : base()
        {
            ContentEncodingScope = MatroskaContentEncoding.DefaultContentEncodingScope;
        }

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        /// <param name="bytes">The bytes from which to create the element.</param>
        public MatroskaContentEncoding(byte[] bytes)
            : this()
        {
            // Any field that is absent keeps the value set by the parameterless constructor.
            // ContentEncodingScope starts at DefaultContentEncodingScope, which is 1, so a parsed
            // element with no scope child reads back as 1.
            var i = 0;
            while (i < bytes.Length)
            {
                var id = ReadId(bytes, i, out i);
                var value = ReadValue(bytes, i, out i);

                if (Compare(id, MatroskaContentEncoding.ContentEncodingOrderId))
                {
                    ContentEncodingOrder = ReadUnsignedInteger(value);
                }
                else if (Compare(id, MatroskaContentEncoding.ContentEncodingScopeId))
                {
                    ContentEncodingScope = ReadUnsignedInteger(value);
                }
                else if (Compare(id, MatroskaContentEncoding.ContentEncodingTypeId))
                {
                    ContentEncodingType = ReadUnsignedInteger(value);
                }
                else if (Compare(id, MatroskaContentCompression.EbmlId))
                {
                    ContentCompression = new MatroskaContentCompression(value);
                }
                else
                {
                    Log.Warn("Unrecognized ID in MatroskaContentEncoding: " + BitAssistant.GetHexString(id));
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
                return new Byte[] { 0x62, 0x40 };
            }
        }

        /// <summary>
        /// The ID of the element.
        /// </summary>
        public override byte[] Id
        {
            get
            {
                return MatroskaContentEncoding.EbmlId;
            }
        }

        /// <summary>
        /// The content encoding order.
        /// </summary>
        public long ContentEncodingOrder
        {
            get;
            set;
        }

        /// <summary>
        /// The content encoding scope.
        /// </summary>
        public long ContentEncodingScope
        {
            get;
            set;
        }

        /// <summary>
        /// The content encoding type.
        /// </summary>
        public long ContentEncodingType
        {
            get;
            set;
        }

        /// <summary>
        /// The content compression.
        /// </summary>
        public MatroskaContentCompression ContentCompression
        {
            get;
            set;
        }

        /// <summary>
        /// The default content encoding order.
        /// </summary>
        public static long DefaultContentEncodingOrder
        {
            get
            {
                return (long)0;
            }
        }

        /// <summary>
        /// The default content encoding scope.
        /// </summary>
        public static long DefaultContentEncodingScope
        {
            get
            {
                return (long)1;
            }
        }

        /// <summary>
        /// The default content encoding type.
        /// </summary>
        public static long DefaultContentEncodingType
        {
            get
            {
                return (long)0;
            }
        }

        /// <summary>
        /// Gets the inner bytes of the element.
        /// </summary>
        /// <returns>The inner bytes.</returns>
        protected override byte[] GetInnerBytes()
        {
            var outputStream = new ByteOutputStream();

            // Each field is omitted when it equals its default, unless WriteDefaultValues is set.
            // Scope is compared against 1, not 0.
            if (base.WriteDefaultValues || ContentEncodingOrder != MatroskaContentEncoding.DefaultContentEncodingOrder)
            {
                WriteUnsignedInteger(ContentEncodingOrder, MatroskaContentEncoding.ContentEncodingOrderId, outputStream);
            }
            if (base.WriteDefaultValues || ContentEncodingScope != MatroskaContentEncoding.DefaultContentEncodingScope)
            {
                WriteUnsignedInteger(ContentEncodingScope, MatroskaContentEncoding.ContentEncodingScopeId, outputStream);
            }
            if (base.WriteDefaultValues || ContentEncodingType != MatroskaContentEncoding.DefaultContentEncodingType)
            {
                WriteUnsignedInteger(ContentEncodingType, MatroskaContentEncoding.ContentEncodingTypeId, outputStream);
            }
            // The compression child, when present, is written after the three integer fields.
            if (ContentCompression != null)
            {
                outputStream.WriteBuffer(ContentCompression.GetBytes());
            }

            return outputStream.ToArray();
        }
    }
}
