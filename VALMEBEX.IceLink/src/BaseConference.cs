using System;
using System.Collections.Generic;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Settings shared by a conference and its links: servers and relay credentials, streams,
    /// port ranges, candidate rules, DTLS and ICE credentials, and timing. A conference hands its
    /// settings to each new link through <see cref="CopyFrom"/>.
    /// </summary>
    public abstract class BaseConference : Dynamic
    {
        /// <summary>
        /// The port assumed when a server address names none (the STUN/TURN default).
        /// </summary>
        public const int DefaultServerPort = 3478;

        /// <summary>
        /// Sets the defaults: ports 49152-65535 (the dynamic range), late candidates, DTLS 1.0 to
        /// 1.2, keep-alives every second and a dead stream after 10 seconds without traffic.
        /// </summary>
        protected BaseConference()
        {
            RtpPortMin = 49152;
            RtpPortMax = 65535;
            SctpPortMin = 49152;
            SctpPortMax = 65535;
            CandidateMode = CandidateMode.Default;
            EarlyCandidatesTimeout = 1000;
            DtlsServerMinVersion = ProtocolVersion.Dtls10;
            DtlsServerMaxVersion = ProtocolVersion.Dtls12;
            DtlsClientVersion = ProtocolVersion.Dtls12;
            KeepAliveInterval = 1000;
            DeadStreamTimeout = 10000;
        }

        /// <summary>
        /// The STUN/TURN servers, as "host" or "host:port" ("[ipv6]:port" for IPv6 literals).
        /// </summary>
        public string[] ServerAddresses { get; set; }

        /// <summary>
        /// The streams offered and answered.
        /// </summary>
        public Stream[] Streams { get; set; }

        /// <summary>
        /// TURN usernames, by server index.
        /// </summary>
        public string[] RelayUsernames { get; set; }

        /// <summary>
        /// TURN passwords, by server index.
        /// </summary>
        public string[] RelayPasswords { get; set; }

        /// <summary>
        /// TURN realms, by server index.
        /// </summary>
        public string[] RelayRealms { get; set; }

        /// <summary>
        /// The lowest local port for RTP streams.
        /// </summary>
        public int RtpPortMin { get; set; }

        /// <summary>
        /// The highest local port for RTP streams.
        /// </summary>
        public int RtpPortMax { get; set; }

        /// <summary>
        /// The lowest local port for SCTP (data) streams.
        /// </summary>
        public int SctpPortMin { get; set; }

        /// <summary>
        /// The highest local port for SCTP (data) streams.
        /// </summary>
        public int SctpPortMax { get; set; }

        /// <summary>
        /// Whether candidates are gathered before the offer is sent (Early) or trickled (Late).
        /// </summary>
        public CandidateMode CandidateMode { get; set; }

        /// <summary>
        /// In Early mode, how long (ms) candidates are gathered before the offer goes out.
        /// </summary>
        public int EarlyCandidatesTimeout { get; set; }

        /// <summary>
        /// The RTCP canonical name; generated when null.
        /// </summary>
        public string Cname { get; set; }

        /// <summary>
        /// The local ICE username fragment; generated when null.
        /// </summary>
        public string IceUsernameFragment { get; set; }

        /// <summary>
        /// The local ICE password; generated when null.
        /// </summary>
        public string IcePassword { get; set; }

        /// <summary>
        /// The local DTLS certificate; generated when null.
        /// </summary>
        public Certificate DtlsCertificate { get; set; }

        /// <summary>
        /// The DTLS cipher suites offered; null for the defaults.
        /// </summary>
        public CipherSuite[] DtlsCipherSuites { get; set; }

        public ProtocolVersion DtlsServerMinVersion { get; set; }

        public ProtocolVersion DtlsServerMaxVersion { get; set; }

        public ProtocolVersion DtlsClientVersion { get; set; }

        /// <summary>
        /// Public addresses of this host, advertised as server reflexive candidates without asking a
        /// STUN server.
        /// </summary>
        public string[] PublicIPAddresses { get; set; }

        /// <summary>
        /// The local addresses to gather host candidates on; all local interfaces when null or empty.
        /// </summary>
        public string[] PrivateIPAddresses { get; set; }

        /// <summary>
        /// Virtual network adapters to use instead of real sockets (a test network).
        /// </summary>
        public VirtualAdapter[] VirtualAdapters { get; set; }

        public bool SuppressPrivateCandidates { get; set; }

        public bool SuppressPublicCandidates { get; set; }

        public bool SuppressRelayCandidates { get; set; }

        /// <summary>
        /// If true, no sender and receiver reports are sent automatically.
        /// </summary>
        public bool DisableAutomaticReports { get; set; }

        /// <summary>
        /// The keep-alive interval in milliseconds.
        /// </summary>
        public int KeepAliveInterval { get; set; }

        /// <summary>
        /// The time in milliseconds without traffic after which a stream counts as dead.
        /// </summary>
        public int DeadStreamTimeout { get; set; }

        /// <summary>
        /// Copies the caller's dynamic values and the settings of another conference or link. The
        /// servers, relay credentials and streams are left alone: a link gets those, already
        /// ordered, when it is initialized.
        /// </summary>
        /// <param name="source">The conference or link to copy from.</param>
        public void CopyFrom(BaseConference source)
        {
            if (source == null)
            {
                return;
            }
            foreach (var pair in new Dictionary<string, object>(source.DynamicProperties))
            {
                SetDynamicValue(pair.Key, pair.Value);
            }
            RtpPortMin = source.RtpPortMin;
            RtpPortMax = source.RtpPortMax;
            SctpPortMin = source.SctpPortMin;
            SctpPortMax = source.SctpPortMax;
            CandidateMode = source.CandidateMode;
            EarlyCandidatesTimeout = source.EarlyCandidatesTimeout;
            Cname = source.Cname;
            IceUsernameFragment = source.IceUsernameFragment;
            IcePassword = source.IcePassword;
            DtlsCertificate = source.DtlsCertificate;
            DtlsCipherSuites = source.DtlsCipherSuites;
            DtlsServerMinVersion = source.DtlsServerMinVersion;
            DtlsServerMaxVersion = source.DtlsServerMaxVersion;
            DtlsClientVersion = source.DtlsClientVersion;
            PublicIPAddresses = source.PublicIPAddresses;
            PrivateIPAddresses = source.PrivateIPAddresses;
            VirtualAdapters = source.VirtualAdapters;
            SuppressPrivateCandidates = source.SuppressPrivateCandidates;
            SuppressPublicCandidates = source.SuppressPublicCandidates;
            SuppressRelayCandidates = source.SuppressRelayCandidates;
            DisableAutomaticReports = source.DisableAutomaticReports;
            KeepAliveInterval = source.KeepAliveInterval;
            DeadStreamTimeout = source.DeadStreamTimeout;
        }

        /// <summary>
        /// Splits a server address into host and port: "host", "host:port", "[ipv6]",
        /// "[ipv6]:port" or a bare IPv6 address, optionally after a "stun:"/"turn:" scheme. Without
        /// a port, <see cref="DefaultServerPort"/> is used.
        /// </summary>
        /// <returns>False if the address is empty or its port is not a number from 1 to 65535.</returns>
        public static bool ParseAddress(string address, out string host, out int port)
        {
            host = null;
            port = DefaultServerPort;
            if (string.IsNullOrEmpty(address))
            {
                return false;
            }
            var text = address.Trim();
            foreach (var scheme in new[] { "stun:", "stuns:", "turn:", "turns:" })
            {
                if (text.StartsWith(scheme, StringComparison.OrdinalIgnoreCase))
                {
                    text = text.Substring(scheme.Length);
                    break;
                }
            }

            string portText = null;
            if (text.StartsWith("["))
            {
                var close = text.IndexOf(']');
                if (close < 0)
                {
                    return false;
                }
                host = text.Substring(1, close - 1);
                var rest = text.Substring(close + 1);
                if (rest.Length > 0)
                {
                    if (!rest.StartsWith(":"))
                    {
                        return false;
                    }
                    portText = rest.Substring(1);
                }
            }
            else
            {
                var colon = text.IndexOf(':');
                if (colon >= 0 && colon == text.LastIndexOf(':'))
                {
                    host = text.Substring(0, colon);
                    portText = text.Substring(colon + 1);
                }
                else
                {
                    // No colon, or several (a bare IPv6 address): all host.
                    host = text;
                }
            }

            if (string.IsNullOrEmpty(host))
            {
                return false;
            }
            if (portText != null)
            {
                int parsed;
                if (!int.TryParse(portText, out parsed) || parsed < 1 || parsed > 65535)
                {
                    return false;
                }
                port = parsed;
            }
            return true;
        }
    }
}
