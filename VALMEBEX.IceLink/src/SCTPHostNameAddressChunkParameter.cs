/*
 * Encodes and decodes the Host Name Address parameter, whose value is a host name as UTF-8 bytes.
 * The length field counts the 4 header bytes plus those bytes, and padding to a 4-byte boundary
 * follows on the wire without being counted. ParseBytes returns the name and the padded advance.
 */
using System;
using System.Text;

namespace VALMEBEX.IceLink
{
    //0                   1                   2                   3
    //0 1 2 3 4 5 6 7 8 9 0 1 2 3 4 5 6 7 8 9 0 1 2 3 4 5 6 7 8 9 0 1
    //+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+
    //| Parameter Type = 11       |     Parameter Length          |
    //+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+
    //| Host Name- > N (listed in bytes though)... |

    internal class SCTPHostNameAddressChunkParameter : SCTPTLVParameter
    {
        public SCTPHostNameAddressChunkParameter(string hostName)
        {
            chunkParameterType = SCTPParameterType.HostNameAddress;
            HostName = hostName;
        }

        public string HostName { get; set; }

        public override byte[] GetBytes()
        {
            return GetBytes(this);
        }

        public static byte[] GetBytes(SCTPHostNameAddressChunkParameter parameter)
        {
            ByteCollection ret = new ByteCollection();

            //Params
            ret.AddRange(BitAssistant.GetShortBytesFromIntegerNetwork(SCTPParameterType.HostNameAddress));

            // Host Name
            byte[] hostNameBytes = Encoding.UTF8.GetBytes(parameter.HostName);
            // The length counts UTF-8 bytes, not characters: "a.b" is 3 bytes and gives length 7,
            // followed by padding.
            ret.AddRange(BitAssistant.GetShortBytesFromIntegerNetwork(hostNameBytes.Length + 4));
            ret.AddRange(hostNameBytes);

            //add padding
            SCTPAuxilary.AddPadding(ret);

            return ret.ToArray();
        }

        public static SCTPHostNameAddressChunkParameter ParseBytes(byte[] bytes, out int offsetPlus)
        {
            try
            {
                int length = BitAssistant.ToIntegerFromShortNetwork(bytes, 2);
                
                // Skips the value and its padding, so length 7 advances 8.
                offsetPlus = length + SCTPAuxilary.CalculatePaddingBytes(length);

                // Decodes exactly length minus 4 bytes starting at offset 4, which leaves out any
                // padding bytes.
                return new SCTPHostNameAddressChunkParameter(Encoding.UTF8.GetString(bytes, 4, length - 4));
            }
            catch (Exception)
            {
                Log.Debug("Could not read SCTPHostNameAddressChunkParameter.");
                offsetPlus = 0;
                return null;
            }
        }
    }
}
