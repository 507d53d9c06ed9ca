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
        /// Creates an error from a message.
        /// </summary>
        public Error(ErrorCode code, string message)
            : this(code, new Exception(message))
        {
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
        ConnectionDeadStream = 1,
        ConnectionInternalError,
        ConnectionInvalidArchitecture,
        ConnectionSimulcastNotSupported,
        DataStreamDirectionCannotBeChanged,
        DtlsInternalError,
        DtlsKeyExchangeFailed,
        DtlsNotReady,
        IceConnectivityCheckFailed,
        IceInvalidServerAssignmentError,
        IceLocalRelayedDatagramCandidateError,
        IceLocalRelayedStreamCandidateError,
        IceLocalServerReflexiveCandidateError,
        IceRefreshError,
        IceRefreshTimeout,
        IceSendError,
        IncompatibleIceSetup,
        LocalDescriptionError,
        ReliableDataChannelOpenError,
        ReliableDataChannelSendError,
        RemoteDescriptionError,
        SctpInternalError,
        SctpInvalidState,
        SctpNoPayloadData,
        SctpUnsupportedStream,
        SocketClosed,
        SocketIPError,
        SocketManagerInvalidState,
        SocketReceiveError,
        SocketSendError,
        StreamDisabled,
        StreamEncryptionMismatch,
        StunAddressFamilyNotSupported,
        StunBadRequest,
        StunIceRoleConflict,
        StunIntegrityCheckFailure,
        StunInvalidErrorCode,
        StunInvalidMessageIntegrity,
        StunInvalidResponseType,
        StunInvalidTransactionId,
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
        StunUnknownStunErrorCode,
    }
}
