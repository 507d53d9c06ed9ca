/*
 * Wraps a curve point's raw coordinate bytes and converts them to and from an octet string by
 * adding or removing a leading 0x04 byte. A null or empty value is represented by a single zero
 * byte in both directions.
 */
using OctetString = VALMEBEX.IceLink.ASN1OctetString;

namespace VALMEBEX.IceLink.X509
{
    internal class ECPoint
    {
        /// <summary>
        /// Shared one-byte array standing for a point with no value; Compress returns this same
        /// instance, and Decompress compares against it.
        /// </summary>
        private static byte[] _Empty = new byte[] { BitAssistant.CastByte(0) };
        
        private byte[] _Value;
        public byte[] Value
        {
            get
            {
                return _Value;
            }
            set
            {
                _Value = value;
            }
        }

        public ECPoint()
        {

        }

        public ECPoint(byte[] value)
        {
            _Value = value;
        }
        
        public OctetString ToAsn1()
        {
            return new OctetString(Compress());
        }

        public static ECPoint FromAsn1(ASN1Any any)
        {
            var octetString = any as OctetString;
            if (octetString == null) return null;
            return Decompress(octetString.ValueBytes);
        }

        public byte[] Compress()
        {
            var value = _Value;
            if (value == null || value.Length == 0)
                return _Empty;

            // Example: 64 coordinate bytes become 65, with 0x04 at index 0.
            var x = new byte[value.Length + 1];
            x[0] = 0x04;
            BitAssistant.Copy(value, 0, x, 1, value.Length);
            return x;
        }

        public static ECPoint Decompress(byte[] bytes)
        {
            if (bytes == null) return null;

            var point = new ECPoint();

            if (BitAssistant.SequencesAreEqual(bytes, _Empty))
                return point;

            // A first byte other than 0x04 leaves Value null, because only that prefix is
            // recognized.
            if (bytes[0] == 0x04)
            {
                point.Value = BitAssistant.SubArray(bytes, 1);
            }
            
            return point;
        }
    }
}
