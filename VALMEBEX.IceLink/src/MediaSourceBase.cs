namespace VALMEBEX.IceLink
{
    /// <summary>
    /// The base class for all media sources.
    /// </summary>
    public abstract class MediaSourceBase : Dynamic
    {
        /// <summary>
        /// Starts the source.
        /// </summary>
        /// <returns>A future value.</returns>
        public abstract Future<object> Start();
        
        /// <summary>
        /// Stops the source.
        /// </summary>
        /// <returns>A future value.</returns>
        public abstract Future<object> Stop();
        
        /// <summary>
        /// Gets the id of the source.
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
        /// Gets or sets the external id of the source.
        /// </summary>
        /// <value>The external id.</value>
        public string ExternalId { get; set; }

        /// <summary>
        /// Gets or sets a third-party tag associated with the source.
        /// </summary>
        /// <value>The tag.</value>
        public string Tag { get; set; }

        /// <summary>
        /// Each source gets an id generated once at construction, and Id has no setter to change
        /// it.
        /// </summary>
        private string _Id = Utility.GenerateId();
    }
}
