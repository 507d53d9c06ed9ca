/*
 * Turns a STUN error response into a typed exception through a static registry that maps each
 * exception class name to an error code and a creation delegate. The static constructor fills the
 * registry with the STUN, ICE and TURN codes before any other member of the class is used.
 * RegisterException can add or replace entries later, under the same lock. CreateException scans
 * the registry for the code, then runs the chosen delegate, which reads the reason phrase and any
 * extra attributes from the response.
 */
using System;
using System.Collections.Generic;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Builds one exception subclass from the args, which carry the error response it reads.
    /// </summary>
    internal delegate STUNException STUNExceptionCreationDelegate(STUNExceptionCreationArgs e);
}

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// A STUN exception; an error response's code selects the registered subclass.
    /// </summary>
    public class STUNException : Exception
    {
        /// <summary>
        /// Keyed by the exception class name; CreateException returns the first registration
        /// whose code matches.
        /// </summary>
        private static Dictionary<string, STUNExceptionRegistration> RegisteredExceptions = new Dictionary<string, STUNExceptionRegistration>();
        /// <summary>
        /// Guards every read and write of the registry, since RegisterException can still change it
        /// after the static constructor has run.
        /// </summary>
        private static object RegisteredExceptionsLock = new object();

        static STUNException()
        {
            // Code 300 also carries the alternate server read from the response; like every entry
            // here, its reason comes from GetReason.
            RegisterException(typeof(STUNTryAlternateException), 300, (e) => new STUNTryAlternateException(GetReason(e.Response), e.Response.GetAlternateServer()));
            RegisterException(typeof(STUNBadRequestException), 400, (e) => new STUNBadRequestException(GetReason(e.Response)));
            // Codes 401 and 438 both carry the nonce and realm taken from the response.
            RegisterException(typeof(STUNUnauthorizedException), 401, (e) => new STUNUnauthorizedException(GetReason(e.Response), e.Response.GetNonce(), e.Response.GetRealm()));
            RegisterException(typeof(STUNUnknownAttributeException), 420, (e) => new STUNUnknownAttributeException(GetReason(e.Response), e.Response.GetUnknownAttributes()));
            RegisterException(typeof(STUNStaleNonceException), 438, (e) => new STUNStaleNonceException(GetReason(e.Response), e.Response.GetNonce(), e.Response.GetRealm()));
            // Code 487 carries both the ICE-CONTROLLED and ICE-CONTROLLING values from the
            // response.
            RegisterException(typeof(STUNRoleConflictException), 487, (e) => new STUNRoleConflictException(GetReason(e.Response), e.Response.GetIceControlled(), e.Response.GetIceControlling()));
            RegisterException(typeof(STUNServerErrorException), 500, (e) => new STUNServerErrorException(GetReason(e.Response)));

            // TURN (RFC 5766, 6062)
            RegisterException(typeof(STUNForbiddenException), 403, (e) => new STUNForbiddenException(GetReason(e.Response)));
            RegisterException(typeof(STUNAllocationMismatchException), 437, (e) => new STUNAllocationMismatchException(GetReason(e.Response)));
            RegisterException(typeof(STUNWrongCredentialsException), 441, (e) => new STUNWrongCredentialsException(GetReason(e.Response)));
            RegisterException(typeof(STUNUnsupportedTransportProtocolException), 442, (e) => new STUNUnsupportedTransportProtocolException(GetReason(e.Response)));
            RegisterException(typeof(STUNConnectionAlreadyExistsException), 446, (e) => new STUNConnectionAlreadyExistsException(GetReason(e.Response)));
            RegisterException(typeof(STUNConnectionTimeoutOrFailureException), 447, (e) => new STUNConnectionTimeoutOrFailureException(GetReason(e.Response)));
            RegisterException(typeof(STUNAllocationQuotaReachedException), 486, (e) => new STUNAllocationQuotaReachedException(GetReason(e.Response)));
            RegisterException(typeof(STUNInsufficientCapacityException), 508, (e) => new STUNInsufficientCapacityException(GetReason(e.Response)));
        }

        /// <summary>
        /// Creates an exception with a specified message.
        /// </summary>
        /// <param name="message">The message.</param>
        public STUNException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Gives the error code attribute's reason, or null when the response has no such
        /// attribute; the response itself must not be null.
        /// </summary>
        private static string GetReason(STUNMessage response)
        {
            STUNErrorCodeAttribute errorCode = response.GetErrorCode();
            return (errorCode == null) ? null : errorCode.Reason;
        }

        /// <summary>
        /// Registering the same type again replaces its earlier code and delegate.
        /// </summary>
        internal static void RegisterException(Type type, int code, STUNExceptionCreationDelegate creationDelegate)
        {
            lock (RegisteredExceptionsLock)
            {
                // Keys on the short class name, so a second class with the same name replaces the
                // first entry rather than adding one.
                RegisteredExceptions[type.Name] = new STUNExceptionRegistration(code, creationDelegate);
            }
        }

        /// <summary>
        /// Creates the exception registered for an error code.
        /// </summary>
        /// <param name="code">The error code.</param>
        /// <param name="response">The error response.</param>
        /// <returns>The exception, or null if no exception is registered for the code.</returns>
        public static STUNException CreateException(int code, STUNMessage response)
        {
            STUNExceptionCreationDelegate creationDelegate = null;
            lock (RegisteredExceptionsLock)
            {
                // Takes the first entry whose code matches, in dictionary enumeration order; the
                // built-in codes are all distinct, so for them the match is unique.
                foreach (STUNExceptionRegistration registration in RegisteredExceptions.Values)
                {
                    if (registration.Code == code)
                    {
                        creationDelegate = registration.CreationDelegate;
                        break;
                    }
                }
            }
            // An unregistered code, such as 499, gives null rather than an exception, so callers
            // must handle that case.
            if (creationDelegate == null)
            {
                return null;
            }
            // The delegate runs outside the lock, so building the exception does not hold the
            // registry.
            return creationDelegate(new STUNExceptionCreationArgs(response));
        }
    }
}
