/*
 * Base for SCTP TLV parameters. ParseBytes reads the 16-bit type at startIndex and hands the rest
 * of the buffer to the matching subclass parser, falling back to GenericChunkParameter for
 * unlisted types. The two flag properties derive how an unrecognized parameter is handled from
 * bits of the first byte that Binary.ToBytes16 gives for Type.
 */
using System;

namespace VALMEBEX.IceLink.Sctp
{
    internal abstract class TlvParameter
    {
        /// <summary>
        /// Type of the parameter
        /// </summary>
        public int Type { get; protected set; }

        /// <summary>
        /// True when bit 0x80 of that first byte is clear.
        /// </summary>
        public bool DoNotProcessFurtherParametersIfItIsNotRecognized
        {
            get
            {
                return (Binary.ToBytes16(Type, false)[0] & 0x80) != 0x80;
            }
        }

        /// <summary>
        /// True when bit 0x40 of that first byte is set.
        /// </summary>
        public bool ReportToSenderIfItIsNotRecognized
        {
            get
            {
                return (Binary.ToBytes16(Type, false)[0] & 0x40) == 0x40;
            }
        }

        public abstract byte[] GetBytes();

        /// <summary>
        /// Works on a copy starting at startIndex, so each subclass parser reads from index 0, and
        /// offsetPlus is whatever that parser sets. If the copy or the type read throws, for
        /// example when startIndex is past the end or fewer than 2 bytes remain, it logs a warning
        /// and returns null with offsetPlus 0.
        /// </summary>
        public static TlvParameter ParseBytes(byte[] value, int startIndex, out int offsetPlus)
        {
            int testVal;
            byte[] secondValues;

            try
            {
                secondValues = new byte[value.Length - startIndex];
                BitAssistant.Copy(value, startIndex, secondValues, 0, secondValues.Length);
                testVal = Binary.FromBytes16(secondValues, 0, false);
            }
            catch (Exception)
            {
                offsetPlus = 0;
                Log.Warn("Error parsing SCTP TLV Parameter");
                return null;
            }

            if (testVal == 0x01)
                return HeartbeatInfoChunkParameter.ParseBytes(secondValues, out offsetPlus);
            else if (testVal == 0x05)
                return IPv4ChunkParameter.ParseBytes(secondValues, out offsetPlus);
            else if (testVal == 0x09)
                return CookiePreservativeChunkParameter.ParseBytes(secondValues, out offsetPlus);
            else if (testVal == 0x08)
                return UnrecognizedParameterChunkParameter.ParseBytes(secondValues, out offsetPlus);
            else if (testVal == 0x07)
                return StateCookieChunkParameter.ParseBytes(secondValues, out offsetPlus);
            else if (testVal == 0x0B)
                return HostNameAddressChunkParameter.ParseBytes(secondValues, out offsetPlus);
            else if (testVal == 0x0C)
                return SupportedAddressTypesChunkParameter.ParseBytes(secondValues, out offsetPlus);
            else if (testVal == 0x8005)
                return PadChunkParameter.ParseBytes(secondValues, out offsetPlus);
            else if (testVal == 0xC000)
                return ForwardTsnSupportedChunkParameter.ParseBytes(secondValues, out offsetPlus);
            else if (testVal == 0x8008)
                return SupportedExtensionsChunkParameter.ParseBytes(secondValues, out offsetPlus);
            else if (testVal == 0x8002)
                return RandomChunkParameter.ParseBytes(secondValues, out offsetPlus);
            else if (testVal == 0x8004)
                return RequestedHmacAlgorithmChunkParameter.ParseBytes(secondValues, out offsetPlus);
            else if (testVal == 0x8003)
                return ChunkListChunkParameter.ParseBytes(secondValues, out offsetPlus);
            else
                return GenericChunkParameter.ParseBytes(secondValues, out offsetPlus);

        }

        /// <summary>
        /// Returns true only for 0xC000, the type that ParseBytes routes to
        /// ForwardTsnSupportedChunkParameter.
        /// </summary>
        public static bool IsInManualListOfUnrecognizedChunkParameterThatMustBeReported(int parameter)
        {
            if (parameter == 0xC000)
                return true;
            else
                return false;
        }
    }
}
