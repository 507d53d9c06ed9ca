using System;
using System.Collections.Generic;
using System.Text;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// An SDP session description.
    /// </summary>
    /// <remarks>
    /// See <a href="https://tools.ietf.org/html/rfc4566#section-5">RFC 4566 Section 5</a> for more information.
    /// </remarks>
    public class SDPMessage
    {
        private List<SDPTimeDescription> _TimeDescriptions = new List<SDPTimeDescription>();
        private List<SDPAttribute> _SessionAttributes = new List<SDPAttribute>();
        private List<SDPMediaDescription> _MediaDescriptions = new List<SDPMediaDescription>();

        /// <summary>
        /// Creates a session description with one unbounded time description ("t=0 0").
        /// </summary>
        /// <param name="origin">The origin.</param>
        /// <param name="sessionName">The session name ("-" when null or blank).</param>
        public SDPMessage(SDPOrigin origin, string sessionName)
        {
            if (origin == null) { throw new Exception("origin cannot be null."); }
            if (sessionName == null || sessionName.Trim().Length == 0)
            {
                sessionName = "-";
            }

            ProtocolVersion = "0";
            Origin = origin;
            SessionName = sessionName.Trim();
            _TimeDescriptions.Add(new SDPTimeDescription(new SDPTiming()));
        }

        /// <summary>
        /// Gets the protocol version ("v=").
        /// </summary>
        public string ProtocolVersion { get; private set; }

        /// <summary>
        /// Gets the origin ("o=").
        /// </summary>
        public SDPOrigin Origin { get; private set; }

        /// <summary>
        /// Gets the session name ("s=").
        /// </summary>
        public string SessionName { get; private set; }

        /// <summary>
        /// Gets or sets the session information ("i=").
        /// </summary>
        public string SessionInformation { get; set; }

        /// <summary>
        /// Gets or sets the URI ("u=").
        /// </summary>
        public string Uri { get; set; }

        /// <summary>
        /// Gets or sets the email address ("e=").
        /// </summary>
        public string EmailAddress { get; set; }

        /// <summary>
        /// Gets or sets the phone number ("p=").
        /// </summary>
        public string PhoneNumber { get; set; }

        /// <summary>
        /// Gets or sets the session-level connection data ("c=").
        /// </summary>
        public SDPConnectionData ConnectionData { get; set; }

        /// <summary>
        /// Gets or sets the time zone adjustments ("z=").
        /// </summary>
        public SDPTimeZones TimeZoneAdjustments { get; set; }

        /// <summary>
        /// Gets or sets the session-level encryption key ("k=").
        /// </summary>
        public SDPEncryptionKey EncryptionKey { get; set; }

        /// <summary>
        /// Gets the session-level attributes.
        /// </summary>
        public SDPAttribute[] SessionAttributes
        {
            get { return _SessionAttributes.ToArray(); }
        }

        /// <summary>
        /// Gets the media descriptions.
        /// </summary>
        public SDPMediaDescription[] MediaDescriptions
        {
            get { return _MediaDescriptions.ToArray(); }
        }

        /// <summary>
        /// Adds a time description.
        /// </summary>
        public void AddTimeDescription(SDPTimeDescription timeDescription)
        {
            _TimeDescriptions.Add(timeDescription);
        }

        /// <summary>
        /// Adds a session-level attribute.
        /// </summary>
        public void AddSessionAttribute(SDPAttribute attribute)
        {
            _SessionAttributes.Add(attribute);
        }

        /// <summary>
        /// Adds a media description.
        /// </summary>
        public void AddMediaDescription(SDPMediaDescription mediaDescription)
        {
            _MediaDescriptions.Add(mediaDescription);
        }

        /// <summary>
        /// Gets the string representation; every line ends with CRLF.
        /// </summary>
        /// <returns>The string representation.</returns>
        public override string ToString()
        {
            StringBuilder b = new StringBuilder();
            b.Append("v=" + ProtocolVersion + "\r\n");
            b.Append("o=" + Origin.ToString() + "\r\n");
            b.Append("s=" + SessionName + "\r\n");
            if (SessionInformation != null) { b.Append("i=" + SessionInformation + "\r\n"); }
            if (Uri != null) { b.Append("u=" + Uri + "\r\n"); }
            if (EmailAddress != null) { b.Append("e=" + EmailAddress + "\r\n"); }
            if (PhoneNumber != null) { b.Append("p=" + PhoneNumber + "\r\n"); }
            if (ConnectionData != null) { b.Append(ConnectionData.ToString() + "\r\n"); }
            foreach (SDPTimeDescription timeDescription in _TimeDescriptions)
            {
                b.Append(timeDescription.ToString());
            }
            if (TimeZoneAdjustments != null) { b.Append(TimeZoneAdjustments.ToString() + "\r\n"); }
            if (EncryptionKey != null) { b.Append(EncryptionKey.ToString() + "\r\n"); }
            foreach (SDPAttribute attribute in _SessionAttributes)
            {
                b.Append(attribute.ToString() + "\r\n");
            }
            foreach (SDPMediaDescription mediaDescription in _MediaDescriptions)
            {
                b.Append(mediaDescription.ToString());
            }
            return b.ToString();
        }

        /// <summary>
        /// Parses the specified string representation.
        /// </summary>
        /// <param name="s">The string representation.</param>
        /// <returns>The parsed object, or null if it does not start with "v=", "o=" and "s=" lines.</returns>
        public static SDPMessage Parse(string s)
        {
            string[] lines = StringExtensions.SplitAndClean(s);
            if (lines.Length < 3 || !lines[0].StartsWith("v=") || !lines[1].StartsWith("o=") || !lines[2].StartsWith("s="))
            {
                return null;
            }

            SDPMessage message = new SDPMessage(SDPOrigin.Parse(lines[1].Substring(2)), lines[2].Substring(2));
            message.ProtocolVersion = lines[0].Substring(2);
            message._TimeDescriptions.Clear();
            for (int i = 3; i < lines.Length; i++)
            {
                string line = lines[i];
                char type = line[0];
                if (type == 'i') { message.SessionInformation = line.Substring(2); }
                else if (type == 'u') { message.Uri = line.Substring(2); }
                else if (type == 'e') { message.EmailAddress = line.Substring(2); }
                else if (type == 'p') { message.PhoneNumber = line.Substring(2); }
                else if (type == 'c') { message.ConnectionData = SDPConnectionData.Parse(line); }
                else if (type == 'z') { message.TimeZoneAdjustments = SDPTimeZones.Parse(line); }
                else if (type == 'k') { message.EncryptionKey = SDPEncryptionKey.Parse(line); }
                else if (type == 'a') { message.AddSessionAttribute(SDPAttribute.Parse(line)); }
                else if (type == 't')
                {
                    // A time description takes the "r=" lines that follow it.
                    StringBuilder timeDescription = new StringBuilder(line);
                    while (i + 1 < lines.Length && lines[i + 1][0] == 'r')
                    {
                        timeDescription.Append("\n" + lines[++i]);
                    }
                    message.AddTimeDescription(SDPTimeDescription.Parse(timeDescription.ToString()));
                }
                else if (type == 'm')
                {
                    // A media description runs up to the next "m=" line.
                    StringBuilder mediaDescription = new StringBuilder(line);
                    while (i + 1 < lines.Length && lines[i + 1][0] != 'm')
                    {
                        mediaDescription.Append("\n" + lines[++i]);
                    }
                    message.AddMediaDescription(SDPMediaDescription.Parse(mediaDescription.ToString()));
                }
            }
            return message;
        }
    }
}
