namespace VALMEBEX.WebSync
{
    /// <summary>
    /// Represents an unbind operation: records removed from the server for this client.
    /// </summary>
    public class UnbindArgs : BaseInputArgs
    {
        #region Constructors

        /// <summary>
        /// Instantiate new settings.
        /// </summary>
        /// <param name="key">Key of the record to unbind.</param>
        public UnbindArgs(string key)
        {
            this._Records = SharedSetKey(key);
        }

        /// <summary>
        /// Instantiate new settings.
        /// </summary>
        /// <param name="record">Record to unbind.</param>
        public UnbindArgs(Record record)
        {
            this.Record = record;
        }

        /// <summary>
        /// Instantiate new settings.
        /// </summary>
        /// <param name="records">Records to unbind.</param>
        public UnbindArgs(Record[] records)
        {
            this.Records = records;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Record and Records share this one backing array.
        /// </summary>
        internal Record[] _Records;

        /// <summary>
        /// Record to unbind.
        /// </summary>
        public Record Record
        {
            get { return SharedGetRecord(this._Records); }
            set { this._Records = SharedSetRecord(value); }
        }

        /// <summary>
        /// Records to unbind.
        /// </summary>
        public Record[] Records
        {
            get { return SharedGetRecords(this._Records); }
            set { this._Records = SharedSetRecords(value); }
        }

        /// <summary>
        /// Complete event handler.
        /// </summary>
        public SingleAction<UnbindCompleteArgs> OnComplete { get; set; }

        /// <summary>
        /// Success event handler.
        /// </summary>
        public SingleAction<UnbindSuccessArgs> OnSuccess { get; set; }

        /// <summary>
        /// Failure event handler.
        /// </summary>
        public SingleAction<UnbindFailureArgs> OnFailure { get; set; }

        #endregion
    }
}
