/*
 * Holds a stream's fixed Id and its NextSsn counter, which starts at zero and callers may change.
 */
namespace VALMEBEX.IceLink.Sctp
{
    internal class Stream
    {
        public Stream(int id)
        {
            NextSsn = 0;
            Id = id;
        }
        public int NextSsn { get; set; }

        public int Id { get; private set; }
    }
}
