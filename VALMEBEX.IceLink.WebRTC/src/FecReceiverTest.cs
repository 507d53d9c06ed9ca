/*
 * Drives an FEC receiver through loss-and-recovery cases and checks what it hands back. Each test
 * builds media frames with one shared FrameGenerator, has the FecContext produce FEC packets over
 * them, then feeds chosen media and FEC packets to the FecReceiver wrapped as RED packets, calling
 * ProcessReceivedFec after each insert. Packets the receiver delivers arrive through
 * RtpDataCallback into callbackPackets. VerifyReconstructedMediaPacket checks that list and then
 * empties it, so each check sees only deliveries since the previous one. The generator hands out
 * sequence numbers in order to media and FEC packets alike, so the order of GenerateFrame and
 * BuildAndAddRedFecPacket calls fixes every packet's sequence number.
 */
using System;
using System.Collections.Generic;


using VALMEBEX;
using VALMEBEX.IceLink;

namespace VALMEBEX.IceLink.WebRTC
{
#pragma warning disable
    /// <summary>
    /// 
    /// </summary>
    public class FecReceiverTest
    {
        private const byte kRtpMarkerBitMask = 0x80;
        private const int kVp8PayloadType = 120;
        private const int kRedPayloadType = 97;
        private const int kFecPayloadType = 96;

        // Enums copied from MediaFile in common_types.h.
        private const int kFrameEmpty = 0;
        private const int kAudioFrameSpeech = 1;
        private const int kAudioFrameCN = 2;
        private const int kVideoFrameKey = 3;  // independent frame
        private const int kVideoFrameDelta = 4;  // depends on the previous frame

        /// <summary>
        /// Encoder side; here it only produces FEC packets from the generated media packets.
        /// </summary>
        private FecContext fec_;
        private FecReceiver receiver_fec_;
        /// <summary>
        /// Packets delivered by the receiver since the last VerifyReconstructedMediaPacket call, in
        /// delivery order.
        /// </summary>
        private List<FecRawPacket> callbackPackets = new List<FecRawPacket>();
        /// <summary>
        /// Shared by all frames of one test instance, so sequence numbers and timestamps keep
        /// counting up across GenerateFrame calls and into the FEC packets built afterwards.
        /// </summary>
        private FrameGenerator generator_ = null;

        public FecReceiverTest() : base()
        {
            fec_ = new FecContext();
            // Routes every delivery into callbackPackets; the recovered flag the callback receives
            // is not recorded, so tests can check only count and content.
            receiver_fec_ = new FecReceiver(RtpDataCallback);

            generator_ = new FrameGenerator();
        }

        // Callback for the RtpReceiver object.
        private void RtpDataCallback(FecRawPacket packet, bool recovered)
        {
            callbackPackets.Add(packet);
        }
        /// <summary>
        /// Turns a requested FEC packet count into the protection factor on a 0 to 255 scale that
        /// Generate takes, then requires exactly that many FEC packets back.
        /// </summary>
        private void GenerateFEC(List<FecRawPacket> media_packets,
                         List<FecRawPacket> fec_packets,
                         int num_fec_packets)
        {
            int num_media_packets = media_packets.Count;

            // Integer division: 1 FEC over 2 media gives 1*255/2 = 127, 2 over 2 gives 255, and 1
            // over 48 gives 5; an empty media list would throw DivideByZeroException.
            int new_fec_packets = num_fec_packets * 255 / num_media_packets;

            // Generate must report success; its FEC packets are appended to fec_packets.
            AssertIsTrue(fec_.Generate(media_packets, new_fec_packets, 0, false,
                               FecMaskType.Bursty, fec_packets));

            AssertIsTrue(num_fec_packets == fec_packets.Count);
        }
        /// <summary>
        /// Appends the packets of one new frame to both lists; the same object goes into each list,
        /// since FecRtpPacket derives from FecRawPacket.
        /// </summary>
        private void GenerateFrame(int num_media_packets,
                           int frame_offset,
                           List<FecRtpPacket> media_rtp_packets,
                           List<FecRawPacket> media_packets)
        {
            // Advances the timestamp and sets the packet countdown, so only the last packet of
            // this frame gets the marker bit.
            generator_.NewFrame(num_media_packets);

            int i;
            for (i = 0; i < num_media_packets; ++i)
            {
                // NextPacket writes HeaderLength + 10 payload bytes counting up from frame_offset
                // + i, so each packet is 2 * HeaderLength + 10 bytes long and takes the
                // generator's next sequence number.
                media_rtp_packets.Add(generator_.NextPacket(frame_offset + i,
                                   RTPPacket.HeaderLength + 10));  // Low restriction.
                media_packets.Add(media_rtp_packets[media_rtp_packets.Count - 1]);
            }
        }

        /// <summary>
        /// Asserts that exactly `times` packets were delivered since the last check; with a
        /// non-null packet every delivery must match its bytes and length, with null only the count
        /// is checked.
        /// </summary>
        private void VerifyReconstructedMediaPacket(FecRtpPacket packet,
                                            int times)
        {
            AssertIsTrue(times == callbackPackets.Count);
            int i;
            for (i = 0; i < times; ++i)
            {
                if (packet != null)
                {
                    AssertIsTrue(BitAssistant.SequencesAreEqual(packet.Data, callbackPackets[i].Data));
                    AssertIsTrue(packet.Length == callbackPackets[i].Length);
                }
            }
            // Clearing here keeps each check independent of earlier deliveries.
            callbackPackets.Clear();
        }

        /// <summary>
        /// Wraps a media packet in RED, with its own payload type in the one-byte RED header, and
        /// feeds it in under its existing sequence number; no new sequence number is taken from the
        /// generator.
        /// </summary>
        private void BuildAndAddRedMediaPacket(FecRtpPacket packet)
        {
            FecRtpPacket red_packet = generator_.BuildMediaRedPacket(packet);
            // The receiver must accept the packet; a false return fails the test.
            AssertIsTrue(receiver_fec_.AddReceivedRedPacket(
                    red_packet.RtpHeaderLength,
                    FrameGenerator.GetRtpSequenceNumber(red_packet.Data),
                    red_packet.Data,
                    red_packet.Length,
                    kFecPayloadType));
        }
        /// <summary>
        /// Unlike the media path, BuildFecRedPacket calls NextPacket, so each FEC packet takes the
        /// next sequence number after all packets generated so far.
        /// </summary>
        private void BuildAndAddRedFecPacket(FecRawPacket packet)
        {
            FecRtpPacket red_packet = generator_.BuildFecRedPacket(packet);
            AssertIsTrue(receiver_fec_.AddReceivedRedPacket(
                    red_packet.RtpHeaderLength,
                    FrameGenerator.GetRtpSequenceNumber(red_packet.Data),
                    red_packet.Data,
                    red_packet.Length,
                    kFecPayloadType));
        }
        /// <summary>
        /// Empties the list from the front one entry at a time; the packet objects stay reachable
        /// through the matching FecRtpPacket list.
        /// </summary>
        private void DeletePackets(List<FecRawPacket> packets)
        {
            while (packets.Count != 0)
            {
                packets.RemoveAt(0);
            }
        }

        /// <summary>
        /// A fresh instance per test gives each test its own receiver, FEC context, generator
        /// counters and callback list, so no state carries over; the first failing assertion throws
        /// and stops the run.
        /// </summary>
        public static void RunAll()
        {
            new FecReceiverTest().TestTwoMediaOneFec();
            new FecReceiverTest().TestTwoMediaTwoFec();
            new FecReceiverTest().TestTwoFramesOneFec();
            new FecReceiverTest().TestOneCompleteOneUnrecoverableFrame();
            new FecReceiverTest().TestMaxFramesOneFec();
            new FecReceiverTest().TestTooManyFrames();
            new FecReceiverTest().TestPacketNotDroppedTooEarly();
            new FecReceiverTest().TestPacketDroppedWhenTooOld();
            new FecReceiverTest().TestOldFecPacketDropped();
        }

        /// <summary>
        /// One frame of two packets, sequence numbers 0 and 1, with one FEC packet; packet 1 is
        /// never inserted and must come back once the FEC packet arrives.
        /// </summary>
        public void TestTwoMediaOneFec()
        {
            List<FecRtpPacket> media_rtp_packets = new List<FecRtpPacket>();
            List<FecRawPacket> media_packets = new List<FecRawPacket>();
            GenerateFrame(2, 0, media_rtp_packets, media_packets);
            List<FecRawPacket> fec_packets = new List<FecRawPacket>();

            int num_fec_packets = 1;

            GenerateFEC(media_packets, fec_packets, num_fec_packets);
            int vm_out_index = 0;
            int vf_in_index = 0;
            int vf_out_index = 0;

            BuildAndAddRedMediaPacket(media_rtp_packets[vf_in_index]);     // First media packet.

            AssertIsTrue(receiver_fec_.ProcessReceivedFec());
            VerifyReconstructedMediaPacket(media_rtp_packets[vm_out_index], 1);

            // Insert FEC packet.
            BuildAndAddRedFecPacket(fec_packets[vf_out_index]);        // Take first input packet.
            // The expected delivery is now the missing second media packet, rebuilt from the FEC
            // packet.
            ++vm_out_index;

            AssertIsTrue(receiver_fec_.ProcessReceivedFec());
            VerifyReconstructedMediaPacket(media_rtp_packets[vm_out_index], 1);
            // Recovered one packet and one fec packet.
            AssertIsTrue(2 == receiver_fec_.NumPackets);
            AssertIsTrue(1 == receiver_fec_.NumFecPackets);
            AssertIsTrue(1 == receiver_fec_.NumRecoveredPackets);

            DeletePackets(media_packets);
        }

        /// <summary>
        /// No media packet is inserted at all; each of the two FEC packets must yield one media
        /// packet, first index 0, then index 1.
        /// </summary>
        public void TestTwoMediaTwoFec()
        {
            List<FecRtpPacket> media_rtp_packets = new List<FecRtpPacket>();
            List<FecRawPacket> media_packets = new List<FecRawPacket>();
            GenerateFrame(2, 0, media_rtp_packets, media_packets);
            List<FecRawPacket> fec_packets = new List<FecRawPacket>();
            int num_fec_packets = 2;

            GenerateFEC(media_packets, fec_packets, num_fec_packets);
            int vm_out_index = 0;
            int vf_out_index = 0;

            // Have both FEC packets.
            // Insert first FEC packet.
            BuildAndAddRedFecPacket(fec_packets[vf_out_index]);     // Take first input packet.
            ++vf_out_index;
            AssertIsTrue(receiver_fec_.ProcessReceivedFec());
            VerifyReconstructedMediaPacket(media_rtp_packets[vm_out_index], 1);

            // Insert next FEC packet.
            BuildAndAddRedFecPacket(fec_packets[vf_out_index]);
            ++vm_out_index;
            AssertIsTrue(receiver_fec_.ProcessReceivedFec());
            VerifyReconstructedMediaPacket(media_rtp_packets[vm_out_index], 1);

            DeletePackets(media_packets);
        }


        // Make sure that two generated frames which fit in the same FEC group
        // are still decodable.
        public void TestTwoFramesOneFec()
        {
            List<FecRtpPacket> media_rtp_packets = new List<FecRtpPacket>();
            List<FecRawPacket> media_packets = new List<FecRawPacket>();

            // Two single-packet frames, each with the marker bit set, sequence numbers 0 and 1,
            // both covered by one FEC packet; the second is obtained only through recovery.
            GenerateFrame(1, 0, media_rtp_packets, media_packets);
            GenerateFrame(1, 1, media_rtp_packets, media_packets);
            List<FecRawPacket> fec_packets = new List<FecRawPacket>();

            int num_fec_packets = 1;
            GenerateFEC(media_packets, fec_packets, num_fec_packets);
            int vm_out_index = 0;

            BuildAndAddRedMediaPacket(media_rtp_packets[0]);     // First media packet.

            AssertIsTrue(receiver_fec_.ProcessReceivedFec());
            VerifyReconstructedMediaPacket(media_rtp_packets[vm_out_index], 1);

            // Insert FEC packet.

            BuildAndAddRedFecPacket(fec_packets[0]);        // Take first input packet.
            ++vm_out_index;

            AssertIsTrue(receiver_fec_.ProcessReceivedFec());
            VerifyReconstructedMediaPacket(media_rtp_packets[vm_out_index], 1);

            DeletePackets(media_packets);
        }

        /// <summary>
        /// Frames of one and two packets use sequence numbers 0, 1 and 2; the FEC packet is never
        /// inserted, so only the two inserted media packets are delivered, once each, and packet 2
        /// stays missing.
        /// </summary>
        public void TestOneCompleteOneUnrecoverableFrame()
        {
            List<FecRtpPacket> media_rtp_packets = new List<FecRtpPacket>();
            List<FecRawPacket> media_packets = new List<FecRawPacket>();

            GenerateFrame(1, 0, media_rtp_packets, media_packets);
            GenerateFrame(2, 1, media_rtp_packets, media_packets);

            List<FecRawPacket> fec_packets = new List<FecRawPacket>();
            int num_fec_packets = 1;
            GenerateFEC(media_packets, fec_packets, num_fec_packets);
            int vm_out_index = 0;

            BuildAndAddRedMediaPacket(media_rtp_packets[vm_out_index]);  // First media packet.

            AssertIsTrue(receiver_fec_.ProcessReceivedFec());
            VerifyReconstructedMediaPacket(media_rtp_packets[vm_out_index], 1);

            ++vm_out_index;
            BuildAndAddRedMediaPacket(media_rtp_packets[vm_out_index]);  // Second media packet.

            AssertIsTrue(receiver_fec_.ProcessReceivedFec());
            VerifyReconstructedMediaPacket(media_rtp_packets[vm_out_index], 1);

            DeletePackets(media_packets);
        }

        // Send 48 single-packet frames protected by one FEC packet. Drop the first
        // media packet and make sure it is reconstructed when the FEC packet arrives.
        public void TestMaxFramesOneFec()
        {
            // With 48 media packets the protection factor is 1*255/48 = 5.
            int num_fec_packets = 1;
            int num_frames = 48;

            List<FecRtpPacket> media_rtp_packets = new List<FecRtpPacket>();
            List<FecRawPacket> media_packets = new List<FecRawPacket>();
            int f;
            for (f = 0; f < num_frames; ++f)
            {
                GenerateFrame(1, f, media_rtp_packets, media_packets);
            }
            List<FecRawPacket> fec_packets = new List<FecRawPacket>();
            GenerateFEC(media_packets, fec_packets, num_fec_packets);

            int vm_out_index = 0;

            // Drop the first media packet and add all the others.
            vm_out_index++;

            int i;
            // Each received media packet is delivered straight away, one per ProcessReceivedFec
            // call, before any FEC arrives.
            for (i = vm_out_index; i != media_rtp_packets.Count; ++i)   // Skip lost packet.
            {
                BuildAndAddRedMediaPacket(media_rtp_packets[i]);
                AssertIsTrue(receiver_fec_.ProcessReceivedFec());
                VerifyReconstructedMediaPacket(media_rtp_packets[i], 1);
            }

            // Add the FEC packet.
            BuildAndAddRedFecPacket(fec_packets[0]);
            // Back to index 0, the packet that was skipped.
            vm_out_index = 0;

            // Verify the single lost source packet from first complete frame.
            AssertIsTrue(receiver_fec_.ProcessReceivedFec());
            VerifyReconstructedMediaPacket(media_rtp_packets[vm_out_index], 1);

            DeletePackets(media_packets);
        }

        /// <summary>
        /// 49 single-packet frames, one more than TestMaxFramesOneFec; Generate must return false
        /// at protection factor 1*255/49 = 5, so fec_packets is never read.
        /// </summary>
        public void TestTooManyFrames()
        {
            int num_fec_packets = 1;
            int num_media_frames = 49;

            List<FecRtpPacket> media_rtp_packets = new List<FecRtpPacket>();
            List<FecRawPacket> media_packets = new List<FecRawPacket>();
            int f;
            for (f = 0; f < num_media_frames; ++f)
            {
                GenerateFrame(1, f, media_rtp_packets, media_packets);
            }

            List<FecRawPacket> fec_packets = new List<FecRawPacket>();
            AssertIsTrue(false == fec_.Generate(media_packets,
                                   num_fec_packets * 255 / num_media_frames,
                                   0,
                                   false,
                                   FecMaskType.Bursty,
                                   fec_packets));

            DeletePackets(media_packets);
        }

        // Inserts one of two media packets, then 46 more media packets, then the
        // FEC packet, and makes sure the lost media packet is still recovered.
        public void TestPacketNotDroppedTooEarly()
        {
            // Order of events: media 0 is inserted, media 1 is lost, 46 more media take sequence
            // numbers 2 to 47, then the held-back FEC packet is built last and takes 48.
            FecRawPacket lost_packet = null;
            int num_fec_packets = 1;
            int num_media_packets = 2;
            List<FecRtpPacket> media_rtp_packets = new List<FecRtpPacket>();
            List<FecRawPacket> media_packets = new List<FecRawPacket>();
            GenerateFrame(num_media_packets, 0, media_rtp_packets, media_packets);
            List<FecRawPacket> fec_packets = new List<FecRawPacket>();
            GenerateFEC(media_packets, fec_packets, num_fec_packets);

            int vm_index = 0;
            int vf_index = 0;

            // Add first media packet, skip the second one (simulate early loss).
            BuildAndAddRedMediaPacket(media_rtp_packets[vm_index]);     // First media packet.

            AssertIsTrue(receiver_fec_.ProcessReceivedFec());
            // Null, so only the count is checked.
            VerifyReconstructedMediaPacket(null, 1);

            // Store away the first FEC packet.
            lost_packet = fec_packets[vf_index];
            ++vf_index;
            // Insert 46 more media packets, so the media FEC horizon is not exceeded.
            int media_packets_per_frame = 1;
            // frame_offset restarts at 0, so payload bytes repeat those of the first frame, but
            // sequence numbers keep rising because the generator is shared.
            int frames = 46;
            List<FecRtpPacket> media_rtp_packets2 = new List<FecRtpPacket>();
            List<FecRawPacket> media_packets2 = new List<FecRawPacket>();
            int f;
            for (f = 0; f < frames; ++f)
            {
                GenerateFrame(media_packets_per_frame, f, media_rtp_packets2, media_packets2);
            }
            int i;
            for (i = 0; i != media_rtp_packets2.Count; ++i)
            {
                BuildAndAddRedMediaPacket(media_rtp_packets2[i]);
                AssertIsTrue(receiver_fec_.ProcessReceivedFec());
                VerifyReconstructedMediaPacket(null, 1);
            }

            // Add the delayed FEC packet.
            BuildAndAddRedFecPacket(lost_packet);

            // Parse FEC packet.
            AssertIsTrue(receiver_fec_.ProcessReceivedFec());

            // The lost media packet is recovered.
            VerifyReconstructedMediaPacket(null, 1);

            DeletePackets(media_packets);
            DeletePackets(media_packets2);
        }

        // Make sure the lost media packet is not recovered when the FEC packet
        // arrives after the 48 packet horizon.
        public void TestPacketDroppedWhenTooOld()
        {
            // Same as TestPacketNotDroppedTooEarly but with 48 extra media packets (sequence
            // numbers 2 to 49), so the FEC packet takes 50; the lost packet must then stay
            // unrecovered.
            FecRawPacket lost_packet = null;
            int num_fec_packets = 1;
            int num_media_packets = 2;
            List<FecRtpPacket> media_rtp_packets = new List<FecRtpPacket>();
            List<FecRawPacket> media_packets = new List<FecRawPacket>();
            GenerateFrame(num_media_packets, 0, media_rtp_packets, media_packets);
            List<FecRawPacket> fec_packets = new List<FecRawPacket>();
            GenerateFEC(media_packets, fec_packets, num_fec_packets);

            int vm_index = 0;
            int vf_index = 0;

            // Add first media packet, skip the second one (simulate early loss).
            BuildAndAddRedMediaPacket(media_rtp_packets[vm_index]);     // First media packet.

            AssertIsTrue(receiver_fec_.ProcessReceivedFec());
            VerifyReconstructedMediaPacket(null, 1);

            lost_packet = fec_packets[vf_index];  // Store away the first FEC packet.
            ++vf_index;

            int num_media_packets_per_frame = 1;
            int num_frames_in_media_group = 48;

            List<FecRtpPacket> media_rtp_packets2 = new List<FecRtpPacket>();
            List<FecRawPacket> media_packets2 = new List<FecRawPacket>();

            // Insert 48 more media packets, so the media FEC horizon is exceeded.
            int f;
            for (f = 0; f < num_frames_in_media_group; ++f)
            {
                GenerateFrame(num_media_packets_per_frame, f,
                                  media_rtp_packets2, media_packets2);
            }

            int i;
            for (i = 0; i != media_rtp_packets2.Count; ++i)
            {
                BuildAndAddRedMediaPacket(media_rtp_packets2[i]);
                AssertIsTrue(receiver_fec_.ProcessReceivedFec());
                VerifyReconstructedMediaPacket(null, 1);
            }

            // Add first FEC packet.
            BuildAndAddRedFecPacket(lost_packet);   // Insert lost first FEC packet.

            // Parse FEC packet.
            AssertIsTrue(receiver_fec_.ProcessReceivedFec());

            // Make sure nothing is recovered, since the lost packet is too old.
            VerifyReconstructedMediaPacket(null, 0);

            DeletePackets(media_packets);
            DeletePackets(media_packets2);
        }


        // Inserts the FEC packets of 49 two-packet frames before any media packet,
        // then makes sure a media packet is still delivered.
        public void TestOldFecPacketDropped()
        {
            // Each of the 49 frames gets two media packets and then its FEC packet, so frame k
            // uses sequence numbers 3k and 3k+1 for media and 3k+2 for FEC.
            List<FecRtpPacket> media_rtp_packets = new List<FecRtpPacket>();
            List<FecRawPacket> media_packets = new List<FecRawPacket>();

            int num_packets_in_frame = 2;
            int num_packets = 98;
            int limit;
            // 98 / 2 = 49 frames.
            for (limit = 0; limit < (num_packets / num_packets_in_frame); ++limit)
            {
                List<FecRtpPacket> temp_rtp_packets = new List<FecRtpPacket>();
                List<FecRawPacket> temp_packets = new List<FecRawPacket>();
                // frame_offset is 0 for every frame: payload bytes repeat, sequence numbers do
                // not.
                GenerateFrame(num_packets_in_frame, 0, temp_rtp_packets,
                              temp_packets);
                List<FecRawPacket> fec_packets = new List<FecRawPacket>();
                GenerateFEC(temp_packets, fec_packets, 1);
                int j;
                for (j = 0; j != fec_packets.Count; ++j)
                {
                    BuildAndAddRedFecPacket(fec_packets[j]);
                    AssertIsTrue(receiver_fec_.ProcessReceivedFec());
                    // No media packet of any frame has been inserted yet, so nothing may be
                    // delivered.
                    VerifyReconstructedMediaPacket(null, 0);
                }
                // Kept so the first media packet of the first frame can be inserted after all the
                // FEC packets.
                media_packets.AddRange(temp_packets);
                media_rtp_packets.AddRange(temp_rtp_packets);
            }


            // Insert the first media packet.
            BuildAndAddRedMediaPacket(media_rtp_packets[0]);
            // That media packet, sequence number 0, must still be delivered although it is older
            // than every FEC packet already inserted.
            AssertIsTrue(receiver_fec_.ProcessReceivedFec());
            VerifyReconstructedMediaPacket(null, 1);

            DeletePackets(media_packets);
        }

        /// <summary>
        /// A failure throws a plain Exception, which ends RunAll at the first failing check.
        /// </summary>
        private static void AssertIsTrue(bool condition)
        {
            if (!condition)
            {
                throw new Exception("Assertion failed.");
            }
        }
    }
#pragma warning restore
}
