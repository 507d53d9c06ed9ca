/*
 * Parses and rebuilds a Matroska cluster, which is a timecode plus the blocks that belong to it.
 * The byte constructor reads the payload as a run of ID/value children using the base-class
 * readers. Scalar children go into properties, and block groups and simple blocks are collected
 * into arrays. GetInnerBytes writes everything back in a fixed order: the timecode first, then
 * position and previous size when set, then all block groups, then all simple blocks. Merge
 * rebases another cluster's block timecodes onto this one and merge-sorts each block list by
 * timecode. The two block arrays stay null when no child of that kind is present, so every reader
 * must check for null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace VALMEBEX.IceLink.WebRTC
{
    /// <summary>
    /// A Matroska cluster element.
    /// </summary>
    public class MatroskaCluster : MatroskaElement
    {
        /// <summary>
        /// Child IDs that are recognised inside a cluster payload; each is matched byte for byte
        /// against what ReadId returns.
        /// </summary>
        private static byte[] TimecodeId = new byte[] { 0xE7 };
        private static byte[] PositionId = new byte[] { 0xA7 };
        private static byte[] PrevSizeId = new byte[] { 0xAB };

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        public MatroskaCluster()
            : base()
        {
        }

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        /// <param name="bytes">The bytes from which to create the element.</param>
        public MatroskaCluster(byte[] bytes)
            : this()
        {
            // Repeated children are gathered in lists and turned into arrays only after the whole
            // payload has been read.
            var blockGroupList = new List<MatroskaBlockGroup>();
            var simpleBlockList = new List<MatroskaSimpleBlock>();
            var i = 0;
            // Each pass consumes one child. ReadId returns the ID and moves i past it, then
            // ReadValue returns the payload and moves i past that, so the loop ends once i reaches
            // the buffer length.
            while (i < bytes.Length)
            {
                var id = ReadId(bytes, i, out i);
                var value = ReadValue(bytes, i, out i);

                if (Compare(id, MatroskaCluster.TimecodeId))
                {
                    // If no timecode child is present, Timecode keeps the long default of 0, which
                    // equals DefaultTimecode.
                    Timecode = ReadUnsignedInteger(value);
                }
                else if (Compare(id, MatroskaCluster.PositionId))
                {
                    // Position and PrevSize stay null when absent, and GetInnerBytes then leaves
                    // them out.
                    Position = ReadUnsignedInteger(value);
                }
                else if (Compare(id, MatroskaCluster.PrevSizeId))
                {
                    PrevSize = ReadUnsignedInteger(value);
                }
                else if (Compare(id, MatroskaBlockGroup.EbmlId))
                {
                    // Each block group's payload is parsed by its own constructor, which recurses
                    // one level down.
                    blockGroupList.Add(new MatroskaBlockGroup(value));
                }
                else if (Compare(id, MatroskaSimpleBlock.EbmlId))
                {
                    simpleBlockList.Add(new MatroskaSimpleBlock(value));
                }
                else
                {
                    // Unknown children are only logged and dropped, so they do not come back out
                    // of GetInnerBytes.
                    Log.Warn("Unrecognized ID in MatroskaCluster: " + BitAssistant.GetHexString(id));
                }
            }

            // The arrays are assigned only when non-empty, so a cluster with no blocks of a kind
            // has null there, not an empty array.
            if (blockGroupList.Count > 0)
            {
                BlockGroups = blockGroupList.ToArray();
            }
            if (simpleBlockList.Count > 0)
            {
                SimpleBlocks = simpleBlockList.ToArray();
            }
        }

        /// <summary>
        /// The EBML ID of the element.
        /// </summary>
        public static byte[] EbmlId
        {
            get
            {
                // A fresh array is built on every access, so changing the returned bytes does not
                // affect later reads.
                return new Byte[] { 0x1F, 0x43, 0xB6, 0x75 };
            }
        }

        /// <summary>
        /// The ID of the element.
        /// </summary>
        public override byte[] Id
        {
            get
            {
                return MatroskaCluster.EbmlId;
            }
        }

        /// <summary>
        /// The timecode.
        /// </summary>
        public long Timecode
        {
            get;
            set;
        }

        /// <summary>
        /// The position (if any).
        /// </summary>
        public long? Position
        {
            get;
            set;
        }

        /// <summary>
        /// The previous size (if any).
        /// </summary>
        public long? PrevSize
        {
            get;
            set;
        }

        /// <summary>
        /// The block groups (if any).
        /// </summary>
        public MatroskaBlockGroup[] BlockGroups
        {
            get;
            set;
        }

        /// <summary>
        /// The simple blocks (if any).
        /// </summary>
        public MatroskaSimpleBlock[] SimpleBlocks
        {
            get;
            set;
        }

        /// <summary>
        /// The default timecode.
        /// </summary>
        public static long DefaultTimecode
        {
            get
            {
                // GetInnerBytes does not compare against this default; the timecode is always
                // written.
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

            // The timecode is written unconditionally, so even a cluster with timecode 0 carries
            // the child.
            WriteUnsignedInteger(Timecode, MatroskaCluster.TimecodeId, outputStream);
            if (Position != null)
            {
                WriteUnsignedInteger(Position.Value, MatroskaCluster.PositionId, outputStream);
            }
            if (PrevSize != null)
            {
                WriteUnsignedInteger(PrevSize.Value, MatroskaCluster.PrevSizeId, outputStream);
            }
            // All block groups are written before all simple blocks, so any interleaving of the
            // two kinds in parsed input is not kept on output.
            if (BlockGroups != null)
            {
                foreach (var blockGroup in BlockGroups)
                {
                    outputStream.WriteBuffer(blockGroup.GetBytes());
                }
            }
            if (SimpleBlocks != null)
            {
                foreach (var simpleBlock in SimpleBlocks)
                {
                    outputStream.WriteBuffer(simpleBlock.GetBytes());
                }
            }

            return outputStream.ToArray();
        }

        /// <summary>
        /// Moves the other cluster's blocks into this one. Their relative timecodes are rebased by
        /// adding cluster.Timecode minus this.Timecode; for example, with this at 1000, the other
        /// at 1500 and a block at 20, the block becomes 520. The other cluster's blocks are changed
        /// in place and shared, not copied.
        /// </summary>
        public void Merge(MatroskaCluster cluster)
        {
            // A null cluster leaves this one unchanged.
            if (cluster != null)
            {
                if (cluster.BlockGroups != null)
                {
                    foreach (var blockGroup in cluster.BlockGroups)
                    {
                        // The offset is computed as a long and cast to int before it is added. If
                        // the other cluster is earlier, the offset is negative: with this at 1000,
                        // the other at 900 and a block at 50, the block becomes -50. Block groups
                        // must have a non-null Block here.
                        blockGroup.Block.Timecode += (int)(cluster.Timecode - Timecode);
                    }
                }
                if (cluster.SimpleBlocks != null)
                {
                    foreach (var simpleBlock in cluster.SimpleBlocks)
                    {
                        simpleBlock.Timecode += (int)(cluster.Timecode - Timecode);
                    }
                }

                // When this cluster has no block groups, it takes the other cluster's array by
                // reference, so both clusters then share that array.
                if (BlockGroups == null)
                {
                    BlockGroups = cluster.BlockGroups;
                }
                else if (cluster.BlockGroups != null)
                {
                    // This is a two-pointer merge. If each input is already in ascending timecode
                    // order, the result is too. For example, this [0, 40] and the other [20, 40]
                    // give 0, 20, 40 (this), 40 (other).
                    var mergeData = new List<MatroskaBlockGroup>();
                    var ix1 = 0;
                    var ix2 = 0;
                    // The loop runs until both inputs are used up. Once one side is exhausted, the
                    // other side is copied through in order.
                    while (ix1 < BlockGroups.Length || ix2 < cluster.BlockGroups.Length)
                    {
                        MatroskaBlockGroup blockGroup1 = null;
                        MatroskaBlockGroup blockGroup2 = null;
                        if (ix1 < BlockGroups.Length)
                        {
                            blockGroup1 = BlockGroups[ix1];
                        }
                        if (ix2 < cluster.BlockGroups.Length)
                        {
                            blockGroup2 = cluster.BlockGroups[ix2];
                        }
                        if (blockGroup1 != null && blockGroup2 != null)
                        {
                            // Using <= means that on equal timecodes this cluster's block comes
                            // first, which keeps the merge stable.
                            if (blockGroup1.Block.Timecode <= blockGroup2.Block.Timecode)
                            {
                                mergeData.Add(blockGroup1);
                                ix1++;
                            }
                            else
                            {
                                mergeData.Add(blockGroup2);
                                ix2++;
                            }
                        }
                        else if (blockGroup1 != null)
                        {
                            mergeData.Add(blockGroup1);
                            ix1++;
                        }
                        else if (blockGroup2 != null)
                        {
                            mergeData.Add(blockGroup2);
                            ix2++;
                        }
                    }
                    // A new array replaces this cluster's list. The other cluster still holds its
                    // own, unmerged array.
                    BlockGroups = mergeData.ToArray();
                }

                // Simple blocks follow the same rules as block groups: the array is adopted by
                // reference when this side is null, and merged otherwise.
                if (SimpleBlocks == null)
                {
                    SimpleBlocks = cluster.SimpleBlocks;
                }
                else if (cluster.SimpleBlocks != null)
                {
                    var mergeData = new List<MatroskaSimpleBlock>();
                    var ix1 = 0;
                    var ix2 = 0;
                    while (ix1 < SimpleBlocks.Length || ix2 < cluster.SimpleBlocks.Length)
                    {
                        MatroskaSimpleBlock simpleBlock1 = null;
                        MatroskaSimpleBlock simpleBlock2 = null;
                        if (ix1 < SimpleBlocks.Length)
                        {
                            simpleBlock1 = SimpleBlocks[ix1];
                        }
                        if (ix2 < cluster.SimpleBlocks.Length)
                        {
                            simpleBlock2 = cluster.SimpleBlocks[ix2];
                        }
                        if (simpleBlock1 != null && simpleBlock2 != null)
                        {
                            // As with block groups, equal timecodes keep this cluster's block
                            // ahead of the other's.
                            if (simpleBlock1.Timecode <= simpleBlock2.Timecode)
                            {
                                mergeData.Add(simpleBlock1);
                                ix1++;
                            }
                            else
                            {
                                mergeData.Add(simpleBlock2);
                                ix2++;
                            }
                        }
                        else if (simpleBlock1 != null)
                        {
                            mergeData.Add(simpleBlock1);
                            ix1++;
                        }
                        else if (simpleBlock2 != null)
                        {
                            mergeData.Add(simpleBlock2);
                            ix2++;
                        }
                    }
                    // The merged result holds the same block objects as the inputs, not copies.
                    SimpleBlocks = mergeData.ToArray();
                }
            }
        }
    }
}
