namespace VALMEBEX.WebSync
{
    /**
     * This enum specifies the type of a reconnect.
    **/
    public enum Reconnect
    {
        /**
         * Specifies that the tranfer should retry the "Send" or "Stream" message
         * using the URI for the server.
        **/
        Retry = 1,

        /**
         * Specifies that the tranfer should use the returned advice to determine if
         * a "Handshake" should be used instead of a "Connect" using the server first.
         * Then, retry the failed "Send" or "Stream" message.
        **/
        Handshake = 2,

        /**
         * Specifies that the tranfer should consider the connection dead, and thus
         * should be restarted after a handshake is performed. The failed "Send" or "Stream"
         * message will then need to be retried.
        **/
        None = 3
    }
}
