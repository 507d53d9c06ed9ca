/*
 * Resolves which precomputed packet mask table to use from a requested mask type and a media
 * packet count. The constructor resolves the type first and then picks the table from that
 * resolved type, so Table always matches MaskType, even after a bursty request falls back to
 * random.
 */
using System;

namespace VALMEBEX.IceLink.Fec
{
    internal partial class PacketMaskTable
    {
        #region Fields

        public FecMaskType MaskType { get; private set; }

        public byte[][][] Table { get; private set; }

        #endregion

        #region Constructors

        public PacketMaskTable(FecMaskType maskType, int numMediaPackets)
        {
            MaskType = SelectMaskType(maskType, numMediaPackets);
            Table = SelectMaskTable(MaskType);
        }

        #endregion

        #region Methods

        private FecMaskType SelectMaskType(FecMaskType maskType, int numMediaPackets)
        {
            // The random table's length caps the count for both mask types, so a larger count
            // throws even when Bursty is requested.
            if (numMediaPackets > RandomPacketMaskTable.Length)
            {
                throw new Exception("The number of media packets cannot exceed the table length.");
            }
            
            if (maskType == FecMaskType.Random)
            {
                return FecMaskType.Random;
            }
            else if (maskType == FecMaskType.Bursty)
            {
                int maxNumMedia = BurstyPacketMaskTable.Length;
                // A count that fits the random table but exceeds the bursty table's length is
                // served by the random table instead of throwing.
                if (numMediaPackets > maxNumMedia)
                {
                    return FecMaskType.Random;
                }
                else
                {
                    return FecMaskType.Bursty;
                }
            }
            else
            {
                // Any value other than Random or Bursty throws here, only after the length check
                // has passed.
                throw new Exception("Could not select mask type. Invalid mask type.");
            }
        }

        private byte[][][] SelectMaskTable(FecMaskType maskType)
        {
            if (maskType == FecMaskType.Random)
            {
                return RandomPacketMaskTable;
            }
            else if (maskType == FecMaskType.Bursty)
            {
                return BurstyPacketMaskTable;
            }
            else
            {
                throw new Exception("Could not select mask table. Invalid mask type.");
            }
        }

        #endregion
    }
}
