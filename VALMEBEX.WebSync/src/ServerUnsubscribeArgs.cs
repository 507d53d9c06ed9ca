namespace VALMEBEX.WebSync
{
    /// <summary>
    /// Arguments for channels that the server unsubscribes the client from on its own.
    /// </summary>
    public class ServerUnsubscribeArgs : BaseSuccessArgs
    {
        #region Fields

        internal string[] _Channels;

        #endregion

        #region Properties

        /// <summary>
        /// The channel that the server unsubscribes.
        /// </summary>
        public string Channel { get { return SharedGetChannel(_Channels); } }

        /// <summary>
        /// The channels that the server unsubscribes.
        /// </summary>
        public string[] Channels { get { return SharedGetChannels(_Channels); } }

        #endregion
    }
}
