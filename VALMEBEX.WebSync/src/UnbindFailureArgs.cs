namespace VALMEBEX.WebSync
{
    /// <summary>
    /// Failure arguments for an unbind call; every record view is derived from the stored array.
    /// </summary>
    public class UnbindFailureArgs : BaseFailureArgs
    {
        #region Fields

        internal Record[] _Records;

        #endregion

        #region Properties

        /// <summary>
        /// The records that were used to build the unbind request.
        /// </summary>
        public Record Record { get { return SharedGetRecord(_Records); } }
        /// <summary>
        /// The records that were used to build the unbind request.
        /// </summary>
        public Record[] Records { get { return SharedGetRecords(_Records); } }

        /// <summary>
        /// The key for the record that was used to build the unbind request.
        /// </summary>
        public string Key { get { return SharedGetKey(_Records); } }
        /// <summary>
        /// The keys for the records that were used to build the unbind request.
        /// </summary>
        public string[] Keys { get { return SharedGetKeys(_Records); } }

        #endregion
    }
}
