/*
 * Keeps ICE candidate pairs ordered by descending priority under a lock shared with the underlying
 * synchronized list. Insertion places each pair at its priority position, and Reorder re-sorts a
 * pair after its priority changes. Lookups for the nominated succeeded pair rely on that order by
 * returning the first match. Clear stops every pair before emptying the list, and PurgePairs drops
 * failed or closed ones.
 */
using System;
using System.Collections.Generic;

namespace VALMEBEX.IceLink.Ice {
    internal class ValidList {
        private readonly CandidatePairSynchronizedList _CandidatePairs;
        private readonly object _Lock;

        /// <summary>
        /// The caller's lock object is also handed to the list, so list operations and this class's
        /// locked sections exclude each other. C# locks are re-entrant, which lets Reorder and
        /// PurgePairs call the locked methods.
        /// </summary>
        public ValidList(object lockObject) {
            _Lock = lockObject;
            _CandidatePairs = new CandidatePairSynchronizedList(_Lock);
        }

        /// <summary>
        /// Scans from highest priority and returns false when an equal pair is met. Otherwise it
        /// inserts before the first pair whose priority is less or equal, so ties place the
        /// newcomer first: priorities 9,5,3 plus 5 give 9,5(new),5,3. A pair lower than all others
        /// goes at the end.
        /// </summary>
        public bool AddCandidatePair(CandidatePair candidatePair) {
            lock (_Lock) {
                int index = 0;
                foreach (CandidatePair listPair in _CandidatePairs.Values) {
                    if (candidatePair.Equals(listPair)) {
                        //pair already exists
                        return false;
                    }
                    if (listPair.Priority <= candidatePair.Priority) {
                        _CandidatePairs.Insert(index, candidatePair);
                        return true;
                    }
                    index++;
                }
                _CandidatePairs.Add(candidatePair);
            }
            return true;
        }

        public void RemoveCandidatePair(CandidatePair candidatePair) {
            lock (_Lock) {
                _CandidatePairs.Remove(candidatePair);
            }
        }

        /// <summary>
        /// Removes and re-adds under one lock, so no other thread sees the pair missing in between.
        /// </summary>
        public void Reorder(CandidatePair candidatePair) {
            lock (_Lock) {
                RemoveCandidatePair(candidatePair);
                AddCandidatePair(candidatePair);
            }
        }

        public void Clear() {
            lock (_Lock) {
                foreach (CandidatePair pair in _CandidatePairs.Values) {
                    pair.Stop();
                }
                _CandidatePairs.Clear();
            }
        }

        public CandidatePair[] CandidatePairs {
            get {
                return _CandidatePairs.Values;
            }
        }

        /// <summary>
        /// Collects matching pairs first and removes them afterwards, so the list is not changed
        /// while it is being enumerated.
        /// </summary>
        public void PurgePairs() {
            lock (_Lock) {
                List<CandidatePair> toRemove = new List<CandidatePair>();
                foreach (CandidatePair pair in _CandidatePairs.Values) {
                    if (pair.State == CandidatePairState.Failed || pair.State == CandidatePairState.Closed) {
                        toRemove.Add(pair);
                    }
                }

                foreach (CandidatePair pair in toRemove) {
                    RemoveCandidatePair(pair);
                }
            }
        }

        /// <summary>
        /// Because the list is kept in descending priority, the first nominated pair in Succeeded
        /// state has the highest priority; null if there is none.
        /// </summary>
        public CandidatePair NominatedPairWithHighestPriority {
            get {
                //get nominated pair with highest priority
                foreach (CandidatePair candidatePair in _CandidatePairs.Values) {
                    if (candidatePair.Nominated && candidatePair.State == CandidatePairState.Succeeded) {
                        return candidatePair;
                    }
                }
                return null;
            }
        }

        public bool HasNominatedSucceededPair {
            get {
                foreach (CandidatePair candidatePair in CandidatePairs) {
                    if (candidatePair.Nominated && candidatePair.State == CandidatePairState.Succeeded) {
                        return true;
                    }
                }
                return false;
            }
        }

        public CandidatePair FindMatchingCandidatePair(Candidate local, Candidate remote) {
            foreach (CandidatePair candidatePair in _CandidatePairs.Values) {
                if (candidatePair.Equals(local, remote)) {
                    return candidatePair;
                }
            }
            return null;
        }
    }
}
