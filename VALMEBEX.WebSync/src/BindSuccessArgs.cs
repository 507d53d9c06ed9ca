namespace VALMEBEX.WebSync
{
    /// <summary>
    /// Success arguments for a bind; the Record, Key and Keys views come from the stored array.
    /// </summary>
    public class BindSuccessArgs : BaseSuccessArgs
    {
        #region Fields

        internal Record[] _Records;

        #endregion

        #region Properties

        /// <summary>
        /// The records that were used to build the bind request.
        /// </summary>
        public Record Record { get { return SharedGetRecord(_Records); } }
        /// <summary>
        /// The records that were used to build the bind request.
        /// </summary>
        public Record[] Records { get { return SharedGetRecords(_Records); } }

        /// <summary>
        /// The key for the record that was used to build the bind request.
        /// </summary>
        public string Key { get { return SharedGetKey(_Records); } }
        /// <summary>
        /// The keys for the records that were used to build the bind request.
        /// </summary>
        public string[] Keys { get { return SharedGetKeys(_Records); } }

        /// <summary>
        /// A flag indicating whether this was a rebind as a result of a refresh or reconnect.
        /// </summary>
        public bool IsRebind { get; internal set; }

        #endregion
    }
}
