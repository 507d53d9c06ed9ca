/*
 * Base type for the SCTP error causes carried in ABORT and ERROR chunks. Each subclass sets
 * causeCode in its constructor and serializes itself through GetBytes. The static ParseBytes reads
 * the 16-bit cause code and hands the bytes to the matching subclass parser. That parser's
 * offsetPlus is the number of bytes the cause occupies, which the chunk parsers use to advance.
 */
namespace VALMEBEX.IceLink
{
    internal abstract class SCTPErrorCause
    {
        /// <summary>
        /// Set by each subclass constructor to its code; it is read through CauseCode and written
        /// as the first two bytes of the serialized cause.
        /// </summary>
        protected int causeCode;
        public abstract byte[] GetBytes();

        protected SCTPErrorCause()
        { }

        public int CauseCode { get { return this.causeCode; } }

        /// <remarks>0                   1                   2                   3  
        /// 0 1 2 3 4 5 6 7 8 9 0 1 2 3 4 5 6 7 8 9 0 1 2 3 4 5 6 7 8 9 0 1
        /// +-------------------------------+-------------------------------+
        /// |          Cause Code           |         Cause Length          |
        /// +-------------------------------+-------------------------------+
        /// \                                                               \
        /// /                  Cause-specific Information                   /
        /// \                                                               \
        /// +---------------------------------------------------------------+
        /// </remarks>
        public static SCTPErrorCause ParseBytes(byte[] value, int startIndex, out int offsetPlus)
        {
            int cause;
            byte[] causeHeader;
            try
            {
                // Copies everything from startIndex to the end of value, so subclass parsers see
                // offsets relative to the cause: code at 0, length at 2, body from 4. A startIndex
                // at or past the end makes the copy or the code read throw, which returns null.
                causeHeader = new byte[value.Length - startIndex];
                BitAssistant.Copy(value, startIndex, causeHeader, 0, causeHeader.Length);
                cause = BitAssistant.ToIntegerFromShortNetwork(causeHeader, 0);
            }
            catch (System.Exception)
            {
                offsetPlus = 0;
                return null;
            }

            // Codes 1 to 13 match SCTPErrorCauseCode. For example, bytes 00 03 at startIndex
            // select the stale-cookie parser.
            if (cause == 1)
            {
                return SCTPInvalidStreamIdentifier.ParseBytes(causeHeader, out offsetPlus);
            }
            else if (cause == 2)
            {
                return SCTPMissingMandatoryParameter.ParseBytes(causeHeader, out offsetPlus);
            }
            else if (cause == 3)
            {
                return SCTPStaleCookieError.ParseBytes(causeHeader, out offsetPlus);
            }
            else if (cause == 4)
            {
                return SCTPOutOfResource.ParseBytes(causeHeader, out offsetPlus);
            }
            else if (cause == 5)
            {
                return SCTPUnresolvableAddress.ParseBytes(causeHeader, out offsetPlus);
            }
            else if (cause == 6)
            {
                return SCTPUnrecognizedChunkType.ParseBytes(causeHeader, out offsetPlus);
            }
            else if (cause == 7)
            {
                return SCTPInvalidMandatoryParameter.ParseBytes(causeHeader, out offsetPlus);
            }
            else if (cause == 8)
            {
                return SCTPUnrecognizedParameters.ParseBytes(causeHeader, out offsetPlus);
            }
            else if (cause == 9)
            {
                return SCTPNoUserData.ParseBytes(causeHeader, out offsetPlus);
            }
            else if (cause == 10)
            {
                return SCTPCookieReceivedWhileShuttingDown.ParseBytes(causeHeader, out offsetPlus);
            }
            else if (cause == 11)
            {
                return SCTPRestartOfAnAssociationWithNewAddresses.ParseBytes(causeHeader, out offsetPlus);
            }
            else if (cause == 12)
            {
                return SCTPUserInitiatedAbort.ParseBytes(causeHeader, out offsetPlus);
            }
            else if (cause == 13)
            {
                return SCTPProtocolViolation.ParseBytes(causeHeader, out offsetPlus);
            }
            else
            {
                // An unknown cause code gives null with offsetPlus 0, which makes the ABORT and
                // ERROR chunk parsers fail as a whole.
                offsetPlus = 0;
                return null;
            }
        }
    }
}
