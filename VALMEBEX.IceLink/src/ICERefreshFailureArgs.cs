using System;

namespace VALMEBEX.IceLink {
	/// <summary>
	/// Arguments for failed refreshes (internal).
	/// </summary>
	internal class ICERefreshFailureArgs : Dynamic {
		/// <summary>
		/// The exception, if any.
		/// </summary>
		/// <value>The exception, if any.</value>
		public Exception Exception { get; internal set; }
	}
}
