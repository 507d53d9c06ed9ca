/*
 * Event kinds for a virtual session server: a client was added or a client was removed.
 */
namespace VALMEBEX.IceLink.Virtual
{
    internal enum SessionServerEventType
    {
        AddedClient = 1,
        RemovedClient = 2
    }
}
