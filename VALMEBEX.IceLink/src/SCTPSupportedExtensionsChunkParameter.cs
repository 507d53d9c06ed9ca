/*
 * Encodes the Supported Extensions parameter, which lists chunk types one byte each after the type
 * and the length. GetBytes writes those bytes and pads them to a 4-byte boundary. ParseBytes
 * copies length minus 4 bytes back out and reports the padded advance.
 */
using System;

namespace VALMEBEX.IceLink
{
    //0                   1                   2                   3
    //0 1 2 3 4 5 6 7 8 9 0 1 2 3 4 5 6 7 8 9 0 1 2 3 4 5 6 7 8 9 0 1
    //+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+
    //| Parameter Type    = 0x8008    |            Length             |
    //+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+
    //| CHUNK TYPE 1  | CHUNK TYPE 2  | CHUNK TYPE 3  | CHUNK TYPE 4  |

    internal class SCTPSupportedExtensionsChunkParameter : SCTPTLVParameter
    {
        /// <summary>
        /// Each byte in the array is one supported chunk type.
        /// </summary>
        public SCTPSupportedExtensionsChunkParameter(byte[] extensions)
        {
            chunkParameterType = SCTPParameterType.SupportedExtensionsParameter;
            SupportedChunkExtensions = extensions;
        }

        public byte[] SupportedChunkExtensions { get; set; }

        public override byte[] GetBytes()
        {
            return GetBytes(this);
        }

        public static byte[] GetBytes(SCTPSupportedExtensionsChunkParameter parameter)
        {
            ByteCollection ret = new ByteCollection();

            //Type, short
            ret.AddRange(BitAssistant.GetShortBytesFromIntegerNetwork(parameter.chunkParameterType));

            //Length, short
            int length = 4 + parameter.SupportedChunkExtensions.Length;
            // The length counts the header plus one byte per extension, so two types give 6 and
            // padding adds 2 more bytes on output.
            ret.AddRange(BitAssistant.GetShortBytesFromIntegerNetwork(length));

            //extensions
            ret.AddRange(parameter.SupportedChunkExtensions);

            //padding
            SCTPAuxilary.AddPadding(ret);

            return ret.ToArray();
        }

        public static SCTPSupportedExtensionsChunkParameter ParseBytes(byte[] bytes, out int offsetPlus)
        {
            try
            {
                int length = BitAssistant.ToIntegerFromShortNetwork(bytes, 2);
                // A length under 4 makes this array size negative; that throws and is caught
                // below.
                byte[] extensions = new byte[length - 4];
                BitAssistant.Copy(bytes, 4, extensions, 0, extensions.Length);
                int paddingBytes = SCTPAuxilary.CalculatePaddingBytes(length);
                // Length 6 advances 8, which skips the padding.
                offsetPlus = length + paddingBytes;

                return new SCTPSupportedExtensionsChunkParameter(extensions);
            }
            catch (Exception)
            {
                Log.Debug("Could not read SCTPSupportedExtensionsChunkParameter.");
                offsetPlus = 0;
                return null;
            }
        }
    }
}
