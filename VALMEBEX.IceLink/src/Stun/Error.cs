/*
 * Turns numeric STUN error codes from a server response into error objects, and maps error objects
 * back to their numeric codes. CreateStunError converts the integer to text, matches it against 21
 * supported codes and passes the response Message to one private factory per code. Each factory
 * builds a specific error type, sometimes carrying attributes read from the message. When a
 * required attribute is absent, the factory falls back to a generic VALMEBEX.IceLink.Error
 * instead. StunCode runs the other way, translating the inherited ErrorCode into the same 21
 * numbers, or -1 for anything else. The factories share no state and can be called in any order.
 */
using System;

namespace VALMEBEX.IceLink.Stun
{
    /// <summary>
    /// Represents a STUN error.
    /// </summary>
    public abstract class Error : VALMEBEX.IceLink.Error
    {
        /// <summary>
        /// (Obsolete) Gets the STUN error code.
        /// </summary>
        /// 
        /// <remarks>
        /// <para>Use StunCode instead.</para>
        /// </remarks>
        [Obsolete("Use StunCode instead.")]
        public int StunErrorCode
        {
            // Forwards to StunCode, so it yields the same numbers, including -1 for codes with no
            // STUN equivalent.
            get
            {
                return StunCode;
            }
        }

        /// <summary>
        /// Gets the STUN error code.
        /// </summary>
        public int StunCode
        {
            get
            {
                // Code is the ErrorCode inherited from the base error, and each STUN value maps to
                // the number that CreateStunError dispatches on; for example,
                // ErrorCode.StunStaleNonce yields 438.
                switch (Code)
                {
                    case ErrorCode.StunTryAlternate:
                        return 300;
                    case ErrorCode.StunBadRequest:
                        return 400;
                    case ErrorCode.StunUnauthorized:
                        return 401;
                    case ErrorCode.StunTurnForbidden:
                        return 403;
                    case ErrorCode.StunTurnMobilityForbidden:
                        return 405;
                    case ErrorCode.StunUnknownAttribute:
                        return 420;
                    case ErrorCode.StunStaleCredentials:
                        return 430;
                    case ErrorCode.StunIntegrityCheckFailure:
                        return 431;
                    case ErrorCode.StunMissingUsername:
                        return 432;
                    case ErrorCode.StunTurnAllocationMismatch:
                        return 437;
                    case ErrorCode.StunStaleNonce:
                        return 438;
                    case ErrorCode.StunAddressFamilyNotSupported:
                        return 440;
                    case ErrorCode.StunTurnWrongCredentials:
                        return 441;
                    case ErrorCode.StunTurnUnsupportedTransportProtocol:
                        return 442;
                    case ErrorCode.StunTurnPeerAddressFamilyMismatch:
                        return 443;
                    case ErrorCode.StunTurnConnectionAlreadyExists:
                        return 446;
                    case ErrorCode.StunTurnConnectionTimeoutOrFailure:
                        return 447;
                    case ErrorCode.StunTurnAllocationQuotaReached:
                        return 486;
                    case ErrorCode.StunIceRoleConflict:
                        return 487;
                    case ErrorCode.StunServerError:
                        return 500;
                    case ErrorCode.StunTurnInsufficientCapacity:
                        return 508;
                    // Any other code yields -1, including StunInvalidErrorCode and
                    // StunInvalidMessageIntegrity, which the factories below use as fallbacks.
                    default:
                        return -1;
                }
            }
        }

        /// <summary>
        /// Default constructor.
        /// </summary>
        /// 
        /// <param name="code">Code.</param>
        /// <param name="message">Message.</param>
        public Error(ErrorCode code, string message)
            : base(code, new Exception(message))
        {
        }

        /// <summary>
        /// Creates a STUN error.
        /// </summary>
        /// 
        /// <param name="code">Code.</param>
        /// <param name="message">Message.</param>
        /// 
        /// <returns>A STUN error.</returns>
        public static VALMEBEX.IceLink.Error CreateStunError(int code, Message message)
        {
            // based on:
            // http://stackoverflow.com/questions/2804568/c-sharp-switch-with-strings
            switch (code.ToString())
            {
                // The integer is compared as its decimal text, so 401 becomes "401" and reaches
                // CreateUnauthorizedError. The cases cover exactly the 21 numbers that StunCode
                // can return.
                case "300":
                    return CreateTryAlternateError(message);
                case "400":
                    return CreateBadRequestError(message);
                case "401":
                    return CreateUnauthorizedError(message);
                case "403":
                    return CreateForbiddenError(message);
                case "405":
                    return CreateMobilityForbiddenError(message);
                case "420":
                    return CreateUnknownAttributeError(message);
                case "430":
                    return CreateStaleCredentialsError(message);
                case "431":
                    return CreateIntegrityCheckFailureError(message);
                case "432":
                    return CreateMissingUsernameError(message);
                case "437":
                    return CreateAllocationMismatchError(message);
                case "438":
                    return CreateStaleNonceError(message);
                case "440":
                    return CreateAddressFamilyNotSupportedError(message);
                case "441":
                    return CreateWrongCredentialsError(message);
                case "442":
                    return CreateUnsupportedTransportProtocolError(message);
                case "443":
                    return CreatePeerAddressFamilyMismatchError(message);
                case "446":
                    return CreateConnectionAlreadyExistsError(message);
                case "447":
                    return CreateConnectionTimeoutOrFailureError(message);
                case "486":
                    return CreateAllocationQuotaReachedError(message);
                case "487":
                    return CreateRoleConflictError(message);
                case "500":
                    return CreateServerError(message);
                case "508":
                    return CreateInsufficientCapacityError(message);
            }
            // Codes outside the list, such as 404 or 600, fall through to here. Callers then
            // receive null rather than an error and must check for it.
            return null;
        }

        //
        // private
        //

        private static VALMEBEX.IceLink.Error CreateTryAlternateError(Message e)
        {
            // MESSAGE-INTEGRITY is tested before ALTERNATE-SERVER, so a response lacking both
            // yields the StunInvalidMessageIntegrity error rather than the StunInvalidErrorCode
            // one. Both fallbacks are plain base errors, which is why this factory returns the
            // base class.
            if (e.GetMessageIntegrity() == null)
            {
                // The fallback calls the base error constructor directly, wrapping the explanation
                // in a new Exception the same way this class's own constructor wraps its message.
                return new VALMEBEX.IceLink.Error(ErrorCode.StunInvalidMessageIntegrity, new Exception("Server responded with 300 Try Alternate, but MESSAGE-INTEGRITY check failed."));
            }
            AlternateServerAttribute alternateServerAttribute = e.GetAlternateServer();
            if (alternateServerAttribute == null)
            {
                return new VALMEBEX.IceLink.Error(ErrorCode.StunInvalidErrorCode, new Exception("Server responded with 300 Try Alternate, but ALTERNATE-SERVER is missing."));
            }
            // Reaching this point means both attributes were found, and the alternate server
            // attribute travels with the error.
            return new TryAlternateStunError("Server responded with 300 Try Alternate.", alternateServerAttribute);
        }

        private static Error CreateBadRequestError(Message e)
        {
            // The response message is not read here; the error carries only its fixed text.
            return new BadRequestError("Server responded with 400 Bad Request.");
        }

        private static Error CreateUnauthorizedError(Message e)
        {
            // Neither NONCE nor REALM is required here, so either may be null and is passed on as
            // found. The 438 case differs because it rejects a missing nonce.
            NonceAttribute nonceAttribute = e.GetNonce();
            RealmAttribute realmAttribute = e.GetRealm();
            return new UnauthorizedStunError(nonceAttribute, realmAttribute, "Server responded with 401 Unauthorized.");
        }

        private static Error CreateForbiddenError(Message e)
        {
            // The declared return type is this STUN Error class, so the TURN error types built
            // here and below must derive from it.
            return new Turn.ForbiddenError("Server responded with 403 Forbidden.");
        }

        private static Error CreateMobilityForbiddenError(Message e)
        {
            return new Turn.MobilityForbiddenError("Server responded with 405 Mobility Forbidden.");
        }

        private static VALMEBEX.IceLink.Error CreateUnknownAttributeError(Message e)
        {
            // UNKNOWN-ATTRIBUTES is mandatory for a 420 response. Without it, the response is
            // reported as a generic StunInvalidErrorCode error instead of an
            // UnknownAttributeError.
            UnknownAttributesAttribute unknownAttributesAttribute = e.GetUnknownAttributes();
            if (unknownAttributesAttribute == null)
            {
                return new VALMEBEX.IceLink.Error(ErrorCode.StunInvalidErrorCode, new Exception("Server responded with 420 Unknown Attribute, but UNKNOWN-ATTRIBUTES is missing."));
            }
            return new UnknownAttributeError("Server responded with 420 Unknown Attribute.", unknownAttributesAttribute);
        }

        private static VALMEBEX.IceLink.Error CreateStaleNonceError(Message e)
        {
            NonceAttribute nonceAttribute = e.GetNonce();
            RealmAttribute realmAttribute = e.GetRealm();
            // Only the nonce is required; a missing REALM still produces a StaleNonceError, with a
            // null realm.
            if (nonceAttribute == null)
            {
                return new VALMEBEX.IceLink.Error(ErrorCode.StunInvalidErrorCode, new Exception("Server responded with 438 Stale Nonce, but NONCE is missing."));
            }
            return new StaleNonceError("Server responded with 438 Stale Nonce.", nonceAttribute, realmAttribute);
        }

        private static VALMEBEX.IceLink.Error CreateStaleCredentialsError(Message e)
        {
            return new StaleCredentialsError("Server responded with 430 Stale Credentials.");
        }

        private static VALMEBEX.IceLink.Error CreateMissingUsernameError(Message e)
        {
            return new MissingUsernameError("Server responded with 432 Missing Username.");
        }

        private static VALMEBEX.IceLink.Error CreateIntegrityCheckFailureError(Message e)
        {
            return new IntegrityCheckFailureError("Server responded with 431 Integrity Check Failure.");
        }

        private static Error CreateAddressFamilyNotSupportedError(Message e)
        {
            // Unlike the other factories, no message text is passed to this constructor.
            return new Turn.AddressFamilyNotSupportedError();
        }

        private static Error CreateServerError(Message e)
        {
            return new ServerError("Server responded with 500 Server Error.");
        }

        private static Error CreateRoleConflictError(Message e)
        {
            // Both ICE role attributes are read and passed on without checks, so either or both
            // may be null when the response omits them.
            Ice.ControlledAttribute controlled = e.GetIceControlled();
            Ice.ControllingAttribute controlling = e.GetIceControlling();

            return new Ice.RoleConflictError("Server responded with 487 Role Conflict.", controlled, controlling);
        }

        /// <summary>
        /// The remaining TURN factories follow one pattern: they ignore the message and return an
        /// error whose text states the code, for example 486 Allocation Quota Reached.
        /// </summary>
        private static Error CreateAllocationMismatchError(Message e)
        {
            return new Turn.AllocationMismatchError("Server responded with 437 Allocation Mismatch.");
        }

        private static Error CreateWrongCredentialsError(Message e)
        {
            return new Turn.WrongCredentialsError("Server responded with 441 Wrong Credentials.");
        }

        private static Error CreateUnsupportedTransportProtocolError(Message e)
        {
            return new Turn.UnsupportedTransportProtocolError("Server responded with 442 Unsupported Transport Protocol.");
        }

        private static Error CreatePeerAddressFamilyMismatchError(Message e)
        {
            return new Turn.PeerAddressFamilyMismatchError("Server responded with 443 Peer Address Family Mismatch.");
        }

        private static Error CreateConnectionAlreadyExistsError(Message e)
        {
            return new Turn.ConnectionAlreadyExistsError("Server responded with 446 Connection Already Exists.");
        }

        private static Error CreateConnectionTimeoutOrFailureError(Message e)
        {
            return new Turn.ConnectionTimeoutOrFailureError("Server responded with 447 Connection Timeout or Failure.");
        }

        private static Error CreateAllocationQuotaReachedError(Message e)
        {
            return new Turn.AllocationQuotaReachedError("Server responded with 486 Allocation Quota Reached.");
        }

        private static Error CreateInsufficientCapacityError(Message e)
        {
            return new Turn.InsufficientCapacityError("Server responded with 508 Insufficient Capacity.");
        }
    }
}
