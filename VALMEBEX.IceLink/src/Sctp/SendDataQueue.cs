/*
 * Keeps outgoing DATA chunks by TSN until the peer acknowledges them, and turns each incoming SACK
 * into per-chunk state. ProcessSackChunk compares the new SACK with the previous one kept in
 * _OldSackChunk. Newly covered chunks are marked Acked and their size is added to LastAckedBytes.
 * Holes before gap blocks add miss indications, and the third one sets FastRetransmit. Ranges that
 * were acked before but are no longer reported have Acked cleared. ProcessFullyAckedMessages then
 * finds complete messages by walking Beginning and Ending fragments, removes them from the queue
 * and returns their last chunks, while the overrides and SACK handling run under the lock object
 * handed to the constructor.
 */
using VALMEBEX.IceLink;

using System.Collections.Generic;

namespace VALMEBEX.IceLink.Sctp
{
    internal class SendDataQueue : DataQueue
    {
        private static ILog _log = Log.GetLogger(typeof(SendDataQueue));

        /// <summary>
        /// The last SACK processed, null until the first one arrives. While it is null,
        /// AllAckedUpTo and NotAckedPast return -1 and ProcessSackChunk takes its first-SACK
        /// branch.
        /// </summary>
        private SackChunk _OldSackChunk;

        /// <summary>
        /// Before any SACK, every queued chunk counts, so a non-empty list gives true. After a
        /// SACK, only chunks past the highest TSN the peer reported are scanned, and the first one
        /// whose TransmissionTime is zero or less (never stamped by MarkChunkTransmitted) gives
        /// true.
        /// </summary>
        public bool NonsentDataAvailable
        {
            get
            {
                bool val = false;

                lock (_Lock)
                {
                    if (_OldSackChunk == null)
                    {
                        val = _TsnDataLinkedList.Count != 0;
                    }
                    else
                    {
                        // Scanning starts after the end of the last gap block when there is one,
                        // else after the cumulative ack. For example, a cumulative ack of 10 with
                        // blocks ending at 14 starts at GetNextChunk(14).
                        long startPos = _OldSackChunk.CumulativeTsnAck;
                        if (_OldSackChunk.GapAckBlocks.Length != 0)
                            startPos = _OldSackChunk.GapAckBlocks[_OldSackChunk.GapAckBlocks.Length - 1].AbsoluteGapAckBlockEnd;
                        DataChunk current = GetNextChunk(startPos);
                        while (current != null && !val)
                        {
                            if (current.TransmissionTime <= 0)
                            {
                                val = true;
                            }

                            current = GetNextChunk(current.Tsn);
                        }
                    }
                }
                return val;
            }
        }

        /// <summary>
        /// Cumulative TSN ack of the last SACK, or -1 before one. GetFirstUnAcked passes it to
        /// GetNextChunk to reach the first chunk it does not cover.
        /// </summary>
        public long AllAckedUpTo
        {
            get
            {
                if (_OldSackChunk != null)
                    return _OldSackChunk.CumulativeTsnAck;
                else
                    return -1;
            }
        }

        /// <summary>
        /// Highest TSN the last SACK reports as received: the end of its last gap block, else its
        /// cumulative ack, or -1 before any SACK.
        /// </summary>
        public long NotAckedPast
        {
            get
            {

                if (_OldSackChunk != null)
                {
                    int numGaps = _OldSackChunk.NumberOfGapAckBlocks;

                    if (numGaps == 0)
                        return _OldSackChunk.CumulativeTsnAck;
                    else
                        return _OldSackChunk.GapAckBlocks[numGaps - 1].AbsoluteGapAckBlockEnd;
                }
                else
                    return -1;
            }
        }

        /// <summary>
        /// Bytes of chunks that became acked during the last ProcessSackChunk call; it is reset to
        /// 0 at the start of each call. CountUnackedBytes skips chunks already Acked, so a TSN
        /// covered twice in one SACK adds its size once.
        /// </summary>
        public long LastAckedBytes { get; private set; }
        /// <summary>
        /// Stays -1 unless the last ProcessSackChunk call brought some chunk to three miss
        /// indications; it then holds the highest such TSN.
        /// </summary>
        public long FastRecoveryExitTsn { get; private set; }

        public DataChunk GetFirstUnAcked()
        {
            return GetNextChunk(AllAckedUpTo);
        }

        /// <summary>
        /// Highest TSN passed to Add so far, kept with DataChunk.MaxTsns; -1 before the first Add.
        /// </summary>
        private long _GreatestTsnAdded = -1;

        /// <summary>
        /// Uses the caller's lock object instead of creating one, so these overrides serialize with
        /// any other code that locks the same object.
        /// </summary>
        public SendDataQueue(object lockObject)
        {
            _Lock = lockObject;
        }

        public override void RemoveAll()
        {
            lock (_Lock)
            {
                base.RemoveAll();
            }
        }

        public override void Purge(long tsn)
        {
            lock (_Lock)
            {
                if (_log.IsVerboseEnabled)
                {
                    _log.Verbose(string.Format("SCTP SendDataQueue: purging data chunks with TSN prior to and including {0}",
                        tsn));
                }
                base.Purge(tsn);
            }
        }

        public override void Add(DataChunk dataChunk)
        {
            lock (_Lock)
            {
                if (_log.IsVerboseEnabled)
                {
                    _log.Verbose(string.Format("SCTP SendDataQueue: adding data chunk with TSN {0}.", dataChunk.Tsn));
                }
                _GreatestTsnAdded = DataChunk.MaxTsns(_GreatestTsnAdded, dataChunk.Tsn);
                base.Add(dataChunk);
            }
        }

        /// <summary>
        /// Takes the lock even when called from ProcessFullyAckedMessages or RemoveFromQueue inside
        /// ProcessSackChunk. This does not block, because a C# lock is reentrant for the thread
        /// that already holds it.
        /// </summary>
        public override bool Remove(long tsn)
        {
            bool val = false;

            lock (_Lock)
            {
                if (_log.IsVerboseEnabled)
                {
                    _log.Verbose(string.Format("SCTP SendDataQueue: removing data chunk with TSN {0}.", tsn));
                }
                val = base.Remove(tsn);
            }
            return val;
        }

        /// <summary>
        /// Stamps the send time under the lock. Once stamped with a time above zero, the chunk no
        /// longer counts for NonsentDataAvailable.
        /// </summary>
        public void MarkChunkTransmitted(DataChunk chunk)
        {
            lock (_Lock)
            {
                chunk.TransmissionTime = Scheduler.GetCurrentTime();
            }
        }

        /// <summary>
        /// processes a received sack chunk
        /// </summary>
        /// <returns>Messages that have been acknowledged</returns>
        public DataChunk[] ProcessSackChunk(SackChunk sack)
        {
            // Both outputs describe only this SACK, so they are reset first, even when the queue
            // turns out to be empty.
            LastAckedBytes = 0;
            FastRecoveryExitTsn = -1;

            long curSackCumulativeTSNAck = sack.CumulativeTsnAck;
            GapAckBlock[] curSackGapAckBlocks = sack.GapAckBlocks;
            int curSackNumGapAckBlocks = sack.NumberOfGapAckBlocks;

            List<DataChunk> resultMessages = new List<DataChunk>();

            if (_log.IsVerboseEnabled)
            {
                if (_OldSackChunk != null)
                {
                    _log.Verbose(string.Format("SCTP SendDataQueue: current SACK state {0}", _OldSackChunk.ToString()));
                }
                else
                {
                    _log.Verbose(string.Format("SCTP SendDataQueue: current SACK state: nothing has been acknowledged yet."));
                }

                _log.Verbose(string.Format("SCTP SendDataQueue: received {0}.", sack.ToString()));
            }

            lock (_Lock)
            {
                // An empty queue returns no messages and leaves _OldSackChunk unchanged, so the
                // next SACK is still compared with the older one.
                if (EarliestTSN == -1)
                {
                    return new DataChunk[0];
                }

                if (_OldSackChunk == null)
                {
                    // As the ranges here use it, CompareTsns returns 1 when its first TSN is later
                    // and 2 when it is earlier. With no earlier SACK, everything from the earliest
                    // held TSN through the cumulative ack is new: it is counted, and its complete
                    // messages, ordered or not, are released.
                    if (DataChunk.CompareTsns(EarliestTSN, curSackCumulativeTSNAck) != 1)
                    {
                        //count earlier acks first
                        LastAckedBytes += CountUnackedBytes(EarliestTSN, curSackCumulativeTSNAck);

                        resultMessages.AddRange(ProcessFullyAckedMessages(EarliestTSN, curSackCumulativeTSNAck, false));
                    }

                    //mark anything that it should as not fast retransmit
                    DataChunk chunk = GetNextChunk(curSackCumulativeTSNAck);
                    // Walks the chunks after the cumulative ack against the gap blocks in order.
                    // Example: cumulative ack 10 and one block 13-14. Chunks 11 and 12 get a miss
                    // indication, 13 and 14 are marked acked and counted. Chunk 15 lies past the
                    // block, so complete unordered messages in 13-14 are released and the index
                    // moves on, which ends the loop.
                    int index = 0;
                    while (chunk != null && index < curSackNumGapAckBlocks)
                    {
                        if (DataChunk.CompareTsns(curSackGapAckBlocks[index].AbsoluteGapAckBlockStart, chunk.Tsn) == 1)
                        {
                            MarkChunkMised(chunk);
                            chunk = GetNextChunk(chunk.Tsn);
                            continue;
                        }
                        if (DataChunk.CompareTsns(curSackGapAckBlocks[index].AbsoluteGapAckBlockStart, chunk.Tsn) != 1 &&
                            DataChunk.CompareTsns(curSackGapAckBlocks[index].AbsoluteGapAckBlockEnd, chunk.Tsn) != 2)
                        {
                            LastAckedBytes += CountUnackedBytes(chunk.Tsn, chunk.Tsn);
                            chunk.Acked = true;
                            chunk = GetNextChunk(chunk.Tsn);
                            continue;
                        }

                        // Gap blocks release only unordered messages. Ordered ones are released
                        // when a cumulative-ack range reaches them, with onlyUnordered false.
                        resultMessages.AddRange(ProcessFullyAckedMessages(curSackGapAckBlocks[index].AbsoluteGapAckBlockStart, curSackGapAckBlocks[index].AbsoluteGapAckBlockEnd, true));

                        index++;
                    }
                }
                else
                {
                    long oldSackCumulativeTSNAck = _OldSackChunk.CumulativeTsnAck;
                    GapAckBlock[] oldSackGapAckBlocks = _OldSackChunk.GapAckBlocks;
                    int oldSackNumGapAckBlocks = _OldSackChunk.NumberOfGapAckBlocks;

                    //nextNotMissedPoint is the point at which we are know for sure is a miss and not a remap from
                    //an earlier round
                    long nextNotMissedPoint = curSackCumulativeTSNAck;

                    // Index of the first old gap block still to be compared; the later scans
                    // resume from it instead of from zero.
                    int curOldAckBlockIndex = 0;
                    // The cumulative ack moved forward, so TSNs from old+1 through new are newly
                    // acked. For example, old 10 and new 15 count and release 11 to 15.
                    if (DataChunk.CompareTsns(oldSackCumulativeTSNAck, curSackCumulativeTSNAck) == 2)
                    {
                        //count earlier acks first
                        LastAckedBytes += CountUnackedBytes(DataChunk.IncrementTSN(oldSackCumulativeTSNAck), curSackCumulativeTSNAck);

                        resultMessages.AddRange(ProcessFullyAckedMessages(DataChunk.IncrementTSN(oldSackCumulativeTSNAck), curSackCumulativeTSNAck, false));

                        //see which of the gaps reside in the same region as the new ack
                        bool foundBlock = false;
                        // Skips old gap blocks that end at or before the new cumulative ack; if
                        // all of them do, the index ends past the last block. Example: old blocks
                        // 12-13 and 17-18 with a new cumulative ack of 15 give index 1.
                        for (int i = 0; i < oldSackNumGapAckBlocks && !foundBlock; i++)
                        {
                            if (DataChunk.CompareTsns(oldSackGapAckBlocks[i].AbsoluteGapAckBlockEnd, curSackCumulativeTSNAck) == 1)
                            {
                                foundBlock = true;
                                curOldAckBlockIndex = i;
                            }
                            else
                            {
                                if (i + 1 >= oldSackNumGapAckBlocks)
                                {
                                    curOldAckBlockIndex = i + 1;
                                }
                            }
                        }
                    }
                    else if (DataChunk.CompareTsns(oldSackCumulativeTSNAck, curSackCumulativeTSNAck) == 1)
                    {
                        // The cumulative ack moved back. Chunks from the later of EarliestTSN and
                        // new cum+1, up to the earlier of the old cumulative ack and the TSN
                        // before the first new gap block, get a miss indication and lose Acked.
                        // Example: old cum 20, new cum 15 and first block 18-19 reset 16-17, and
                        // nextNotMissedPoint becomes 17.
                        long notAckedPastTSN = oldSackCumulativeTSNAck;
                        if (curSackGapAckBlocks.Length != 0)
                            notAckedPastTSN = DataChunk.MinTsns(DataChunk.DecrementTSN(curSackGapAckBlocks[0].AbsoluteGapAckBlockStart), notAckedPastTSN);

                        long firstTsnWeStillHave = DataChunk.MaxTsns(EarliestTSN, DataChunk.IncrementTSN(curSackCumulativeTSNAck));
                        if (DataChunk.CompareTsns(firstTsnWeStillHave, notAckedPastTSN) != 1)
                        {
                            MarkChunksMissed(firstTsnWeStillHave, notAckedPastTSN);
                            MarkAs(false, firstTsnWeStillHave, notAckedPastTSN);
                        }
                        nextNotMissedPoint = notAckedPastTSN;
                    }

                    //check the remaining gap ack blocks
                    for (int i = 0; i < curSackNumGapAckBlocks; i++)
                    {
                        long curBlockStart = curSackGapAckBlocks[i].AbsoluteGapAckBlockStart;
                        long curBlockEnd = curSackGapAckBlocks[i].AbsoluteGapAckBlockEnd;

                        // The hole between what has been handled and this block gets a miss
                        // indication. For example, nextNotMissedPoint 12 and block 16-18 give the
                        // hole 13-15.
                        long notAckedPastStart = DataChunk.IncrementTSN(nextNotMissedPoint);
                        long notAckedPastEnd = DataChunk.DecrementTSN(curBlockStart);

                        MarkChunksMissed(notAckedPastStart, notAckedPastEnd);

                        // The part of the hole at or below the old cumulative ack was acked before
                        // and is now unreported, so it loses Acked. The else branch stops that
                        // range at the old cumulative ack.
                        if (DataChunk.CompareTsns(notAckedPastStart, oldSackCumulativeTSNAck) == 2)
                        {
                            if (DataChunk.CompareTsns(notAckedPastEnd, oldSackCumulativeTSNAck) != 1)
                            {
                                MarkAs(false, notAckedPastStart, notAckedPastEnd);
                                nextNotMissedPoint = notAckedPastEnd;
                            }
                            else
                            {
                                MarkAs(false, notAckedPastStart, oldSackCumulativeTSNAck);
                                nextNotMissedPoint = oldSackCumulativeTSNAck;
                            }
                        }

                        //now, first find the earliest unacked block from the last sack it overlaps with
                        //mark them all as acked, then jump to the correct position in the old sack's list of acked blocks
                        bool foundIntersection = false;
                        // Old gap blocks that overlap the hole were acked before and are now
                        // missing, so the overlap loses Acked. The scan stops at the first old
                        // block ending at or after the hole end and keeps that index.
                        for (int j = curOldAckBlockIndex; j < oldSackNumGapAckBlocks && !foundIntersection; j++)
                        {
                            long startAtTsn = DataChunk.MaxTsns(oldSackGapAckBlocks[j].AbsoluteGapAckBlockStart, DataChunk.IncrementTSN(nextNotMissedPoint));

                            if (DataChunk.CompareTsns(notAckedPastEnd, startAtTsn) != 2)
                            {
                                notAckedPastStart = startAtTsn;
                                long endAtTsn = DataChunk.MinTsns(notAckedPastEnd, oldSackGapAckBlocks[j].AbsoluteGapAckBlockEnd);
                                MarkAs(false, notAckedPastStart, endAtTsn);
                                nextNotMissedPoint = endAtTsn;
                            }

                            if (DataChunk.CompareTsns(oldSackGapAckBlocks[j].AbsoluteGapAckBlockEnd, notAckedPastEnd) != 2)
                            {
                                foundIntersection = true;
                                curOldAckBlockIndex = j;
                            }
                            else
                            {
                                if (j + 1 >= oldSackNumGapAckBlocks)
                                {
                                    curOldAckBlockIndex = j + 1;
                                }
                            }
                        }


                        //mark everything up to the chunk before current block start as missed
                        long ackStart = curBlockStart;
                        // Splits this block around the old gap blocks, so only the parts between
                        // them count as new bytes. Example: new block 10-20 against old blocks
                        // 12-13 and 16-17 counts and marks 10-11 and 14-15 here, and leaves
                        // ackStart at 18 for the step after the loop.
                        foundIntersection = false;
                        for (int j = curOldAckBlockIndex; j < oldSackNumGapAckBlocks && !foundIntersection; j++)
                        {
                            if (DataChunk.CompareTsns(ackStart, oldSackGapAckBlocks[j].AbsoluteGapAckBlockStart) == 2 && DataChunk.CompareTsns(curBlockEnd, oldSackGapAckBlocks[j].AbsoluteGapAckBlockStart) != 2)
                            {
                                long ackEnd = DataChunk.DecrementTSN(oldSackGapAckBlocks[j].AbsoluteGapAckBlockStart);
                                if (DataChunk.CompareTsns(ackEnd, nextNotMissedPoint) == 1)
                                {
                                    LastAckedBytes += CountUnackedBytes(ackStart, ackEnd);
                                    MarkAs(true, ackStart, ackEnd);
                                    nextNotMissedPoint = ackEnd;
                                }
                            }
                            if (DataChunk.CompareTsns(curBlockEnd, oldSackGapAckBlocks[j].AbsoluteGapAckBlockEnd) == 1)
                            {
                                ackStart = DataChunk.IncrementTSN(oldSackGapAckBlocks[j].AbsoluteGapAckBlockEnd);
                                nextNotMissedPoint = oldSackGapAckBlocks[j].AbsoluteGapAckBlockEnd;
                                if (j + 1 < oldSackNumGapAckBlocks && DataChunk.CompareTsns(curBlockEnd, oldSackGapAckBlocks[j + 1].AbsoluteGapAckBlockEnd) == 1)
                                {
                                    nextNotMissedPoint = DataChunk.DecrementTSN(oldSackGapAckBlocks[j + 1].AbsoluteGapAckBlockStart); 
                                    LastAckedBytes += CountUnackedBytes(ackStart, nextNotMissedPoint);
                                    MarkAs(true, ackStart, nextNotMissedPoint);
                                }
                            }
                            else
                            {
                                ackStart = DataChunk.IncrementTSN(curBlockEnd);
                            }
                            bool extrablock = j + 1 < oldSackNumGapAckBlocks;
                            if (DataChunk.CompareTsns(oldSackGapAckBlocks[j].AbsoluteGapAckBlockEnd, curBlockEnd) != 2 || (extrablock && DataChunk.CompareTsns(oldSackGapAckBlocks[j + 1].AbsoluteGapAckBlockStart, curBlockEnd) == 1))
                            {
                                foundIntersection = true;
                                curOldAckBlockIndex = j + 1;
                            }
                            else
                            {
                                if (j + 1 >= oldSackNumGapAckBlocks)
                                {
                                    curOldAckBlockIndex = j + 1;
                                }
                            }
                        }


                        // Counts and marks the rest of the block. When ackStart is past
                        // curBlockEnd, the range is empty and both calls do nothing.
                        LastAckedBytes += CountUnackedBytes(ackStart, curBlockEnd);
                        MarkAs(true, ackStart, curBlockEnd);
                        nextNotMissedPoint = curBlockEnd;

                        resultMessages.AddRange(ProcessFullyAckedMessages(curBlockStart, curBlockEnd, true));
                    }

                    //now, find the latest acked block from both old and new and mark those as missing too (up until cumulative ack point)
                    for (int i = curOldAckBlockIndex; i < oldSackNumGapAckBlocks; i++)
                    {
                        // Old gap blocks beyond the last new block are no longer reported, so they
                        // lose Acked from after nextNotMissedPoint to their end. For example, old
                        // block 30-32 with nothing new past 25 clears 30-32.
                        long startAt = DataChunk.IncrementTSN(nextNotMissedPoint);
                        startAt = DataChunk.MaxTsns(startAt, oldSackGapAckBlocks[i].AbsoluteGapAckBlockStart);
                        MarkAs(false, startAt, oldSackGapAckBlocks[i].AbsoluteGapAckBlockEnd);
                        nextNotMissedPoint = DataChunk.MaxTsns(oldSackGapAckBlocks[i].AbsoluteGapAckBlockEnd, DataChunk.MaxTsns(nextNotMissedPoint, oldSackGapAckBlocks[i].AbsoluteGapAckBlockStart));
                    }
                }

                // Stored only after a full pass, so the next SACK is compared with this one.
                _OldSackChunk = sack;
            }

            return resultMessages.ToArray();
        }

        /// <summary>
        /// Sums the GetBytes lengths of chunks in the inclusive range that are queued and not yet
        /// Acked; a start after the end gives 0. Callers count before marking a range acked, or the
        /// sum would be 0. Example: chunk 5 of 100 bytes, chunk 6 already acked and 7 absent give
        /// 100 for 5-7.
        /// </summary>
        private long CountUnackedBytes(long startTsn, long endTsn)
        {
            if(_TsnDataDictionary.Count == 0)
            {
                return 0;
            }

            long tsn = startTsn;
            int val = 0;

            for (; (DataChunk.CompareTsns(tsn, endTsn) != 1); tsn = DataChunk.IncrementTSN(tsn))
            {
                DataChunk chunk = GetChunk(tsn);

                if (chunk != null)
                {
                    if (!chunk.Acked)
                    {
                        val += chunk.GetBytes().Length;
                    }
                }
            }
            return val;
        }

        /// <summary>
        /// Adds one miss indication to each queued chunk in the inclusive range; absent TSNs are
        /// skipped.
        /// </summary>
        private void MarkChunksMissed(long startTsn, long endTsn)
        {
            long curTSN = startTsn;

            while (DataChunk.CompareTsns(curTSN, endTsn) != 1)
            {
                DataChunk chunk = GetChunk(curTSN);
                if (chunk != null)
                {
                    MarkChunkMised(chunk);
                }

                curTSN = DataChunk.IncrementTSN(curTSN);
            }
        }

        /// <summary>
        /// A chunk already flagged FastRetransmit gets no new count. The third indication flags it,
        /// raises FastRecoveryExitTsn to the highest flagged TSN and resets the count to 0, so
        /// counts of 1, 2 and 3 end flagged with a count of 0.
        /// </summary>
        private void MarkChunkMised(DataChunk chunk)
        {
            if (!chunk.FastRetransmit)
            {
                chunk.MissIndications++;
            }

            if (chunk.MissIndications >= 3)
            {
                chunk.FastRetransmit = true;
                if (FastRecoveryExitTsn == -1 || DataChunk.CompareTsns(FastRecoveryExitTsn, chunk.Tsn) == 2)
                {
                    FastRecoveryExitTsn = chunk.Tsn;
                }
                chunk.MissIndications = 0;
            }
        }

        /// <summary>
        /// Sets or clears Acked on each queued chunk in the inclusive range; a range whose start is
        /// after its end is skipped.
        /// </summary>
        private void MarkAs(bool acked, long startTsn, long endTsn)
        {
            if (DataChunk.CompareTsns(startTsn, endTsn) != 1)
            {
                long curTSN = startTsn;

                while (DataChunk.CompareTsns(curTSN, endTsn) != 1)
                {
                    DataChunk chunk = GetChunk(curTSN);
                    if (chunk != null)
                    {
                        chunk.Acked = acked;
                    }

                    curTSN = DataChunk.IncrementTSN(curTSN);
                }
            }
        }

        /// <summary>
        /// Finds messages whose fragments, from a Beginning chunk to an Ending chunk, lie within
        /// startValue..endValue, removes each such message from the queue and returns its Ending
        /// chunk. Each visited chunk is marked Acked. With onlyUnordered true, ordered chunks are
        /// marked too, but they are neither searched nor released.
        /// </summary>
        internal DataChunk[] ProcessFullyAckedMessages(long startValue, long endValue, bool onlyUnordered)
        {
            List<DataChunk> resultMessages = new List<DataChunk>();

            long curTsn = startValue;

            bool foundBeginning = false;
            bool foundEnding = false;

            DataChunk current = null, beginning = null;

            current = GetChunk(startValue);

            // If startValue itself is not queued, scans forward to the first queued TSN up to
            // endValue; an empty Tsns list stops the scan.
            if (current == null)
            {
                curTsn = DataChunk.IncrementTSN(curTsn);
                for (; current == null && DataChunk.CompareTsns(curTsn, endValue) != 1 && Tsns.Length != 0; current = GetChunk(curTsn), curTsn = DataChunk.IncrementTSN(curTsn)) ;
                curTsn = current != null ? current.Tsn : curTsn;
            }
  
            while (current != null && DataChunk.CompareTsns(current.Tsn, endValue) != 1)
            {
                foundBeginning = false;
                foundEnding = false;
                beginning = null;

                current.Acked = true;

                if (current.Unordered || !onlyUnordered)
                {
                    foundEnding = false;


                    foundBeginning = current.Beginning;
                    if (foundBeginning)
                        beginning = current;

                    // Looks backward through previous chunks that are already Acked for the
                    // message's Beginning; an unacked or absent predecessor ends the search. For
                    // example, fragments 7 (Beginning), 8 and 9, with 7 and 8 acked and current at
                    // 9, find 7.
                    while (!foundBeginning && !foundEnding)
                    {
                        DataChunk prev = GetPreviousChunk(curTsn);
                        if (prev != null && prev.Acked)
                        {
                            if (prev.Beginning)
                            {
                                foundBeginning = true;
                                beginning = prev;
                            }
                            curTsn = prev.Tsn;
                        }
                        else
                        {
                            foundEnding = true;
                        }
                    }

                    // With no Beginning behind, moves forward within the range, acking chunks
                    // until the next Beginning. Running off the queue or past endValue leaves
                    // current null or out of range, which ends the outer loop.
                    if (!foundBeginning)
                    {
                        bool stop = true;
                        while (stop)
                        {
                            current = GetNextChunk(current.Tsn);
                            if (current == null)
                            {
                                stop = false;
                            }
                            else
                            {
                                curTsn = current.Tsn;
                                if (DataChunk.CompareTsns(curTsn, endValue) != 1)
                                {
                                    current.Acked = true;
                                    if (current.Beginning)
                                    {
                                        foundBeginning = true;
                                        stop = false;
                                        beginning = current;
                                    }
                                }
                                else
                                {
                                    stop = false;
                                }
                            }
                        }
                    }


                    if (foundBeginning)
                    {
                        foundEnding = false;
                        bool reachedEnd = false;
                        DataChunk ending = null;

                        current = beginning;

                        // A single-chunk message, both Beginning and Ending, is returned and
                        // removed at once.
                        if (beginning.Ending)
                        {
                            foundEnding = true;
                            ending = beginning;
                            curTsn = ending.Tsn;

                            if (ending.Unordered || !onlyUnordered)
                            {
                                resultMessages.Add(ending);
                                Remove(curTsn);
                            }

                            current = GetNextChunk(current.Tsn);
                            if (current != null)
                                curTsn = current.Tsn;
                        }

                        // Walks forward from the Beginning, acking fragments, until it finds the
                        // Ending. If the range or the queue ends first, the message stays queued
                        // and current becomes null, which ends the outer loop.
                        while (!foundEnding && !reachedEnd)
                        {
                            DataChunk next = GetNextChunk(current.Tsn);
                            if (next != null)
                                curTsn = next.Tsn;

                            if (next == null || DataChunk.CompareTsns(curTsn, endValue) == 1)
                            {
                                reachedEnd = true;
                                current = null;
                            }
                            else
                            {
                                next.Acked = true;
                                if (next.Ending)
                                {
                                    foundEnding = true;
                                    ending = next;

                                    if (ending.Unordered || !onlyUnordered)
                                    {
                                        resultMessages.Add(ending);
                                        // Removes every TSN from Beginning through Ending, so the
                                        // whole message leaves the queue.
                                        RemoveFromQueue(beginning.Tsn, ending.Tsn);
                                    }

                                    current = GetNextChunk(ending.Tsn);
                                    if (current != null)
                                        curTsn = current.Tsn;
                                }
                                else
                                {
                                    current = next;
                                    if (current != null)
                                        curTsn = current.Tsn;
                                }
                            }
                        }
                    }
                }
                else
                {
                    // An ordered chunk while only unordered messages are wanted: step past it.
                    current = GetNextChunk(current.Tsn);
                    if (current != null)
                        curTsn = current.Tsn;
                }

            }


            return resultMessages.ToArray();
        }

        /// <summary>
        /// Removes each TSN from start through end inclusive, through the locked Remove override.
        /// </summary>
        private void RemoveFromQueue(long start, long end)
        {
            for (long i = start; DataChunk.CompareTsns(i, end) != 1; i = DataChunk.IncrementTSN(i))
            {
                Remove(i);
            }
        }
    }
}
