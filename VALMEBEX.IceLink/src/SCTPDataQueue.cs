/*
 * Keeps SCTP DATA chunks ordered by TSN. It pairs a linked list, held in ascending TSN order, with
 * a dictionary from each TSN's decimal string to its list node, so lookups by TSN go straight to a
 * node while neighbour and range walks follow the list. The list and the dictionary are changed
 * only under one private lock, and always together. Add inserts by walking back from the tail,
 * Purge drops everything up to a cumulative TSN, and Remove drops a single chunk. The AllAckedUpTo
 * and NotAckedPast markers move as chunks come and go, and return to Unset when the queue empties.
 */
using System;
using System.Collections.Generic;

namespace VALMEBEX.IceLink
{
    internal class SCTPDataQueue
    {
        /// <summary>
        /// Marker for AllAckedUpTo, NotAckedPast and EarliestTSN when no TSN applies, such as on an
        /// empty queue.
        /// </summary>
        public const long Unset = -1L;

        public SCTPDataQueue()
        {
            lock (_Lock)
            {
                AllAckedUpTo = SCTPDataQueue.Unset;
                NotAckedPast = SCTPDataQueue.Unset;
            }
        }

        /// <summary>
        /// GetFirstUnACKed starts its search after this TSN. Purge resets it to Unset when the
        /// first chunk left is at or past it.
        /// </summary>
        public long AllAckedUpTo { get; set; }

        //nothing before here (exclusive) is not acked
        public long NotAckedPast { get; set; }

        public SCTPDataChunk GetFirstUnACKed()
        {
            // Returns the chunk that follows AllAckedUpTo in TSN order, by the same rules as
            // GetNextChunk.
            return GetNextChunk(AllAckedUpTo);
        }

        public SCTPDataChunk GetNextChunk(long tsn)
        {
            lock (_Lock)
            {
                //if the dictionary contains the TSN, return the next element in the linked list, which is not necessarily tsn + 1
                if (this.ChunkExists(tsn))
                {
                    // For a queued TSN the successor is just the next node; with 5, 7 and 9
                    // queued, tsn 7 gives 9.
                    SCTPLinkedListNode node = _TsnDATADictionary[tsn.ToString()].Next; // equal
                    return node == null ? null : node.Value;
                }
                else //if its not, iterate through the linked list to find the next node
                {
                    // For an unknown TSN a forward scan returns the first chunk later than tsn, so
                    // tsn 6 gives 7. Going by these checks, CompareTSNs returns 1 when its first
                    // argument is later, 2 when it is earlier, and 0 when they are equal.
                    for (SCTPLinkedListNode node = _TsnDATALinkedList.First; node != null; node = node.Next)
                    {
                        //gets the first node that is greater than tsn
                        if (SCTPAuxilary.CompareTSNs(node.Value.TSN, tsn) == 1)
                            return node.Value;

                        if (SCTPAuxilary.CompareTSNs(node.Value.TSN, tsn) == 0)
                            return node.Next == null ? null : node.Next.Value;
                    }

                    // Reached when nothing queued comes after tsn, including when the queue is
                    // empty.
                    return null;
                }
            }
        }

        public SCTPDataChunk GetPreviousChunk(long tsn)
        {
            lock (_Lock)
            {
                //if the dictionary contains the TSN, return the previous element in the linked list, which is not necessarily tsn - 1
                if (this.ChunkExists(tsn))
                {
                    // Works like GetNextChunk but one node back; with 5, 7 and 9 queued, tsn 7
                    // gives 5.
                    SCTPLinkedListNode node = _TsnDATADictionary[tsn.ToString()].Previous;
                    return node == null ? null : node.Value;
                }
                else //if its not, iterate backwards through the linked list to find the previous node
                {
                    // Scans from the tail for the last chunk earlier than tsn, so tsn 8 gives 7. A
                    // node with a null value ends the walk.
                    for (SCTPLinkedListNode node = _TsnDATALinkedList.Last; node != null && node.Value != null; node = node.Previous)
                    {
                        //gets the last node that is less than tsn
                        if (SCTPAuxilary.CompareTSNs(node.Value.TSN, tsn) == 2)
                            return node.Value;

                        if (SCTPAuxilary.CompareTSNs(node.Value.TSN, tsn) == 0)
                            return node.Previous == null || node.Previous.Value == null ? null : node.Previous.Value;
                    }

                    return null;
                }
            }
        }

        //Removes all elements in the DATA Buffer leading up to the TSN provided as an argument.
        public void Purge(long tsn)
        {
            lock (_Lock)
            {
                // Removes from the head while the head's TSN is at or before tsn, taking each
                // chunk out of the dictionary and the list together. With 5, 7 and 9 queued,
                // Purge(7) leaves only 9.
                SCTPLinkedListNode first = _TsnDATALinkedList.First;
                bool finished = false;

                while (first != null && !finished)
                {
                    if (SCTPAuxilary.CompareTSNs(tsn, first.Value.TSN) < 2)
                    {
                        _TsnDATADictionary.Remove(first.Value.TSN.ToString());
                        _TsnDATALinkedList.Remove(first);
                        first = _TsnDATALinkedList.First;

                        if (first == null)
                        {
                            // Once the queue is empty, both markers go back to Unset, as they also
                            // do in Remove and RemoveAll.
                            AllAckedUpTo = SCTPDataQueue.Unset;
                            NotAckedPast = SCTPDataQueue.Unset;
                        }
                    }
                    else
                    {
                        // The first chunk kept is later than tsn. If it is also at or past
                        // AllAckedUpTo, that marker is reset to Unset.
                        if (SCTPAuxilary.CompareTSNs(first.Value.TSN, AllAckedUpTo) < 2)
                            AllAckedUpTo = SCTPDataQueue.Unset;

                        // NotAckedPast is raised to the new head's TSN when it was at or behind
                        // that head.
                        if (SCTPAuxilary.CompareTSNs(first.Value.TSN, NotAckedPast) < 2)
                            NotAckedPast = first.Value.TSN;

                        finished = true;
                    }
                }
            }
        }

        /// <summary>
        /// Clears both collections and both markers together under the lock.
        /// </summary>
        public void RemoveAll()
        {
            lock (_Lock)
            {
                AllAckedUpTo = SCTPDataQueue.Unset;
                NotAckedPast = SCTPDataQueue.Unset;
                _TsnDATADictionary.Clear();
                _TsnDATALinkedList.Clear();
            }
        }

        public long EarliestTSN
        {
            get
            {
                lock (_Lock)
                {
                    // The head of the ascending list, so this is the lowest queued TSN, or Unset
                    // when the queue is empty.
                    return _TsnDATALinkedList.First == null ? SCTPDataQueue.Unset : _TsnDATALinkedList.First.Value.TSN;
                }
            }
        }

        public long[] TSNs
        {
            get
            {
                lock (_Lock)
                {
                    // The array is sized from the dictionary count, which equals the list length
                    // because every change updates both collections under the lock.
                    long[] ret = new long[_TsnDATADictionary.Count];
                    int index = 0;

                    SCTPLinkedListNode node = _TsnDATALinkedList.First;
                    while (node != null)
                    {
                        ret[index] = node.Value.TSN;
                        node = node.Next;
                        index++;
                    }

                    return ret;
                }
            }
        }

        /// <summary>
        /// A TSN that is already queued makes Dictionary.Add throw at the end, so each TSN must be
        /// added only once.
        /// </summary>
        public void Add(SCTPDataChunk dataChunk)
        {
            lock (_Lock)
            {
                bool success = false;
                
                // Starts at the tail, so a chunk later than every queued TSN is placed after a
                // single comparison.
                SCTPLinkedListNode current = _TsnDATALinkedList.Last;
                SCTPLinkedListNode added = null;

                if (current == null)
                {
                    added = _TsnDATALinkedList.AddFirst(dataChunk);
                }
                else
                {
                    while (!success)
                    {
                        // The new chunk goes after the first node, walking backwards, whose TSN is
                        // earlier. With 5, 7 and 9 queued and new TSN 8: 9 is later, 7 is earlier,
                        // so 8 goes between them.
                        if (SCTPAuxilary.CompareTSNs(current.Value.TSN, dataChunk.TSN) > 1)
                        {
                            added = _TsnDATALinkedList.AddAfter(current, dataChunk);
                            success = true;
                        }
                        else
                        {
                            if (current.Previous != null)
                            {
                                current = current.Previous;
                            }
                            else
                            {
                                // The walk reached the head without finding an earlier TSN, so the
                                // new chunk becomes first; adding 3 to 5, 7 and 9 lands here.
                                added = _TsnDATALinkedList.AddFirst(dataChunk);
                                success = true;
                            }
                        }
                    }
                }
                
                //initiallizes variable in initiall element addition' for sack start-place calculation
                if (NotAckedPast == SCTPDataQueue.Unset)
                    NotAckedPast = dataChunk.TSN;

                // The dictionary stores the node rather than the chunk, so neighbour lookups can
                // step straight to Next and Previous.
                _TsnDATADictionary.Add(dataChunk.TSN.ToString(), added);
            }
        }
        
        /// <summary>
        /// Returns true only when the TSN was queued and its dictionary entry was removed. An
        /// unknown TSN returns false and changes nothing.
        /// </summary>
        public bool Remove(long tsn)
        {
            lock (_Lock)
            {
                // GetChunk takes the same lock again, which C# Monitor allows on the thread that
                // already holds it.
                SCTPDataChunk chunk = this.GetChunk(tsn);
                
                if (chunk != null)
                {
                    SCTPLinkedListNode chunkNode = null;
                    _TsnDATADictionary.TryGetValue(tsn.ToString(), out chunkNode);
                    bool ret = _TsnDATADictionary.Remove(tsn.ToString());

                    _TsnDATALinkedList.Remove(chunkNode);

                    // Emptying the queue through Remove resets both markers, as Purge and
                    // RemoveAll also do.
                    if (_TsnDATALinkedList.Count == 0)
                    {
                        NotAckedPast = SCTPDataQueue.Unset;
                        AllAckedUpTo = SCTPDataQueue.Unset;
                    }

                    return ret;
                }
            }

            return false;
        }

        public int Count
        {
            get
            {
                lock (_Lock)
                {
                    return _TsnDATADictionary.Count;
                }
            }
        }

        public SCTPDataChunk GetChunk(long tsn)
        {
            lock (_Lock)
            {
                if (this.ChunkExists(tsn))
                {
                    return _TsnDATADictionary[tsn.ToString()].Value;
                }
            }

            return null;
        }

        public bool ChunkExists(long tsn)
        {
            lock (_Lock)
            {
                // Keys are tsn.ToString(), so every lookup must format the TSN the same way.
                return _TsnDATADictionary.ContainsKey(tsn.ToString());
            }
        }

        private object _Lock = new object();

        /// <summary>
        /// Maps each TSN string to its node in _TsnDATALinkedList, so the two collections always
        /// hold the same chunks.
        /// </summary>
        Dictionary<string, SCTPLinkedListNode> _TsnDATADictionary = new Dictionary<string, SCTPLinkedListNode>();
        SCTPLinkedList _TsnDATALinkedList = new SCTPLinkedList();
    }
}
