namespace VALMEBEX.IceLink.Stun
{
    /// <summary>
    /// Indicates the type of the STUN message.
    /// </summary>
    public enum MessageType
    {
        /// <summary>
        /// STUN request.
        /// </summary>
        Request = 1,
        
        /// <summary>
        /// STUN indication.
        /// </summary>
        Indication = 2,

        /// <summary>
        /// STUN success response.
        /// </summary>
        SuccessResponse = 3,
        
        /// <summary>
        /// STUN error response.
        /// </summary>
        ErrorResponse = 4
    }
}
