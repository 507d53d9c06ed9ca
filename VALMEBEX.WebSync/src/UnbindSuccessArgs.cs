namespace VALMEBEX.WebSync
{
    /// <summary>
    /// Success arguments for an unbind, carrying the records used and whether the unbind was
    /// forced.
    /// </summary>
    public class UnbindSuccessArgs : BaseSuccessArgs
    {
        #region Fields

        internal bool _Forced;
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

        /// <summary>
        /// A value indicating whether the unbind was forced.
        /// </summary>
        public bool Forced { get { return _Forced; } }

        #endregion
    }
}
