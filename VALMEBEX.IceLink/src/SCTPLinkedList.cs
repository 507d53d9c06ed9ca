/*
 * Keeps SCTP data chunks in a doubly linked list whose head, tail and count change only under one
 * private lock. Each add method returns the new node, so a caller can later insert after it or
 * remove it directly without searching. Nodes are plain holders with public Next and Previous
 * links, which callers walk from First or Last; those walks take no lock.
 */
namespace VALMEBEX.IceLink
{
    internal class SCTPLinkedList
    {
        // Private members
        private SCTPLinkedListNode _Head;
        private SCTPLinkedListNode _Tail;
        /// <summary>
        /// A long, read by Count without taking the lock.
        /// </summary>
        private long _Count;
        private object _Lock = new object();

        public SCTPLinkedList()
        {
            _Count = 0;
        }

        public long Count
        {
            get { return _Count; }
        }

        public SCTPLinkedListNode AddLast(SCTPDataChunk value)
        {
            SCTPLinkedListNode newNode = new SCTPLinkedListNode(value);
            lock (_Lock)
            {
                // An empty list gets the new node as both head and tail.
                if (_Head == null)
                {
                    _Tail = newNode;
                    _Head = _Tail;
                }
                else
                {
                    newNode.Previous = _Tail;
                    _Tail.Next = newNode;
                    _Tail = newNode;
                }
                _Count++;
            }
            return newNode;
        }

        public void Clear()
        {
            lock (_Lock)
            {
                _Head = null;
                _Tail = null;
                _Count = 0;
            }
        }

        public SCTPLinkedListNode AddFirst(SCTPDataChunk value)
        {
            SCTPLinkedListNode newNode = new SCTPLinkedListNode(value);
            lock (_Lock)
            {
                if (_Head == null)
                {
                    _Head = newNode;
                    _Tail = _Head;
                }
                else
                {
                    _Head.Previous = newNode;
                    newNode.Next = _Head;
                    _Head = newNode;
                }
                _Count++;
            }
            return newNode;
        }

        /// <summary>
        /// node must be non-null and in this list; inserting after the tail moves the tail to the
        /// new node.
        /// </summary>
        public SCTPLinkedListNode AddAfter(SCTPLinkedListNode node, SCTPDataChunk value)
        {
            SCTPLinkedListNode newNode = new SCTPLinkedListNode(value);
            lock (_Lock)
            {
                if (node == _Tail)
                {
                    _Tail = newNode;
                }
                newNode.Next = node.Next;
                newNode.Previous = node;
                if (newNode.Next != null)
                {
                    newNode.Next.Previous = newNode;
                }
                node.Next = newNode;
                _Count++;
            }
            return newNode;
        }

        public override string ToString()
        {
            lock (_Lock)
            {
                SCTPLinkedListNode tempNode = _Head;
                string content = string.Empty;
                if (_Head == null)
                {
                    return content;
                }
                while (tempNode != null)
                {
                    // Each value is followed by a space, so a list of A and B gives "A B " with a
                    // trailing space; an empty list gives an empty string.
                    content = content + tempNode.Value.ToString() + " ";
                    tempNode = tempNode.Next;
                }
                return content;
            }
        }

        /// <summary>
        /// node must be in this list, since it is not searched for. Head or tail move past it when
        /// it sits at either end, and its neighbours are joined; the removed node keeps its own
        /// Next and Previous.
        /// </summary>
        public void Remove(SCTPLinkedListNode node)
        {
            lock (_Lock)
            {
                SCTPLinkedListNode before = node.Previous;
                SCTPLinkedListNode after = node.Next;

                // First and Last take the same lock again, which C# allows on the thread already
                // holding it.
                if (First == node)
                {
                    _Head = after;
                }
                if (Last == node)
                {
                    _Tail = before;
                }

                if (after != null)
                {
                    after.Previous = before;
                }
                if (before != null)
                {
                    before.Next = after;
                }
                _Count--;
            }
        }

        public SCTPLinkedListNode First
        {
            get { lock (_Lock) { return _Head; } }
        }

        public SCTPLinkedListNode Last
        {
            get { lock (_Lock) { return _Tail; } }
        }
    }

    internal class SCTPLinkedListNode
    {
        public SCTPLinkedListNode(SCTPDataChunk value)
        {
            Value = value;
        }
        public SCTPLinkedListNode Next { get; set; }
        public SCTPLinkedListNode Previous { get; set; }
        public SCTPDataChunk Value { get; set; }
    }
}
