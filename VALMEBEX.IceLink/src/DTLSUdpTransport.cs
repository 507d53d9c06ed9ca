using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using Org.BouncyCastle.Crypto.Tls;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Packets sent between endpoints.
    /// </summary>
    internal class DTLSUdpTransport : DatagramTransport
    {
        // minimum value = MTU (1500) - (IP (20) + UDP (8))
        private static int MIN_IP_OVERHEAD = 20;
        // maximum value = MTU (1500) - (max IP (20 + 64) + UDP (8))
        private static int MAX_IP_OVERHEAD = MIN_IP_OVERHEAD + 64;
        // constant
        private static int UDP_OVERHEAD = 8;
        private int ReceiveLimit;
        private int SendLimit;
        private List<byte[]> ReceivedPackets = new List<byte[]>();
        private Object ReceivedPacketsLock = new Object();
        private SingleAction<byte[]> SendCallback;
        private ManagedCondition ReceiveLock;
        private volatile bool Closed;

        /// <summary>
        /// Initializes the transport.
        /// </summary>
        public DTLSUdpTransport(SingleAction<byte[]> sendCallback)
        {
            // The MTU is fixed at 1500 rather than discovered. The send limit assumes the largest
            // IP header (84) and is 1408. The receive limit is the largest UDP payload, because a
            // whole handshake flight arrives as one datagram and a record must not be split.
            var mtu = 1500;
            ReceiveLimit = 65535 - MIN_IP_OVERHEAD - UDP_OVERHEAD;
            SendLimit = mtu - MAX_IP_OVERHEAD - UDP_OVERHEAD;
            SendCallback = sendCallback;
            ReceiveLock = new ManagedCondition();
        }

        /// <summary />
        public int GetReceiveLimit()
        {
            return ReceiveLimit;
        }

        /// <summary />
        public int GetSendLimit()
        {
            return SendLimit;
        }

        /// <summary>
        /// Pushes a message onto the transport.
        /// </summary>
        /// <param name="packet">Packet.</param>
        public void Push(byte[] packet)
        {
            lock (ReceivedPacketsLock)
            {
                ReceivedPackets.Add(packet);
            }
            lock (ReceiveLock)
            {
                ReceiveLock.Pulse();
            }
        }

        private int Pull(byte[] buf, int off, int len)
        {
            lock (ReceivedPacketsLock)
            {
                if (ReceivedPackets.Count > 0)
                {
                    var packet = ReceivedPackets[0];
                    // A packet longer than len is read in pieces: the rest stays at the head of
                    // the queue as a subset.
                    var length = MathAssistant.Min(len, packet.Length);
                    BitAssistant.Copy(packet, 0, buf, off, length);
                    if (length == packet.Length)
                    {
                        ReceivedPackets.RemoveAt(0);
                    }
                    else
                    {
                        ReceivedPackets[0] = BitAssistant.SubArray(packet, length, packet.Length - length);
                    }
                    return length;
                }
            }
            return -1;
        }

        /// <summary />
        public int Receive(byte[] buf, int off, int len, int waitMillis)
        {
            // A closed transport ends a handshake that is still running (see DTLSClientProtocol.Cancel).
            if (Closed) throw new IOException("DTLS transport closed.");
            lock (ReceiveLock)
            {
                var message = Pull(buf, off, len);
                if (message != -1) return message;
                // Waits at most waitMillis for a Push, then tries once more. There is no retry
                // loop, so a Pulse may also come from a Push that another reader has already
                // taken.
                ReceiveLock.Halt(waitMillis);
                message = Pull(buf, off, len);
                if (message != -1) return message;
            }
            return -1;
        }

        /// <summary />
        public void Send(byte[] buf, int off, int len)
        {
            // Oversized records are still sent; the IP layer may fragment them.
            if (len > SendLimit) Log.Debug("DTLS attempts to send message that will be fragmented.");
            if (SendCallback != null) SendCallback(BitAssistant.SubArray(buf, off, len));
        }

        /// <summary />
        public void Close()
        {
            Closed = true;
            lock (ReceivedPacketsLock)
            {
                ReceivedPackets.Clear();
            }
            lock (ReceiveLock)
            {
                ReceiveLock.Pulse();
            }
        }
    }
}
