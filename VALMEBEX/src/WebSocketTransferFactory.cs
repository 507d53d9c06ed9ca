namespace VALMEBEX
{
	/// <summary>
	/// <para>This class produces a WebSocketTransfer object.</para>
	/// 
	/// <para>By default, this class produces WebSocketWebRequestTransfers.</para>
	/// 
	/// <para>This class permits the use of a custom SingleFunction (delegate) to redefine the production of
	/// WebSocketTransfers from the default WebSocketWebRequestTransfers to any custom WebSocketTransfer.
	/// If this delegate is not defined, then the provided default will be used.</para>
	/// </summary>
	public class WebSocketTransferFactory
	{
		/// <summary>
		/// The delegate that controls the production of WebSocketTransfer objects.
		/// </summary>
		public static SingleFunction<string, WebSocketTransfer> CreateWebSocketTransfer
		{
			get;
			set;
		}

		/// <summary>
		/// Falls back to the default when no delegate is set or the delegate returns null, so the
		/// result is never null from that path.
		/// </summary>
		public static WebSocketTransfer GetWebSocketTransfer(string url)
		{
			// The default is stored on first use, so later reads of CreateWebSocketTransfer see
			// it.
			if (CreateWebSocketTransfer == null)
				CreateWebSocketTransfer = new SingleFunction<string, WebSocketTransfer>(DefaultCreateWebSocketTransfer);

			var wst = CreateWebSocketTransfer(url);
			if (wst == null)
				wst = DefaultCreateWebSocketTransfer(url);
			return wst;
		}

		internal static WebSocketTransfer DefaultCreateWebSocketTransfer(string url)
		{
			return new WebSocketWebRequestTransfer(url);
		}
	}
}
