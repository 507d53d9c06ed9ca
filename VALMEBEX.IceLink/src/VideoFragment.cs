using System;
using VALMEBEX;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// A video fragment.
    /// </summary>
    public class VideoFragment
    {
        /// <summary>
        /// A value indicating whether this was the first fragment of a new frame.
        /// </summary>
        public bool First
        {
            get;
            set;
        }

        /// <summary>
        /// A value indicating whether this was the last fragment of a new frame.
        /// </summary>
        public bool Last
        {
            get;
            set;
        }

        /// <summary>
        /// The fragment data. This data will always conform to the associated output format.
        /// </summary>
        public DataBuffer Buffer
        {
            // May be null; Keep and Free then do nothing.
            get;
            set;
        }

        /// <summary>
        /// Destroys the instance.
        /// </summary>
        public virtual void Destroy() {
        }

        /// <summary>
        /// Increases the referene count of the data buffered on the heap, ensuring
        /// its lifetime. You must call this to prevent the data from being invalidated
        /// by the time you read it.
        /// </summary>
        public void Keep()
        {
            // Reads Buffer into a local once, so a concurrent change to the property cannot cause
            // a null dereference between the check and the call.
            DataBuffer buffer = Buffer;
            if (buffer != null)
            {
                buffer.Keep();
            }
        }

        /// <summary>
        /// Decreases the referene count of the data buffered on the heap, issuing
        /// its destruction. You must call this when this instance is no longer needed
        /// to ensure its destruction.
        /// </summary>
        public void Free()
        {
            // Every Keep must be matched by one Free, or the buffer is never released.
            DataBuffer buffer = Buffer;
            if (buffer != null)
            {
                buffer.Free();
            }
        }
    }
}
