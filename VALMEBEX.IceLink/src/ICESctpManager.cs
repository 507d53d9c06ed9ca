/*
 * Runs one SCTP association over an ICE component. It performs the INIT, INIT_ACK, COOKIE_ECHO and
 * COOKIE_ACK handshake, splits outgoing messages into DATA chunks, reassembles incoming DATA and
 * exchanges SACKs. Producers change the queues under _SendLock and pulse it; the background thread
 * started by Open then wakes, rebuilds the in-flight count from the latest SACK, packs control,
 * SACK and DATA chunks into packets sized against a 1050-byte budget, and hands them to the
 * component for DTLS encryption. Incoming packets arrive through ProcessIncomingSCTPPacket, which
 * updates AssociationState, delivers complete messages through OnSCTPMessage and schedules SACKs.
 * Handshake chunks that carry a timer get a thread that resends their packet until the state moves
 * on.
 */
using System;
using System.Text;
using System.Diagnostics;
using System.Collections.Generic;
using System.Net;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Several threads touch an instance: the send loop started by Open, whoever calls
    /// ProcessIncomingSCTPPacket, and short-lived InitT1Loop retransmit threads. Queue changes and
    /// handshake state transitions are made while holding _SendLock.
    /// </summary>
    internal class ICESctpManager
    {
        /// <summary>
        /// Values held in AssociationState.State; AssociationNegotiated plays the role of
        /// ESTABLISHED. A server that answers INIT stays at AssociationClosed until a valid
        /// COOKIE_ECHO arrives, because its handshake state travels inside the cookie rather than
        /// in AssociationState.
        /// </summary>
        private const int AssociationClosed = 1;
        private const int AssociationCookieWait = 2;
        private const int AssociationCookieEchoed = 3;
        private const int AssociationNegotiated = 4;
        private const int AssociationShutdownPending = 5;
        private const int AssociationShutdownSent = 6;
        private const int AssociationShutdownReceived = 7;

        /// <summary>
        /// Byte budget for the chunks of one outgoing packet. SendData caps the user data of each
        /// DATA chunk at this value minus 100, that is 950 bytes, leaving room for chunk and packet
        /// headers.
        /// </summary>
        private const int sctpMTUForUse = 1050;
        /// <summary>
        /// Both ends of every outgoing common header use port 5000; nothing in this class reads
        /// ports from incoming packets.
        /// </summary>
        private const int localSCTPPort = 5000;
        private const int remoteSCTPPort = 5000;
        /// <summary>
        /// Wait used by the send loop when no SACK or retransmission deadline lies in the future;
        /// DefaultDelayBeforeSackInMilliseconds separately holds a SACK back after the first
        /// DATA-bearing packet.
        /// </summary>
        private const int DefaultAssociationSACKTimeoutInMillisec = 500;
        private const long DefaultDelayBeforeSackInMilliseconds = 500;
        /// <summary>
        /// With this at 0 the check in the send loop is true for every packet, so the loop sleeps 1
        /// ms before each send and resets the counter each time. A value of n would let n packets
        /// go out between sleeps.
        /// </summary>
        private const int SCTPNumberOfSendsBeforeProcessorYield = 0;
        private const int SCTPProcessorYieldSleepInMilliseconds = 1;
        /// <summary>
        /// GetT3TimerExtension returns this; the send loop pushes the retransmission deadline 1 s
        /// ahead whenever DATA work is needed and the old deadline has passed or is unset.
        /// </summary>
        private const int T3InitialExtensionInMilliseconds = 1000;
        /// <summary>
        /// InitT1Loop sleeps this long between resends of an INIT or COOKIE_ECHO packet.
        /// </summary>
        private const int SCTPInitRetransmitIntervalInMilliseconds = 200;
        /// <summary>
        /// Retransmit budget loaded into InitRetransmitsRemaining when COOKIE_ECHO is queued and
        /// again when COOKIE_ACK arrives; each resend by InitT1Loop spends one.
        /// </summary>
        private const int InitTimeoutExtension = 6000;
        /// <summary>
        /// A cookie whose embedded timestamp is more than 12 s older than now is answered with a
        /// stale-cookie ERROR instead of a COOKIE_ACK.
        /// </summary>
        private const long validCookieLifeSpanInMilliseconds = 12000;
        /// <summary>
        /// If fewer than 40% of the DATA chunks in a packet are new, the SACK counter jumps
        /// straight to the trigger so a SACK goes out at once. Example: 1 new chunk out of 3 gives
        /// 0.33, below 0.4.
        /// </summary>
        private const float SackForOldDataRetransmit = 0.4f;
        /// <summary>
        /// Step of the SACK counter; GetNewDataPacketCountTrigger doubles it to 2, the count at
        /// which a SACK becomes due without the 500 ms delay.
        /// </summary>
        private const int DefaultSACKCounter = 1;
        /// <summary>
        /// Largest 32-bit unsigned value. Verification tags are this scaled by
        /// LockedRandomizer.NextDouble(), then raised to at least 1 so they are never zero.
        /// </summary>
        private const double SCTPMaxTagNumeral = 4294967295.0;

        /// <summary>
        /// Turns on the timestamped debug and info log lines used throughout the class.
        /// </summary>
        private bool produceVerboseLoggingForSCTP;
        /// <summary>
        /// Only when true does an incoming INIT in the CLOSED state get an INIT_ACK.
        /// </summary>
        internal bool SctpIsServer;
        /// <summary>
        /// Set by SendData, or by SACK processing when it meets chunks that were never sent; the
        /// send loop reads it to decide whether DATA must be packed and clears it every pass.
        /// </summary>
        private bool newDATAAvailable;
        /// <summary>
        /// Raised by ProcessIncomingSCTPPacket with each fresher SACK and lowered by the send loop
        /// as soon as it starts applying FreshestReceivedSACK.
        /// </summary>
        private bool processIncomingSACK;
        /// <summary>
        /// Scratch slot for BuildSCTPPacket: the timer delegate of the control chunk placed in the
        /// packet being built, or null. A non-null value makes BuildSCTPPacket start a retransmit
        /// thread for that packet.
        /// </summary>
        private SingleAction<ManagedThread> ControlChunkTimeoutThread;
        /// <summary>
        /// ERROR chunk reporting parameters the peer's INIT_ACK flagged as unrecognized. It rides
        /// in the same packet as COOKIE_ECHO if both fit in 1050 bytes; otherwise it is queued on
        /// its own once COOKIE_ACK arrives.
        /// </summary>
        private SCTPErrorChunk errorToCombineWithCookieEcho;
        /// <summary>
        /// Packets sent since the send loop last slept; see SCTPNumberOfSendsBeforeProcessorYield.
        /// </summary>
        private int numberOfPacketsSentSinceLastProcessorYield;
        /// <summary>
        /// Negotiated tags, windows, TSN counters, SACK timing and channels. When a cookie is
        /// accepted its contents are overwritten by ImportSCTPAssociationStateArgsParameters.
        /// </summary>
        private SCTPAssociationState AssociationState;
        /// <summary>
        /// Set first thing in Close; once Component has been cleared, SendSCTP uses it to drop
        /// packets silently.
        /// </summary>
        private bool ShutdownInitiated;
        /// <summary>
        /// Keeps the send loop running; set by Open and cleared by Close, both under _SendLock.
        /// </summary>
        private bool Active;
        private ManagedThread OutgoingQueueThread;

        /// <summary>
        /// Outgoing DATA chunks keyed by TSN, kept until acknowledged. AllAckedUpTo and
        /// NotAckedPast on the queue record how far SACK processing has reached.
        /// </summary>
        private SCTPDataQueue sendDATAQueue = new SCTPDataQueue();
        /// <summary>
        /// Control chunks such as INIT, INIT_ACK, COOKIE_ECHO, COOKIE_ACK, ERROR and HEARTBEAT_ACK
        /// waiting to be sent; BuildSCTPPacket takes at most one per packet.
        /// </summary>
        private SCTPSendControlChunkQueue sendControlChunkQueue = new SCTPSendControlChunkQueue();
        /// <summary>
        /// Guards both queues and most of AssociationState, and is also the wake-up signal:
        /// producers set DontHaltSctpSendLoop and call Pulse, and the send loop calls Halt with a
        /// timeout. Setting the flag first keeps a pulse from being lost when the loop is busy,
        /// because the loop skips its next Halt while the flag is set.
        /// </summary>
        private ManagedCondition _SendLock = new ManagedCondition();
        /// <summary>
        /// Received DATA chunks keyed by TSN. A delivered chunk is only flagged Raised; it is
        /// removed once it belongs to a contiguous raised run from the start of the SACK scan.
        /// </summary>
        private SCTPDataQueue receiveDATAQueue = new SCTPDataQueue();

        /// <summary>
        /// Validates the channel counts and builds the initial AssociationState with the success
        /// and failure callbacks. Nothing queued is sent until Open starts the send loop; Initiate
        /// or an incoming INIT then starts the handshake.
        /// </summary>
        public ICESctpManager(ICEComponent component, int requestedOutboundChannels, int maxIncomingChannels, long advertisedReceiverWindow, EmptyAction onAssociationSuccess, EmptyAction onAssociationFailure)
        {
            Component = component;

            if (maxIncomingChannels < 1)
            {
                throw new Exception("SCTP: Maximum supported number of inbound channels must be at least 1");
            }
            if (requestedOutboundChannels < 1)
            {
                throw new Exception("SCTP: Desirable number of outbound channels must be at least 1");
            }

            // MaximumStaticCWND caps how many sent but unacknowledged DATA chunks may be in flight
            // before new ones are held back.
            AssociationState = new SCTPAssociationState(requestedOutboundChannels, maxIncomingChannels, advertisedReceiverWindow)
            {
                OnAssociationInitiationSuccess = onAssociationSuccess,
                OnAssociationInitiationFailure = onAssociationFailure,
                MaximumStaticCWND = 350,
                DontHaltSctpSendLoop = false
            };

            sendControlChunkQueue = new SCTPSendControlChunkQueue();
            sendDATAQueue = new SCTPDataQueue();
        }

        /// <summary>
        /// Queues one message. The payload is cut into DATA chunks of at most 950 bytes, each
        /// taking the next TSN and all sharing the channel's current SSN, and the send loop is
        /// woken. The SendArgs success callback is raised once the Ending chunk is acknowledged,
        /// and its failure callback if Close runs first.
        /// </summary>
        public void SendData(SendSCTPArgs sendArgs)
        {
            // Missing or empty payloads throw instead of raising the failure callback.
            if (sendArgs.Message == null || sendArgs.Message.Payload == null || sendArgs.Message.Payload.Length == 0)
            {
                throw new Exception("SCTP payload cannot be null or empty.");
            }

            var payload = sendArgs.Message.Payload;
            var unordered = sendArgs.Message.Unordered;
            var channelIdx = sendArgs.ChannelIndex;
            var PPI = sendArgs.Message.PayloadType;

            // Chunking runs under the lock so TSNs and SSNs are handed out without another sender
            // interleaving, and the send loop never sees half a message in the queue.
            lock (_SendLock)
            {
                // Outside the established state the message fails through its callback; the loop
                // is still woken.
                if (AssociationState.State != AssociationNegotiated)
                {
                    sendArgs.RaiseFailure(null, null, new Exception("SCTP: Communication is only allowed in the Established state."));
                    AssociationState.DontHaltSctpSendLoop = true;
                    _SendLock.Pulse();
                    return;
                }
                ByteCollection beforeChunking = new ByteCollection(payload);
                int payloadLength = beforeChunking.Count;
                // Large messages are still sent; only a warning is logged above 16384 bytes.
                if (payloadLength > 1024 * 16)
                {
                    Log.Warn("Sending messages in excess of 16 KB over connections managed by SCTP may have adverse consequences. Consider partitioning longer messages into smaller chunks and sending these chunks separately.");
                }
                var beginning = true;
                var ending = false;
                var position = 0;
                // Worked example for a 2000-byte payload: chunk sizes go 950, 950, 100 at
                // positions 0, 950 and 1900, and the third pass finds chunkSize equal to the 100
                // bytes left and marks it Ending. A payload of 950 bytes or less is Beginning and
                // Ending in one chunk.
                int chunkSize = MathAssistant.Min(payloadLength, sctpMTUForUse - 100);
                while (!ending)
                {
                    // Ending is decided by comparing the planned size with what remains, so the
                    // last chunk is the one that exactly consumes the payload.
                    if (chunkSize == payloadLength - position)
                    {
                        ending = true;
                    }
                    if (produceVerboseLoggingForSCTP) Log.DebugFormat("Adding a new DATA chunk with TSN {0} to the outgoing queue at {1}.", AssociationState.NextTSNToSend.ToString(), SCTPAuxilary.GetCurrentTimestampInMilliSeconds().ToString());
                    // Every fragment reads the same NextSSN, because it only advances after the
                    // loop.
                    var channel = AssociationState.OutboundChannels.GetChannel(channelIdx);
                    var dataChunk = new SCTPDataChunk(unordered, beginning, ending, AssociationState.NextTSNToSend,
                        channelIdx,
                        channel.NextSSN,
                        PPI,
                        beforeChunking.GetRange(position, chunkSize));
                    // Every fragment carries the SendArgs, but the send loop raises success only
                    // for chunks flagged Ending, so once per message.
                    dataChunk.SendArgs = sendArgs;
                    dataChunk.Acked = false;

                    beginning = false;
                    sendDATAQueue.Add(dataChunk);
                    position += chunkSize;
                    chunkSize = MathAssistant.Min(payloadLength - position, sctpMTUForUse - 100);

                    // TSNs advance per chunk, not per message.
                    AssociationState.NextTSNToSend = SCTPAuxilary.IncrementTSN(AssociationState.NextTSNToSend);
                }

                //Ordered messages advance the stream sequence number of their channel
                if (!unordered)
                {
                    var channel = AssociationState.OutboundChannels.GetChannel(channelIdx);
                    // Unordered messages leave NextSSN unchanged, so only ordered messages consume
                    // sequence numbers, one per message however many chunks it spans.
                    channel.NextSSN = SCTPAuxilary.IncrementSSN(channel.NextSSN);
                }

                // Both flags are set before Pulse so the loop runs a full pass even if it was not
                // waiting when the pulse came.
                newDATAAvailable = true;
                AssociationState.DontHaltSctpSendLoop = true;

                _SendLock.Pulse();
            }
        }

        /// <summary>
        /// Cursor into sendDATAQueue shared by the send loop and BuildSCTPPacket. It is reset to
        /// the first unacknowledged chunk every pass and advanced by each packet built, so
        /// consecutive packets in one pass pick up where the last left off.
        /// </summary>
        SCTPDataChunk nextDataChunkToBeExaminedForSending;
        /// <summary>
        /// True for a pass when the T3 retransmission deadline was set and has passed;
        /// BuildSCTPPacket then resends chunks that already have a TransmissionTime.
        /// </summary>
        bool dataRetransmissionMode = false;
        /// <summary>
        /// Body of the send thread. Each pass waits for a pulse or timeout, applies the freshest
        /// SACK to the send queue (acking, reneging, gap blocks) while recounting CWND as the
        /// chunks sent but not acknowledged, decides whether DATA, SACK or control chunks must go
        /// out, and builds packets under the lock. Sending and success callbacks follow after the
        /// lock is released. An exception in a pass is logged while Active and the loop carries on.
        /// </summary>
        private void ProcessOutgoingQueueLoop(ManagedThread thread)
        {
            // Reused across passes and cleared at the end of each, so packets and callbacks are
            // collected under the lock but acted on outside it.
            var sendQueue = new List<SCTPPacket>();
            var raiseArray = new List<SCTPDataChunk>();

            while (Active)
            {
                thread.LoopBegin();
                try
                {
                    lock (_SendLock)
                    {
                        long now = SCTPAuxilary.GetCurrentTimestampInMilliSeconds();

                        int waitTime = 0;
                        // Waits until the earlier of the SACK and retransmission deadlines.
                        // Example: now 1000, SACK due 1300, retransmission due 1800 gives 300 ms.
                        // If either deadline is already due or unset (-1), the minimum collapses
                        // to now and the default 500 ms is used.
                        long notEarlierThan = MathAssistant.Min(
                            MathAssistant.Max(AssociationState.EarliestAllowedSACKSendTime, now),
                            MathAssistant.Max(AssociationState.EarliestAllowedRetransmissionTime, now)
                            );
                        if (notEarlierThan > now)
                        {
                            waitTime = (int)(notEarlierThan - now);
                        }
                        else
                        {
                            waitTime = DefaultAssociationSACKTimeoutInMillisec;
                        }

                        if (produceVerboseLoggingForSCTP)
                        {
                            Log.InfoFormat("SCTP: current cwnd is {0} chunks.", AssociationState.CWND.ToString());
                            Log.InfoFormat("SCTP: current data queue is {0} chunks.", sendDATAQueue.Count.ToString());
                        }
                        // A pending DontHaltSctpSendLoop means work arrived since the last pass,
                        // so the wait is skipped.
                        if (!AssociationState.DontHaltSctpSendLoop)
                        {
                            _SendLock.Halt(waitTime);
                        }

                        // Cleared after the wait; a producer must take the lock to set it again,
                        // so a flag set after this pass releases the lock makes the next pass skip
                        // its wait.
                        AssociationState.DontHaltSctpSendLoop = false;

                        bool sackDataAvailable = false;
                        // CWND is recounted from zero every pass; the branches below add one for
                        // each chunk they find sent and not acknowledged.
                        AssociationState.CWND = 0;
                        // A new SACK is applied once; without one the else branch below only
                        // recounts in-flight chunks.
                        if (AssociationState.FreshestReceivedSACK != null && processIncomingSACK)
                        {
                            processIncomingSACK = false;
                            sackDataAvailable = true;
                            SCTPSackChunk theSackChunk = AssociationState.FreshestReceivedSACK;
                            long cumulativeTSNACK = theSackChunk.CumulativeTSNACK;
                            SCTPGapAckBlock[] gaps = theSackChunk.GapAckBlocks;
                            long gapsCount = gaps == null ? 0 : gaps.Length;

                            if (sendDATAQueue.Count > 0)
                            {
                                long AAUBeforeThisSACK = sendDATAQueue.AllAckedUpTo;
                                // This method reads a CompareTSNs result of 2 as "first TSN is
                                // earlier" and 1 as "first TSN is later". Here the cumulative ack
                                // moved forward: chunks from AllAckedUpTo up to the new cumulative
                                // ack are marked acknowledged, and each message whose Ending chunk
                                // is reached is queued for its success callback.
                                if (SCTPAuxilary.CompareTSNs(AAUBeforeThisSACK, cumulativeTSNACK) == 2)
                                {
                                    SCTPDataChunk act = sendDATAQueue.GetNextChunk(AAUBeforeThisSACK);
                                    long prev = AAUBeforeThisSACK;
                                    while (act != null && SCTPAuxilary.CompareTSNs(act.TSN, cumulativeTSNACK) != 1)
                                    {
                                        act.Acked = true;
                                        prev = act.TSN;
                                        if (act.Ending)
                                        {
                                            raiseArray.Add(act);
                                            // Purge is called with the Ending chunk's TSN once a
                                            // whole message is acknowledged; GetNextChunk(prev)
                                            // then continues past it.
                                            sendDATAQueue.Purge(prev);
                                        }
                                        act = sendDATAQueue.GetNextChunk(prev);
                                    }
                                    if (sendDATAQueue.Count > 0)
                                    {
                                        sendDATAQueue.AllAckedUpTo = prev;
                                    }
                                }
                                else if (SCTPAuxilary.CompareTSNs(AAUBeforeThisSACK, cumulativeTSNACK) == 1)
                                {
                                    SCTPDataChunk act = sendDATAQueue.GetNextChunk(cumulativeTSNACK);
                                    if (act == null)
                                    {
                                        sendDATAQueue.AllAckedUpTo = -1;
                                    }
                                    else
                                    {
                                        SCTPDataChunk prev = sendDATAQueue.GetPreviousChunk(act.TSN) ;
                                        long previousTSN = prev == null ? -1 : prev.TSN;

                                        while (act != null && SCTPAuxilary.CompareTSNs(act.TSN, AAUBeforeThisSACK) != 1)
                                        {
                                            act.Acked = false;
                                            act = sendDATAQueue.GetNextChunk(act.TSN);
                                        }

                                        sendDATAQueue.AllAckedUpTo = previousTSN;
                                    }

                                }

                                // Gap handling starts from the first chunk still unacknowledged.
                                SCTPDataChunk dataQueueIterator = sendDATAQueue.GetFirstUnACKed();

                                // Gap block bounds are offsets from the cumulative ack
                                // carried in this SACK.
                                long offSet = cumulativeTSNACK;
                                // Offset that the next gap block must start beyond. The first
                                // block must start later than 1 and each later one later than the
                                // previous end plus one, so a hole lies before every block;
                                // otherwise the SACK is logged as malformed.
                                int startScanPoint = 1;
                                // Worked example: cumulative ack 100 with one block 3..5. TSNs 101
                                // and 102 lie before the block start and are marked unacknowledged
                                // (counted in CWND if already sent), 103 to 105 are marked
                                // acknowledged, and startScanPoint becomes 6.
                                for (int gapIndex = 0; gapIndex < gapsCount; gapIndex++)
                                {
                                    if (SCTPAuxilary.CompareTSNs(gaps[gapIndex].GapAckBlockStart, startScanPoint) == 1)
                                    {
                                        var jumpToAck = false;
                                        while (dataQueueIterator != null && !jumpToAck)
                                        {
                                            // Offsets are TSN minus the cumulative ack, so a chunk
                                            // is in the hole before this block while its offset is
                                            // earlier than the block start.
                                            if (SCTPAuxilary.CompareTSNs(SCTPAuxilary.SubtractTSN(dataQueueIterator.TSN, offSet), gaps[gapIndex].GapAckBlockStart) == 2)
                                            {
                                                // Finding a hole means this SACK left something
                                                // outstanding, which keeps the pass eligible for
                                                // retransmission once the T3 deadline has passed.
                                                sackDataAvailable = false;
                                                dataQueueIterator.Acked = false;
                                                // A positive TransmissionTime marks a chunk as
                                                // already sent; BuildSCTPPacket treats a negative
                                                // one as never sent.
                                                if (dataQueueIterator.TransmissionTime > 0)
                                                {
                                                    AssociationState.CWND++;
                                                }
                                                else
                                                {
                                                    newDATAAvailable = true;
                                                }
                                                dataQueueIterator = sendDATAQueue.GetNextChunk(dataQueueIterator.TSN);
                                            }
                                            else
                                            {
                                                jumpToAck = true;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        Log.ErrorFormat("SCTP: incoming SACK from another party is malformed. Inappropreate GapAck block indexing.");
                                    }

                                    // Per-block tracking for unordered multi-chunk messages; it is
                                    // recreated for each gap block, so such a message is completed
                                    // here only if it lies inside one block.
                                    bool looseEnd = false;
                                    long lookingForUnordered = -1;
                                    var unorderedRemoveList = new List<long>();

                                    // A block whose end is before its start is logged as malformed
                                    // and acknowledges nothing.
                                    if (gaps[gapIndex].GapAckBlockEnd - gaps[gapIndex].GapAckBlockStart >= 0)
                                    {
                                        var goFarther = false;

                                        while (dataQueueIterator != null && !goFarther)
                                        {
                                            if (SCTPAuxilary.CompareTSNs(SCTPAuxilary.SubtractTSN(dataQueueIterator.TSN, offSet), gaps[gapIndex].GapAckBlockEnd) != 1)
                                            {
                                                dataQueueIterator.Acked = true;
                                                // Unordered messages can complete inside a gap
                                                // block. A single-chunk one is raised and removed at
                                                // once; a multi-chunk one is removed, with its
                                                // success raised, only when its Beginning, middle
                                                // and Ending chunks are met at consecutive TSNs.
                                                // Ordered chunks stay queued until the cumulative
                                                // ack passes them.
                                                if (dataQueueIterator.Unordered)
                                                {
                                                    if (dataQueueIterator.Beginning && dataQueueIterator.Ending)
                                                    {
                                                        raiseArray.Add(dataQueueIterator);
                                                        sendDATAQueue.Remove(dataQueueIterator.TSN);
                                                    }
                                                    else if (dataQueueIterator.Beginning)
                                                    {
                                                        looseEnd = true;
                                                        unorderedRemoveList.Add(dataQueueIterator.TSN);
                                                        lookingForUnordered = SCTPAuxilary.IncrementTSN(dataQueueIterator.TSN);
                                                    }
                                                    else if (dataQueueIterator.Ending)
                                                    {
                                                        // The Ending chunk completes the message only if
                                                        // every TSN from its Beginning was walked in
                                                        // sequence.
                                                        if (looseEnd && dataQueueIterator.TSN == lookingForUnordered)
                                                        {
                                                            raiseArray.Add(dataQueueIterator);
                                                            unorderedRemoveList.Add(dataQueueIterator.TSN);
                                                            looseEnd = false;
                                                            foreach (var tsn in unorderedRemoveList)
                                                            {
                                                                sendDATAQueue.Remove(tsn);
                                                            }
                                                            unorderedRemoveList.Clear();
                                                        }
                                                    }
                                                    else
                                                    {
                                                        if (looseEnd && dataQueueIterator.TSN == lookingForUnordered)
                                                        {
                                                            lookingForUnordered = SCTPAuxilary.IncrementTSN(dataQueueIterator.TSN);
                                                        }
                                                    }
                                                }
                                                dataQueueIterator = sendDATAQueue.GetNextChunk(dataQueueIterator.TSN);
                                            }
                                            else
                                            {
                                                goFarther = true;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        Log.ErrorFormat("SCTP: incoming SACK from another party is malformed. Inappropreate GapAck block indexing.");
                                    }

                                    // The next block must start after this block's end plus one.
                                    startScanPoint = gaps[gapIndex].GapAckBlockEnd + 1;
                                }

                                // No chunk lies beyond the last gap block, so -1 records that
                                // nothing past it is outstanding.
                                if (dataQueueIterator == null)
                                {
                                    sendDATAQueue.NotAckedPast = -1;
                                }
                                else
                                {
                                    // NotAckedPast lies later than the first chunk beyond the
                                    // gaps: chunks from there up to just before the old mark are
                                    // marked unacknowledged again and counted in CWND if already
                                    // sent. The walk stops at the first chunk not earlier than the
                                    // old mark.
                                    if (SCTPAuxilary.CompareTSNs(sendDATAQueue.NotAckedPast, dataQueueIterator.TSN) == 1)
                                    {
                                        long prevNotAckedPastTSN = sendDATAQueue.NotAckedPast;
                                        long notAckedTSN = dataQueueIterator.TSN;
                                        sendDATAQueue.NotAckedPast = notAckedTSN;
                                        var fin = false;
                                        while (dataQueueIterator != null && !fin)
                                        {
                                            sackDataAvailable = false;
                                            dataQueueIterator.Acked = false;
                                            if (dataQueueIterator.TransmissionTime > 0)
                                            {
                                                AssociationState.CWND++;
                                            }
                                            else
                                            {
                                                newDATAAvailable = true;
                                            }
                                            dataQueueIterator = sendDATAQueue.GetNextChunk(dataQueueIterator.TSN);
                                            if (dataQueueIterator != null)
                                            {
                                                if (SCTPAuxilary.CompareTSNs(dataQueueIterator.TSN, prevNotAckedPastTSN) < 2)
                                                {
                                                    fin = true;
                                                }
                                            }
                                        }
                                    }
                                    else if (SCTPAuxilary.CompareTSNs(sendDATAQueue.NotAckedPast, dataQueueIterator.TSN) == 2)
                                    {
                                        sendDATAQueue.NotAckedPast = dataQueueIterator.TSN;
                                    }

                                    // Past the gaps, each already-sent chunk counts toward CWND;
                                    // the first never-sent chunk ends the count and flags new
                                    // data.
                                    var pastVirtualWindow = false;
                                    while (dataQueueIterator != null && !pastVirtualWindow)
                                    {
                                        if (dataQueueIterator.TransmissionTime > 0)
                                        {
                                            AssociationState.CWND++;
                                            dataQueueIterator = sendDATAQueue.GetNextChunk(dataQueueIterator.TSN);
                                        }
                                        else
                                        {
                                            newDATAAvailable = true;
                                            pastVirtualWindow = true;
                                        }
                                    }
                                }
                            }
                        }

                        else
                        {
                            // No new SACK: walk from the first unacknowledged chunk, counting sent
                            // and unacknowledged ones into CWND while any other chunk flags new
                            // data. The walk stops once the next chunk has never been sent
                            // (TransmissionTime below 0).
                            SCTPDataChunk dataQueueIterator = sendDATAQueue.GetFirstUnACKed();
                            var done = false;
                            while (dataQueueIterator != null && !done)
                            {
                                if (!dataQueueIterator.Acked && dataQueueIterator.TransmissionTime > 0)
                                {
                                    AssociationState.CWND++;
                                }
                                else
                                {
                                    newDATAAvailable = true;
                                }
                                dataQueueIterator = sendDATAQueue.GetNextChunk(dataQueueIterator.TSN);
                                if (dataQueueIterator != null)
                                {
                                    if (dataQueueIterator.TransmissionTime < 0)
                                    {
                                        done = true;
                                    }
                                }
                            }
                        }

                        // T3 expiry check; -1 means no retransmission deadline is set.
                        dataRetransmissionMode = AssociationState.EarliestAllowedRetransmissionTime != -1 && AssociationState.EarliestAllowedRetransmissionTime < SCTPAuxilary.GetCurrentTimestampInMilliSeconds();

                        // DATA work is needed if new data waits and fewer than MaximumStaticCWND
                        // chunks are in flight, or if the T3 deadline expired with data queued and
                        // no SACK applied cleanly this pass. A SACK is due once its earliest send
                        // time has passed and the counter is positive.
                        bool dataProcessingRequired = (newDATAAvailable && AssociationState.CWND < AssociationState.MaximumStaticCWND) || ((!sackDataAvailable) && dataRetransmissionMode && sendDATAQueue.Count > 0);
                        bool controlMessageExists = sendControlChunkQueue.Count > 0 || dataProcessingRequired || ((AssociationState.EarliestAllowedSACKSendTime < SCTPAuxilary.GetCurrentTimestampInMilliSeconds()) && AssociationState.SACKCounter > 0);

                        // Cleared every pass; it returns only if SendData or the recount above
                        // sets it again.
                        newDATAAvailable = false;
                        if (dataProcessingRequired)
                        {
                            // Arms T3 only when the old deadline is past or unset (-1), so a
                            // pending deadline is not pushed back by repeated passes.
                            if (AssociationState.EarliestAllowedRetransmissionTime < SCTPAuxilary.GetCurrentTimestampInMilliSeconds())
                            {
                                AssociationState.EarliestAllowedRetransmissionTime = SCTPAuxilary.GetCurrentTimestampInMilliSeconds() + GetT3TimerExtension();
                            }
                        }

                        if (sendDATAQueue.Count > 0)
                        {
                            // Resets the BuildSCTPPacket cursor for this pass.
                            nextDataChunkToBeExaminedForSending = sendDATAQueue.GetFirstUnACKed();
                        }

                        SCTPPacket packet = null;
                        // BuildSCTPPacket returns true while something was left out of the packet
                        // just built, so this loop keeps building until control chunks, the SACK
                        // and eligible DATA are all placed.
                        while (controlMessageExists)
                        {
                            controlMessageExists = BuildSCTPPacket(out packet);
                            if (packet != null)
                            {
                                sendQueue.Add(packet);
                            }
                        }
                    }
                    // Packets built in this pass are sent, and callbacks run, after _SendLock has
                    // been released.
                    foreach (SCTPPacket encodedMessage in sendQueue)
                    {
                        if (numberOfPacketsSentSinceLastProcessorYield >= SCTPNumberOfSendsBeforeProcessorYield)
                        {
                            ManagedThread.Sleep(SCTPProcessorYieldSleepInMilliseconds);
                            numberOfPacketsSentSinceLastProcessorYield = 0;
                            SendSCTP(encodedMessage);
                        }
                        else
                        {
                            numberOfPacketsSentSinceLastProcessorYield++;
                            SendSCTP(encodedMessage);
                        }
                    }

                    // Success is raised once per message, for the chunk that completed it.
                    foreach (SCTPDataChunk dataChunk in raiseArray)
                    {
                        if ((object)dataChunk.SendArgs != null)
                        {
                            dataChunk.SendArgs.RaiseSuccess(null, null);
                        }
                    }
                    raiseArray.Clear();
                    sendQueue.Clear();
                }
                catch (Exception ex)
                {
                    // After Close (Active false) exceptions are swallowed without logging, and the
                    // while condition then ends the loop.
                    if (Active)
                    {
                        Log.Error("Could not process outgoing SCTP queue.", ex);
                    }
                }
                thread.LoopEnd();
            }
        }

        /// <summary>
        /// Fixed 1 s extension for the T3 retransmission deadline.
        /// </summary>
        private int GetT3TimerExtension()
        {
            return T3InitialExtensionInMilliseconds;
        }

        /// <summary>
        /// Builds one packet from the current queues and returns whether anything was left for
        /// another packet. At most one control chunk goes in first; a SACK and DATA chunks follow
        /// only if that chunk allows bundling, each added while the running size stays below 1050
        /// bytes. The header carries the peer's verification tag, except for INIT_ACK, and a
        /// control chunk with a timer gets a background thread that resends the whole packet.
        /// </summary>
        private bool BuildSCTPPacket(out SCTPPacket packet)
        {
            // Reset on every call so a timer from an earlier packet is not reused.
            ControlChunkTimeoutThread = null;

            long verificationtag = AssociationState.PeerVerificationTag;
            var packetChunks = new List<SCTPChunk>();
            bool canHoldMoreChunks = true;
            bool somethingLeftOut = false;
            if (sendControlChunkQueue.Count > 0)
            {
                var ctrlChunk = sendControlChunkQueue.Dequeue();
                // RespondWithINIT_ACK does not store the peer's tag in AssociationState, so an
                // INIT_ACK takes the header tag from the state cookie it carries.
                if (ctrlChunk.Type == SCTPChunkType.InitAck) verificationtag = ((SCTPInitAckChunk)ctrlChunk).StateCookieChunk.StateCookie.PeerVerificationTag;
                canHoldMoreChunks = canHoldMoreChunks && ctrlChunk.CanBundleWithDataAndSACKChunks;
                packetChunks.Add(ctrlChunk);
                // Null for chunks without a timer; in this class only INIT and COOKIE_ECHO are
                // given one.
                ControlChunkTimeoutThread = ctrlChunk.TimeoutTimerThread;

                if (ctrlChunk.Type == SCTPChunkType.CookieEcho && errorToCombineWithCookieEcho != null)
                {
                    // The pending ERROR joins COOKIE_ECHO only if the two together fit the
                    // 1050-byte budget; otherwise it stays pending.
                    if (ctrlChunk.GetBytes().Length + errorToCombineWithCookieEcho.GetBytes().Length <= sctpMTUForUse)
                    {
                        packetChunks.Add(errorToCombineWithCookieEcho);
                        errorToCombineWithCookieEcho = null;
                    }
                }

                // Remaining control chunks force another packet, one control chunk per packet.
                if (sendControlChunkQueue.Count > 0)
                {
                    somethingLeftOut = true;
                }
            }

            int payloadProduced = 0;

            // Same SACK-due condition as in the send loop.
            if (AssociationState.EarliestAllowedSACKSendTime < SCTPAuxilary.GetCurrentTimestampInMilliSeconds() && AssociationState.SACKCounter > 0)
            {
                if (canHoldMoreChunks)
                {
                    foreach (var chunk in packetChunks)
                    {
                        payloadProduced += chunk.GetBytes().Length;
                    }

                    SCTPSackChunk SackForThisPeer = AssociationState.SACKOnReceivedDATA;
                    // The SACK must leave the total below 1050 bytes, or it waits for another
                    // packet.
                    if (payloadProduced + SackForThisPeer.GetBytes(sctpMTUForUse).Length < sctpMTUForUse)
                    {
                        AssociationState.SACKCounter = 0;
                        packetChunks.Add(SackForThisPeer);
                        // With the counter at 0 and the earliest send time 500 ms ahead, no
                        // further SACK goes out until new DATA raises the counter.
                        AssociationState.EarliestAllowedSACKSendTime = DefaultDelayBeforeSackInMilliseconds + SCTPAuxilary.GetCurrentTimestampInMilliSeconds();
                    }
                    else
                    {
                        somethingLeftOut = true;
                    }

                }
                else
                {
                    somethingLeftOut = true;
                }

            }

            // DATA goes out only in states where CanSendDataChunksInState allows it.
            if (sendDATAQueue.Count > 0 && SCTPStates.CanSendDataChunksInState(AssociationState.State))
            {
                if (canHoldMoreChunks)
                {
                    foreach (var chunk in packetChunks)
                    {
                        payloadProduced += chunk.GetBytes().Length;
                    }
                    var sizeMatch = false;

                    // Walks from the cursor: acknowledged chunks are skipped, never-sent chunks
                    // are added while CWND is below the cap, and previously sent ones are added
                    // only in retransmission mode. A chunk that does not fit ends the walk and
                    // stays at the cursor, so the next packet starts with it.
                    while (!sizeMatch && nextDataChunkToBeExaminedForSending != null)
                    {
                        if (!nextDataChunkToBeExaminedForSending.Acked)
                        {
                            if ((nextDataChunkToBeExaminedForSending.TransmissionTime < 0 && AssociationState.CWND < AssociationState.MaximumStaticCWND) || (dataRetransmissionMode && nextDataChunkToBeExaminedForSending.TransmissionTime > 0))
                            {
                                int sizeIfThisChunkIsAdded = payloadProduced + nextDataChunkToBeExaminedForSending.GetBytes().Length;
                                if (payloadProduced + nextDataChunkToBeExaminedForSending.GetBytes().Length < sctpMTUForUse)
                                {
                                    packetChunks.Add(nextDataChunkToBeExaminedForSending);
                                    if (nextDataChunkToBeExaminedForSending.TransmissionTime < 0)
                                    {
                                        AssociationState.CWND++;
                                    }
                                    // Stamping TransmissionTime marks the chunk as sent, which
                                    // later passes use to count it toward CWND and to pick it for
                                    // retransmission.
                                    nextDataChunkToBeExaminedForSending.TransmissionTime = SCTPAuxilary.GetCurrentTimestampInMilliSeconds();
                                    payloadProduced = sizeIfThisChunkIsAdded;
                                    nextDataChunkToBeExaminedForSending = sendDATAQueue.GetNextChunk(nextDataChunkToBeExaminedForSending.TSN);
                                }
                                else
                                {
                                    sizeMatch = true;
                                }
                                continue;
                            }
                        }
                        nextDataChunkToBeExaminedForSending = sendDATAQueue.GetNextChunk(nextDataChunkToBeExaminedForSending.TSN);
                    }
                    // A non-null cursor means the walk stopped for size, so another packet is
                    // needed.
                    if (nextDataChunkToBeExaminedForSending != null)
                    {
                        somethingLeftOut = true;
                    }
                }
                else
                {
                    somethingLeftOut = true;
                }
            }

            var theHeader = new SCTPCommonHeader(localSCTPPort, remoteSCTPPort, verificationtag);

            if (packetChunks.Count > 0)
            {
                packet = new SCTPPacket(theHeader, packetChunks.ToArray());
                // Each packet built around a timed control chunk gets its own retransmit thread,
                // carrying the packet and the association state at build time; InitT1Loop stops
                // once that state changes.
                if ((object)ControlChunkTimeoutThread != null)
                {
                    var initTimeoutChecker = new ManagedThread(ControlChunkTimeoutThread, true)
                    {
                        State = new ICESctpResendInitArgs(packet, AssociationState.State),
                        IsBackground = true
                    };
                    initTimeoutChecker.Start();
                }
            }
            else
            {
                // An empty packet comes back as null; the caller skips it.
                packet = null;
            }
            return somethingLeftOut;
        }

        /// <summary>
        /// Hands the encoded packet to the ICE component for DTLS encryption and sending. Once
        /// Close has cleared Component the packet is dropped; a null Component before shutdown
        /// throws.
        /// </summary>
        private void SendSCTP(SCTPPacket packet)
        {

            if (Component != null)
            {
                if (produceVerboseLoggingForSCTP) Log.DebugFormat("SCTP Manager passing an SCTP packet to Ice Component to encrypt and send to peer at {0}", SCTPAuxilary.GetCurrentTimestampInMilliSeconds().ToString());
                Component.EncryptAndSendWithDTLS(packet.GetBytes());
            }
            else if (!ShutdownInitiated)
            {
                throw new Exception("Component not available");
            }
        }

        /// <summary>
        /// Retransmit timer for one INIT or COOKIE_ECHO packet. Every 200 ms, while the association
        /// stays in the state recorded when the packet was built, it resends the packet and spends
        /// one retransmit. When the budget runs out it spends one more, taking the count to -1 so
        /// the loop ends, and closes the association as failed.
        /// </summary>
        private void InitT1Loop(ManagedThread thread)
        {
            var expectedState = ((ICESctpResendInitArgs)thread.State).State;
            SCTPPacket packetToBeSent = ((ICESctpResendInitArgs)thread.State).Packet;

            if (produceVerboseLoggingForSCTP) Log.DebugFormat("SCTP scheduling retransmission of a control chunk {0} at {1}.", packetToBeSent.Chunks[0].Type.ToString(), SCTPAuxilary.GetCurrentTimestampInMilliSeconds().ToString());

            // The loop also ends once the budget has gone negative after the final close.
            while (AssociationState.State == expectedState && AssociationState.InitRetransmitsRemaining >= 0)
            {
                thread.LoopBegin();
                ManagedThread.Sleep(SCTPInitRetransmitIntervalInMilliseconds);
                if (AssociationState.InitRetransmitsRemaining < 1)
                {
                    if (AssociationState.State == expectedState)
                    {
                        lock (_SendLock)
                        {
                            // State is checked again under the lock, because a reply may have
                            // moved the association on between the outer check and taking the
                            // lock.
                            if (AssociationState.State == expectedState)
                            {
                                AssociationState.InitRetransmitsRemaining--;
                                // SetToClosedOnFailure calls Close, which takes _SendLock again;
                                // the C# lock statement lets the same thread re-enter.
                                SetToClosedOnFailure();
                                Log.Debug("SCTP: Closing connection. Reached the maximum number of retransmissions at the initialization stage.");
                            }
                        }
                    }
                }
                else if (AssociationState.State == expectedState)
                {
                    lock (_SendLock)
                    {
                        if (AssociationState.State == expectedState)
                        {
                            if (produceVerboseLoggingForSCTP)
                            {
                                Log.DebugFormat("SCTP retransmission of control chunk {0} at {1}.", packetToBeSent.Chunks[0].Type.ToString(), SCTPAuxilary.GetCurrentTimestampInMilliSeconds().ToString());
                            }
                            else
                            {
                                Log.DebugFormat("SCTP retransmission of control chunk {0}.", packetToBeSent.Chunks[0].Type.ToString());
                            }
                            SendSCTP(packetToBeSent);
                            AssociationState.InitRetransmitsRemaining--;
                        }
                    }
                }
                thread.LoopEnd();
            }
        }
        /// <summary>
        /// Gets or sets the component that owns the SCTP Manager object.
        /// </summary>
        public ICEComponent Component { get; set; }

        /// <summary>
        /// Starts the background send loop once; a second call while active returns false and
        /// starts nothing.
        /// </summary>
        public bool Open()
        {

            lock (_SendLock)
            {
                if (Active)
                {
                    return false;
                }
                // Checked and set under the lock so two concurrent Open calls cannot both start a
                // thread.
                Active = true;
            }

            OutgoingQueueThread = new ManagedThread(ProcessOutgoingQueueLoop);
            OutgoingQueueThread.IsBackground = true;
            OutgoingQueueThread.Start();

            return true;
        }

        /// <summary>
        /// Receives each reassembled message with its stream identifier; raiseReceivedMessage
        /// invokes it directly, so it must be assigned before DATA arrives.
        /// </summary>
        internal DoubleAction<SCTPMessage, int> OnSCTPMessage { get; set; }

        /// <summary>
        /// Entry point for decrypted packets from the ICE component. After the checksum, parse and
        /// verification tag checks, it handles each chunk by type and association state, reports
        /// unrecognized chunks, rebuilds the SACK from the receive queue while delivering complete
        /// messages, and finally decides whether the send loop must be woken to send a SACK or
        /// apply a new incoming SACK.
        /// </summary>
        public void ProcessIncomingSCTPPacket(byte[] bytes, int len)
        {
            if (produceVerboseLoggingForSCTP) Log.DebugFormat("SCTP Manager received an SCTP packet at {0}", SCTPAuxilary.GetCurrentTimestampInMilliSeconds().ToString());
            // Packets failing the CRC32c check are dropped without logging.
            if (!SCTPPacket.VerifyCRC32cChecksum(bytes, 0, len))
            {
                return;
            }

            SCTPPacket packet;
            try
            {
                // Parse errors are logged and the packet dropped; nothing is sent back.
                packet = SCTPPacket.ParseBytes(bytes, 0, len);
            }
            catch (Exception)
            {
                Log.Error("Failed to parse SCTP packets.");
                return;
            }

            if (packet == null)
            {
                Log.Warn("Could not parse SCTP packets.");
                return;
            }

            // In CLOSED every tag passes, because INIT and a server's first COOKIE_ECHO arrive
            // before AssociationState holds a matching tag.
            if (!CheckVerificationTag(packet))
            {
                return;
            }

            // theSCTPChunks also ends the chunk loop: handshake chunks clear it so the rest of the
            // packet is ignored.
            var theSCTPChunks = true;
            if (packet.Chunks == null)
            {
                theSCTPChunks = false;
            }

            int chunkCount = 0;
            int DataChunkCount = 0;
            int newDataChunkCount = 0;

            bool newSack = false;
            // Cumulative TSN before this packet; the SACK scan below never starts later than one
            // past it.
            long PreviousDataCumulativeACK = AssociationState.GreatestCumulativeTSNReceived;

            for (; theSCTPChunks && chunkCount < packet.Chunks.Length; chunkCount++)
            {
                if (produceVerboseLoggingForSCTP) Log.DebugFormat("SCTP packet received by manager contains chunk of type {1} at {0}", SCTPAuxilary.GetCurrentTimestampInMilliSeconds().ToString(), packet.Chunks[chunkCount].Type.ToString());

                if (packet.Chunks[chunkCount].Type == SCTPChunkType.Init)
                {
                    // INIT is answered only in CLOSED, as the first chunk, and on the server side;
                    // the rest of the packet is ignored either way.
                    if (AssociationState.State == AssociationClosed && chunkCount == 0 && SctpIsServer)
                    {
                        RespondWithINIT_ACK((SCTPInitChunk)packet.Chunks[0]);
                    }
                    else
                    {
                        Log.Debug("SCTP: Association not in CLOSED state when INIT received or control chunk not the first in sequence. Stale packet?");
                    }
                    theSCTPChunks = false;
                }
                else if (packet.Chunks[chunkCount].Type == SCTPChunkType.InitAck)
                {
                    // INIT_ACK is accepted only in COOKIE_WAIT and as the first chunk; the rest of
                    // the packet is ignored.
                    if (AssociationState.State == AssociationCookieWait && chunkCount == 0)
                    {
                        RespondWithCOOKIE_ECHO((SCTPInitAckChunk)packet.Chunks[0]);
                    }
                    else
                    {
                        Log.Debug("SCTP: Association not in COOKIE_WAIT state when INIT_ACK received or control chunk not the first in sequence. Stale packet?");
                    }
                    theSCTPChunks = false;
                }
                else if (packet.Chunks[chunkCount].Type == SCTPChunkType.CookieEcho)
                {
                    // A COOKIE_ECHO in CLOSED establishes the association; one in the established
                    // state is handled as a duplicate. On success theSCTPChunks stays true so DATA
                    // bundled after it is processed, and the cumulative TSN is re-read because
                    // accepting the cookie imports new association state.
                    if ((AssociationState.State == AssociationClosed || AssociationState.State == AssociationNegotiated) && chunkCount == 0)
                    {
                        bool sendCookieAckStatus = RespondWithCOOKIE_ACK((SCTPCookieEchoChunk)packet.Chunks[0], packet.Header);
                        PreviousDataCumulativeACK = AssociationState.GreatestCumulativeTSNReceived;
                        if (!sendCookieAckStatus)
                        {
                            // Any false return, including a stale cookie or a mismatched
                            // duplicate, closes the association.
                            theSCTPChunks = false;
                            SetToClosedOnFailure();
                        }
                    }
                    else
                    {
                        theSCTPChunks = false;
                        Log.Debug("SCTP: Cookie received in state other than CLOSED or control chunk not the first in sequence. Stale packet?");
                    }
                }
                else if (packet.Chunks[chunkCount].Type == SCTPChunkType.CookieAck)
                {
                    lock (_SendLock)
                    {
                        // COOKIE_ACK completes the client handshake. The retransmit budget is
                        // reloaded and an ERROR that could not ride with COOKIE_ECHO is queued
                        // now.
                        if (AssociationState.State == AssociationCookieEchoed && chunkCount == 0)
                        {
                            SetAssociationEstablished();
                            AssociationState.InitRetransmitsRemaining = InitTimeoutExtension;
                            if (errorToCombineWithCookieEcho != null)
                            {
                                sendControlChunkQueue.Enqueue(errorToCombineWithCookieEcho);
                                errorToCombineWithCookieEcho = null;
                                AssociationState.DontHaltSctpSendLoop = true;
                                _SendLock.Pulse();
                            }
                        }
                        else if (AssociationState.State != AssociationCookieEchoed)
                        {
                            // A COOKIE_ACK in the wrong state is skipped, but later chunks in the
                            // packet are still handled.
                            theSCTPChunks = true;
                            Log.Debug("SCTP: Cookie_ACK received in state other than SCTPStates.COOKIE_ECHOED. Dropping this chunk. If there are other chunks in the same packet, they will be examined.");
                        }
                        else if (chunkCount > 0)
                        {
                            theSCTPChunks = false;
                            Log.Debug("SCTP: Cookie_ACK control chunk not the first in sequence. Dropping this packet.");
                        }
                    }
                }
                else if (packet.Chunks[chunkCount].Type == SCTPChunkType.Data)
                {
                    // DATA is taken in the established, shutdown and COOKIE_ECHOED states and
                    // silently ignored in the others.
                    if (AssociationState.State == AssociationNegotiated || AssociationState.State == AssociationShutdownPending
                        || AssociationState.State == AssociationShutdownSent || AssociationState.State == AssociationShutdownReceived
                        || AssociationState.State == AssociationCookieEchoed)
                    {
                        // Counted before the window check, so dropped and duplicate chunks both
                        // weigh in the new-data ratio used for SACK timing.
                        DataChunkCount++;

                        SCTPDataChunk dataChunk = (SCTPDataChunk)packet.Chunks[chunkCount];

                        // A peer that respects the advertised receiver window cannot run further ahead than that window.
                        if (SCTPAuxilary.CompareTSNs(dataChunk.TSN, AssociationState.GreatestCumulativeTSNReceived) == 1
                            && SCTPAuxilary.SubtractTSN(dataChunk.TSN, AssociationState.GreatestCumulativeTSNReceived) > AssociationState.ARWND)
                        {
                            Log.Debug("SCTP: Received a DATA chunk beyond the advertised receiver window. Dropping this chunk.");
                            // continue skips only this chunk; the rest of the packet is still
                            // processed.
                            continue;
                        }

                        if (SCTPAuxilary.CompareTSNs(dataChunk.TSN,AssociationState.GreatestReceivedTSN) == 1)
                        {
                            // GreatestReceivedTSN sets the end of the SACK scan; because far-ahead
                            // chunks were dropped just above, the scan length stays within the
                            // advertised window.
                            AssociationState.GreatestReceivedTSN = dataChunk.TSN;
                        }

                        // Only TSNs beyond the cumulative ack that are not already queued are
                        // stored; duplicates count in DataChunkCount but not in newDataChunkCount.
                        if (SCTPAuxilary.CompareTSNs(dataChunk.TSN, AssociationState.GreatestCumulativeTSNReceived) == 1 && !receiveDATAQueue.ChunkExists(dataChunk.TSN))
                        {
                            newDataChunkCount++;
                            receiveDATAQueue.Add(dataChunk);
                        }
                    }
                }
                else if (packet.Chunks[chunkCount].Type == SCTPChunkType.Sack)
                {
                    if (AssociationState.State == AssociationNegotiated || AssociationState.State == AssociationShutdownPending || AssociationState.State == AssociationShutdownReceived || AssociationState.State == AssociationCookieEchoed)
                    {
                        // A SACK replaces the stored one only if its cumulative ack is not older,
                        // so SACKs arriving out of order are ignored.
                        if (AssociationState.FreshestReceivedSACK == null || SCTPAuxilary.CompareTSNs(((SCTPSackChunk)packet.Chunks[chunkCount]).CumulativeTSNACK, AssociationState.FreshestReceivedSACK.CumulativeTSNACK) < 2)
                        {
                            if (produceVerboseLoggingForSCTP)
                            {
                                if (AssociationState.FreshestReceivedSACK != null)
                                {
                                    Log.DebugFormat("New SACK received with the cumulative TSN ACK of {1}, while association's cumulative ACK is {2} at {0}", SCTPAuxilary.GetCurrentTimestampInMilliSeconds().ToString(), ((SCTPSackChunk)packet.Chunks[chunkCount]).CumulativeTSNACK.ToString(), AssociationState.FreshestReceivedSACK.CumulativeTSNACK.ToString());
                                }
                                else
                                {
                                    Log.DebugFormat("New SACK received with the cumulative TSN ACK of {1} at {0}", SCTPAuxilary.GetCurrentTimestampInMilliSeconds().ToString(), ((SCTPSackChunk)packet.Chunks[chunkCount]).CumulativeTSNACK.ToString());
                                }
                            }
                            AssociationState.FreshestReceivedSACK = (SCTPSackChunk)packet.Chunks[chunkCount];
                            newSack = true;
                        }
                    }
                }
                else if (packet.Chunks[chunkCount].Type == SCTPChunkType.Heartbeat)
                {
                    if (AssociationState.State == AssociationNegotiated || AssociationState.State == AssociationShutdownPending || AssociationState.State == AssociationShutdownReceived || AssociationState.State == AssociationCookieEchoed)
                    {
                        try
                        {
                            SCTPHeartbeatChunk SCTPhbChunk = (SCTPHeartbeatChunk)packet.Chunks[chunkCount];
                            if (produceVerboseLoggingForSCTP)
                            {
                                Log.DebugFormat("SCTP: Received a heartbeat. Sending HEARTBEAT_ACK at {0}.", SCTPAuxilary.GetCurrentTimestampInMilliSeconds().ToString());
                            }
                            // The reply echoes the heartbeat info and goes through the control
                            // queue like other control chunks.
                            SCTPHeartbeatAckChunk SCTPHBAckChunk = new SCTPHeartbeatAckChunk(SCTPhbChunk.HeartbeatInfo);

                            if (SCTPHBAckChunk != null)
                            {
                                lock (_SendLock)
                                {
                                    sendControlChunkQueue.Enqueue(SCTPHBAckChunk);
                                    AssociationState.DontHaltSctpSendLoop = true;
                                    _SendLock.Pulse();
                                }
                            }
                        }
                        catch (Exception)
                        {
                            Log.Debug("Failure to process incoming SCTP Heartbeats.");
                        }
                    }
                    else
                    {
                        if (produceVerboseLoggingForSCTP)
                        {
                            Log.DebugFormat("SCTP: Received a heartbeat; discarding it because the association is in state {1} at {0}.", SCTPAuxilary.GetCurrentTimestampInMilliSeconds().ToString(), AssociationState.State.ToString());
                        }
                    }

                }
                else if (packet.Chunks[chunkCount].Type == SCTPChunkType.HeartbeatAck)
                {
                    if (produceVerboseLoggingForSCTP)
                    {
                        Log.DebugFormat("SCTP: Received a heartbeat ack at {0}.", SCTPAuxilary.GetCurrentTimestampInMilliSeconds().ToString());
                    }
                }

                else if (packet.Chunks[chunkCount].Type == SCTPChunkType.Abort)
                {
                    if (produceVerboseLoggingForSCTP)
                    {
                        SCTPAbortChunk theChunk = (SCTPAbortChunk)packet.Chunks[chunkCount];
                        if (theChunk.ErrorCauses != null)
                        {
                            Log.DebugFormat("SCTP:  Received ABORT from another peer containing {1} error causes at {0}.", SCTPAuxilary.GetCurrentTimestampInMilliSeconds().ToString(), theChunk.ErrorCauses.Length.ToString());
                        }
                        else
                        {
                            Log.DebugFormat("SCTP:  Received ABORT from another peer containing no error causes at {0}.", SCTPAuxilary.GetCurrentTimestampInMilliSeconds().ToString());
                        }
                    }
                    else
                    {
                        Log.Debug("SCTP: Received ABORT from another peer.");
                    }
                }
            }

            // Unrecognized chunks that the parser marks for reporting are sent back together in
            // one ERROR chunk, one error cause each.
            if (packet.UnrecognizedChunksThatShouldBeReportedToSender != null)
            {
                var unrecognizedChunksRequiringReporting = packet.UnrecognizedChunksThatShouldBeReportedToSender;
                if (unrecognizedChunksRequiringReporting.Length > 0)
                {

                    if (produceVerboseLoggingForSCTP)
                    {
                        Log.DebugFormat("SCTP: Reporting unrecognised chunks to the other peer at {0}.", SCTPAuxilary.GetCurrentTimestampInMilliSeconds().ToString());
                    }
                    var unrecognisedChunkErrorCauses = new SCTPUnrecognizedChunkType[unrecognizedChunksRequiringReporting.Length];
                    for (int i = 0; i < unrecognizedChunksRequiringReporting.Length; i++)
                    {
                        unrecognisedChunkErrorCauses[i] = new SCTPUnrecognizedChunkType(unrecognizedChunksRequiringReporting[i]);
                    }
                    SCTPErrorChunk errorToReport = new SCTPErrorChunk(unrecognisedChunkErrorCauses);
                    lock (_SendLock)
                    {
                        sendControlChunkQueue.Enqueue(errorToReport);
                        AssociationState.DontHaltSctpSendLoop = true;
                        _SendLock.Pulse();
                    }
                }
            }

            // Whenever the packet had DATA, the outgoing SACK is rebuilt and complete messages are
            // delivered. A boolean array covers TSNs from the scan start to the greatest received
            // TSN, with a slot marked when that TSN is queued.
            if (DataChunkCount > 0 && receiveDATAQueue.Count > 0)
            {
                // The scan starts at the earliest queued TSN but never later than one past the
                // previous cumulative ack, so when that TSN is missing, slot 0 is unmarked.
                long sackCumulativeTSNACK = receiveDATAQueue.EarliestTSN;
                if (SCTPAuxilary.CompareTSNs(sackCumulativeTSNACK,SCTPAuxilary.IncrementTSN(PreviousDataCumulativeACK)) == 1)
                {
                    sackCumulativeTSNACK = SCTPAuxilary.IncrementTSN(PreviousDataCumulativeACK);
                }
                long startTSN = AssociationState.GreatestReceivedTSN;
                int comparatorScanLength = 0;
                bool timeWarp = false;
                // Example without wrap: start 100, greatest 103, queue {100, 101, 103} gives 4
                // slots [T, T, F, T]. A start above the greatest received TSN is taken as the scan
                // crossing the 32-bit limit.
                if (sackCumulativeTSNACK <= startTSN)
                {
                    comparatorScanLength = (int)(startTSN-sackCumulativeTSNACK+1);
                }
                else
                {
                    // Wrapped length is (greatest + 2) + (4294967295 - start). Example: start
                    // 4294967294 and greatest 1 give 3 + 1 = 4 slots, for 4294967294, 4294967295,
                    // 0 and 1.
                    long part1 = 2+startTSN;
                    long part2 = 4294967295 - sackCumulativeTSNACK;
                    int timeWarpScanLength = (int)(part1 + part2);

                    
                    comparatorScanLength = timeWarpScanLength;
                    timeWarp = true;
                
                }

                // One slot per TSN in the scan range.
                bool[] ackComparatorArray = new bool[comparatorScanLength];

                foreach (long TSNInArray in receiveDATAQueue.TSNs)
                {
                    if (!timeWarp)
                    {
                        long spot = TSNInArray - sackCumulativeTSNACK;
                        // TSNs outside the range, such as queued ones below the scan start, are
                        // ignored.
                        if (spot >= 0 && spot < ackComparatorArray.Length)
                        {
                            ackComparatorArray[spot] = true;
                        }
                    }
                    else
                    {
                        // With wrap, TSNs above the greatest received lie before the limit and map
                        // by subtraction; the rest lie after it and are offset past 4294967295.
                        // Example: start 4294967294 maps TSN 0 to 1 + 0 + 1 = slot 2.
                        if (TSNInArray > startTSN)
                        {
                            long spot = TSNInArray - sackCumulativeTSNACK;
                            if (spot >= 0 && spot < ackComparatorArray.Length)
                            {
                                ackComparatorArray[spot] = true;
                            }
                        }
                        else
                        {
                            long part1 = 1+TSNInArray;
                            long part2 = 4294967295 - sackCumulativeTSNACK;
                            long timeWarpSpot = part1 + part2;
                            if (timeWarpSpot >= 0 && timeWarpSpot < ackComparatorArray.Length)
                            {
                                ackComparatorArray[timeWarpSpot] = true;
                            }
                        }
                    }
                }

                int tsnOffsetLen = 0;

                // outTSNTruth stays true over the leading run of marked slots, whose length
                // becomes tsnOffsetLen and extends the cumulative ack; after the first hole, each
                // later run of marked slots becomes a gap block relative to the new cumulative
                // ack.
                bool outTSNTruth = ackComparatorArray[0];

                List<SCTPGapAckBlock> Gaps = new List<SCTPGapAckBlock>();
                SCTPGapAckBlock Gap = null;
                bool gap = false;

                bool partialMessageWaiting = false;

                for (int i = 0; i < ackComparatorArray.Length; i++)
                {
                    if (outTSNTruth)
                    {
                        if (ackComparatorArray[i])
                        {
                            tsnOffsetLen++;
                        }
                        else
                        {
                            outTSNTruth = false;
                        }
                    }
                    else if (gap)
                    {
                        if (!ackComparatorArray[i])
                        {
                            // The block ends at the slot before this unmarked one, expressed as an
                            // offset from the new cumulative ack.
                            Gap.GapAckBlockEnd = i - tsnOffsetLen;
                            Gaps.Add(Gap);
                            Gap = null;
                            gap = false;
                        }

                    }
                    else
                    {
                        if (ackComparatorArray[i])
                        {
                            // Offsets are relative to the new cumulative ack, start + tsnOffsetLen
                            // - 1. In the [T, T, F, T] example tsnOffsetLen is 2 and the ack is
                            // 101, so slot 3 opens a block at 3 - 2 + 1 = 2, which is TSN 103.
                            Gap = new SCTPGapAckBlock(i - tsnOffsetLen + 1, i - tsnOffsetLen + 1);
                            gap = true;
                        }
                    }

                    // Delivery walk over marked slots whose chunks are not yet Raised: a Beginning
                    // and Ending chunk is a whole message, and a Beginning without Ending opens a
                    // run that completes at the next Ending chunk. Ordered messages are raised
                    // only when their SSN equals the channel's NextSSN; others stay queued for the
                    // walk after a later DATA-bearing packet.
                    if (ackComparatorArray[i])
                    {

                        SCTPDataChunk iterationDataChunk = receiveDATAQueue.GetChunk(translateIndextoTSN(i, timeWarp, sackCumulativeTSNACK));
                        // The slot is marked, so a chunk with this TSN is in the queue.
                        if (!iterationDataChunk.Raised)
                        {
                            var channel = AssociationState.InboundChannels.GetChannel(iterationDataChunk.StreamIdentifier);
                            if (partialMessageWaiting)
                            {
                                if (iterationDataChunk.Beginning)
                                {
                                    // A new Beginning while a message is still open throws out of
                                    // this method.
                                    throw new Exception("SCTP: Encountered an unfinished message");
                                }
                                else if (iterationDataChunk.Ending)
                                {
                                    if (iterationDataChunk.Unordered)
                                    {
                                        raiseReceivedMessage(iterationDataChunk.TSN);
                                    }
                                    else
                                    {
                                        if (iterationDataChunk.StreamSequenceNumber == channel.NextSSN)
                                        {
                                            raiseReceivedMessage(iterationDataChunk.TSN);
                                            channel.NextSSN = SCTPAuxilary.IncrementSSN(channel.NextSSN);
                                        }
                                    }
                                    partialMessageWaiting = false;
                                }
                            }
                            else if (iterationDataChunk.Beginning)
                            {
                                if (iterationDataChunk.Ending)
                                {
                                    if (iterationDataChunk.Unordered)
                                    {
                                        raiseReceivedMessage(iterationDataChunk.TSN);
                                    }
                                    else
                                    {
                                        if (iterationDataChunk.StreamSequenceNumber == channel.NextSSN)
                                        {
                                            raiseReceivedMessage(iterationDataChunk.TSN);

                                            channel.NextSSN = SCTPAuxilary.IncrementSSN(channel.NextSSN);
                                        }
                                    }
                                }
                                else
                                {
                                    partialMessageWaiting = true;
                                }
                            }
                        }
                    }
                    else
                    {
                        // An unmarked slot ends any open message, since its fragments can no
                        // longer be contiguous in this walk.
                        partialMessageWaiting = false;
                    }
                }

                if (gap)
                {
                    // A block still open at the end runs to the last slot: with 4 slots and
                    // tsnOffsetLen 2 its end is 2, matching TSN 103.
                    Gap.GapAckBlockEnd = ackComparatorArray.Length - tsnOffsetLen;
                    Gaps.Add(Gap);
                }

                // Removes delivered chunks from the front of the scan, stopping at the first
                // missing or undelivered TSN, so undelivered fragments and any raised chunks after
                // them stay queued.
                bool moreMarching = true;
                int marchIndex = 0;
                while (moreMarching)
                {
                    if (ackComparatorArray[marchIndex])
                    {
                        SCTPDataChunk iterationDataChunk = receiveDATAQueue.GetChunk(translateIndextoTSN(marchIndex, timeWarp, sackCumulativeTSNACK));
                        if (iterationDataChunk.Raised)
                        {
                            receiveDATAQueue.Remove(iterationDataChunk.TSN);
                            marchIndex++;
                            if (marchIndex >= ackComparatorArray.Length)
                            {
                                moreMarching = false;
                            }
                        }
                        else
                        {
                            moreMarching = false;
                        }
                    }
                    else
                    {
                        moreMarching = false;
                    }
                }

                //this loop ends at current TSN, currentTSN-1 is when the last contiguous TSN range ended.
                if (sackCumulativeTSNACK + tsnOffsetLen - 1 > 4294967295)
                {
                    // Wraps back into 32-bit TSN space: start 4294967295 with a leading run of 2
                    // gives 4294967296, stored as 0.
                    AssociationState.GreatestCumulativeTSNReceived = sackCumulativeTSNACK + tsnOffsetLen - 1 - 4294967296;
                }
                else
                {
                    // Example: start 100 with a leading run of 2 gives cumulative ack 101.
                    AssociationState.GreatestCumulativeTSNReceived = sackCumulativeTSNACK + tsnOffsetLen - 1;
                }

                SCTPGapAckBlock[] gapsForSackConstruction = null;
                if (Gaps != null)
                {
                    gapsForSackConstruction = Gaps.ToArray();
                }

                // The SACK advertises a receiver window of 4294967295 and no duplicate TSNs;
                // BuildSCTPPacket sends it once the counter and timer allow.
                AssociationState.SACKOnReceivedDATA = new SCTPSackChunk(AssociationState.GreatestCumulativeTSNReceived, 4294967295, gapsForSackConstruction, null);

            }


            // SACK scheduling: a packet with mostly old DATA forces the counter to the trigger,
            // otherwise each DATA-bearing packet adds one. The counter reaching 1 holds the SACK
            // back 500 ms; reaching 2 makes it due now. BuildSCTPPacket resets it to 0 when the
            // SACK is sent.
            if (newSack || DataChunkCount > 0)
            {
                bool signalExists = false;
                lock (_SendLock)
                {
                    if (DataChunkCount > 0)
                    {
                        // Counts are divided as float: 2 new of 4 gives 0.5, not below 0.4, so the
                        // counter just increments.
                        if ((newDataChunkCount / (float)DataChunkCount) < SackForOldDataRetransmit)
                        {
                            AssociationState.SACKCounter = GetNewDataPacketCountTrigger();
                        }
                        else
                        {
                            AssociationState.SACKCounter += 1;
                        }
                    }

                    if (newSack)
                    {
                        signalExists = true;
                        // This flag belongs to this manager instance. It
                        // tells the send loop to reprocess FreshestReceivedSACK exactly once.
                        processIncomingSACK = true;
                    }
                    else
                    {
                        processIncomingSACK = false;
                    }

                    if (AssociationState.SACKCounter >= GetNewDataPacketCountTrigger())
                    {
                        // Making the SACK due now and signalling lets the loop send it on its next
                        // pass without waiting.
                        AssociationState.EarliestAllowedSACKSendTime = SCTPAuxilary.GetCurrentTimestampInMilliSeconds();
                        signalExists = true;
                    }
                    else if (AssociationState.SACKCounter == DefaultSACKCounter && DataChunkCount > 0)
                    {
                        AssociationState.EarliestAllowedSACKSendTime = DefaultDelayBeforeSackInMilliseconds + SCTPAuxilary.GetCurrentTimestampInMilliSeconds();
                    }

                    if (signalExists)
                    {
                        AssociationState.DontHaltSctpSendLoop = true;
                        _SendLock.Pulse();
                    }
                }

            }
        }
        /// <summary>
        /// Delivers the message ending at tsn: assembles it from its fragments, reports it with the
        /// Ending chunk's payload type, unordered flag and stream, then marks every fragment Raised
        /// so later walks skip it and the front-removal march can drop it.
        /// </summary>
        private void raiseReceivedMessage(long tsn)
        {
            long[] relatedTSNs = new long[0];
            byte[] assembledMessage = new byte[0];
            AssembleMessage(out assembledMessage, out relatedTSNs, tsn);
            OnSCTPMessage(
                new SCTPMessage(assembledMessage)
                {
                    PayloadType = receiveDATAQueue.GetChunk(tsn).PayloadProtocolIdentifier,
                    Unordered = receiveDATAQueue.GetChunk(tsn).Unordered
                },
            receiveDATAQueue.GetChunk(tsn).StreamIdentifier
            );

            for (int rtsni = 0; rtsni < relatedTSNs.Length; rtsni++)
            {
                receiveDATAQueue.GetChunk(relatedTSNs[rtsni]).Raised = true;
            }
        }

        /// <summary>
        /// Maps a scan slot back to a TSN, wrapping past 4294967295 when the scan crosses the
        /// 32-bit limit. Example: start 4294967294, index 2 gives 2 + 4294967294 - 4294967295 - 1 =
        /// 0.
        /// </summary>
        private long translateIndextoTSN(int index, bool rollover, long start)
        {
            if (!rollover)
            {
                return start + index;
            }
            else
            {

                if (start + index <= 4294967295)
                {
                    return start + index;
                }
                else
                {
                    return index + start - 4294967295 - 1;
                }
            }
        }

        /// <summary>
        /// Walks backward with DecrementTSN from the Ending TSN to a Beginning chunk, then
        /// concatenates user data in forward order. If a TSN is missing before a Beginning is
        /// found, an error is logged and the message is built from the fragments found so far. The
        /// returned TSN list is in backward order.
        /// </summary>
        private void AssembleMessage(out byte[] message, out long[] tsnArray, long currentTSN)
        {
            bool continueAssembly = false;
            var assemblyEventArgs = new List<SCTPDataChunk>();
            var resultingArrayOfTSNs = new List<LongHolder>();
            var assembledMessage = new ByteCollection();
            while (!continueAssembly)
            {
                assemblyEventArgs.Add(receiveDATAQueue.GetChunk(currentTSN));
                resultingArrayOfTSNs.Add(new LongHolder(currentTSN));

                if (receiveDATAQueue.GetChunk(currentTSN).Beginning)
                {
                    continueAssembly = true;
                }
                else
                {
                    currentTSN = SCTPAuxilary.DecrementTSN(currentTSN);
                    if (!receiveDATAQueue.ChunkExists(currentTSN))
                    {
                        Log.Error("SCTP: While assembling, did not encounter the beginning of the message in the receiving queue.");
                        continueAssembly = true;
                    }
                }
            }
            // Reverse walk restores sending order, Beginning first.
            for (int i = assemblyEventArgs.Count - 1; i > -1; i--)
            {
                assembledMessage.AddRange(assemblyEventArgs[i].UserData);
            }
            message = assembledMessage.ToArray();
            tsnArray = new long[resultingArrayOfTSNs.Count];
            for (int i = 0; i < tsnArray.Length; i++)
            {
                tsnArray[i] = resultingArrayOfTSNs[i].Value;
            }
        }

        /// <summary>
        /// Equals 2: the SACK counter value at which a SACK becomes due immediately.
        /// </summary>
        private int GetNewDataPacketCountTrigger()
        {
            return DefaultSACKCounter + DefaultSACKCounter;
        }
        /// <summary>
        /// In CLOSED every tag passes; otherwise the packet's tag must equal the tag this end
        /// chose.
        /// </summary>
        private bool CheckVerificationTag(SCTPPacket packet)
        {
            if (AssociationState.State == AssociationClosed)
            {
                return true;
            }
            if (AssociationState.MyVerificationTag == packet.Header.VerificationTag)
            {
                return true;
            }
            return false;

        }

        /// <summary>
        /// Validates a COOKIE_ECHO and, if accepted, establishes the association from the cookie's
        /// state. In CLOSED the cookie must decode with the secret key and its MyVerificationTag
        /// must match the header; in the established state a cookie with both tags matching is a
        /// duplicate and only a new COOKIE_ACK is queued. A cookie older than 12 s yields a
        /// stale-cookie ERROR. Returns false on any rejection.
        /// </summary>
        private bool RespondWithCOOKIE_ACK(SCTPCookieEchoChunk incomingCOOKIEECHOChunk, SCTPCommonHeader header)
        {

            int stateCookieIndexInIncomingCOOKIEECHOChunk = 0;
            if (AssociationState.SecretKeyForSCTPCookie == null)
            {
                Log.Error("SCTP: missing secret key to extract cookie.");
                return false;
            }
            // A null result means the cookie could not be decoded with the secret key.
            SCTPStateCookie stateCookie = SCTPStateCookie.ParseBytes(incomingCOOKIEECHOChunk.CookieBytes, out stateCookieIndexInIncomingCOOKIEECHOChunk, AssociationState.SecretKeyForSCTPCookie);
            if (AssociationState.State == AssociationClosed && stateCookie == null)
            {
                Log.Error("SCTP: Could not extract cookie.");
                return false;
            }
            if (AssociationState.State == AssociationNegotiated && stateCookie == null)
            {
                return false;
            }
            // The caller only comes here in CLOSED or established, and both null cases have
            // returned, so stateCookie is non-null from here on.
            SCTPAssociationState newState = new SCTPAssociationState(stateCookie);

            if (AssociationState.State == AssociationClosed)
            {
                // The peer must address this packet with the tag the server chose in INIT_ACK,
                // which is known only from the cookie.
                if (header.VerificationTag != newState.MyVerificationTag)
                {
                    Log.Error("SCTP: Verification flag in incoming cookie does not match declared verification flag.");
                    return false;
                }
            }
            else if (AssociationState.State == AssociationNegotiated)
            {
                if (AssociationState.PeerVerificationTag != newState.PeerVerificationTag || AssociationState.MyVerificationTag != newState.MyVerificationTag)
                {
                    Log.Error("SCTP: Verification tag mismatch on a duplicate COOKIE_ECHO. Discarding packet.");
                    return false;
                }
                else
                {
                    if (produceVerboseLoggingForSCTP)
                    {
                        Log.DebugFormat("SCTP: Received a valid duplicate COOKIE_ECHO. Re-sending COOKIE_ACK at {0}.", SCTPAuxilary.GetCurrentTimestampInMilliSeconds().ToString());
                    }
                    else
                    {
                        Log.Debug("SCTP: Received a valid duplicate COOKIE_ECHO. Re-sending COOKIE_ACK.");
                    }
                    SCTPCookieAckChunk cookieAck = new SCTPCookieAckChunk();
                    lock (_SendLock)
                    {
                        if (AssociationState.State == AssociationNegotiated)
                        {
                            // Not necessarily the initator of an association, but still forced to send a COOKIE_ACK to a duplicated COOKIE_ECHO. 
                            sendControlChunkQueue.Enqueue(cookieAck);
                            AssociationState.DontHaltSctpSendLoop = true;
                            _SendLock.Pulse();
                        }
                        // Returns true even if the state changed before the lock was taken, in
                        // which case nothing is queued.
                        return true;
                    }

                }
            }
            // Only new associations reach the age check; a valid duplicate has returned above.
            if (stateCookie.Timestamp + validCookieLifeSpanInMilliseconds < SCTPAuxilary.GetCurrentTimestampInMilliSeconds())
            {
                // The cause carries expiry time minus now, a negative count of milliseconds.
                // Example: timestamp 1000 and now 14000 give 1000 + 12000 - 14000 = -1000.
                SCTPErrorCause errorCause = new SCTPStaleCookieError(stateCookie.Timestamp + validCookieLifeSpanInMilliseconds - SCTPAuxilary.GetCurrentTimestampInMilliSeconds());
                SCTPErrorChunk errorChunk = new SCTPErrorChunk(new SCTPErrorCause[] { errorCause });
                lock (_SendLock)
                {
                    sendControlChunkQueue.Enqueue(errorChunk);
                    Log.Error("SCTP: Stale cookie at initiation stage.");
                    AssociationState.DontHaltSctpSendLoop = true;
                    _SendLock.Pulse();
                }
                return false;
            }
            lock (_SendLock)
            {
                // Importing the cookie state, moving to established and queueing COOKIE_ACK happen
                // under one lock, so the send loop sees the new tags together with the COOKIE_ACK.
                AssociationState.ImportSCTPAssociationStateArgsParameters(newState);
                SetAssociationEstablished();
                if (produceVerboseLoggingForSCTP)
                {
                    Log.DebugFormat("SCTP: sending COOKIE_ACK at {0}.", SCTPAuxilary.GetCurrentTimestampInMilliSeconds().ToString());
                }
                else
                {
                    Log.Debug("SCTP: sending COOKIE_ACK.");
                }
                SCTPCookieAckChunk CookieAckChunk = new SCTPCookieAckChunk();
                AssociationState.DontHaltSctpSendLoop = true;
                sendControlChunkQueue.Enqueue(CookieAckChunk);
                _SendLock.Pulse();
            }
            return true;
        }
        /// <summary>
        /// Client side after INIT_ACK: stores the peer's tag, window and initial TSN, trims
        /// outbound channels to the peer's inbound limit, moves to COOKIE_ECHOED and queues
        /// COOKIE_ECHO with a retransmit timer. Each failure closes the association. An ERROR for
        /// unrecognized parameters is held to be bundled with COOKIE_ECHO.
        /// </summary>
        private void RespondWithCOOKIE_ECHO(SCTPInitAckChunk incomingINITACKChunk)
        {
            lock (_SendLock)
            {
                // Everything here runs under the lock so the send loop cannot see a half-updated
                // state.
                byte[] StateCookieBytes = incomingINITACKChunk.StateCookieChunk.StateCookieBytes;
                if (StateCookieBytes == null)
                {
                    Log.Error("SCTP: init ack does not contain properly reflected cookie.");
                    SetToClosedOnFailure();
                    return;
                }
                SCTPCookieEchoChunk cookieEcho = new SCTPCookieEchoChunk(StateCookieBytes);

                // COOKIE_ECHO is resent by InitT1Loop while the state stays COOKIE_ECHOED.
                cookieEcho.TimeoutTimerThread = InitT1Loop;
                if (incomingINITACKChunk.InitiateTag == 0)
                {
                    Log.Error("SCTP: initiate tag is 0. Aborting association establishment.");
                    SetToClosedOnFailure();
                    return;
                }
                AssociationState.PeerVerificationTag = incomingINITACKChunk.InitiateTag;
                AssociationState.PeerRWND = incomingINITACKChunk.A_RWND;

                int missMin = incomingINITACKChunk.MIS;
                // Channels are only reduced, never enlarged: a peer limit of 4 against 8 requested
                // replaces the set with 4 new channels.
                if (missMin < AssociationState.OutboundChannels.Count)
                {
                    AssociationState.OutboundChannels = new SCTPChannels(missMin);
                }

                if (AssociationState.OutboundChannels.Count == 0)
                {
                    Log.Error("SCTP: The number of outbound channels must be a positive value.");
                    SetToClosedOnFailure();
                    return;
                }

                if (incomingINITACKChunk.AuthenticatedChunksParameters != null && incomingINITACKChunk.AuthenticatedChunksParameters.SCTPAuthenticatedChunksSupportedByThisEndpoint)
                {
                    Log.Debug("Remote party supports optional SCTP authenticated chunks feature, which is not yet supported by this party. Authenticated chunks feature will be disabled in this association");
                }

                if (incomingINITACKChunk.SCTPPartialReliabilityParameters != null && incomingINITACKChunk.SCTPPartialReliabilityParameters.SCTPPartialReliabilitySupportedByThisEndpoint)
                {
                    Log.Debug("Remote party supports optional SCTP partial reliability feature, which is not yet supported by this party. Partial reliability feature will be disabled in this association");
                }

                if (incomingINITACKChunk.SCTPDynamicAddressReconfigurationParameters != null && incomingINITACKChunk.SCTPDynamicAddressReconfigurationParameters.SCTPDynamicAddressReconfigurationSupportedByThisEndpoint)
                {
                    Log.Debug("Remote party supports optional SCTP address reconfiguration feature, which is not yet supported by this party. Address reconfiguration feature will be disabled in this association");
                }
                // Received TSN counters start one below the peer's initial TSN, so its first DATA
                // chunk counts as new and contiguous.
                AssociationState.GreatestReceivedTSN = SCTPAuxilary.DecrementTSN(incomingINITACKChunk.ITSN);
                AssociationState.GreatestCumulativeTSNReceived = AssociationState.GreatestReceivedTSN;
                AssociationState.State = AssociationCookieEchoed;
                // Leaving COOKIE_WAIT ends the INIT timer thread; the COOKIE_ECHO timer then runs
                // on this budget.
                AssociationState.InitRetransmitsRemaining = InitTimeoutExtension;
                if (produceVerboseLoggingForSCTP)
                {
                    Log.DebugFormat("SCTP: sending COOKIE_ECHO at {0} and moving into the COOKIE_ECHOED state.", SCTPAuxilary.GetCurrentTimestampInMilliSeconds().ToString());
                }
                else
                {
                    Log.Debug("SCTP: sending COOKIE_ECHO and moving into the COOKIE_ECHOED state.");
                }
                sendControlChunkQueue.Enqueue(cookieEcho);
                // Parameters the peer's INIT_ACK flagged as unrecognized are reported back in an
                // ERROR.
                var unrecognizedParamsFromPeer = incomingINITACKChunk.UnrecognizedParametersThatNeedToBeReportedBackToSender;
                if (unrecognizedParamsFromPeer != null)
                {
                    if (unrecognizedParamsFromPeer.Length > 0)
                    {
                        SCTPErrorCause errorCause = new SCTPUnrecognizedParameters(unrecognizedParamsFromPeer);
                        SCTPErrorChunk errorChunk = new SCTPErrorChunk(new SCTPErrorCause[] { errorCause });
                        errorToCombineWithCookieEcho = errorChunk;                        
                    }
                }

                AssociationState.DontHaltSctpSendLoop = true;
                _SendLock.Pulse();
            }
        }
        /// <summary>
        /// Server side of INIT: picks a random nonzero tag, takes the smaller of this end's
        /// outbound channel count and the peer's inbound limit, and packs the resulting association
        /// state into a cookie built with SecretKeyForSCTPCookie. The INIT_ACK is queued without a
        /// timer and AssociationState stays CLOSED, so nothing is kept until the peer echoes the
        /// cookie.
        /// </summary>
        private void RespondWithINIT_ACK(SCTPInitChunk incomingINITChunk)
        {
            long myVTag = MathAssistant.Max(1, (long)(SCTPMaxTagNumeral * LockedRandomizer.NextDouble()));
            long peerVerificationTag = incomingINITChunk.InitiateTag;
            long peerARWND = incomingINITChunk.A_RWND;

            int peerMIS = incomingINITChunk.MIS;
            int negotiatedNumberOfChannels = AssociationState.OutboundChannels.Count;
            if (peerMIS < negotiatedNumberOfChannels)
            {
                negotiatedNumberOfChannels = peerMIS;
            }
            // A peer inbound limit of 0 leaves no channels and fails the association.
            if (negotiatedNumberOfChannels == 0)
            {
                Log.Error("SCTP: The number of outbound channels must be a positive value.");
                SetToClosedOnFailure();
                return;
            }

            var peerITSN = incomingINITChunk.ITSN;

            if (incomingINITChunk.AuthenticatedChunksParameters != null && incomingINITChunk.AuthenticatedChunksParameters.SCTPAuthenticatedChunksSupportedByThisEndpoint)
            {
                Log.Debug("Remote party supports optional SCTP authenticated chunks feature, which is not yet supported by this party. Authenticated chunks feature will be disabled in this association");
            }

            if (incomingINITChunk.SCTPPartialReliabilityParameters != null && incomingINITChunk.SCTPPartialReliabilityParameters.SCTPPartialReliabilitySupportedByThisEndpoint)
            {
                Log.Debug("Remote party supports optional SCTP partial reliability feature, which is not yet supported by this party. Partial reliability feature will be disabled in this association");
            }

            if (incomingINITChunk.SCTPDynamicAddressReconfigurationParameters != null && incomingINITChunk.SCTPDynamicAddressReconfigurationParameters.SCTPDynamicAddressReconfigurationSupportedByThisEndpoint)
            {
                Log.Debug("Remote party supports optional SCTP address reconfiguration feature, which is not yet supported by this party. Address reconfiguration feature will be disabled in this association");
            }

            SCTPUnrecognizedParameterChunkParameter unrecognizedParameters = null;
            var unrecognizedParamsFromPeer = incomingINITChunk.UnrecognizedParametersThatNeedToBeReportedBackToSender;
            if (unrecognizedParamsFromPeer != null)
            {
                if (unrecognizedParamsFromPeer.Length > 0)
                {
                    unrecognizedParameters = new SCTPUnrecognizedParameterChunkParameter(unrecognizedParamsFromPeer);
                }
            }


            SCTPAssociationState incomingAssociationState = new SCTPAssociationState(myVTag, peerVerificationTag, peerARWND, SCTPAuxilary.DecrementTSN(peerITSN), negotiatedNumberOfChannels, AssociationState.SecretKeyForSCTPCookie);
            SCTPStateCookie incomingSctpCookie = incomingAssociationState.GetNewCookie();
            if (incomingSctpCookie == null)
            {
                Log.Error("SCTP: could not prepare cookie. Shutting down.");
                SetToClosedOnFailure();
                return;
            }
            SCTPStateCookieChunkParameter outgoingCookie = new SCTPStateCookieChunkParameter(incomingSctpCookie);

            SCTPInitAckChunk outgoingInitAckChunk = new SCTPInitAckChunk(
                myVTag,
                AssociationState.ARWND,
                negotiatedNumberOfChannels,
                AssociationState.InboundChannels.Count,
                myVTag,
                outgoingCookie
                , null
                , null
                , unrecognizedParameters
                );
            lock (_SendLock)
            {
                sendControlChunkQueue.Enqueue(outgoingInitAckChunk);

                if (produceVerboseLoggingForSCTP)
                {
                    Log.DebugFormat("SCTP: Responding with INIT_ACK at {0}. Remaining in CLOSED state.", SCTPAuxilary.GetCurrentTimestampInMilliSeconds().ToString());
                }
                else
                {
                    Log.Debug("SCTP: Responding with INIT_ACK. Remaining in CLOSED state.");
                }

                AssociationState.DontHaltSctpSendLoop = true;
                _SendLock.Pulse();
            }
        }

        /// <summary>
        /// Client entry point. From CLOSED it picks a random nonzero verification tag, uses the
        /// same value as the first TSN, queues INIT with a retransmit timer and moves to
        /// COOKIE_WAIT. From any other state it logs and raises the failure callback.
        /// </summary>
        public void Initiate()
        {
            if (AssociationState.State == AssociationClosed)
            {
                lock (_SendLock)
                {

                    AssociationState.MyVerificationTag = MathAssistant.Max(1, (long)(SCTPMaxTagNumeral * LockedRandomizer.NextDouble()));
                    AssociationState.NextTSNToSend = AssociationState.MyVerificationTag;
                    SCTPInitChunk initChunk = new SCTPInitChunk(
                        AssociationState.MyVerificationTag,
                        AssociationState.ARWND,
                        AssociationState.OutboundChannels.Count,
                        AssociationState.InboundChannels.Count,
                        AssociationState.NextTSNToSend,
                        null,
                        AssociationState.PartialReliabilitySupport,
                        AssociationState.AuthenticatedChunksSupport,
                        AssociationState.SCTPDynamicAddressReconfigurationSupport,
                        null,
                        null,
                        null
                    );

                    AssociationState.State = AssociationCookieWait;
                    // The timer makes BuildSCTPPacket start InitT1Loop for the packet carrying
                    // INIT.
                    initChunk.TimeoutTimerThread = InitT1Loop;
                    sendControlChunkQueue.Enqueue(initChunk);
                    if (produceVerboseLoggingForSCTP)
                    {
                        Log.DebugFormat("SCTP: sending INIT at {0} and moving into the COOKIE_WAIT state.", SCTPAuxilary.GetCurrentTimestampInMilliSeconds().ToString());
                    }
                    else
                    {
                        Log.Debug("SCTP: sending INIT and moving into the COOKIE_WAIT state.");
                    }
                    AssociationState.DontHaltSctpSendLoop = true;
                    _SendLock.Pulse();
                }

            }
            else
            {
                Log.Error("SCTP: Cannot initiate an association when connection is not closed.");
                if (AssociationState.OnAssociationInitiationFailure != null) AssociationState.OnAssociationInitiationFailure();
                return;
            }
        }

        /// <summary>
        /// Moves to CLOSED and stops the send loop. Each queued message whose Ending chunk is still
        /// held gets a failure callback before the queue is emptied, and the pulse wakes the loop
        /// so it sees Active false and exits.
        /// </summary>
        public void Close()
        {
            Log.Debug("SCTP: Shutdown association");
            ShutdownInitiated = true;
            lock (_SendLock)
            {
                // State changes first so InitT1Loop threads and incoming-packet checks see CLOSED.
                AssociationState.State = AssociationClosed;
                Active = false;

                var sendDataCount = sendDATAQueue.Count;
                long callbackCount = 0;

                if (sendDataCount > 0)
                {
                    bool iterating = true;
                    // TSNs in the queue may have holes after purges, so the walk steps one TSN at
                    // a time from the earliest and stops once it has met as many chunks as were
                    // queued.
                    long earliestTSN = sendDATAQueue.EarliestTSN;

                    while (iterating)
                    {
                        if (sendDATAQueue.ChunkExists(earliestTSN))
                        {
                            SCTPDataChunk dataChunk = sendDATAQueue.GetChunk(earliestTSN);

                            callbackCount++;
                            // Only Ending chunks raise, so each unfinished message fails once.
                            if (dataChunk.Ending && dataChunk.SendArgs != null)
                            {
                                dataChunk.SendArgs.RaiseFailure(null, null, new System.Exception("SCTP: message delivery not acknowledged before shutdown."));
                            }
                        }

                        earliestTSN = SCTPAuxilary.IncrementTSN(earliestTSN);
                        iterating = callbackCount < sendDataCount;
                    }
                    sendDATAQueue.RemoveAll();
                }

                AssociationState.DontHaltSctpSendLoop = true;
                _SendLock.Pulse();

            }
            // Cleared last. With ShutdownInitiated already set, SendSCTP then drops packets instead
            // of throwing.
            Component = null;
        }

        /// <summary>
        /// Both callers hold _SendLock, so the success callback runs while the lock is held.
        /// </summary>
        private void SetAssociationEstablished()
        {
            if (produceVerboseLoggingForSCTP)
            {
                Log.DebugFormat("SCTP: Moving into the ESTABLISHED state at {0}.", SCTPAuxilary.GetCurrentTimestampInMilliSeconds().ToString());
            }
            else
            {
                Log.Debug("SCTP: Moving into the ESTABLISHED state.");
            }
            AssociationState.State = AssociationNegotiated;
            if (AssociationState.OnAssociationInitiationSuccess != null) AssociationState.OnAssociationInitiationSuccess();
        }
        /// <summary>
        /// Closes, resets the association state and reports failure; used for handshake failures
        /// and exhausted retransmits.
        /// </summary>
        private void SetToClosedOnFailure()
        {
            Log.Debug("SCTP: Failure occurred. Proceeding to Close the SCTP Association.");
            Close();
            AssociationState.ResetAssociationState();
            if (AssociationState.OnAssociationInitiationFailure != null) AssociationState.OnAssociationInitiationFailure();
        }
    }
}
