/*
 * Pairs a buffer with the time at which it becomes due; IsReady turns true once the given time
 * reaches or passes that timestamp.
 */
namespace VALMEBEX.IceLink.Virtual
{
	internal class DelayedBuffer
	{
		public DataBuffer Buffer {
			get;
			set;
		}

		public long Timestamp {
			get;
			set;
		}

		public DelayedBuffer(DataBuffer buffer, long timestamp) {
			Buffer = buffer;
			Timestamp = timestamp;
		}

		public bool IsReady(long timestamp)
		{
			if (this.Timestamp <= timestamp) {
                return true;
            }
            return false;
		}
	}
}
