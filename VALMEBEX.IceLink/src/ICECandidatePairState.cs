/*
 * Four states a candidate pair can be in, numbered one to four.
 */
namespace VALMEBEX.IceLink
{
	internal enum ICECandidatePairState
	{
		Waiting = 1,
		InProgress = 2,
		Succeeded = 3,
		Failed = 4
	}
}
