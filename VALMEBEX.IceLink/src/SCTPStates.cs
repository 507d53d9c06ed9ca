/*
 * Numbers the SCTP association states as plain integer constants, from 1 (CLOSED) to 8
 * (SHUTDOWN_ACK_SENT).
 */
namespace VALMEBEX.IceLink
{
    internal class SCTPStates
    {
        public const int CLOSED = 1;
        public const int COOKIE_WAIT = 2;
        public const int COOKIE_ECHOED = 3;
        public const int ESTABLISHED = 4;
        public const int SHUTDOWN_PENDING = 5;
        public const int SHUTDOWN_SENT = 6;
        public const int SHUTDOWN_RECEIVED = 7;
        public const int SHUTDOWN_ACK_SENT = 8;

        public SCTPStates()
        {
        }

        /// <summary>
        /// True for COOKIE_ECHOED, ESTABLISHED, SHUTDOWN_PENDING and SHUTDOWN_RECEIVED. Every other
        /// value gives false, including integers outside 1 to 8.
        /// </summary>
        public static bool CanSendDataChunksInState(int state)
        {
            return state == SCTPStates.ESTABLISHED || state == SCTPStates.SHUTDOWN_PENDING || state == SCTPStates.SHUTDOWN_RECEIVED || state == SCTPStates.COOKIE_ECHOED;
        }
    }
}
