using System;
using System.Collections.Generic;
using System.Text;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// An SDP media description: an "m=" line and the lines that follow it.
    /// </summary>
    /// <remarks>
    /// See <a href="https://tools.ietf.org/html/rfc4566#section-5.14">RFC 4566 Section 5.14</a> for more information.
    /// </remarks>
    public class SDPMediaDescription
    {
        private List<SDPAttribute> _MediaAttributes = new List<SDPAttribute>();

        /// <summary>
        /// Creates a media description.
        /// </summary>
        /// <param name="media">The media ("m=").</param>
        public SDPMediaDescription(SDPMedia media)
        {
            if (media == null) { throw new Exception("media cannot be null."); }

            Media = media;
        }

        /// <summary>
        /// Gets the media ("m=").
        /// </summary>
        public SDPMedia Media { get; private set; }

        /// <summary>
        /// Gets or sets the media title ("i=").
        /// </summary>
        public string MediaTitle { get; set; }

        /// <summary>
        /// Gets or sets the media-level connection data ("c=").
        /// </summary>
        public SDPConnectionData ConnectionData { get; set; }

        /// <summary>
        /// Gets or sets the media-level encryption key ("k=").
        /// </summary>
        public SDPEncryptionKey EncryptionKey { get; set; }

        /// <summary>
        /// Gets the media-level attributes, in the order they were added.
        /// </summary>
        public SDPAttribute[] MediaAttributes
        {
            get { return _MediaAttributes.ToArray(); }
        }

        /// <summary>
        /// Adds a media-level attribute.
        /// </summary>
        public void AddMediaAttribute(SDPAttribute attribute)
        {
            _MediaAttributes.Add(attribute);
        }

        /// <summary>
        /// Gets the string representation; every line ends with CRLF.
        /// </summary>
        /// <returns>The string representation.</returns>
        public override string ToString()
        {
            StringBuilder b = new StringBuilder();
            b.Append(Media.ToString() + "\r\n");
            if (MediaTitle != null) { b.Append("i=" + MediaTitle + "\r\n"); }
            if (ConnectionData != null) { b.Append(ConnectionData.ToString() + "\r\n"); }
            if (EncryptionKey != null) { b.Append(EncryptionKey.ToString() + "\r\n"); }
            foreach (SDPAttribute attribute in _MediaAttributes)
            {
                b.Append(attribute.ToString() + "\r\n");
            }
            return b.ToString();
        }

        /// <summary>
        /// Parses the specified string representation.
        /// </summary>
        /// <param name="s">The string representation, starting with the "m=" line.</param>
        /// <returns>The parsed object, or null if it does not start with an "m=" line.</returns>
        public static SDPMediaDescription Parse(string s)
        {
            string[] lines = StringExtensions.SplitAndClean(s);
            if (lines.Length == 0 || !lines[0].StartsWith("m="))
            {
                return null;
            }

            SDPMediaDescription mediaDescription = new SDPMediaDescription(SDPMedia.Parse(lines[0]));
            for (int i = 1; i < lines.Length; i++)
            {
                string line = lines[i];
                char type = line[0];
                if (type == 'i') { mediaDescription.MediaTitle = line.Substring(2); }
                else if (type == 'c') { mediaDescription.ConnectionData = SDPConnectionData.Parse(line); }
                else if (type == 'k') { mediaDescription.EncryptionKey = SDPEncryptionKey.Parse(line); }
                else if (type == 'a') { mediaDescription.AddMediaAttribute(SDPAttribute.Parse(line)); }
            }
            return mediaDescription;
        }
    }
}
