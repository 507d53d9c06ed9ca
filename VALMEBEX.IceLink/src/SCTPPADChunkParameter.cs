/*
 * Encodes the Padding parameter, whose value is zero bytes that fill out a chosen total length
 * between 4 and 65535. The constructor throws on any other length. ParseBytes turns that
 * exception, or any read failure, into a null result with a zero advance.
 */
using System;

namespace VALMEBEX.IceLink
{
    internal class SCTPPADChunkParameter : SCTPTLVParameter
    {
        private int _length = 4;

        public SCTPPADChunkParameter(int length)
        {
            // Only a length from 4 to 65535 is stored.
            if (length > 3 && length < 65536)
            {
                _length = length;
            }
            else
            {
                throw new Exception("Valid padding parameter size is between 4 and 65536 bytes");
            }

            chunkParameterType = SCTPParameterType.Pad;
        }

        public override byte[] GetBytes()
        {
            return GetBytes(this);
        }

        public static byte[] GetBytes(SCTPPADChunkParameter parameter)
        {
            ByteCollection ret = new ByteCollection();

            //Params
            ret.AddRange(BitAssistant.GetShortBytesFromIntegerNetwork(SCTPParameterType.Pad));
            ret.AddRange(BitAssistant.GetShortBytesFromIntegerNetwork(parameter._length));
            // Zeros are written in 4-byte blocks, so the output is rounded up. For length 10, 6
            // bytes remain, two blocks are written, and the array is 12 bytes while the length
            // field still says 10.
            int remaining = parameter._length - 4;
            byte[] zeroBlock = new byte[4];
            for (; remaining > 0; remaining -= 4)
            {
                ret.AddRange(zeroBlock);
            }

            return ret.ToArray();
        }

        /// <summary>
        /// offsetPlus is the length plus its padding to a 4-byte boundary. For example, a length of
        /// 10 advances the caller by 12 bytes.
        /// </summary>
        public static SCTPPADChunkParameter ParseBytes(byte[] bytes, out int offsetPlus)
        {
            try
            {
                int len = BitAssistant.ToIntegerFromShortNetwork(bytes, 2);

                offsetPlus = len + SCTPAuxilary.CalculatePaddingBytes(len);
                // A length the constructor rejects, such as 2, throws here and lands in the catch.
                return new SCTPPADChunkParameter(len);
            }
            catch (Exception)
            {
                offsetPlus = 0;
                Log.Debug("Could not read SCTPPADChunkParameter.");
                return null;
            }
        }
    }
}
