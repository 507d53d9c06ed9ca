/*
 * Carries the State Cookie parameter either as a typed SCTPStateCookie or as raw bytes. GetBytes
 * uses the typed cookie's own encoding when one is set and the raw bytes otherwise; either way it
 * writes them after a type and a length covering header plus cookie, then adds padding. Parsing
 * always produces the raw-bytes form, so StateCookie is null on a parsed instance. A second
 * ParseBytes overload parses from an offset inside a larger buffer.
 */
using System;

namespace VALMEBEX.IceLink
{
    //0                   1                   2                   3
    //0 1 2 3 4 5 6 7 8 9 0 1 2 3 4 5 6 7 8 9 0 1 2 3 4 5 6 7 8 9 0 1
    //+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+
    //| Parameter Type = 7            |      Parameter Length         |
    //+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+
    //\                                                               \
    ///                      Cookie                                   /
    //\                                                               \
    //+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+       

    internal class SCTPStateCookieChunkParameter : SCTPTLVParameter
    { 
        /// <summary>
        /// Typed form: the cookie is encoded only when GetBytes runs.
        /// </summary>
        public SCTPStateCookieChunkParameter(SCTPStateCookie stateCookie)
        {
            chunkParameterType = SCTPParameterType.StateCookie;
            StateCookie = stateCookie;
        }

        /// <summary>
        /// Raw form, which is the one ParseBytes produces.
        /// </summary>
        public SCTPStateCookieChunkParameter(byte[] stateCookieBytes)
        {
            chunkParameterType = SCTPParameterType.StateCookie;
            StateCookieBytes = stateCookieBytes;
        }
                
        public SCTPStateCookie StateCookie { get; set; }
        
        public byte[] StateCookieBytes { get; set; }
        
        public override byte[] GetBytes()
        {
            return GetBytes(this);
        }
        
        public static byte[] GetBytes(SCTPStateCookieChunkParameter parameter)
        {
            ByteCollection ret = new ByteCollection();
        
            //Type, short
            ret.AddRange(BitAssistant.GetShortBytesFromIntegerNetwork(SCTPParameterType.StateCookie));

            //Length, short
            byte[] stateCookieBytes = parameter.StateCookie != null ? parameter.StateCookie.GetBytes() : parameter.StateCookieBytes;
            // The cookie is encoded once, and that one array sets both the length and the value
            // written. A 13-byte cookie gives length 17, with padding after it on the wire.
            ret.AddRange(BitAssistant.GetShortBytesFromIntegerNetwork(4 + stateCookieBytes.Length));

            // state cookie
            ret.AddRange(stateCookieBytes);

            //padding
            SCTPAuxilary.AddPadding(ret);

            return ret.ToArray();
        }
        
        public static SCTPStateCookieChunkParameter ParseBytes(byte[] bytes, out int offsetPlus)
        {
            try
            {
                // The length includes the 4 header bytes but not the padding. A length under 4
                // makes the array size negative and ends in the catch.
                int length = BitAssistant.ToIntegerFromShortNetwork(bytes, 2);

                byte[] stateCookieBytes = new byte[length - 4];
                BitAssistant.Copy(bytes, 4, stateCookieBytes, 0, stateCookieBytes.Length);

                // Length 17 advances 20, which skips the padding.
                offsetPlus = length + SCTPAuxilary.CalculatePaddingBytes(length);

                return new SCTPStateCookieChunkParameter(stateCookieBytes);
            }
            catch (Exception)
            {
                Log.Debug("Could not read SCTPStateCookieChunkParameter.");
                offsetPlus = 0;
                return null;
            }
        }

        /// <summary>
        /// Copies from startIndex to the end and parses the copy, so offsetPlus is measured from
        /// startIndex and not from the start of value.
        /// </summary>
        public static SCTPStateCookieChunkParameter ParseBytes(byte[] value, int startIndex, out int offsetPlus)
        {
            try
            {
                // A startIndex past value.Length throws here, and null is returned.
                byte[] packet = new byte[value.Length - startIndex];
                BitAssistant.Copy(value, startIndex, packet, 0, packet.Length);
                return SCTPStateCookieChunkParameter.ParseBytes(packet, out offsetPlus);
            }
            catch (Exception)
            {
                offsetPlus = 0;
                return null;
            }
        }
    }
}
