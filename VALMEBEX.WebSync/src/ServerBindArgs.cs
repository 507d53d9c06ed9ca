namespace VALMEBEX.WebSync
{
    /// <summary>
    /// Arguments for records that the server binds for the client on its own.
    /// </summary>
    public class ServerBindArgs : BaseSuccessArgs
    {
        #region Fields

        internal Record[] _Records;

        #endregion

        #region Properties

        /// <summary>
        /// The record that the server binds.
        /// </summary>
        public Record Record { get { return SharedGetRecord(_Records); } }

        /// <summary>
        /// The records that the server binds.
        /// </summary>
        public Record[] Records { get { return SharedGetRecords(_Records); } }

        /// <summary>
        /// The key of the record that the server binds.
        /// </summary>
        public string Key { get { return SharedGetKey(_Records); } }

        /// <summary>
        /// The keys of the records that the server binds.
        /// </summary>
        public string[] Keys { get { return SharedGetKeys(_Records); } }

        #endregion
    }
}
