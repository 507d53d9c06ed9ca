/*
 * Builds and reads whole SCTP packets: a common header followed by chunks, with a CRC32c checksum
 * in header bytes 8 to 11. GetBytes joins the header to each chunk's encoding, zeroes the checksum
 * field, computes CRC32c over the whole packet and writes the result back. ParseBytes reads the
 * header, then chunks one after another until the data ends, a chunk fails to parse, or an
 * unrecognized chunk's flags ask that processing stop. VerifyCRC32cChecksum checks a received
 * packet the same way, by zeroing the stored value before recomputing it.
 */
using System;
using System.Collections.Generic;

namespace VALMEBEX.IceLink
{
    internal class SCTPPacket
    {
        public SCTPPacket(SCTPCommonHeader header, SCTPChunk[] chunks)
        {
            Header = header;
            Chunks = chunks;
        }

        /// <summary>
        /// Set only by ParseBytes, with the unrecognized chunks whose flags ask for a report to the
        /// sender.
        /// </summary>
        public SCTPChunk[] UnrecognizedChunksThatShouldBeReportedToSender { get; private set; }
        public SCTPCommonHeader Header { get; set; }
        public SCTPChunk[] Chunks { get; set; }

        public byte[] GetBytes()
        {
            return SCTPPacket.GetBytes(this);
        }
        
        private static byte[] GetBytes(SCTPPacket packet)
        {
            ByteCollection ret = new ByteCollection();

            byte[] headerBytes = packet.Header.GetBytes();
            ret.AddRange(headerBytes);

            for (int i = 0; i < packet.Chunks.Length; i++)
            {
                try
                {
                    // A chunk that throws while encoding is logged and left out, and the packet is
                    // still built from the remaining chunks.
                    byte[] chunkBytes = packet.Chunks[i].GetBytes();
                    ret.AddRange(chunkBytes);
                }
                catch (Exception)
                {
                    Log.Warn("SCTP could not process chunk.");
                }
            }

            // The checksum has to be computed with its own field zeroed, so bytes 8 to 11 are
            // cleared first; the header ensures the array has at least 12 bytes.
            byte[] ret2 = ret.ToArray();

            //fill in crc checksum
            ret2[8] = 0;
            ret2[9] = 0;
            ret2[10] = 0;
            ret2[11] = 0;

            // The CRC32c covers the whole packet, header and every chunk, and is written back in
            // network byte order.
            long crc2a = SCTPAuxilary.ComputeCRC32cForSCTP(ret2, 0, ret2.Length);
            byte[] crc = BitAssistant.GetIntegerBytesFromLongNetwork(crc2a);
            ret2[8] = crc[0];
            ret2[9] = crc[1];
            ret2[10] = crc[2];
            ret2[11] = crc[3];

            return ret2;
        }
        
        public static SCTPPacket ParseBytes(byte[] value, int startIndex, int length)
        {
            try
            {
                byte[] packetBytes = new byte[length - startIndex];
                // Parsing works on a private copy, so the caller's array is never changed.
                BitAssistant.Copy(value, startIndex, packetBytes, 0, length);

                int idx = 0;
                int off = 0;

                // If the header cannot be read, parsing ends with null before any chunk is
                // examined.
                SCTPCommonHeader hdr = SCTPCommonHeader.ParseBytes(packetBytes, out off);

                if (hdr == null)
                {
                    return null;
                }

                idx += off;
                List<SCTPChunk> chunks = new List<SCTPChunk>();
                List<SCTPChunk> unrecognizedToSend = new List<SCTPChunk>();
                bool allow = true;

                // Each pass parses one chunk at idx and then advances by the size that chunk
                // reports.
                while (idx < length && allow)
                {
                    SCTPChunk chunk = SCTPChunk.ParseBytes(packetBytes, idx, out off);

                    // A chunk that fails to parse stops the loop, but the chunks already parsed
                    // are kept and returned.
                    if (chunk == null)
                    {
                        Log.Error("SCTP: could not parse chunk.");
                        allow = false;
                        continue;
                    }

                    idx += off;

                    // Unrecognized chunks are still added to Chunks. Their flags only decide
                    // whether they are reported and whether later chunks are read.
                    if (chunk.Unrecognized)
                    {
                        if (chunk.ReportToSenderIfItIsNotRecognized && allow)
                        {
                            unrecognizedToSend.Add(chunk);
                        }

                        if (chunk.DoNotProcessFurtherChunksIfItIsNotRecognized)
                        {
                            allow = false;
                        }
                    }

                    chunks.Add(chunk);
                }

                SCTPChunk[] outChunks = null;

                // A packet with no chunks, such as a bare 12-byte header, yields null rather than
                // an empty packet.
                if (chunks != null && chunks.Count > 0)
                {
                    outChunks = chunks.ToArray();
                    SCTPPacket ret = new SCTPPacket(hdr, outChunks);
                    ret.UnrecognizedChunksThatShouldBeReportedToSender = unrecognizedToSend.ToArray();

                    return ret;
                }
                else
                {
                    return null;
                }
            }
            catch (Exception)
            {
                Log.Debug("SCTP Error: could not read SCTP packet.");
                return null;
            }
        }

        public static SCTPPacket ParseBytes(byte[] value)
        {
            return SCTPPacket.ParseBytes(value, 0, value.Length);
        }

        public static bool VerifyCRC32cChecksum(byte[] sctpBytes, int offset, int len)
        {
            try 
            {
                long supposed = BitAssistant.ToLongFromIntegerNetwork(sctpBytes, 8 + offset);
                // The stored checksum is read first, because these writes zero bytes 8 to 11 in
                // the caller's own array and the value is gone from that buffer afterwards. offset
                // and len are passed unchanged to the CRC routine.
                sctpBytes[8 + offset] = 0;
                sctpBytes[9 + offset] = 0;
                sctpBytes[10 + offset] = 0;
                sctpBytes[11 + offset] = 0;

                long calculated = SCTPAuxilary.ComputeCRC32cForSCTP(sctpBytes, offset, len);

                return calculated == supposed;
            }
            catch (Exception)
            {
                // Any exception, such as one from a buffer too short to read the checksum, counts
                // as a failed check.
                return false;
            }
        }
    }
}
