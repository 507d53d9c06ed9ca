/*
 * Encodes and decodes a type-length-value parameter whose value is an opaque list of chunk-type
 * bytes. GetBytes writes the type, a length covering the 4-byte header plus the list, the list
 * itself, and then padding. ParseBytes reverses that and reports how far the caller should
 * advance.
 */
using System;

namespace VALMEBEX.IceLink
{
    //
    // https://tools.ietf.org/html/rfc5061
    // http://tools.ietf.org/html/rfc7053

    //0                   1                   2                   3
    //0 1 2 3 4 5 6 7 8 9 0 1 2 3 4 5 6 7 8 9 0 1 2 3 4 5 6 7 8 9 0 1
    //+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+
    //|     Parameter Type = 0x8003   |         Parameter Length      |
    //+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+
    //|                                                               |
    //|                        Chunk List                             |
    //|                                                               |
    //+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+

    internal class SCTPChunkListChunkParameter : SCTPTLVParameter
    {
        public SCTPChunkListChunkParameter(byte[] chunkList)
        {
            chunkParameterType = SCTPParameterType.ChunkList;
            ChunkList = chunkList;
        }

        public byte[] ChunkList { get; set; }

        public override byte[] GetBytes()
        {
            return GetBytes(this);
        }

        public static byte[] GetBytes(SCTPChunkListChunkParameter parameter)
        {
            ByteCollection ret = new ByteCollection();

            //Chunk Type
            ret.AddRange(BitAssistant.GetShortBytesFromIntegerNetwork(parameter.Type));

            //Length
            int length = parameter.ChunkList.Length + 4;
            // The length field leaves out padding: a 3-byte list gives length 7, and the padding
            // added below follows it on the wire.
            ret.AddRange(BitAssistant.GetShortBytesFromIntegerNetwork(length));

            //Values
            ret.AddRange(parameter.ChunkList);

            SCTPAuxilary.AddPadding(ret);

            return ret.ToArray();
        }

        public static SCTPChunkListChunkParameter ParseBytes(byte[] bytes, out int offsetPlus)
        {
            try
            {
                // Only the length field is read here. The type at offset 0 is not checked, so the
                // caller must already have dispatched on it.
                int len = BitAssistant.ToIntegerFromShortNetwork(bytes, 2);
                // A length under 4 makes this array size negative, and a length past the buffer
                // makes the copy fail. Either exception lands in the catch, which returns null
                // with offsetPlus 0.
                byte[] list = new byte[len - 4];
                BitAssistant.Copy(bytes, 4, list, 0, list.Length);
                int paddingBytes = SCTPAuxilary.CalculatePaddingBytes(len);
                // offsetPlus includes the padding so that the next parameter starts on a 4-byte
                // boundary; for example, length 7 advances 8.
                offsetPlus = len + paddingBytes;

                return new SCTPChunkListChunkParameter(list);
            }
            catch (Exception)
            {
                Log.Debug("Could not read SCTPChunkListChunkParameter.");
                offsetPlus = 0;
                return null;
            }
        }
    }
}
