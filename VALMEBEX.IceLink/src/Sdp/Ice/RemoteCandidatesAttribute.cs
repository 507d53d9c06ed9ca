using System;
using System.Collections.Generic;

namespace VALMEBEX.IceLink.Sdp.Ice
{
    /// <summary>
    /// The ICE "remote-candidates" attribute (RFC 8839): triples of component ID, address and port.
    /// </summary>
    public class RemoteCandidatesAttribute : Attribute
    {
        /// <summary>
        /// The remote candidates.
        /// </summary>
        public SDPRemoteCandidate[] Candidates { get; private set; }

        /// <summary>
        /// Creates a remote candidates attribute.
        /// </summary>
        public RemoteCandidatesAttribute(SDPRemoteCandidate[] candidates)
        {
            if (candidates == null)
            {
                throw new Exception("candidates cannot be null.");
            }
            AttributeType = VALMEBEX.IceLink.Sdp.AttributeType.IceRemoteCandidatesAttribute;
            MultiplexingCategory = VALMEBEX.IceLink.Sdp.AttributeCategory.Transport;
            Candidates = candidates;
        }

        /// <summary>
        /// Parses the value of a remote candidates attribute.
        /// </summary>
        public static RemoteCandidatesAttribute FromAttributeValue(string value)
        {
            string[] split = value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            List<SDPRemoteCandidate> candidates = new List<SDPRemoteCandidate>();
            for (int i = 0; i + 3 <= split.Length; i += 3)
            {
                candidates.Add(SDPRemoteCandidate.Parse(string.Join(" ", split, i, 3)));
            }
            return new RemoteCandidatesAttribute(candidates.ToArray());
        }

        /// <summary>
        /// Gets the attribute value.
        /// </summary>
        protected override string GetAttributeValue()
        {
            string[] strings = new string[Candidates.Length];
            for (int i = 0; i < Candidates.Length; i++)
            {
                strings[i] = Candidates[i].ToString();
            }
            return string.Join(" ", strings);
        }
    }
}
