namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Specifies how the client should act in the media encryption process.
    /// </summary>
    public enum EncryptionRole
    {
        /// <summary>
        /// Gets a reasonable default encryption role.
        /// Uses ActivePassive.
        /// </summary>
        Default = ActivePassive,

        /// <summary>
        /// Indicates that the client should actively initiate media encryption.<br />
        /// <br />
        /// <b>Note</b><br /><blockquote>
        /// Only one side of the session may be set to Active, and the other side must be set to Passive.<br />
        /// </blockquote>
        /// </summary>
        Active = 1,

        /// <summary>
        /// Indicates that the client should passively wait for media encryption to be initiated.<br />
        /// <br />
        /// <b>Note</b><br /><blockquote>
        /// Only one side of the session may be set to Active, and the other side must be set to Passive.<br />
        /// </blockquote>
        /// </summary>
        Passive = 2,

        /// <summary>
        /// Indicates that the client should actively initiate media encryption
        /// if the other side is Passive.
        /// </summary>
        ActivePassive = 3,
        /// <summary>
        /// The DTLS client, i.e. the active side.
        /// </summary>
        Client = Active
    }
}
