using System;
using System.Collections.Generic;
using System.Text;

namespace VALMEBEX.IceLink.Sdp.Rtp
{
    /// <summary>
    /// The "simulcast" attribute (RFC 8853): one or two stream descriptions, "send" or "recv"
    /// followed by streams joined by ';', each a list of RID alternatives joined by ','.
    /// </summary>
    public class SimulcastAttribute : Attribute
    {
        /// <summary>
        /// The stream descriptions.
        /// </summary>
        public SimulcastStreamDescription[] Descriptions { get; private set; }

        /// <summary>
        /// Creates a simulcast attribute.
        /// </summary>
        public SimulcastAttribute(SimulcastStreamDescription[] descriptions)
        {
            // A null or empty array is rejected. FromAttributeValue also rejects empty text before
            // reaching this constructor.
            if (descriptions == null || descriptions.Length == 0)
            {
                throw new Exception("Simulcast attribute requires at least one stream description.");
            }
            AttributeType = VALMEBEX.IceLink.Sdp.AttributeType.SimulcastAttribute;
            MultiplexingCategory = VALMEBEX.IceLink.Sdp.AttributeCategory.Special;
            // The array is stored without a copy, so later changes by the caller show up in the
            // written value.
            Descriptions = descriptions;
        }

        /// <summary>
        /// Parses the value of a simulcast attribute.
        /// </summary>
        public static SimulcastAttribute FromAttributeValue(string value)
        {
            // Empty entries are removed, so repeated spaces between tokens do not break the
            // direction and streams pairing.
            string[] parts = value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Tokens must come in pairs of direction and streams. "send a;b recv c" gives two
            // descriptions, while "send a recv" has three tokens and is rejected.
            if (parts.Length == 0 || parts.Length % 2 != 0)
            {
                throw new Exception(string.Format("Simulcast attribute '{0}' needs a direction and streams for each description.", value));
            }
            List<SimulcastStreamDescription> descriptions = new List<SimulcastStreamDescription>();
            for (int i = 0; i < parts.Length; i += 2)
            {
                List<SimulcastStream> streams = new List<SimulcastStream>();
                // Empty entries are kept here. "a;;b" passes an empty id to
                // SimulcastStreamId.Parse.
                foreach (string stream in parts[i + 1].Split(';'))
                {
                    List<SimulcastStreamId> ids = new List<SimulcastStreamId>();
                    foreach (string id in stream.Split(','))
                    {
                        ids.Add(SimulcastStreamId.Parse(id));
                    }
                    streams.Add(new SimulcastStream(ids.ToArray()));
                }
                // The direction text is passed on as written. It is not checked here.
                descriptions.Add(new SimulcastStreamDescription(parts[i], streams.ToArray()));
            }
            return new SimulcastAttribute(descriptions.ToArray());
        }

        /// <summary>
        /// Gets the attribute value.
        /// </summary>
        protected override string GetAttributeValue()
        {
            StringBuilder builder = new StringBuilder();
            foreach (SimulcastStreamDescription description in Descriptions)
            {
                // A space goes only between descriptions, so the value never starts with a space.
                if (builder.Length > 0)
                {
                    builder.Append(" ");
                }
                builder.Append(description.Direction);
                builder.Append(" ");
                // For example, streams [a,b] and [c] under "send" are written as "send a,b;c".
                // FromAttributeValue splits that form back the same way.
                for (int i = 0; i < description.Streams.Length; i++)
                {
                    if (i > 0)
                    {
                        builder.Append(";");
                    }
                    SimulcastStreamId[] ids = description.Streams[i].Ids;
                    for (int j = 0; j < ids.Length; j++)
                    {
                        if (j > 0)
                        {
                            builder.Append(",");
                        }
                        builder.Append(ids[j].ToString());
                    }
                }
            }
            return builder.ToString();
        }
    }
}
