using System;
using System.Text;

namespace VALMEBEX.IceLink.Sdp
{
    /// <summary>
    /// Class representing a Uniform Resource Identifier ("URI") in an SDP description.
    /// </summary>
    public class UriEncryptionKey : EncryptionKey
    {
        /// <summary>
        /// The Uniform Resource Identifier ("URI") where the key can be obtained.
        /// </summary>
		public Uri Uri { get; private set; }

		/// <summary>
		/// Creates a Uniform Resource Indentifier ("URI").
		/// </summary>
		/// <param name="uri">Uniform Resource Identifier ("URI").</param>
		public UriEncryptionKey(Uri uri)
        {
			// Only null is rejected. Any Uri instance is accepted, relative or absolute.
			if (uri == null) { throw new Exception("uri cannot be null."); }
			Uri = uri;
		}

        internal override string GetMethodAndValue()
        {
            StringBuilder builder = new StringBuilder();
            // The method and value are joined with "uri:", for example "uri:" followed by
            // Uri.ToString().
            builder.Append("uri:");
            builder.Append(Uri.ToString());
            return builder.ToString();
        }
    }
}
