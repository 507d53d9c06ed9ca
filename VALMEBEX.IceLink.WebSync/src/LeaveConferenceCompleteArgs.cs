namespace VALMEBEX.IceLink.WebSync
{
	/// <summary>
	/// Argument container for leave conference complete callback method.
	/// </summary>
	public class LeaveConferenceCompleteArgs : VALMEBEX.WebSync.BaseCompleteArgs
	{
		#region Fields
		#endregion

		#region Properties
		#endregion

		#region Constructors
		#endregion
	}
}
