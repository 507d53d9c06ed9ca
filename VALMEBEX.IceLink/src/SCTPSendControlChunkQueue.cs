/*
 * Holds SCTP control chunks in first-in, first-out order. Enqueue appends at the end. Dequeue and
 * Peek both read index 0 and return null instead of throwing when the queue is empty; Dequeue also
 * removes the chunk.
 */
using System.Collections.Generic;

namespace VALMEBEX.IceLink
{
    internal class SCTPSendControlChunkQueue
    {
        public SCTPSendControlChunkQueue()
        {
            controlChunks = new List<SCTPControlChunk>();
        }

        private List<SCTPControlChunk> controlChunks = new List<SCTPControlChunk>();

        public void Enqueue(SCTPControlChunk controlChunk)
        {
            controlChunks.Add(controlChunk);
        }

        public SCTPControlChunk Dequeue()
        {
            SCTPControlChunk controlChunk = null;

            if (controlChunks != null && controlChunks.Count > 0)
            {
                controlChunk = controlChunks[0];
                // Removing index 0 shifts every remaining chunk forward, so each Dequeue costs
                // time in proportion to the queue length.
                controlChunks.RemoveAt(0);
            }

            return controlChunk;
        }

        public SCTPControlChunk Peek()
        {
            SCTPControlChunk controlChunk = null;

            if (controlChunks != null && controlChunks.Count > 0)
            {
                controlChunk = controlChunks[0];
            }

            return controlChunk;
        }

        public int Count
        {
            get
            {
                return controlChunks.Count;
            }
        }
    }
}
