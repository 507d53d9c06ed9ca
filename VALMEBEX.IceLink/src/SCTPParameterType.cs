/*
 * Integer codes for SCTP parameter types. Because they are int constants, values such as 0x8002
 * and 0xC000 fit without casts and compare directly with 16-bit values read into an int.
 */
namespace VALMEBEX.IceLink
{
    internal class SCTPParameterType
    {
        public const int HeartbeatInfo = 1;

        public const int IPv4Address = 5;
        public const int StateCookie = 7;
        public const int UnrecognizedParameter = 8;
        public const int CookiePreservative = 9;
        public const int HostNameAddress = 11;
        public const int SupportedAddressTypes = 12;

        public const int RandomParameter = 0x8002;
        public const int ChunkList = 0x8003;
        public const int RequestedHMACAlgorithmParameter = 0x8004;
        public const int Pad = 0x8005;

        public const int SupportedExtensionsParameter = 0x8008;

        public const int ForwardTSNSupportedParameter = 0xC000;
    }
}
