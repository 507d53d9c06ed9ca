/*
 * Encodes the Supported Address Types parameter, a list of 16-bit address type codes after the
 * usual type and length. GetBytes writes each code in network order and pads the result.
 * ParseBytes works out the number of codes from the length field and returns the padded advance.
 */
using System;

namespace VALMEBEX.IceLink
{
    //0                   1                   2                   3
    //0 1 2 3 4 5 6 7 8 9 0 1 2 3 4 5 6 7 8 9 0 1 2 3 4 5 6 7 8 9 0 1
    //+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+
    //| Parameter Type =12 | Parameter Length              |
    //+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+
    //| Address Type #1    | Address Type #2 | .... |         
    //+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+

    /// <summary>
    /// Tells the other party what address types you support.
    /// </summary>
    internal class SCTPSupportedAddressTypesChunkParameter : SCTPTLVParameter
    {
        public SCTPSupportedAddressTypesChunkParameter(int[] addressTypes)
        {
            chunkParameterType = SCTPParameterType.SupportedAddressTypes;
            AddressTypes = addressTypes;
        }

        public int[] AddressTypes { get; set; }

        public override byte[] GetBytes()
        {
            return GetBytes(this);
        }

        public static byte[] GetBytes(SCTPSupportedAddressTypesChunkParameter parameter)
        {
            ByteCollection ret = new ByteCollection();

            //Params
            ret.AddRange(BitAssistant.GetShortBytesFromIntegerNetwork(SCTPParameterType.SupportedAddressTypes));
            // Each code takes 2 bytes, so three codes give length 10 and padding brings the output
            // to 12 bytes.
            ret.AddRange(BitAssistant.GetShortBytesFromIntegerNetwork(4 + 2 * parameter.AddressTypes.Length));

            for (int i = 0; i < parameter.AddressTypes.Length; i++)
            {
                ret.AddRange(BitAssistant.GetShortBytesFromIntegerNetwork(parameter.AddressTypes[i]));
            }

            //padding
            SCTPAuxilary.AddPadding(ret);

            return ret.ToArray();
        }

        public static SCTPSupportedAddressTypesChunkParameter ParseBytes(byte[] bytes, out int offsetPlus)
        {
            try
            {
                // Integer division drops an odd trailing byte; length 10 gives three codes, read
                // at offsets 4, 6 and 8.
                int amount = (BitAssistant.ToIntegerFromShortNetwork(bytes, 2) - 4) / 2;
                
                int[] addressTypes = new int[amount];
                for (int i = 0; i < amount; i++)
                {
                    addressTypes[i] = BitAssistant.ToIntegerFromShortNetwork(bytes, 4 + i * 2);
                }

                int len = BitAssistant.ToIntegerFromShortNetwork(bytes, 2);
                // Length 10 advances 12, which skips the padding left after an odd number of
                // codes.
                offsetPlus = len + SCTPAuxilary.CalculatePaddingBytes(len);

                return new SCTPSupportedAddressTypesChunkParameter(addressTypes);
            }
            catch (Exception)
            {
                // Any failure, such as a length under 4 making the array size negative, returns
                // null with a zero advance.
                Log.Debug("Could not read SCTPSupportedAddressTypesChunkParameter.");
                offsetPlus = 0;
                return null;
            }
        }
    }
}
