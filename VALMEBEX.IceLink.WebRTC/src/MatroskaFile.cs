using System.Linq;
using System.Text;

namespace VALMEBEX.IceLink.WebRTC
{
    /// <summary>
    /// A Matroska file.
    /// </summary>
    public class MatroskaFile
    {
        /// <summary>
        /// Creates a new instance.
        /// </summary>
        public MatroskaFile()
        {
        }

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        /// <param name="bytes">The bytes from which to create the file.</param>
        public MatroskaFile(byte[] bytes)
            : this()
        {
            // Only the EBML header and the segment are recognised at the top level. If either
            // appears more than once, the last one wins.
            var i = 0;
            while (i < bytes.Length)
            {
                var id = MatroskaElement.ReadId(bytes, i, out i);
                var value = MatroskaElement.ReadValue(bytes, i, out i);

                if (MatroskaElement.Compare(id, MatroskaEbml.EbmlId))
                {
                    Ebml = new MatroskaEbml(value);
                }
                else if (MatroskaElement.Compare(id, MatroskaSegment.EbmlId))
                {
                    Segment = new MatroskaSegment(value);
                }
                else
                {
                    Log.Warn("Unrecognized ID in MatroskaFile: " + BitAssistant.GetHexString(id));
                }
            }
        }

        /// <summary>
        /// The EBML element.
        /// </summary>
        public MatroskaEbml Ebml
        {
            get;
            set;
        }

        /// <summary>
        /// The segment element.
        /// </summary>
        public MatroskaSegment Segment
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the individual bytes of the file.
        /// </summary>
        /// <returns>The bytes.</returns>
        public byte[] GetBytes()
        {
            var outputStream = new ByteOutputStream();

            // The header is written before the segment, whatever order they were parsed in.
            if (Ebml != null)
            {
                outputStream.WriteBuffer(Ebml.GetBytes());
            }
            if (Segment != null)
            {
                outputStream.WriteBuffer(Segment.GetBytes());
            }

            return outputStream.ToArray();
        }

        /// <summary>
        /// Merges a file.
        /// </summary>
        /// <param name="file">The file to merge.</param>
        public void Merge(MatroskaFile file)
        {
            if (file != null)
            {
                // Merge the EBML elements.
                if (Ebml == null)
                {
                    Ebml = file.Ebml;
                }
                else
                {
                    Ebml.Merge(file.Ebml);
                }

                // Merge the segment elements.
                if (Segment == null)
                {
                    Segment = file.Segment;
                }
                else
                {
                    Segment.Merge(file.Segment);
                }
            }
        }
    }
}
