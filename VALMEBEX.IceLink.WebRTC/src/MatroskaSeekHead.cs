using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace VALMEBEX.IceLink.WebRTC
{
    /// <summary>
    /// A Matroska seek head element.
    /// </summary>
    public class MatroskaSeekHead : MatroskaElement
    {

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        public MatroskaSeekHead()
            : base()
        {
        }

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        /// <param name="bytes">The bytes from which to create the element.</param>
        public MatroskaSeekHead(byte[] bytes)
            : this()
        {
            // Seek entries are kept in source order. Seeks stays null when there are none.
            var seekList = new List<MatroskaSeek>();
            var i = 0;
            while (i < bytes.Length)
            {
                var id = ReadId(bytes, i, out i);
                var value = ReadValue(bytes, i, out i);

                if (Compare(id, MatroskaSeek.EbmlId))
                {
                    seekList.Add(new MatroskaSeek(value));
                }
                else
                {
                    Log.Warn("Unrecognized ID in MatroskaSeekHead: " + BitAssistant.GetHexString(id));
                }
            }

            if (seekList.Count > 0)
            {
                Seeks = seekList.ToArray();
            }
        }

        /// <summary>
        /// The EBML ID of the element.
        /// </summary>
        public static byte[] EbmlId
        {
            get
            {
                return new Byte[] { 0x11, 0x4D, 0x9B, 0x74 };
            }
        }

        /// <summary>
        /// The ID of the element.
        /// </summary>
        public override byte[] Id
        {
            get
            {
                return MatroskaSeekHead.EbmlId;
            }
        }

        /// <summary>
        /// The seek element list corresponding to this seek head.
        /// </summary>
        public MatroskaSeek[] Seeks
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

            // A null Seeks array produces empty inner bytes.
            if (Seeks != null)
            {
                foreach (var seek in Seeks)
                {
                    outputStream.WriteBuffer(seek.GetBytes());
                }
            }

            return outputStream.ToArray();
        }
    }
}
