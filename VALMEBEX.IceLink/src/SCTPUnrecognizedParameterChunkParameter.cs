/*
 * Wraps one or more TLV parameters that were not recognized inside an Unrecognized Parameter
 * parameter. GetBytes writes the outer type, then each inner parameter's own encoding, and inserts
 * the outer length once the total is known. ParseBytes reads the inner parameters one by one
 * through SCTPTLVParameter.ParseBytes until their advances reach the outer length, and it fails as
 * a whole if any one of them fails.
 */
using System;
using System.Text;
using System.Collections.Generic;

namespace VALMEBEX.IceLink
{
    //0                   1                   2                   3
    //0 1 2 3 4 5 6 7 8 9 0 1 2 3 4 5 6 7 8 9 0 1 2 3 4 5 6 7 8 9 0 1
    //+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+
    //| Parameter Type = 8            |      Parameter Length         |
    //+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+
    //\                                                               \
    ///              Unrecognized Parameter                           /
    //\                                                               \
    //+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+

    internal class SCTPUnrecognizedParameterChunkParameter : SCTPTLVParameter
    {
        public SCTPUnrecognizedParameterChunkParameter(SCTPTLVParameter[] chunkParameter)
        {
            chunkParameterType = SCTPParameterType.UnrecognizedParameter;
            UnrecognizedParameters = chunkParameter;
        }

        public SCTPTLVParameter[] UnrecognizedParameters { get; set; }

        public override byte[] GetBytes()
        {
            return GetBytes(this);
        }

        public static byte[] GetBytes(SCTPUnrecognizedParameterChunkParameter parameter)
        {
            ByteCollection ret = new ByteCollection();

            //Type
            ret.AddRange(BitAssistant.GetShortBytesFromIntegerNetwork(SCTPParameterType.UnrecognizedParameter));

            // Unrecognized Parameters
            foreach (SCTPTLVParameter tlv in parameter.UnrecognizedParameters)
            {
                // Each inner parameter is written exactly as its own GetBytes returns it; no
                // padding is added at this level.
                ret.AddRange(tlv.GetBytes());
            }

            //Len
            ret.InsertRange(2, BitAssistant.GetShortBytesFromIntegerNetwork(2 + ret.Count));

            // The length is inserted only after the value is built. By then ret holds the 2-byte
            // type and the inner bytes, so 2 plus its count equals 4 plus the inner bytes; one
            // 8-byte inner parameter gives length 12.
            return ret.ToArray();
        }

        public static SCTPUnrecognizedParameterChunkParameter ParseBytes(byte[] bytes, out int offsetPlus)
        {
            int len;
            // totalLen starts at 4 to skip the outer type and length, and it also serves as the
            // offset of the next inner parameter.
            int totalLen = 4;
            bool moreParametersExist = true;
            
            List<SCTPTLVParameter> Parameters = new List<SCTPTLVParameter>();

            try
            {
                len = BitAssistant.ToIntegerFromShortNetwork(bytes, 2);

                // An empty wrapper returns null but sets offsetPlus to the length it read, whereas
                // the other failures report 0.
                if (len <= 4)
                {
                    Log.Debug("SCTP Unrecognized Parameter Chunk must contain at least one parameter");
                    offsetPlus = len;
                    return null;
                }

                while (moreParametersExist)
                {
                    SCTPTLVParameter param = SCTPTLVParameter.ParseBytes(bytes, totalLen, out offsetPlus);

                    // A failed inner parse or a non-positive advance aborts the whole parse; with
                    // a zero advance the loop would otherwise parse the same offset forever.
                    if (param == null || offsetPlus <= 0)
                    {
                        offsetPlus = 0;
                        return null;
                    }

                    Parameters.Add(param);
                    totalLen = offsetPlus + totalLen;

                    // The loop stops once the inner advances reach or pass the outer length. With
                    // length 12 and one 8-byte inner parameter, it stops after one pass with
                    // totalLen 12.
                    if (totalLen >= len)
                    {
                        moreParametersExist = false;
                    }
                }                
            }
            catch (Exception)
            {
                Log.Debug("Could not parse SCTP Unrecognized Parameter Chunk Parameter");
                offsetPlus = 0;
                return null;
            }

            // The advance is the header plus the sum of the inner advances, with no further
            // padding computed here.
            offsetPlus = totalLen;
            return new SCTPUnrecognizedParameterChunkParameter(Parameters.ToArray());
        }
    }
}
