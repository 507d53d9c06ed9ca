namespace VALMEBEX.WebSync
{
    /**
     * This enum specifies the type of a connection.
    **/
    public enum ConnectionType
    {
        /**
         * Specifies that the WebSocket connection type should be used.
        **/
        WebSocket = 1,
        
        /**
         * Specifies that the HTTP long-polling connection type should be used.
        **/
        LongPolling = 2,

        /**
         * Specifies that the HTTP callback-polling connection type should be used.
        **/
        CallbackPolling = 3,

        /**
         * Specifies that the HTTP iframe connection type should be used.
        **/
        IFrame = 4,

        /**
         * Specifies that the Adobe Flash connection type should be used.
        **/
        Flash = 5,

        /**
         * It is unknown what, if any, connection type will be used.
        **/
        Unknown = 99
    }
}
