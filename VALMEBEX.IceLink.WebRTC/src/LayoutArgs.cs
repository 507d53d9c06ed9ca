namespace VALMEBEX.IceLink.WebRTC {
	/// <summary>
	/// 
	/// </summary>
	public class LayoutArgs {

		/// <summary>
		/// 
		/// </summary>
		public LayoutArgs()
			: base() {
		}

		/// <summary>
		/// 
		/// </summary>
		public Layout Layout { get; internal set; }

		/// <summary>
		/// 
		/// </summary>
		public int LayoutWidth { get; internal set; }

		/// <summary>
		/// 
		/// </summary>
		public int LayoutHeight { get; internal set; }

		/// <summary>
		/// 
		/// </summary>
		public int RemoteCount { get; internal set; }

		/// <summary>
		/// 
		/// </summary>
		public BaseLayoutManager LayoutManager { get; internal set; }

	}

}
