/*
 * Three check list states, numbered one to three, with no inactive value.
 */
namespace VALMEBEX.IceLink
{
	internal enum ICECheckListState
	{
		Running = 1,
		Completed = 2,
		Failed = 3
    }
}
