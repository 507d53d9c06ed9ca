/*
 * Numeric SCTP error cause codes 1 through 13. The same numbers also appear as literals in the
 * SCTPErrorCause.ParseBytes dispatch and in each cause constructor's causeCode. Changing a value
 * here does not change those literals.
 */
namespace VALMEBEX.IceLink
{
    internal class SCTPErrorCauseCode
    {
        public const int InvalidStreamIdentifier = 1;
        public const int MissingMandatoryParameter = 2;
        public const int StaleCookieError = 3;
        public const int OutOfResource = 4;
        public const int UnresolvableAddress = 5;
        public const int UnrecognizedChunkType = 6;
        public const int InvalidMandatoryParameter = 7;
        public const int UnrecognizedParameters = 8;
        public const int NoUserData = 9;
        public const int CookieReceivedWhileShuttingDown = 10;
        public const int RestartOfAnAssociationWithNewAddresses = 11;
        public const int UserInitiatedAbort = 12;
        public const int ProtocolViolation = 13;
    }
}
