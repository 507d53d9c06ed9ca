/*
 * Encodes the fixed 8-byte Cookie Preservative parameter, which carries one 32-bit suggested
 * life-span increment after the type and the length. The constructor caps the value so that it
 * fits in 32 bits. Parsing reads that value back at offset 4 without consulting the length field.
 */
using System;

namespace VALMEBEX.IceLink
{
    //0                   1                   2                   3
    //0 1 2 3 4 5 6 7 8 9 0 1 2 3 4 5 6 7 8 9 0 1 2 3 4 5 6 7 8 9 0 1
    //+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+
    //| Parameter Type = 9            |         Parameter Length = 8  |
    //+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+
    //|                       Suggested Cookie Life-Span Increment    |
    //+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+

    internal class SCTPCookiePreservativeChunkParameter : SCTPTLVParameter
    {
        public SCTPCookiePreservativeChunkParameter(long cookieIncrement)
        {
            // Values above uint.MaxValue become uint.MaxValue, so 5,000,000,000 is stored as
            // 4,294,967,295 and the 4-byte write below can hold it; smaller values pass through
            // unchanged.
            cookieIncrement = (long)MathAssistant.Min((long)uint.MaxValue, cookieIncrement);

            chunkParameterType = SCTPParameterType.CookiePreservative;
            SuggestedCookieLifeSpanIncrement = cookieIncrement;
        }

        public long SuggestedCookieLifeSpanIncrement { get; set; }

        public override byte[] GetBytes()
        {
            return GetBytes(this);
        }

        public static byte[] GetBytes(SCTPCookiePreservativeChunkParameter parameter)
        {
            ByteCollection ret = new ByteCollection();

            //Params
            ret.AddRange(BitAssistant.GetShortBytesFromIntegerNetwork(SCTPParameterType.CookiePreservative));
            // The length is always 8, so the encoding is already 4-byte aligned and needs no
            // padding.
            ret.AddRange(BitAssistant.GetShortBytesFromIntegerNetwork(8));
            ret.AddRange(BitAssistant.GetIntegerBytesFromLongNetwork(parameter.SuggestedCookieLifeSpanIncrement));

            return ret.ToArray();
        }

        public static SCTPCookiePreservativeChunkParameter ParseBytes(byte[] bytes, out int offsetPlus)
        {
            try
            {
                // The advance is fixed at 8 whatever the input's length field says. The catch
                // resets it to 0 if the read throws.
                offsetPlus = 8;
                return new SCTPCookiePreservativeChunkParameter(BitAssistant.ToLongFromIntegerNetwork(bytes, 4));
            }
            catch (Exception)
            {
                offsetPlus = 0;
                Log.Debug("Could not read SCTPCookiePreservativeChunkParameter.");
                return null;
            }
        }
    }
}
