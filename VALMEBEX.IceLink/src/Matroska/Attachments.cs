/*
 * Defines a Matroska element with a fixed four-byte identifier; each read of EbmlId returns a new
 * array, and GetInnerBytes returns a zero-filled array of Length bytes.
 */
namespace VALMEBEX.IceLink.Matroska
{
    /// <summary>
    /// Contain attached files.
    /// </summary>
    public class Attachments : Element
    {
        public static byte[] EbmlId
        {
            get
            {
                return new byte[] { 25, 65, 164, 105 }; 
            }
        }

        public override byte[] Id
        {
            get
            {
                return Matroska.Attachments.EbmlId;
            }
        }

        protected override byte[] GetInnerBytes()
        {
            return new byte[this.Length];
        }
    }
}
