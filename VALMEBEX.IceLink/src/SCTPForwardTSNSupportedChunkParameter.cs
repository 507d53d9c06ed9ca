/*
 * Encodes the Forward-TSN-Supported parameter, which has no value: it is only a type and a length
 * of 4. GetBytes writes those four bytes. ParseBytes builds a new instance without reading its
 * input and always reports an advance of 4.
 */
using System;

namespace VALMEBEX.IceLink
{
    //
    // https://tools.ietf.org/html/rfc3758


    //0                   1                   2                   3
    //0 1 2 3 4 5 6 7 8 9 0 1 2 3 4 5 6 7 8 9 0 1 2 3 4 5 6 7 8 9 0 1
    //+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+
    //|   Parameter Type = 0xC000 (Forward-TSN-Supported Parameter)   |
    //+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+
    //| Parameter Length = 4          
    //+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+

    internal class SCTPForwardTSNSupportedChunkParameter : SCTPTLVParameter
    {
        /// <summary>
        /// This parameter is header-only, so the length written is always 4 and no padding is
        /// added.
        /// </summary>
        private int _length = 4;

        public SCTPForwardTSNSupportedChunkParameter()
        {
            chunkParameterType = SCTPParameterType.ForwardTSNSupportedParameter;
        }

        public override byte[] GetBytes()
        {
            return GetBytes(this);
        }

        public static byte[] GetBytes(SCTPForwardTSNSupportedChunkParameter parameter)
        {
            ByteCollection ret = new ByteCollection();

            //Params
            ret.AddRange(BitAssistant.GetShortBytesFromIntegerNetwork(SCTPParameterType.ForwardTSNSupportedParameter));
            ret.AddRange(BitAssistant.GetShortBytesFromIntegerNetwork(parameter._length));

            return ret.ToArray();
        }

        public static SCTPForwardTSNSupportedChunkParameter ParseBytes(byte[] bytes, out int offsetPlus)
        {
            try
            {
                // The advance is fixed at 4 whatever the input's length field holds.
                offsetPlus = 4; // 4 bytes long
                return new SCTPForwardTSNSupportedChunkParameter();
            }
            catch (Exception)
            {
                offsetPlus = 0;
                Log.Debug("Could not read SCTPForwardTSNSupportedChunkParameter.");
                return null;
            }
        }
    }
}
