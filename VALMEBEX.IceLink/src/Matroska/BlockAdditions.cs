/*
 * Defines a Matroska element with a fixed two-byte identifier; Id returns a new copy of it on each
 * read, and the element body is Length zero bytes.
 */
namespace VALMEBEX.IceLink.Matroska
{
    public class BlockAdditions : Element
    {
        public static byte[] EbmlId
        {
            get
            {
                return new byte[] { 117, 161 };
            }
        }

        public override byte[] Id
        {
            get
            {
                return Matroska.BlockAdditions.EbmlId;
            }
        }

        protected override byte[] GetInnerBytes()
        {
            return new byte[this.Length];
        }
    }
}
