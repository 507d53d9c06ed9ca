namespace VALMEBEX.WebSync
{
    /**
     * This enum specifies the type of a message.
    **/
    public enum MessageType
    {
        /**
         * Specifies a connect message.
        **/
        Connect = 1,

        /**
         * Specifies a disconnect message.
        **/
        Disconnect = 2,

        /**
         * Specifies a bind message.
        **/
        Bind = 3,

        /**
         * Specifies an unbind message.
        **/
        Unbind = 4,

        /**
         * Specifies a subscribe message.
        **/
        Subscribe = 5,

        /**
         * Specifies an unsubscribe message.
        **/
        Unsubscribe = 6,

        /**
         * Specifies a publish message.
        **/
        Publish = 7,

        /**
         * Specifies a notify message.
        **/
        Notify = 8,

        /**
         * Specifies a service message.
        **/
        Service = 9,

        /**
         * Specifies a stream message.
        **/
        Stream = 10,

        /**
         * It is unknown what type of message it is.
        **/
        Unknown = 11
    }
}
