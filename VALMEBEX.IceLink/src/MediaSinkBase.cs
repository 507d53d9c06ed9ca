namespace VALMEBEX.IceLink
{
    /// <summary>
    /// The base class for all AV sinks.
    /// </summary>
    public abstract class MediaSinkBase : Dynamic
    {
        /// <summary>
        /// Gets the id of the sink.
        /// </summary>
        /// <value>The id.</value>
        public string Id
        {
            get
            {
                return _Id;
            }
        }

        /// <summary>
        /// Gets or sets the external id of the sink.
        /// </summary>
        /// <value>The external id.</value>
        public string ExternalId { get; set; }
        
        /// <summary>
        /// Gets or sets a third-party tag associated with the sink.
        /// </summary>
        /// <value>The tag.</value>
        public string Tag { get; set; }

        /// <summary>
        /// Each sink gets an id generated once at construction, and Id has no setter.
        /// </summary>
        private string _Id = Utility.GenerateId();
    }
}
