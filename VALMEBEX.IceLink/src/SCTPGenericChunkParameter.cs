/*
 * Holds any TLV parameter as its raw type and value bytes, so parameters without a dedicated class
 * can still be carried and re-encoded. The constructor reads the type and length from the start of
 * a parameter's encoding, and GetBytes rebuilds the same layout with padding. ToGenericParameter
 * turns any typed parameter into this form by encoding it and reading the result back.
 */
using System;

namespace VALMEBEX.IceLink
{
    internal class SCTPGenericChunkParameter : SCTPTLVParameter
    {
        public SCTPGenericChunkParameter(byte[] bytes)
        {
            chunkParameterType = BitAssistant.ToIntegerFromShortNetwork(bytes, 0);
            int length = BitAssistant.ToIntegerFromShortNetwork(bytes, 2);
            // The value is the length minus the 4 header bytes, so length 7 gives a 3-byte value
            // and any trailing padding is not copied. A length under 4 throws here.
            MeaningfulData = new byte[length - 4];
            BitAssistant.Copy(bytes, 4, MeaningfulData, 0, MeaningfulData.Length);
        }

        public byte[] MeaningfulData { get; set; }

        public override byte[] GetBytes()
        {
            return GetBytes(this);
        }

        public static byte[] GetBytes(SCTPGenericChunkParameter parameter)
        {
            ByteCollection ret = new ByteCollection();

            //Type
            ret.AddRange(BitAssistant.GetShortBytesFromIntegerNetwork(parameter.chunkParameterType));

            //Len
            int len = 4 + parameter.MeaningfulData.Length;
            ret.AddRange(BitAssistant.GetShortBytesFromIntegerNetwork(len));

            //Values
            ret.AddRange(parameter.MeaningfulData);

            //Padding
            SCTPAuxilary.AddPadding(ret);

            return ret.ToArray();
        }

        public static SCTPGenericChunkParameter ParseBytes(byte[] bytes, out int offsetPlus)
        {
            try
            {
                // The whole buffer counts as consumed whatever the length field says, so the input
                // must hold just this one parameter for the caller's offset to stay right.
                offsetPlus = bytes.Length;
                return new SCTPGenericChunkParameter(bytes);
            }
            catch (Exception)
            {
                Log.Debug("Could not read SCTPSupportedExtensionsChunkParameter.");
                offsetPlus = 0;
                return null;
            }
        }

        //
        // =======================
        // = Convert to Generic  =
        // =======================
        //

        public static SCTPGenericChunkParameter ToGenericParameter(SCTPTLVParameter parameter)
        {
            try
            {
                // Round-trips through the parameter's own GetBytes, so the generic copy keeps its
                // type and value bytes. Null is returned if either step throws.
                return new SCTPGenericChunkParameter(parameter.GetBytes());
            }
            catch (Exception)
            {
                Log.Debug("Could not read SCTPSupportedExtensionsChunkParameter.");
                return null;
            }
        }
    }
}
