namespace VALMEBEX.IceLink.WebRTC {
	/// <summary>
	/// 
	/// </summary>
	public class LayoutCompleteArgs {

		/// <summary>
		/// 
		/// </summary>
		public LayoutCompleteArgs()
			: base() {
		}

		/// <summary>
		/// 
		/// </summary>
		public BaseLayoutManager LayoutManager { get; internal set; }

	}

}
