using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace VALMEBEX.IceLink.WebRTC
{
    /// <summary>
    /// A Matroska block group element.
    /// </summary>
    public class MatroskaBlockGroup : MatroskaElement
    {
        private static byte[] ReferenceBlockId = new byte[] { 0xFB };
        private static byte[] BlockDurationId = new byte[] { 0x9B };

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        public MatroskaBlockGroup()
            : base()
        {
        }

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        /// <param name="bytes">The bytes from which to create the element.</param>
        public MatroskaBlockGroup(byte[] bytes)
            : this()
        {
            // Repeated ReferenceBlock children are gathered here and only turned into an array
            // when at least one was seen, so ReferenceBlocks stays null for a group with none.
            var referenceBlockList = new List<long>();
            var i = 0;
            while (i < bytes.Length)
            {
                // ReadId and ReadValue advance i past each child; the loop ends once every child
                // has been consumed.
                var id = ReadId(bytes, i, out i);
                var value = ReadValue(bytes, i, out i);

                if (Compare(id, MatroskaBlock.EbmlId))
                {
                    Block = new MatroskaBlock(value);
                }
                else if (Compare(id, ReferenceBlockId))
                {
                    referenceBlockList.Add(ReadSignedInteger(value));
                }
                else if (Compare(id, BlockDurationId))
                {
                    BlockDuration = ReadSignedInteger(value);
                }
                else
                {
                    // Unknown children are logged and skipped rather than failing the parse, so
                    // their data is not kept and will not be written back out.
                    Log.Warn("Unrecognized ID in MatroskaBlockGroup: " + BitAssistant.GetHexString(id));
                }
            }

            if (referenceBlockList.Count > 0)
            {
                var referenceBlocks = new long[referenceBlockList.Count];
                for (int i2 = 0; i2 < referenceBlockList.Count; i2++)
                {
                    referenceBlocks[i2] = referenceBlockList[i2];
                }
                ReferenceBlocks = referenceBlocks;
            }
        }

        /// <summary>
        /// The EBML ID of the element.
        /// </summary>
        public static byte[] EbmlId
        {
            get
            {
                return new byte[] { 0xA0 };
            }
        }

        /// <summary>
        /// The ID of the element.
        /// </summary>
        public override byte[] Id
        {
            get
            {
                return MatroskaBlockGroup.EbmlId;
            }
        }

        /// <summary>
        /// The block.
        /// </summary>
        public MatroskaBlock Block
        {
            get;
            set;
        }

        /// <summary>
        /// The reference blocks (if any).
        /// </summary>
        public long[] ReferenceBlocks
        {
            get;
            set;
        }

        /// <summary>
        /// The block duration (if any).
        /// </summary>
        public long? BlockDuration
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
            // A group with no block yields null inner bytes, so ReferenceBlocks and BlockDuration
            // are not written on their own.
            if (Block == null)
            {
                return null;
            }

            var outputStream = new ByteOutputStream();

            // The block is written first, then every reference in array order, then the optional
            // duration.
            outputStream.WriteBuffer(Block.GetBytes());
            if (ReferenceBlocks != null)
            {
                foreach (var referenceBlock in ReferenceBlocks)
                {
                    WriteSignedInteger(referenceBlock, MatroskaBlockGroup.ReferenceBlockId, outputStream);
                }
            }
            if (BlockDuration != null)
            {
                WriteSignedInteger(BlockDuration.Value, MatroskaBlockGroup.BlockDurationId, outputStream);
            }

            return outputStream.ToArray();
        }
    }
}
