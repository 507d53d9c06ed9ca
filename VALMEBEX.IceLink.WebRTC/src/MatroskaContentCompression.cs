using System;
using System.Linq;

namespace VALMEBEX.IceLink.WebRTC
{
    /// <summary>
    /// A Matroska content compression element.
    /// </summary>
    public class MatroskaContentCompression : MatroskaElement
    {
        private static byte[] ContentCompAlgoId = new byte[] { 0x42, 0x54 };
        private static byte[] ContentCompSettingsId = new byte[] { 0x42, 0x55 };

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        public MatroskaContentCompression()
            : base()
        {
        }

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        /// <param name="bytes">The bytes from which to create the element.</param>
        public MatroskaContentCompression(byte[] bytes)
            : this()
        {
            // When no ContentCompAlgo child is present, the property stays 0, the default.
            var i = 0;
            while (i < bytes.Length)
            {
                var id = ReadId(bytes, i, out i);
                var value = ReadValue(bytes, i, out i);

                if (Compare(id, MatroskaContentCompression.ContentCompAlgoId))
                {
                    ContentCompAlgo = ReadUnsignedInteger(value);
                }
                else if (Compare(id, MatroskaContentCompression.ContentCompSettingsId))
                {
                    // The settings are kept as the raw value bytes, with no further parsing.
                    ContentCompSettings = value;
                }
                else
                {
                    Log.Warn("Unrecognized ID in MatroskaContentCompression: " + BitAssistant.GetHexString(id));
                }
            }
        }

        /// <summary>
        /// The EBML ID of the element.
        /// </summary>
        public static byte[] EbmlId
        {
            get
            {
                return new Byte[] { 0x50, 0x34 };
            }
        }

        /// <summary>
        /// The ID of the element.
        /// </summary>
        public override byte[] Id
        {
            get
            {
                return MatroskaContentCompression.EbmlId;
            }
        }

        /// <summary>
        /// The content compression algorithm.
        /// </summary>
        public long ContentCompAlgo
        {
            get;
            set;
        }

        /// <summary>
        /// The content compression algorithm settings (if any).
        /// </summary>
        public byte[] ContentCompSettings
        {
            get;
            set;
        }

        /// <summary>
        /// The default content compression algorithm.
        /// </summary>
        public static long DefaultContentCompAlgo
        {
            get
            {
                return (long)0;
            }
        }

        /// <summary>
        /// Gets the inner bytes of the element.
        /// </summary>
        /// <returns>The inner bytes.</returns>
        protected override byte[] GetInnerBytes()
        {
            var outputStream = new ByteOutputStream();

            // The algorithm is left out when it equals the default of 0, unless WriteDefaultValues
            // is set. A reader that treats a missing value as 0 gets the same result.
            if (base.WriteDefaultValues || ContentCompAlgo != MatroskaContentCompression.DefaultContentCompAlgo)
            {
                WriteUnsignedInteger(ContentCompAlgo, MatroskaContentCompression.ContentCompAlgoId, outputStream);
            }
            if (ContentCompSettings != null)
            {
                Write(ContentCompSettings, MatroskaContentCompression.ContentCompSettingsId, outputStream);
            }

            return outputStream.ToArray();
        }
    }
}
