/*
 * Holds the text of an RTP header extension element and writes it as one leading byte followed by
 * the UTF-8 text. That leading byte carries the element's Id and the text length minus one. Text
 * and TextUtf8 each update the other, so both stay consistent whichever form a constructor
 * supplies. Derived classes can call the protected ParseBytes to recover an id and text bytes,
 * then pass them to the byte-array constructor.
 */
using System;

namespace VALMEBEX.IceLink.Rtp {

    internal abstract class HeaderShortSourceDescription : HeaderExtensionElement {

        #region Fields

        private string _Text;
        private byte[] _TextUtf8;

        #endregion

        #region Properties

        /// <summary>
        /// Counts the leading Id/length byte plus the encoded text, so a 3-byte text gives 4.
        /// </summary>
        public override int Length {
            get {
                return 1 + this.TextUtf8.Length;
            }
        }

        public string Text {
            get {
                return _Text;
            }
            // Re-encodes on every set so TextUtf8 always matches Text; null is rejected before
            // either field changes.
            private set {
                if (value == null) {
                    throw new Exception("Text cannot be null.");
                }
                _Text = value;
                _TextUtf8 = Utf8.Encode(value);
            }
        }

        public byte[] TextUtf8 {
            get {
                return _TextUtf8;
            }
            // Decodes on every set so Text always matches these bytes; null is rejected before
            // either field changes.
            private set {
                if (value == null) {
                    throw new Exception("Text (UTF-8) cannot be null.");
                }
                _TextUtf8 = value;
                _Text = Utf8.Decode(value);
            }
        }

        #endregion

        #region Constructors
        
        private HeaderShortSourceDescription(HeaderExtensionType type, HeaderExtensionForm form) {
            this.Id = -1;
            this.Type = type;
            this.Form = form;
        }

        /// <summary>
        /// Id stays at -1 here; only the byte-array constructor assigns one.
        /// </summary>
        public HeaderShortSourceDescription(HeaderExtensionType type, HeaderExtensionForm form, string text)
            : this(type, form) {
            this.Text = text;
        }

        public HeaderShortSourceDescription(HeaderExtensionType type, HeaderExtensionForm form, int id, byte[] textUtf8)
            : this(type, form) {
            this.Id = id;
            this.TextUtf8 = textUtf8;
        }

        #endregion

        #region Methods
        
        internal override void FillBytes(DataBuffer buffer, int offset, out int bytesWritten) {
            buffer.Write4(this.Id, offset, 0);
            // The length is stored minus one, so 3 text bytes are written as 2 and ParseBytes adds
            // the 1 back.
            buffer.Write4(this.TextUtf8.Length - 1, offset, 4);
            buffer.WriteBytes(this.TextUtf8, offset + 1);
            bytesWritten = this.Length;
        }

        protected static void ParseBytes(DataBuffer buf, int offset, out int bytesRead, out int id, out byte[] textUtf8) {
            id = buf.Read4(offset, 0);
            // Restores the stored length: a stored 2 yields 3 text bytes and a bytesRead of 4,
            // counting the leading byte.
            int textLength = buf.Read4(offset, 4) + 1;
            textUtf8 = buf.Subset(offset + 1, textLength).ToArray();
            bytesRead = 1 + textLength;
        }

        #endregion

    }

}
