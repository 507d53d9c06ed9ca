using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace VALMEBEX.IceLink.WebRTC
{
    /// <summary>
    /// A Matroska content encodings element.
    /// </summary>
    public class MatroskaContentEncodings : MatroskaElement
    {

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        public MatroskaContentEncodings()
            : base()
        {
        }

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        /// <param name="bytes">The bytes from which to create the element.</param>
        public MatroskaContentEncodings(byte[] bytes)
            : this()
        {
            // Encodings are kept in source order. ContentEncodings stays null when there are none.
            var contentEncodingList = new List<MatroskaContentEncoding>();
            var i = 0;
            while (i < bytes.Length)
            {
                var id = ReadId(bytes, i, out i);
                var value = ReadValue(bytes, i, out i);

                if (Compare(id, MatroskaContentEncoding.EbmlId))
                {
                    contentEncodingList.Add(new MatroskaContentEncoding(value));
                }
                else
                {
                    Log.Warn("Unrecognized ID in MatroskaContentEncodings: " + BitAssistant.GetHexString(id));
                }
            }

            if (contentEncodingList.Count > 0)
            {
                ContentEncodings = contentEncodingList.ToArray();
            }
        }

        /// <summary>
        /// The EBML ID of the element.
        /// </summary>
        public static byte[] EbmlId
        {
            get
            {
                return new Byte[] { 0x6D, 0x80 };
            }
        }

        /// <summary>
        /// The ID of the element.
        /// </summary>
        public override byte[] Id
        {
            get
            {
                return MatroskaContentEncodings.EbmlId;
            }
        }

        /// <summary>
        /// The content encodings.
        /// </summary>
        public MatroskaContentEncoding[] ContentEncodings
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

            // A null list produces empty inner bytes, not null.
            if (ContentEncodings != null)
            {
                foreach (var contentEncoding in ContentEncodings)
                {
                    outputStream.WriteBuffer(contentEncoding.GetBytes());
                }
            }

            return outputStream.ToArray();
        }
    }
}
