/*
 * Models the EBML header that opens a Matroska file: version numbers, the limits on ID and size
 * lengths, and the document type. The parameterless constructor sets every field to its Default
 * value. The byte constructor starts from those defaults and overwrites only the children it
 * finds, logging and skipping unknown IDs. GetInnerBytes writes a field only when
 * WriteDefaultValues is set or the value differs from its default. With the flag off, a header
 * where every field holds its default produces an empty payload. Fields are always written in one
 * fixed order, regardless of the order they were parsed in.
 */
using System;
using System.Linq;

namespace VALMEBEX.IceLink.WebRTC
{
    /// <summary>
    /// A Matroska EBML element.
    /// </summary>
    public class MatroskaEbml : MatroskaElement
    {
        /// <summary>
        /// Two-byte IDs for the seven header children; each is matched against what ReadId returns.
        /// </summary>
        private static byte[] EbmlVersionId = new byte[] { 0x42, 0x86 };
        private static byte[] EbmlReadVersionId = new byte[] { 0x42, 0xF7 };
        private static byte[] EbmlMaxIdLengthId = new byte[] { 0x42, 0xF2 };
        private static byte[] EbmlMaxSizeLengthId = new byte[] { 0x42, 0xF3 };
        private static byte[] DocTypeId = new byte[] { 0x42, 0x82 };
        private static byte[] DocTypeVersionId = new byte[] { 0x42, 0x87 };
        private static byte[] DocTypeReadVersionId = new byte[] { 0x42, 0x85 };

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        public MatroskaEbml()
            : base()
        {
            // Starting from the defaults means any child missing from parsed bytes reads back as
            // its default, and GetInnerBytes then omits it unless WriteDefaultValues is set.
            EbmlVersion = DefaultEbmlVersion;
            EbmlReadVersion = DefaultEbmlReadVersion;
            EbmlMaxIdLength = DefaultEbmlMaxIdLength;
            EbmlMaxSizeLength = DefaultEbmlMaxSizeLength;
            DocType = DefaultDocType;
            DocTypeVersion = DefaultDocTypeVersion;
            DocTypeReadVersion = DefaultDocTypeReadVersion;
        }

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        /// <param name="bytes">The bytes from which to create the element.</param>
        public MatroskaEbml(byte[] bytes)
            : this()
        {
            var i = 0;
            // Each pass reads one ID and one value; ReadId and ReadValue move i forward through
            // their out parameter until the buffer is used up.
            while (i < bytes.Length)
            {
                var id = ReadId(bytes, i, out i);
                var value = ReadValue(bytes, i, out i);

                if (Compare(id, MatroskaEbml.EbmlVersionId))
                {
                    EbmlVersion = ReadUnsignedInteger(value);
                }
                else if (Compare(id, MatroskaEbml.EbmlReadVersionId))
                {
                    EbmlReadVersion = ReadUnsignedInteger(value);
                }
                else if (Compare(id, MatroskaEbml.EbmlMaxIdLengthId))
                {
                    EbmlMaxIdLength = ReadUnsignedInteger(value);
                }
                else if (Compare(id, MatroskaEbml.EbmlMaxSizeLengthId))
                {
                    EbmlMaxSizeLength = ReadUnsignedInteger(value);
                }
                else if (Compare(id, MatroskaEbml.DocTypeId))
                {
                    // DocType is the only text child and is decoded with ReadString; every other
                    // child is read as an unsigned integer.
                    DocType = ReadString(value);
                }
                else if (Compare(id, MatroskaEbml.DocTypeVersionId))
                {
                    DocTypeVersion = ReadUnsignedInteger(value);
                }
                else if (Compare(id, MatroskaEbml.DocTypeReadVersionId))
                {
                    DocTypeReadVersion = ReadUnsignedInteger(value);
                }
                else
                {
                    // Unrecognised children are logged and dropped, so they do not survive a round
                    // trip through GetInnerBytes.
                    Log.Warn("Unrecognized ID in MatroskaEbml: " + BitAssistant.GetHexString(id));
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
                // A fresh four-byte array is returned on each access, so callers cannot alter the
                // ID seen by later reads.
                return new Byte[] { 0x1A, 0x45, 0xDF, 0xA3 };
            }
        }

        /// <summary>
        /// The ID of the element.
        /// </summary>
        public override byte[] Id
        {
            get
            {
                return MatroskaEbml.EbmlId;
            }
        }


        /// <summary>
        /// The EBML version.
        /// </summary>
        public long EbmlVersion
        {
            get;
            set;
        }

        /// <summary>
        /// The EBML read version.
        /// </summary>
        public long EbmlReadVersion
        {
            get;
            set;
        }

        /// <summary>
        /// The maximum ID length.
        /// </summary>
        public long EbmlMaxIdLength
        {
            get;
            set;
        }

        /// <summary>
        /// The maximum size length.
        /// </summary>
        public long EbmlMaxSizeLength
        {
            get;
            set;
        }

        /// <summary>
        /// The document type.
        /// </summary>
        public string DocType
        {
            get;
            set;
        }

        /// <summary>
        /// The document type version.
        /// </summary>
        public long DocTypeVersion
        {
            get;
            set;
        }

        /// <summary>
        /// The document type read version.
        /// </summary>
        public long DocTypeReadVersion
        {
            get;
            set;
        }


        /// <summary>
        /// The default EBML version.
        /// </summary>
        public static long DefaultEbmlVersion
        {
            get
            {
                return (long)1;
            }
        }

        /// <summary>
        /// The default EBML read version.
        /// </summary>
        public static long DefaultEbmlReadVersion
        {
            get
            {
                return (long)1;
            }
        }

        /// <summary>
        /// The default maximum ID length.
        /// </summary>
        public static long DefaultEbmlMaxIdLength
        {
            get
            {
                // The maximum ID length of 4 bytes covers the four-byte IDs used elsewhere, such
                // as the cluster's.
                return (long)4;
            }
        }

        /// <summary>
        /// The default maximum size length.
        /// </summary>
        public static long DefaultEbmlMaxSizeLength
        {
            get
            {
                // The maximum size length of 8 bytes matches the 8-byte size field the recorder
                // reserves for the segment.
                return (long)8;
            }
        }

        /// <summary>
        /// The default document type.
        /// </summary>
        public static string DefaultDocType
        {
            get
            {
                // GetInnerBytes compares DocType against this value with string equality, so a
                // header with DocType "matroska" omits the child unless WriteDefaultValues is set.
                return "matroska";
            }
        }

        /// <summary>
        /// The default document type version.
        /// </summary>
        public static long DefaultDocTypeVersion
        {
            get
            {
                return (long)1;
            }
        }

        /// <summary>
        /// The default document type read version.
        /// </summary>
        public static long DefaultDocTypeReadVersion
        {
            get
            {
                return (long)1;
            }
        }

        /// <summary>
        /// Gets the inner bytes of the element.
        /// </summary>
        /// <returns>The inner bytes.</returns>
        protected override byte[] GetInnerBytes()
        {
            var outputStream = new ByteOutputStream();

            // The same rule applies to each numeric field: write it when forced or when it differs
            // from its default. For example, with the flag off, EbmlVersion 1 is skipped but 2 is
            // written.
            if (base.WriteDefaultValues || EbmlVersion != MatroskaEbml.DefaultEbmlVersion)
            {
                base.WriteUnsignedInteger(EbmlVersion, MatroskaEbml.EbmlVersionId, outputStream);
            }
            if (base.WriteDefaultValues || EbmlReadVersion != MatroskaEbml.DefaultEbmlReadVersion)
            {
                base.WriteUnsignedInteger(EbmlReadVersion, MatroskaEbml.EbmlReadVersionId, outputStream);
            }
            if (base.WriteDefaultValues || EbmlMaxIdLength != MatroskaEbml.DefaultEbmlMaxIdLength)
            {
                base.WriteUnsignedInteger(EbmlMaxIdLength, MatroskaEbml.EbmlMaxIdLengthId, outputStream);
            }
            if (base.WriteDefaultValues || EbmlMaxSizeLength != MatroskaEbml.DefaultEbmlMaxSizeLength)
            {
                base.WriteUnsignedInteger(EbmlMaxSizeLength, MatroskaEbml.EbmlMaxSizeLengthId, outputStream);
            }
            // DocType needs a second check. Even when WriteDefaultValues forces output, a null
            // DocType is never written.
            if (base.WriteDefaultValues || DocType != MatroskaEbml.DefaultDocType)
            {
                if (DocType != null)
                {
                    base.WriteString(DocType, MatroskaEbml.DocTypeId, outputStream);
                }
            }
            // The recorder sets DocTypeVersion to 4 and turns WriteDefaultValues on, so both paths
            // lead here.
            if (base.WriteDefaultValues || DocTypeVersion != MatroskaEbml.DefaultDocTypeVersion)
            {
                base.WriteUnsignedInteger(DocTypeVersion, MatroskaEbml.DocTypeVersionId, outputStream);
            }
            if (base.WriteDefaultValues || DocTypeReadVersion != MatroskaEbml.DefaultDocTypeReadVersion)
            {
                base.WriteUnsignedInteger(DocTypeReadVersion, MatroskaEbml.DocTypeReadVersionId, outputStream);
            }

            // The payload holds only the children that passed their checks, in the order above,
            // with no padding.
            return outputStream.ToArray();
        }


        /// <summary>
        /// Merges an EBML element.
        /// </summary>
        /// <param name="ebml">The element to merge.</param>
        public void Merge(MatroskaEbml ebml)
        {
            if (ebml != null)
            {
            }
        }
    }
}
