/*
 * Represents an ASN.1 BIT STRING (universal tag 3) whose value is kept as a string of bits.
 * Encoding right-pads the bits with zeros to whole bytes and writes the padding count as the first
 * contents byte. Parsing reads that count back and strips the same number of trailing bits.
 * ValueBytes converts between the bit string and packed bytes without keeping the padding count.
 */
namespace VALMEBEX.IceLink
{
    internal class ASN1BitString : ASN1Any
    {
        #region Fields

        private string _Value;

        private static string DefaultValue = string.Empty;

        /// <summary>
        /// Left at its default of 0 and used as the unused-bit count when converting plain bytes,
        /// so every bit is kept.
        /// </summary>
        private static byte ZeroByte;

        #endregion

        #region Properties

        /// <summary>
        /// Never returns null, because both the setter and the getter fall back to the empty
        /// string.
        /// </summary>
        public string Value
        {
            get
            {
                return (_Value != null) ? _Value : ASN1BitString.DefaultValue;
            }
            set
            {
                _Value = value;
                if (_Value == null) { _Value = DefaultValue; }
            }
        }

        /// <summary>
        /// Getting pads to whole bytes, so a 3-bit value reads as one byte, and setting that byte
        /// back yields an 8-bit value.
        /// </summary>
        public byte[] ValueBytes
        {
            get
            {
                return ASN1BitString.BitStringToBytes(this.Value);
            }
            set
            {
                this.Value = ASN1BitString.BytesToBitString(value);
            }
        }

        #endregion

        #region Constructors

        public ASN1BitString()
        {

        }

        public ASN1BitString(string value)
        {
            this.Value = value;
        }

        public ASN1BitString(byte[] valueBytes)
        {
            this.ValueBytes = valueBytes;
        }

        public static ASN1BitString FromValueBytes(byte[] valueBytes)
        {
            return new ASN1BitString()
            {
                ValueBytes = valueBytes
            };
        }

        #endregion

        #region Serialization

        public override void GetProperties(out int tag, out int klass, out bool isConstructed, out bool isIndefinite)
        {
            tag = 3;
            klass = 0;
            isConstructed = false;
            isIndefinite = false;
        }

        /// <summary>
        /// For example, a 3-bit value gets 5 zero bits appended, so the contents are the byte 5
        /// followed by one value byte.
        /// </summary>
        public override byte[] GetContents()
        {
            int numberOfUnusedBits;
            byte[] valueBytes = ASN1BitString.BitStringToBytes(this.Value, out numberOfUnusedBits);
            byte[] contents = new byte[1 + valueBytes.Length];
            contents[0] = (byte)numberOfUnusedBits;
            BitAssistant.Copy(valueBytes, 0, contents, 1, valueBytes.Length);
            return contents;
        }

        #endregion

        #region Deserialization

        public static ASN1BitString ParseContents(byte[] contents)
        {
            // At least the unused-bit count byte is required; empty contents give null, which
            // ParseBytes passes on.
            if (contents.Length < 1)
            {
                return null;
            }
            var numberOfUnusedBits = contents[0];
            return new ASN1BitString(
                ASN1BitString.BytesToBitString(contents, 1, contents.Length - 1, numberOfUnusedBits));
        }

        #endregion

        #region Helpers

        private static byte[] BitStringToBytes(string bitString)
        {
            int numberOfUnusedBits;
            return ASN1BitString.BitStringToBytes(bitString, out numberOfUnusedBits);
        }

        /// <summary>
        /// Appends 8 minus the remainder in zeros and reports that count; for example, 13 bits get
        /// 3, and a multiple of 8 needs none.
        /// </summary>
        private static byte[] BitStringToBytes(string bitString, out int numberOfUnusedBits)
        {
            numberOfUnusedBits = 0;
            var remainder = bitString.Length % 8;
            if (remainder > 0)
            {
                numberOfUnusedBits = (byte)(8 - remainder);
                for (int n = 0; n < numberOfUnusedBits; n++)
                {
                    bitString += "0";
                }
            }
            return BitAssistant.GetBinaryBytes(bitString);
        }

        private static string BytesToBitString(byte[] bytes)
        {
            return BytesToBitString(bytes, 0, bytes.Length);
        }

        private static string BytesToBitString(byte[] bytes, int offset, int length)
        {
            return BytesToBitString(bytes, offset, length, ZeroByte);
        }

        private static string BytesToBitString(byte[] bytes, int offset, int length, byte numberOfUnusedBits)
        {
            string bitString = BitAssistant.GetBinaryString(bytes, offset, length);
            // Removes the padding bits from the end of the bit string.
            return bitString.Substring(0, bitString.Length - numberOfUnusedBits);
        }

        #endregion
    }
}
