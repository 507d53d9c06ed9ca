namespace VALMEBEX.IceLink.WebSync
{
	/// <summary>
	/// Argument container for join conference receive callback method.
	/// </summary>
	public class JoinConferenceReceiveArgs : VALMEBEX.WebSync.SubscribeReceiveArgs
	{
		#region Fields

		/// <summary>
		/// Internal so only this assembly attaches the sender; the base receive data comes through
		/// the constructor.
		/// </summary>
		internal PeerClient _PublishingPeer;

		#endregion

		#region Properties

		/// <summary>
		/// Gets the publishing peer for whom this callback was raised.
		/// </summary>
		public PeerClient PublishingPeer
		{
			get
			{
				return this._PublishingPeer;
			}
		}

		#endregion

		#region Constructors

		/// <summary>
		/// Initializes a new instance of the JoinConferenceReceiveArgs class.
		/// </summary>
		/// <param name="channel">The message's subscribed channel.</param>
		/// <param name="dataJson">The message JSON data.</param>
		/// <param name="dataBytes">The message binary data.</param>
		/// <param name="connectionType">The current connection type.</param>
		/// <param name="reconnectAfter">The number of milliseconds to pause
		/// before next reconnect, or 0 for no pause.</param>
		public JoinConferenceReceiveArgs(string channel, string dataJson, byte[] dataBytes, VALMEBEX.WebSync.ConnectionType connectionType, int reconnectAfter) : base(channel, dataJson, dataBytes, connectionType, reconnectAfter)
		{
		}

		#endregion
	}
}
