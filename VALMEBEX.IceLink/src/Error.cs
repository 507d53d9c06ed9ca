using System;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// An error result: a code, a message and the exception behind it. Operations return it (or
    /// null) instead of throwing.
    /// </summary>
    public class Error
    {
        /// <summary>
        /// The error code.
        /// </summary>
        public ErrorCode Code { get; private set; }

        /// <summary>
        /// The message.
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// The exception behind the error.
        /// </summary>
        public Exception Exception { get; private set; }

        /// <summary>
        /// Creates an error from an exception.
        /// </summary>
        public Error(ErrorCode code, Exception exception)
        {
            Code = code;
            Exception = exception;
            Message = exception == null ? null : exception.Message;
        }

        /// <summary>
        /// The code and the message.
        /// </summary>
        public virtual string GetDescription()
        {
            return Message == null ? Code.ToString() : Code.ToString() + " " + Message;
        }

        /// <summary>
        /// The description.
        /// </summary>
        public override string ToString()
        {
            return GetDescription();
        }
    }

    /// <summary>
    /// The error codes.
    /// </summary>
    public enum ErrorCode
    {
        ConnectionInvalidArchitecture = 1,
        DtlsKeyExchangeFailed,
        StunAddressFamilyNotSupported,
        StunBadRequest,
        StunIceRoleConflict,
        StunIntegrityCheckFailure,
        StunInvalidErrorCode,
        StunInvalidMessageIntegrity,
        StunMissingUsername,
        StunServerError,
        StunStaleCredentials,
        StunStaleNonce,
        StunTryAlternate,
        StunTurnAllocationMismatch,
        StunTurnAllocationQuotaReached,
        StunTurnConnectionAlreadyExists,
        StunTurnConnectionTimeoutOrFailure,
        StunTurnForbidden,
        StunTurnInsufficientCapacity,
        StunTurnMobilityForbidden,
        StunTurnPeerAddressFamilyMismatch,
        StunTurnUnsupportedTransportProtocol,
        StunTurnWrongCredentials,
        StunUnauthorized,
        StunUnknownAttribute,
    }
}
