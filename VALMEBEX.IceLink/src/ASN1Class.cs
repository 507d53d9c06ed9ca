/*
 * Class values of an ASN.1 identifier, already placed in the top two bits of the identifier byte
 * so they can be OR'd in directly and recovered with a 0xC0 mask.
 */
namespace VALMEBEX.IceLink
{
    internal class ASN1Class
    {
        #region Constants

        public const int Universal = 0x00;
        public const int Application = 0x40;
        public const int ContextSpecific = 0x80;
        public const int Private = 0xC0;

        #endregion
    }
}
