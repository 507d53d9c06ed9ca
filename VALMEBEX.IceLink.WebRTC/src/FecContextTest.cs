/*
 * Exercises FecContext end to end: each test builds random RTP-shaped media packets, asks Generate
 * for FEC packets, drops packets according to two loss masks, passes the survivors to Decode and
 * checks whether every media packet comes back byte for byte and in order. All state lives in the
 * instance fields, so the phases of one test share MediaPacketList, FecPacketList,
 * ReceivedPacketList and RecoveredPacketList. FecSequenceNumber, returned by packet construction,
 * is where FEC sequence numbering starts when packets are delivered. A test runs in this order:
 * construct media, Generate, zero the masks, mark losses, deliver, Decode, compare, then clear the
 * recovered list before the next round. RunAll gives every test a fresh instance, so lists and
 * masks never carry over from one test to the next.
 */
using System;
using System.Collections.Generic;
using VALMEBEX.IceLink;
using VALMEBEX.IceLink.WebRTC;

namespace VALMEBEX.IceLink.WebRTC
{
    public class FecContextTest {
      /// <summary>
      /// Size of the fixed RTP header; no media packet is made shorter than this, and random
      /// payload bytes start at this offset.
      /// </summary>
      private const byte kRtpHeaderSize = 12;
      /// <summary>
      /// Subtracted, together with the RTP header and FecContext.PacketOverhead, from
      /// IP_PACKET_SIZE to get the largest random media length.
      /// </summary>
      private const byte kTransportOverhead = 28;
      /// <summary>
      /// Length of both loss masks; ReceivedPackets indexes a mask by list position, so lists in
      /// these tests stay at 48 packets or fewer (the largest is 21).
      /// </summary>
      private const byte kMaxNumberMediaPackets = 48;
      /// <summary>
      /// Bound passed to LockedRandomizer.Next and also the divisor that turns Random() into a
      /// fraction of the maximum packet length.
      /// </summary>
      private const int RAND_MAX = 32767;
      private const int IP_PACKET_SIZE = 1500;
      /// <summary>
      /// Holds the value one past the last media sequence number built, without 16-bit wrapping;
      /// delivered FEC packets are numbered upward from here, directly after the media run.
      /// </summary>
      private int FecSequenceNumber;
      private FecContext FecContext = new FecContext();
      /// <summary>
      /// One random value per instance, written into every media header and assigned to every
      /// delivered FEC packet.
      /// </summary>
      private int SynchronizationSource = Random();
      private List<FecRawPacket> MediaPacketList = new List<FecRawPacket>();
      private List<FecRawPacket> FecPacketList = new List<FecRawPacket>();
      private List<FecReceivedPacket> ReceivedPacketList = new List<FecReceivedPacket>();
      private List<FecRecoveredPacket> RecoveredPacketList = new List<FecRecoveredPacket>();
      /// <summary>
      /// Entry i set to 1 drops the i-th packet of the matching list on delivery; 0 delivers it.
      /// </summary>
      private int[] MediaLossMask = new int[kMaxNumberMediaPackets];
      private int[] FecLossMask = new int[kMaxNumberMediaPackets];

      public FecContextTest() {}

      /// <summary>
      /// The first failed assertion throws out of RunAll, so later tests don't run.
      /// </summary>
      public static void RunAll() {
        new FecContextTest().TestFecRecoveryNoLoss();
        new FecContextTest().TestFecRecoveryWithLoss();
        new FecContextTest().TestFecRecoveryWithSeqNumGapTwoFrames();
        new FecContextTest().TestFecRecoveryWithSeqNumGapOneFrameRecovery();
        new FecContextTest().TestFecRecoveryWithSeqNumGapOneFrameNoRecovery();
        new FecContextTest().TestFecRecoveryWithFecOutOfOrder();
        new FecContextTest().TestFecRecoveryWithLoss50percRandomMask();
        new FecContextTest().TestFecRecoveryWithLoss50percBurstyMask();
        new FecContextTest().TestFecRecoveryNoLossUep();
        new FecContextTest().TestFecRecoveryWithLossUep();
        new FecContextTest().TestFecRecoveryWithLoss50percUepRandomMask();
        new FecContextTest().TestFecRecoveryNonConsecutivePackets();
        new FecContextTest().TestFecRecoveryNonConsecutivePacketsExtension();
        new FecContextTest().TestFecRecoveryNonConsecutivePacketsWrap();
      }
     
      /// <summary>
      /// With four media packets and rate 60, Generate yields a single FEC packet; with nothing
      /// lost, Decode must hand back all four media packets unchanged.
      /// </summary>
      public void TestFecRecoveryNoLoss() {
        int prot_rate = 60;

        // Construct media packets.
        FecSequenceNumber = ConstructMediaPackets(4);

        // Construct FEC packet.
        AssertIsTrue(FecContext.Generate(MediaPacketList, prot_rate, 0, false, FecMaskType.Bursty, FecPacketList));
        AssertIsTrue(1 == FecPacketList.Count);

        // Both masks must be zeroed before delivery so that only the losses marked afterwards take
        // effect.
        SetMemory(MediaLossMask, 0, MediaLossMask.Length);
        SetMemory(FecLossMask, 0, FecLossMask.Length);

        NetworkReceivedPackets();
        AssertIsTrue(FecContext.Decode(ReceivedPacketList, RecoveredPacketList));
        AssertIsTrue(IsRecoveryComplete());
      }

      /// <summary>
      /// One FEC packet repairs a single loss (M4), but the second round drops M2 and M4 together,
      /// which the mask can't repair.
      /// </summary>
      public void TestFecRecoveryWithLoss() {
        int prot_rate = 60;

        // Construct media packets.
        // 4 media packets.
        FecSequenceNumber = ConstructMediaPackets(4);

        // Construct FEC packet.
        AssertIsTrue(FecContext.Generate(MediaPacketList, prot_rate, 0, false, FecMaskType.Bursty, FecPacketList));
        AssertIsTrue(1 == FecPacketList.Count);

        // No Loss.
        SetMemory(MediaLossMask, 0, MediaLossMask.Length);
        SetMemory(FecLossMask, 0, FecLossMask.Length);

        // Loss: M4.
        MediaLossMask[3] = 1;

        NetworkReceivedPackets();
        AssertIsTrue(FecContext.Decode(ReceivedPacketList, RecoveredPacketList));
        AssertIsTrue(IsRecoveryComplete());
        // IsRecoveryComplete compares counts, so the packets recovered in the first round must be
        // cleared before the second Decode.
        FreeRecoveredPacketList();

        SetMemory(MediaLossMask, 0, MediaLossMask.Length);
        SetMemory(FecLossMask, 0, FecLossMask.Length);

        // Loss: M2, M4 -> M4 can't be recovered according to mask.
        MediaLossMask[1] = 1;
        MediaLossMask[3] = 1;

        NetworkReceivedPackets();
        AssertIsTrue(FecContext.Decode(ReceivedPacketList, RecoveredPacketList));
        AssertIsTrue(!IsRecoveryComplete());
      }

      /// <summary>
      /// Two frames: FEC is generated over a two-packet frame numbered 0 and 1, then a second
      /// three-packet frame starting at 65535 replaces it with its middle packet lost, so the FEC
      /// packet doesn't cover the loss.
      /// </summary>
      public void TestFecRecoveryWithSeqNumGapTwoFrames() {
        int prot_rate = 20;

        FecSequenceNumber = ConstructMediaPacketsSeqNum(2, 0);

        AssertIsTrue(FecContext.Generate(MediaPacketList, prot_rate, 0, false, FecMaskType.Bursty, FecPacketList));
        AssertIsTrue(1 == FecPacketList.Count);

        SetMemory(FecLossMask, 0, FecLossMask.Length);

        // FecSequenceNumber is 2 here (start 0 plus 2 packets), so the single FEC packet is
        // delivered with sequence number 2, before any media of the second frame.
        ReceivedPackets(FecPacketList, FecLossMask, true);

        // Only the media list is reset; the first frame's FEC packet stays in ReceivedPacketList
        // for the Decode below.
        MediaPacketList.Clear();

        // Numbers 65535, 65536 and 65537 are passed to the header writer, so this frame crosses
        // the 16-bit sequence limit.
        FecSequenceNumber = ConstructMediaPacketsSeqNum(3, 65535);

        AssertIsTrue(3 == MediaPacketList.Count);

        SetMemory(MediaLossMask, 0, MediaLossMask.Length);

        MediaLossMask[1] = 1;

        ReceivedPackets(MediaPacketList, MediaLossMask, false);

        AssertIsTrue(FecContext.Decode(ReceivedPacketList, RecoveredPacketList));

        // Only two packets come out of Decode while three media packets exist, because the lost
        // one can't be rebuilt from FEC built over the other frame.
        AssertIsTrue(2 == RecoveredPacketList.Count);
        AssertIsTrue(!(RecoveredPacketList.Count == MediaPacketList.Count));

        FreeRecoveredPacketList();
      }

      /// <summary>
      /// A single frame numbered 65534 to 65536 crosses the 16-bit limit; its middle packet is lost
      /// and the one FEC packet, numbered 65537, must still rebuild it.
      /// </summary>
      public void TestFecRecoveryWithSeqNumGapOneFrameRecovery() {
        int prot_rate = 20;

        FecSequenceNumber = ConstructMediaPacketsSeqNum(3, 65534);

        AssertIsTrue(FecContext.Generate(MediaPacketList, prot_rate, 0, false, FecMaskType.Bursty, FecPacketList));
        AssertIsTrue(1 == FecPacketList.Count);

        SetMemory(MediaLossMask, 0, MediaLossMask.Length);
        SetMemory(FecLossMask, 0, FecLossMask.Length);

        MediaLossMask[1] = 1;

        ReceivedPackets(MediaPacketList, MediaLossMask, false);

        ReceivedPackets(FecPacketList, FecLossMask, true);

        AssertIsTrue(FecContext.Decode(ReceivedPacketList, RecoveredPacketList));

        AssertIsTrue(3 == RecoveredPacketList.Count);
        AssertIsTrue(IsRecoveryComplete());

        FreeRecoveredPacketList();
      }

      /// <summary>
      /// Rate 200 gives two FEC packets for three media packets; the run starts at 65532, so media
      /// use 65532 to 65534 and the FEC packets get 65535 and 65536, placing the wrap between them.
      /// </summary>
      public void TestFecRecoveryWithSeqNumGapOneFrameNoRecovery() {
        int prot_rate = 200;

        FecSequenceNumber = ConstructMediaPacketsSeqNum(3, 65532);

        AssertIsTrue(FecContext.Generate(MediaPacketList, prot_rate, 0, false, FecMaskType.Bursty, FecPacketList));
        AssertIsTrue(2 == FecPacketList.Count);

        SetMemory(MediaLossMask, 0, MediaLossMask.Length);
        SetMemory(FecLossMask, 0, FecLossMask.Length);

        // Loss of two consecutive media packets will cause loss of decoding.
        MediaLossMask[1] = 1;
        MediaLossMask[2] = 1;

        ReceivedPackets(MediaPacketList, MediaLossMask, false);

        ReceivedPackets(FecPacketList, FecLossMask, true);

        // Should recover 2 media packets.
        AssertIsTrue(FecContext.Decode(ReceivedPacketList, RecoveredPacketList));

        // Two recovered packets from three media means one lost packet stays missing.
        AssertIsTrue(2 == RecoveredPacketList.Count);
        AssertIsTrue(!(RecoveredPacketList.Count == MediaPacketList.Count));
        AssertIsTrue(!IsRecoveryComplete());

        FreeRecoveredPacketList();
      }

      /// <summary>
      /// Delivers the FEC packet before the media packets; Decode must still rebuild the lost M2
      /// and return all three in media order.
      /// </summary>
      public void TestFecRecoveryWithFecOutOfOrder() {
        int prot_rate = 20;

        FecSequenceNumber = ConstructMediaPacketsSeqNum(3, 0);

        AssertIsTrue(FecContext.Generate(MediaPacketList, prot_rate, 0, false, FecMaskType.Bursty, FecPacketList));
        AssertIsTrue(1 == FecPacketList.Count);

        SetMemory(MediaLossMask, 0, MediaLossMask.Length);
        SetMemory(FecLossMask, 0, FecLossMask.Length);

        MediaLossMask[1] = 1;

        ReceivedPackets(FecPacketList, FecLossMask, true);

        ReceivedPackets(MediaPacketList, MediaLossMask, false);

        AssertIsTrue(FecContext.Decode(ReceivedPacketList, RecoveredPacketList));

        AssertIsTrue(3 == RecoveredPacketList.Count);
        AssertIsTrue(IsRecoveryComplete());

        FreeRecoveredPacketList();
      }

      /// <summary>
      /// Rate 255 with the random mask gives four FEC packets for four media packets; losing F1 and
      /// three media packets is repaired, while losing all four media packets is not.
      /// </summary>
      public void TestFecRecoveryWithLoss50percRandomMask() {
        // Construct media packets.
        // 4 media packets.
        FecSequenceNumber = ConstructMediaPackets(4);

        // Construct FEC packet.
        AssertIsTrue(FecContext.Generate(MediaPacketList, 255, 0, false, FecMaskType.Random, FecPacketList));
        // Four FEC packets for four media packets at rate 255.
        AssertIsTrue(4 == FecPacketList.Count);

        SetMemory(MediaLossMask, 0, MediaLossMask.Length);
        SetMemory(FecLossMask, 0, FecLossMask.Length);

        // Loss: F1, M1, M3, M4.
        FecLossMask[0] = 1;
        MediaLossMask[0] = 1;
        MediaLossMask[2] = 1;
        MediaLossMask[3] = 1;

        NetworkReceivedPackets();
        AssertIsTrue(FecContext.Decode(ReceivedPacketList, RecoveredPacketList));
        AssertIsTrue(IsRecoveryComplete());
        FreeRecoveredPacketList();

        SetMemory(MediaLossMask, 0, MediaLossMask.Length);
        SetMemory(FecLossMask, 0, FecLossMask.Length);

        // Loss: M1, M2, M3, M4.
        MediaLossMask[0] = 1;
        MediaLossMask[1] = 1;
        MediaLossMask[2] = 1;
        MediaLossMask[3] = 1;

        NetworkReceivedPackets();
        AssertIsTrue(FecContext.Decode(ReceivedPacketList, RecoveredPacketList));
        AssertIsTrue(!IsRecoveryComplete());
      }

      /// <summary>
      /// Same rate as the random-mask test but with the bursty mask, which repairs the loss of all
      /// four media packets and of F1 plus M2 to M4, yet not of F1, F4, M1 and M4.
      /// </summary>
      public void TestFecRecoveryWithLoss50percBurstyMask() {
        // Construct media packets.
        // 4 media packets.
        FecSequenceNumber = ConstructMediaPackets(4);

        // Construct FEC packet.

        AssertIsTrue(FecContext.Generate(MediaPacketList, 255, 0, false, FecMaskType.Bursty, FecPacketList));
        AssertIsTrue(4 == FecPacketList.Count);

        SetMemory(MediaLossMask, 0, MediaLossMask.Length);
        SetMemory(FecLossMask, 0, FecLossMask.Length);

        // Loss: M1, M2, M3, M4.
        MediaLossMask[0] = 1;
        MediaLossMask[1] = 1;
        MediaLossMask[2] = 1;
        MediaLossMask[3] = 1;

        NetworkReceivedPackets();
        AssertIsTrue(FecContext.Decode(ReceivedPacketList, RecoveredPacketList));
        AssertIsTrue(IsRecoveryComplete());
        FreeRecoveredPacketList();

        SetMemory(MediaLossMask, 0, MediaLossMask.Length);
        SetMemory(FecLossMask, 0, FecLossMask.Length);

        // Loss: F1, M2, M3, M4.
        FecLossMask[0] = 1;
        MediaLossMask[1] = 1;
        MediaLossMask[2] = 1;
        MediaLossMask[3] = 1;

        NetworkReceivedPackets();
        AssertIsTrue(FecContext.Decode(ReceivedPacketList, RecoveredPacketList));
        AssertIsTrue(IsRecoveryComplete());
        FreeRecoveredPacketList();

        SetMemory(MediaLossMask, 0, MediaLossMask.Length);
        SetMemory(FecLossMask, 0, FecLossMask.Length);

        // Loss: F1, F4, M1, M4
        FecLossMask[0] = 1;
        FecLossMask[3] = 1;
        MediaLossMask[0] = 1;
        MediaLossMask[3] = 1;

        NetworkReceivedPackets();
        AssertIsTrue(FecContext.Decode(ReceivedPacketList, RecoveredPacketList));
        AssertIsTrue(!IsRecoveryComplete());
      }

      /// <summary>
      /// Repeats the no-loss case with 2 and true as the third and fourth Generate arguments; the
      /// outcome must match the equal-protection test.
      /// </summary>
      public void TestFecRecoveryNoLossUep() {
        // Construct media packets.
        // 4 media packets.
        FecSequenceNumber = ConstructMediaPackets(4);

        // Construct FEC packet.
        AssertIsTrue(FecContext.Generate(MediaPacketList, 60, 2, true, FecMaskType.Bursty, FecPacketList));
        AssertIsTrue(1 == FecPacketList.Count);

        SetMemory(MediaLossMask, 0, MediaLossMask.Length);
        SetMemory(FecLossMask, 0, FecLossMask.Length);

        NetworkReceivedPackets();
        AssertIsTrue(FecContext.Decode(ReceivedPacketList, RecoveredPacketList));
        AssertIsTrue(IsRecoveryComplete());
      }

      /// <summary>
      /// Repeats the single-loss and double-loss rounds with 2 and true as the third and fourth
      /// Generate arguments, expecting the same outcomes as without them.
      /// </summary>
      public void TestFecRecoveryWithLossUep() {
        // Construct media packets.
        // 4 media packets.
        FecSequenceNumber = ConstructMediaPackets(4);

        // Construct FEC packet.
        AssertIsTrue(FecContext.Generate(MediaPacketList, 60, 2, true, FecMaskType.Bursty, FecPacketList));
        AssertIsTrue(1 == FecPacketList.Count);

        SetMemory(MediaLossMask, 0, MediaLossMask.Length);
        SetMemory(FecLossMask, 0, FecLossMask.Length);

        // Loss: M4.
        MediaLossMask[3] = 1;

        NetworkReceivedPackets();
        AssertIsTrue(FecContext.Decode(ReceivedPacketList, RecoveredPacketList));
        AssertIsTrue(IsRecoveryComplete());
        FreeRecoveredPacketList();

        SetMemory(MediaLossMask, 0, MediaLossMask.Length);
        SetMemory(FecLossMask, 0, FecLossMask.Length);

        // Loss: M2, M4 -> M4 can't be recovered according to mask.
        MediaLossMask[1] = 1;
        MediaLossMask[3] = 1;

        NetworkReceivedPackets();
        AssertIsTrue(FecContext.Decode(ReceivedPacketList, RecoveredPacketList));
        AssertIsTrue(!IsRecoveryComplete());
      }

      /// <summary>
      /// Random mask at rate 255 with 1 and true as the third and fourth Generate arguments; F2
      /// plus three media losses are repaired, F3 plus all four media losses are not.
      /// </summary>
      public void TestFecRecoveryWithLoss50percUepRandomMask() {
        // Construct media packets.
        // 4 media packets.
        FecSequenceNumber = ConstructMediaPackets(4);

        // Construct FEC packet.
        AssertIsTrue(FecContext.Generate(MediaPacketList, 255, 1, true, FecMaskType.Random, FecPacketList));
        AssertIsTrue(4 == FecPacketList.Count);

        SetMemory(MediaLossMask, 0, MediaLossMask.Length);
        SetMemory(FecLossMask, 0, FecLossMask.Length);

        // Loss: F2, M1, M3, M4.
        FecLossMask[1] = 1;
        MediaLossMask[0] = 1;
        MediaLossMask[2] = 1;
        MediaLossMask[3] = 1;

        NetworkReceivedPackets();
        AssertIsTrue(FecContext.Decode(ReceivedPacketList, RecoveredPacketList));
        AssertIsTrue(IsRecoveryComplete());
        FreeRecoveredPacketList();

        SetMemory(MediaLossMask, 0, MediaLossMask.Length);
        SetMemory(FecLossMask, 0, FecLossMask.Length);

        // Loss: F3, M1, M2, M3, M4.
        FecLossMask[2] = 1;
        MediaLossMask[0] = 1;
        MediaLossMask[1] = 1;
        MediaLossMask[2] = 1;
        MediaLossMask[3] = 1;

        NetworkReceivedPackets();
        AssertIsTrue(FecContext.Decode(ReceivedPacketList, RecoveredPacketList));
        AssertIsTrue(!IsRecoveryComplete());
      }

      /// <summary>
      /// FEC covers only a subset of the media stream, while delivery and comparison use the full
      /// five-packet list.
      /// </summary>
      public void TestFecRecoveryNonConsecutivePackets() {
        int prot_rate = 60;

        // Construct media packets.
        FecSequenceNumber = ConstructMediaPackets(5);

        // Every second media packet is not protected in this example.
        List<FecRawPacket> protected_list = new List<FecRawPacket>();

        // Even positions (M1, M3, M5) are the packets protected. Odd positions are left unprotected.
        int temp = 0;
        int media_packet_index = 0;
        // temp and media_packet_index move in step, so temp % 2 == 0 picks indices 0, 2 and 4.
        while (media_packet_index != MediaPacketList.Count) {
          if (temp % 2 == 0) {
            protected_list.Add(MediaPacketList[media_packet_index]);
          }
          //forward the media_packet_index
          media_packet_index++;
          temp++;
        }

        // Construct bitmask for the protection.
        AssertIsTrue(FecContext.Generate(protected_list, prot_rate, 0, false, FecMaskType.Bursty, FecPacketList));
        // Only one FEC packet.
        AssertIsTrue(1 == FecPacketList.Count);

        // FEC numbering still follows the full five-packet run, because FecSequenceNumber came
        // from constructing all five.
        SetMemory(MediaLossMask, 0, MediaLossMask.Length);
        SetMemory(FecLossMask, 0, FecLossMask.Length);

        // Loss: M3 -> Protected: recovery complete
        MediaLossMask[2] = 1;

        NetworkReceivedPackets();
        AssertIsTrue(FecContext.Decode(ReceivedPacketList, RecoveredPacketList));
        AssertIsTrue(IsRecoveryComplete());
        FreeRecoveredPacketList();

        SetMemory(MediaLossMask, 0, MediaLossMask.Length);
        SetMemory(FecLossMask, 0, FecLossMask.Length);

        // Loss: M2 -> Not protected: recovery not complete
        MediaLossMask[1] = 1;

        NetworkReceivedPackets();
        AssertIsTrue(FecContext.Decode(ReceivedPacketList, RecoveredPacketList));
        AssertIsTrue(!IsRecoveryComplete());
        FreeRecoveredPacketList();

        SetMemory(MediaLossMask, 0, MediaLossMask.Length);
        SetMemory(FecLossMask, 0, FecLossMask.Length);

        // Loss: M1, M3 -> Recovery not complete
        MediaLossMask[0] = 1;
        MediaLossMask[2] = 1;

        NetworkReceivedPackets();
        AssertIsTrue(FecContext.Decode(ReceivedPacketList, RecoveredPacketList));
        AssertIsTrue(!IsRecoveryComplete());
      }

      /// <summary>
      /// 21 media packets, of which indices 0, 2, ..., 20 (eleven packets) are protected at rate
      /// 127.
      /// </summary>
      public void TestFecRecoveryNonConsecutivePacketsExtension() {
        int prot_rate = 127;
        // Construct media packets.
        FecSequenceNumber = ConstructMediaPackets(21);

        // Every second media packet is not protected in this example.
        List<FecRawPacket> protected_list = new List<FecRawPacket>();

        int temp = 0;
        int media_packet_index = 0;
        while (media_packet_index != MediaPacketList.Count) {
          if (temp % 2 == 0) {
            protected_list.Add(MediaPacketList[media_packet_index]);
          }
          //forward the media_packet_index
          media_packet_index++;
          temp++;
        }

        // Construct bitmask for the protection.
        AssertIsTrue(FecContext.Generate(protected_list, prot_rate, 0, false, FecMaskType.Bursty, FecPacketList));
        // 5 FEC packets. (Non consecutive protection extension adds one packet.)
        AssertIsTrue(5 == FecPacketList.Count);

        SetMemory(MediaLossMask, 0, MediaLossMask.Length);
        SetMemory(FecLossMask, 0, FecLossMask.Length);

        // Loss: M21 -> Protected: recovery complete
        MediaLossMask[20] = 1;

        NetworkReceivedPackets();
        AssertIsTrue(FecContext.Decode(ReceivedPacketList, RecoveredPacketList));
        AssertIsTrue(IsRecoveryComplete());
        FreeRecoveredPacketList();

        SetMemory(MediaLossMask, 0, MediaLossMask.Length);
        SetMemory(FecLossMask, 0, FecLossMask.Length);

        // Loss: M20 -> Not protected: recovery not complete.
        MediaLossMask[19] = 1;


        NetworkReceivedPackets();
        AssertIsTrue(FecContext.Decode(ReceivedPacketList, RecoveredPacketList));
        AssertIsTrue(!IsRecoveryComplete());
        FreeRecoveredPacketList();

        SetMemory(MediaLossMask, 0, MediaLossMask.Length);
        SetMemory(FecLossMask, 0, FecLossMask.Length);

        // Loss: M11, M13, M15, M17, M19, M21 -> Recovery not complete.
        MediaLossMask[10] = 1;
        MediaLossMask[12] = 1;
        MediaLossMask[14] = 1;
        MediaLossMask[16] = 1;
        MediaLossMask[18] = 1;
        MediaLossMask[20] = 1;

        NetworkReceivedPackets();
        AssertIsTrue(FecContext.Decode(ReceivedPacketList, RecoveredPacketList));
        AssertIsTrue(!IsRecoveryComplete());
      }

      /// <summary>
      /// Same protection pattern as the extension test, but numbering starts at 65530, so indices 0
      /// to 5 use 65530 to 65535 and index 6 onward runs past 65535 inside the protected set.
      /// </summary>
      public void TestFecRecoveryNonConsecutivePacketsWrap() {
        int prot_rate = 127;

        // Construct media packets.
        // Sequence number wrap in the protected stream.
        FecSequenceNumber = ConstructMediaPacketsSeqNum(21, 65530);

        // Every second media packet is not protected in this example.
        List<FecRawPacket> protected_list = new List<FecRawPacket>();

        int temp = 0;
        int media_packet_index = 0;
        while (media_packet_index != MediaPacketList.Count) {
          if (temp % 2 == 0) {
            protected_list.Add(MediaPacketList[media_packet_index]);
          }
          //forward the media_packet_index
          media_packet_index++;
          temp++;
        }

        // Construct bitmask for the protection.
        AssertIsTrue(FecContext.Generate(protected_list, prot_rate, 0, false, FecMaskType.Bursty, FecPacketList));
        // 5 FEC packets. (Non consecutive protection extension adds one packet.)
        AssertIsTrue(5 == FecPacketList.Count);

        SetMemory(MediaLossMask, 0, MediaLossMask.Length);
        SetMemory(FecLossMask, 0, FecLossMask.Length);

        // Loss: M21 -> Protected: recovery complete
        MediaLossMask[20] = 1;

        NetworkReceivedPackets();
        AssertIsTrue(FecContext.Decode(ReceivedPacketList, RecoveredPacketList));
        AssertIsTrue(IsRecoveryComplete());
        FreeRecoveredPacketList();

        SetMemory(MediaLossMask, 0, MediaLossMask.Length);
        SetMemory(FecLossMask, 0, FecLossMask.Length);

        // Loss: M20 -> Not protected: recovery not complete.
        MediaLossMask[19] = 1;

        NetworkReceivedPackets();
        AssertIsTrue(FecContext.Decode(ReceivedPacketList, RecoveredPacketList));
        AssertIsTrue(!IsRecoveryComplete());
        FreeRecoveredPacketList();

        SetMemory(MediaLossMask, 0, MediaLossMask.Length);
        SetMemory(FecLossMask, 0, FecLossMask.Length);

        // Loss: M11, M13, M15, M17, M19, M21 -> Recovery not complete.
        MediaLossMask[10] = 1;
        MediaLossMask[12] = 1;
        MediaLossMask[14] = 1;
        MediaLossMask[16] = 1;
        MediaLossMask[18] = 1;
        MediaLossMask[20] = 1;

        NetworkReceivedPackets();
        AssertIsTrue(FecContext.Decode(ReceivedPacketList, RecoveredPacketList));
        AssertIsTrue(!IsRecoveryComplete());
      }

      /// <summary>
      /// Only the recovered list is cleared; ReceivedPacketList keeps what earlier rounds
      /// delivered.
      /// </summary>
      private void FreeRecoveredPacketList() { RecoveredPacketList.Clear(); }

      /// <summary>
      /// Succeeds only when Decode returned exactly as many packets as were built and the i-th
      /// recovered packet equals the i-th media packet in length and bytes, so Decode's output must
      /// follow media order.
      /// </summary>
      private bool IsRecoveryComplete() {
        // We don't receive FEC packets in decode so that should match.
        if (MediaPacketList.Count != RecoveredPacketList.Count) {
          return false;
        }

        FecRawPacket media_packet;
        FecRecoveredPacket recovered_packet;

        bool all_equal = true;

        int media_packet_index = 0;
        int recovered_packet_list_index = 0;
        // All media packets should match.
        while (media_packet_index != MediaPacketList.Count) {
          if (recovered_packet_list_index == RecoveredPacketList.Count) {
            return false; // Media packets expected but not available.
          }

          media_packet = MediaPacketList[media_packet_index];
          recovered_packet = RecoveredPacketList[recovered_packet_list_index];

          if (recovered_packet.Raw.Length != media_packet.Length) {
            return false;
          }

          // A nonzero result means some byte within the media packet's length differs.
          if (CompareMemory(recovered_packet.Raw.Data, media_packet.Data, media_packet.Length) != 0) { // See if the content matches.
            return false;
          }

          //incrementing the media packet index and check next packet
          media_packet_index++;
          recovered_packet_list_index++;
        }
        return all_equal;
      }

      /// <summary>
      /// Media are delivered before FEC; tests that need another order or a partial delivery call
      /// ReceivedPackets directly.
      /// </summary>
      private void NetworkReceivedPackets() {
        ReceivedPackets(MediaPacketList, MediaLossMask, false);
        ReceivedPackets(FecPacketList, FecLossMask, true);
      }

      /// <summary>
      /// Appends a fresh FecReceivedPacket holding a byte copy of each packet whose mask entry is
      /// 0; mask index and list index advance together, so mask[i] always refers to packet_list[i].
      /// </summary>
      private void ReceivedPackets(List<FecRawPacket> packet_list, int[] loss_mask, bool is_fec) {
        FecRawPacket packet;
        FecReceivedPacket received_packet;

        // FEC sequence numbers start from FecSequenceNumber and grow by one per FEC list position,
        // lost or not.
        int seq_num = FecSequenceNumber;
        int loss_index = 0;

        int packet_index = 0;
        while (packet_index != packet_list.Count) {
          packet = packet_list[packet_index];

          if (loss_mask[loss_index] == 0) { // No loss.
            received_packet = new FecReceivedPacket();
            received_packet.Raw = new FecRawPacket();

            ReceivedPacketList.Add(received_packet);

            received_packet.Raw.Length = packet.Length;
            CopyMemory(received_packet.Raw.Data, packet.Data, packet.Length);

            received_packet.IsFec = is_fec;

            if (!is_fec) {
              // Media packets take their sequence number from header bytes 2 and 3, where
              // construction wrote it.
              received_packet.SequenceNumber = NetworkBuffer.ReadData16(packet.Data, 2);
            }
            else {
              received_packet.SequenceNumber = seq_num;
              // FEC packets have no header built here, so their number and source are set directly
              // on the received entry.
              received_packet.SynchronizationSource = SynchronizationSource;
            }
          }
          loss_index++;
          packet_index++;
          // The counter also advances for a dropped FEC packet, leaving a gap: with a start of 100
          // and F1 lost, F2 is delivered as 101.
          if (is_fec) {
            seq_num++;

          }
        }
      }

      /// <summary>
      /// Appends num_media_packets packets to MediaPacketList with consecutive sequence numbers,
      /// one shared random timestamp, the instance source value, random length and random payload,
      /// and returns start plus count without wrapping, e.g. start 65534 and 3 packets returns
      /// 65537.
      /// </summary>
      private int ConstructMediaPacketsSeqNum(int num_media_packets, int start_seq_num) {
        AssertIsTrue(num_media_packets > 0);

        FecRawPacket packet = null;
        int seq_num = start_seq_num;
        int time_stamp = Random();

        for (int i = 0; i < num_media_packets; ++i) {
          packet = new FecRawPacket();
          MediaPacketList.Add(packet);

          // Length is Random() / 32767 times the room left after both overheads and
          // FecContext.PacketOverhead, truncated; a draw of 0 gives 0, which the next check raises
          // to 12.
          packet.Length = (int)((Random() / (float)RAND_MAX) * (IP_PACKET_SIZE - kRtpHeaderSize - kTransportOverhead - FecContext.PacketOverhead));
          if (packet.Length < kRtpHeaderSize) {
            packet.Length = kRtpHeaderSize;
          }

          // Generate random values for the first 2 bytes
          packet.Data[0] = (byte)(Random() % 256);
          packet.Data[1] = (byte)(Random() % 256);

          // Set the RTP version to 2.
          packet.Data[0] |= 0x80;
          packet.Data[0] &= 0xbf;

          // Clear the M bit.
          packet.Data[1] &= 0x7f;

          // Header layout: sequence number at offset 2, timestamp at 4, source value at 8.
          NetworkBuffer.WriteData16(seq_num, packet.Data, 2);
          NetworkBuffer.WriteData32(time_stamp, packet.Data, 4);
          NetworkBuffer.WriteData32(SynchronizationSource, packet.Data, 8);

          //now set the payload (after 12)
          for (int j = kRtpHeaderSize; j < packet.Length; ++j) {
            packet.Data[j] = (byte)(Random() % 256);
          }
          ++seq_num;
        }

        // Holds after the num_media_packets > 0 check, so the marker goes on the last packet
        // built.
        AssertIsTrue(packet != null);
        // Marker bit set indicates last packet of a frame.
        packet.Data[1] |= 0x80;

        return seq_num;
      }

      private int ConstructMediaPackets(int num_media_packets) {
        // Starts the run at a random sequence number from Random().
        return ConstructMediaPacketsSeqNum(num_media_packets, Random());
      }

      #region Memory Helpers

      private static void CopyMemory(byte[] destination, byte[] source, int num) {
        CopyMemory(destination, 0, source, 0, num);
      }

      /// <summary>
      /// Arguments are passed to BitAssistant.Copy in source-first order, the reverse of this
      /// helper's destination-first signature.
      /// </summary>
      private static void CopyMemory(byte[] destination, int destination_offset, byte[] source, int source_offset, int num) {
        BitAssistant.Copy(source, source_offset, destination, destination_offset, num);
      }

      private static void SetMemory(int[] ptr, int value, int num) {
        SetMemory(ptr, 0, value, num);
      }

      /// <summary>
      /// Writes value into num entries starting at ptr_offset; num must not reach past the end of
      /// the array.
      /// </summary>
      private static void SetMemory(int[] ptr, int ptr_offset, int value, int num) {
        for (int i = ptr_offset; i < (ptr_offset + num); ++i) {
          ptr[i] = value;
        }
      }

      private static int CompareMemory(byte[] ptr1, byte[] ptr2, int num) {
        return CompareMemory(ptr1, 0, ptr2, 0, num);
      }

      /// <summary>
      /// Returns -1 or 1 at the first differing byte, comparing bytes as unsigned, and 0 when the
      /// first num bytes all match.
      /// </summary>
      private static int CompareMemory(byte[] ptr1, int ptr1_offset, byte[] ptr2, int ptr2_offset, int num) {
        for (int i = 0; i < num; ++i) {
          byte value1 = ptr1[ptr1_offset + i];
          byte value2 = ptr2[ptr2_offset + i];
          if (value1 < value2) {
            return -1;
          }
          else if (value1 > value2) {
            return 1;
          }
        }
        return 0;
      }

      #endregion Memory Helpers

      /// <summary>
      /// Source of every random value here: source values, timestamps, lengths, sequence starts and
      /// bytes (taken modulo 256).
      /// </summary>
      private static int Random() {
        return LockedRandomizer.Next(RAND_MAX);
      }

      /// <summary>
      /// Throws a plain Exception so that a failed check ends the current test and RunAll.
      /// </summary>
      private static void AssertIsTrue(bool condition) {
        if (!condition) {
          throw new Exception("Assertion failed.");
        }
      }
    }
}
