namespace VALMEBEX.WebSync
{
    /// <summary>
    /// Arguments for channels that the server subscribes the client to on its own.
    /// </summary>
    public class ServerSubscribeArgs : BaseSuccessArgs
    {
        #region Fields

        internal string[] _Channels;

        #endregion

        #region Properties

        /// <summary>
        /// The channel that the server subscribes.
        /// </summary>
        public string Channel { get { return SharedGetChannel(_Channels); } }

        /// <summary>
        /// The channels that the server subscribes.
        /// </summary>
        public string[] Channels { get { return SharedGetChannels(_Channels); } }

        #endregion
    }
}
