/*
 * Enumerations for the ICE nomination style, agent state and agent role, each numbered from one.
 */
namespace VALMEBEX.IceLink
{
	internal enum ICENomination
	{
		Regular = 1,
		Aggressive = 2
	}

	internal enum ICEAgentState
	{
		Running = 1,
		Completed = 2,
		Failed = 3,
		Inactive = 4,
		Completing = 5
	}

	internal enum ICEAgentRole
	{
		Controlling = 1,
		Controlled = 2
	}
}
