namespace VALMEBEX.IceLink {
	/// <summary>
	/// Arguments for refreshes (internal).
	/// </summary>
	internal class ICERefreshArgs : Dynamic {
        /// <summary>
        /// The success action.
        /// </summary>
        /// <value>The success action.</value>
        public SingleAction<ICERefreshSuccessArgs> OnSuccess { get; set; }

        /// <summary>
        /// The failure action.
        /// </summary>
        /// <value>The failure action.</value>
        public SingleAction<ICERefreshFailureArgs> OnFailure { get; set; }

        /// <summary>
        /// The complete action.
        /// </summary>
        /// <value>The complete action.</value>
        public SingleAction<ICERefreshCompleteArgs> OnComplete { get; set; }
	}
}
