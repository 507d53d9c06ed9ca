namespace VALMEBEX.WebSync
{
    /// <summary>
    /// Represents a bind operation: records stored on the server for this client.
    /// </summary>
    public class BindArgs : BaseInputArgs
    {
        #region Constructors

        /// <summary>
        /// Instantiate new settings.
        /// </summary>
        /// <param name="key">Key of the record to bind.</param>
        /// <param name="valueJson">Value of the record in JSON.</param>
        public BindArgs(string key, string valueJson)
        {
            this.Record = new Record(key, valueJson);
        }

        /// <summary>
        /// Instantiate new settings.
        /// </summary>
        /// <param name="record">Record to bind.</param>
        public BindArgs(Record record)
        {
            this.Record = record;
        }

        /// <summary>
        /// Instantiate new settings.
        /// </summary>
        /// <param name="records">Records to bind.</param>
        public BindArgs(Record[] records)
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
        /// Record to bind.
        /// </summary>
        public Record Record
        {
            get { return SharedGetRecord(this._Records); }
            set { this._Records = SharedSetRecord(value); }
        }

        /// <summary>
        /// Records to bind.
        /// </summary>
        public Record[] Records
        {
            get { return SharedGetRecords(this._Records); }
            set { this._Records = SharedSetRecords(value); }
        }

        /// <summary>
        /// Whether to bind again automatically after a reconnect.
        /// </summary>
        public bool? AutoRebind { get; set; }

        /// <summary>
        /// Set internally to mark a bind that the client issues again itself.
        /// </summary>
        internal bool IsRebind { get; set; }

        /// <summary>
        /// Complete event handler.
        /// </summary>
        public SingleAction<BindCompleteArgs> OnComplete { get; set; }

        /// <summary>
        /// Success event handler.
        /// </summary>
        public SingleAction<BindSuccessArgs> OnSuccess { get; set; }

        /// <summary>
        /// Failure event handler.
        /// </summary>
        public SingleAction<BindFailureArgs> OnFailure { get; set; }

        #endregion
    }
}
