/*
 * Encodes and decodes ASN.1 values in tag-length-value form and is the abstract base that every
 * ASN.1 type here derives from. Writing goes through GetBytes, which asks the subclass for its
 * tag, class, constructed flag, indefinite flag and contents, then puts the identifier and length
 * octets in front. Reading goes through ParseBytes, which decodes the identifier and length and
 * slices out the contents. It hands the contents to the ParseContents of the class that matches a
 * known universal tag, or to ASN1Unknown otherwise, and records the raw bytes it consumed. Shared
 * helpers handle base-128 groups, left zero padding, zero trimming and text timestamps.
 */
using System;
using System.Linq;
using System.Text;
using System.Collections.Generic;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Subclasses supply only GetProperties and GetContents; all framing of identifier and length
    /// is done here.
    /// </summary>
    internal abstract class ASN1Any
    {
        #region Properties

        /// <summary>
        /// Holds the exact bytes this value was parsed from, identifier and length included; stays
        /// null for values built in code, since only ParseBytes sets it.
        /// </summary>
        public byte[] SourceData
        {
            get;
            private set;
        }

        #endregion

        #region Constructors

        protected ASN1Any()
        {

        }

        #endregion

        #region Abstract Methods

        /// <summary>
        /// klass is one of the ASN1Class constants, already placed in the top two bits of the
        /// identifier byte.
        /// </summary>
        public abstract void GetProperties(out int tag, out int klass, out bool isConstructed, out bool isIndefinite);

        /// <summary>
        /// Returns the contents octets only; GetBytes adds the identifier and length.
        /// </summary>
        public abstract byte[] GetContents();

        #endregion

        #region Serialization (Usually not overridden)

        public byte[] GetBytes()
        {
            return ASN1Any.GetBytes(this);
        }

        /// <summary>
        /// Output order is identifier, length, contents and, for indefinite length, two zero bytes
        /// as the end-of-contents marker. For example, a universal primitive boolean true comes out
        /// as 0x01 0x01 0xFF.
        /// </summary>
        public static byte[] GetBytes(ASN1Any any)
        {
            int tag;
            int klass;
            bool isConstructed;
            bool isIndefinite;
            any.GetProperties(out tag, out klass, out isConstructed, out isIndefinite);
            var contents = any.GetContents();

            ByteCollection bytes = new ByteCollection();
            bytes.AddRange(ASN1Any.GetIdentifier(tag, klass, isConstructed));
            bytes.AddRange(ASN1Any.GetLength(contents, isIndefinite));
            bytes.AddRange(contents);
            if (isIndefinite)
            {
                bytes.AddRange(new byte[2]);
            }
            return bytes.ToArray();
        }

        /// <summary>
        /// Parses only the first value at the start of the array and discards the consumed byte
        /// count; any bytes after that value are ignored.
        /// </summary>
        public static ASN1Any ParseBytes(byte[] bytes)
        {
            int byteCount;
            return ASN1Any.ParseBytes(bytes, 0, out byteCount);
        }

        /// <summary>
        /// Returns null when the framing fails or when the matched type rejects its contents.
        /// byteCount is 0 when the framing itself failed.
        /// </summary>
        public static ASN1Any ParseBytes(byte[] bytes, int offset, out int byteCount)
        {
            var any = ParseBytesInternal(bytes, offset, out byteCount);
            if (any != null)
            {
                // Only successful parses get SourceData, and it covers exactly the byteCount bytes
                // that were consumed.
                any.SourceData = BitAssistant.SubArray(bytes, offset, byteCount);
            }
            return any;
        }

        private static ASN1Any ParseBytesInternal(byte[] bytes, int offset, out int byteCount)
        {
            // Rejects input with nothing to read at offset, so the identifier byte below can be
            // indexed.
            if (bytes == null || offset < 0 || offset >= bytes.Length)
            {
                byteCount = 0;
                return null;
            }
            // For a high tag number (low five bits all set), this also counts the base-128 tag
            // bytes that follow.
            int identifierLength = ASN1Any.GetIdentifierLength(bytes, offset);
            int tag;
            int klass;
            bool isConstructed;
            if (!ASN1Any.ParseIdentifier(bytes, offset, identifierLength,
                out tag, out klass, out isConstructed))
            {
                byteCount = 0;
                return null;
            }
            offset += identifierLength;

            // The length octets start here; returns early when the identifier used up the array,
            // so GetLengthLength does not index past the end.
            if (offset >= bytes.Length)
            {
                byteCount = 0;
                return null;
            }
            int lengthLength = ASN1Any.GetLengthLength(bytes, offset);
            int contentsLength;
            bool isIndefinite;
            if (!ASN1Any.ParseLength(bytes, offset, lengthLength,
                out contentsLength, out isIndefinite))
            {
                byteCount = 0;
                return null;
            }
            offset += lengthLength;

            // Checks that the declared contents fit in what remains of the array before slicing.
            if (contentsLength < 0 || contentsLength > bytes.Length - offset)
            {
                byteCount = 0;
                return null;
            }
            var contents = BitAssistant.SubArray(bytes, offset, contentsLength);
            offset += contentsLength;

            // Set before dispatch, so it stays nonzero even if the matched type's ParseContents
            // returns null.
            byteCount = identifierLength + lengthLength + contentsLength;

            // Only universal-class tags map to concrete types. The same tag numbers under the
            // application, context-specific or private class fall through to ASN1Unknown, as do
            // universal tags not listed here.
            if (klass == ASN1Class.Universal)
            {
                if (tag == 3)
                {
                    return ASN1BitString.ParseContents(contents);
                }
                else if (tag == 30)
                {
                    return ASN1BmpString.ParseContents(contents);
                }
                else if (tag == 1)
                {
                    return ASN1Boolean.ParseContents(contents);
                }
                else if (tag == 24)
                {
                    return ASN1GeneralizedTime.ParseContents(contents);
                }
                else if (tag == 27)
                {
                    return ASN1GeneralString.ParseContents(contents);
                }
                else if (tag == 25)
                {
                    return ASN1GraphicString.ParseContents(contents);
                }
                else if (tag == 22)
                {
                    return ASN1Ia5String.ParseContents(contents);
                }
                else if (tag == 2)
                {
                    return ASN1Integer.ParseContents(contents);
                }
                else if (tag == 5)
                {
                    return ASN1Null.ParseContents(contents);
                }
                else if (tag == 18)
                {
                    return ASN1NumericString.ParseContents(contents);
                }
                else if (tag == 6)
                {
                    return ASN1ObjectIdentifier.ParseContents(contents);
                }
                else if (tag == 4)
                {
                    return ASN1OctetString.ParseContents(contents);
                }
                else if (tag == 19)
                {
                    return ASN1PrintableString.ParseContents(contents);
                }
                else if (tag == 16)
                {
                    return ASN1Sequence.ParseContents(contents);
                }
                else if (tag == 17)
                {
                    return ASN1Set.ParseContents(contents);
                }
                else if (tag == 28)
                {
                    return ASN1UniversalString.ParseContents(contents);
                }
                else if (tag == 23)
                {
                    return ASN1UtcTime.ParseContents(contents);
                }
                else if (tag == 12)
                {
                    return ASN1Utf8String.ParseContents(contents);
                }
                else if (tag == 26)
                {
                    return ASN1VisibleString.ParseContents(contents);
                }
            }

            // Receives every identifier field plus the raw contents for anything not matched
            // above.
            return ASN1Unknown.ParseContents(tag, klass, isConstructed, isIndefinite, contents);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// A single length byte of 0x80 marks indefinite length: the contents run until two zero
        /// bytes.
        /// </summary>
        private static int IndefiniteLength = 0x80;

        /// <summary>
        /// Tag numbers below 31 share the first byte with the class and constructed bits; for
        /// example, universal constructed tag 16 gives 0x00 | 0x10 | 0x20 = 0x30. Tags from 31 up
        /// set all five tag bits and put the tag in base-128 bytes after it.
        /// </summary>
        private static byte[] GetIdentifier(int tag, int klass, bool isConstructed)
        {
            ByteCollection bytes = new ByteCollection();

            int flagBits = isConstructed ? 0x20 : 0x00;
            if (tag < 0x1f)
            {
                bytes.Add((byte)(klass | tag | flagBits));
            }
            else
            {
                bytes.Add((byte)(klass | 0x1f | flagBits));
                bytes.AddRange(ASN1Any.Encode128(new byte[] { (byte)tag }));
            }
            return bytes.ToArray();
        }

        /// <summary>
        /// Accepts only one- or two-byte identifiers, so a high tag number must fit in a single
        /// base-128 byte, which means tags up to 127.
        /// </summary>
        private static bool ParseIdentifier(byte[] bytes, int offset, int count,
            out int tag, out int klass, out bool isConstructed)
        {
            if ((bytes.Length < (offset + count))
                || (count < 1) || (count > 2))
            {
                tag = 0;
                klass = 0;
                isConstructed = false;
                return false;
            }
            if (count == 1)
            {
                // Short form: the tag is the low five bits.
                tag = bytes[offset] & (byte)0x1F;
            }
            else
            {
                // Long form: the tag is the base-128 byte after the leading one.
                tag = ASN1Any.Decode128Integer(bytes, offset + 1, count - 1);
            }
            // The class is the top two bits, matching the ASN1Class constants; bit 0x20 is the
            // constructed flag.
            klass = bytes[offset] & (byte)0xC0;
            isConstructed = ((bytes[offset] & 0x20) == 0x20) ? true : false;
            return true;
        }

        /// <summary>
        /// When the low five bits are all ones, the length is 1 plus Length128 of the following
        /// bytes. Length128 returns 0 when no terminating byte exists, which gives 1.
        /// </summary>
        private static int GetIdentifierLength(byte[] bytes, int offset)
        {
            if ((bytes[offset] & 0x1F) == 0x1F)
            {
                return 1 + ASN1Any.Length128(bytes, offset + 1);
            }
            return 1;
        }

        /// <summary>
        /// Short form is used below 128 bytes, so 5 contents bytes give 0x05. Longer contents get
        /// 0x80 OR'd with the number of length bytes, followed by the length with its leading zero
        /// bytes trimmed. Indefinite length is the lone byte 0x80.
        /// </summary>
        private static byte[] GetLength(byte[] contents, bool isIndefinite)
        {
            if (isIndefinite)
            {
                return new byte[] { (byte)ASN1Any.IndefiniteLength };
            }
            ByteCollection bytes = new ByteCollection();
            if (contents.Length < 128)
            {
                bytes.Add((byte)contents.Length);
            }
            else
            {
                var lengthBytes = ASN1Any.Trim(
                    BitAssistant.GetLongBytesNetwork(contents.Length));
                bytes.Add((byte)(128 | lengthBytes.Length));
                bytes.AddRange(lengthBytes);
            }
            return bytes.ToArray();
        }

        /// <summary>
        /// count comes from GetLengthLength; the call fails when the array is shorter than offset +
        /// count.
        /// </summary>
        private static bool ParseLength(byte[] bytes, int offset, int count,
            out int length, out bool isIndefinite)
        {
            if ((bytes.Length < (offset + count)) || (count < 1))
            {
                length = 0;
                isIndefinite = false;
                return false;
            }
            if (count == 1)
            {
                // Indefinite: the length is the distance from the byte after the length byte to
                // the first pair of zero bytes; if no pair is found, it stays 0.
                if (bytes[offset] == ASN1Any.IndefiniteLength)
                {
                    // find end of indefinite length by two zero bytes
                    length = 0;
                    for (int i = offset + count; i < bytes.Length - 1; i++)
                    {
                        if (bytes[i] == 0 && bytes[i + 1] == 0)
                        {
                            length = i - (offset + count);
                            break;
                        }
                    }
                    isIndefinite = true;
                }
                else
                {
                    // Short form: the byte itself is the length, from 0 to 127.
                    length = bytes[offset];
                    isIndefinite = false;
                }
                return true;
            }
            else
            {
                // Long form: the low seven bits give how many length bytes follow; more than 8
                // cannot fit the 64-bit read below.
                int actualCount = bytes[offset] & 0x7F;
                if (count != (actualCount + 1) || actualCount > 8)
                {
                    length = 0;
                    isIndefinite = false;
                    return false;
                }
                byte[] lengthBytes = BitAssistant.SubArray(bytes, offset + 1, actualCount);
                // Left-pads to 8 bytes so the length bytes can be read as one 64-bit number.
                long longLength = BitAssistant.ToLongNetwork(ASN1Any.Pad(lengthBytes, 8), 0);
                // Rejects lengths beyond the bytes left after the length octets; because that
                // remainder is an int, this also keeps the cast below in range.
                if (longLength < 0 || longLength > (long)bytes.Length - (offset + count))
                {
                    length = 0;
                    isIndefinite = false;
                    return false;
                }
                length = (int)longLength;
                isIndefinite = false;
                return true;
            }
        }

        /// <summary>
        /// 0x80 is the one-byte indefinite marker. Any other byte with the high bit set announces
        /// long form with (byte &amp; 0x7F) bytes following, so 0x82 gives 3; otherwise the short
        /// form takes 1 byte.
        /// </summary>
        private static int GetLengthLength(byte[] bytes, int offset)
        {
            if (bytes[offset] == ASN1Any.IndefiniteLength)
            {
                return 1;
            }
            else if ((bytes[offset] & 0x80) == 0x80)
            {
                return (bytes[offset] & 0x7F) + 1;
            }
            return 1;
        }

        /// <summary>
        /// Left-pads with zeros; for example, {0x01, 0x02} padded to 4 gives {0, 0, 1, 2}. length
        /// must be at least bytes.Length, because the padding array has length - bytes.Length
        /// elements.
        /// </summary>
        public static byte[] Pad(byte[] bytes, int length)
        {
            return ASN1Any.Pad(bytes, length, 0);
        }

        /// <summary>
        /// Puts padding bytes equal to value in front of the input.
        /// </summary>
        public static byte[] Pad(byte[] bytes, int length, int value)
        {
            ByteCollection paddedBytes = new ByteCollection();
            byte[] paddingBytes = new byte[length - bytes.Length];
            for (int n = 0; n < paddingBytes.Length; n++)
            {
                paddingBytes[n] = (byte)value;
            }
            paddedBytes.AddRange(paddingBytes);
            paddedBytes.AddRange(bytes);
            return paddedBytes.ToArray();
        }

        /// <summary>
        /// Drops all leading zero bytes, so an all-zero input gives an empty array.
        /// </summary>
        public static byte[] Trim(byte[] bytes)
        {
            return ASN1Any.Trim(bytes, 0);
        }

        public static byte[] Trim(byte[] bytes, int minLength)
        {
            return ASN1Any.Trim(bytes, minLength, bytes.Length);
        }

        /// <summary>
        /// Looks only at the last maxLength bytes and drops zero bytes before the first nonzero
        /// one, but always keeps the last minLength bytes. For example, {0, 0, 0, 5} with minLength
        /// 1 gives {5}, and {0, 0, 0, 0} with minLength 1 gives {0}.
        /// </summary>
        public static byte[] Trim(byte[] bytes, int minLength, int maxLength)
        {
            ByteCollection trimmedBytes = new ByteCollection();
            bool foundStart = false;
            for (int n = bytes.Length - maxLength; n < bytes.Length; n++)
            {
                int newByte = bytes[n] & 0xFF;
                if (!foundStart && newByte > 0)
                {
                    foundStart = true;
                }
                if (foundStart || bytes.Length - n <= minLength)
                {
                    trimmedBytes.Add((byte)newByte);
                }
            }

            return trimmedBytes.ToArray();
        }

        /// <summary>
        /// Re-packs the input bits, read as one number from value[0] onward, into 7-bit groups with
        /// the high bit set on every group except the last. Leading groups that are exactly 0x80
        /// are then dropped. For example, {0x81} becomes {0x81, 0x01}, while {0x05} first becomes
        /// {0x80, 0x05} and is trimmed to {0x05}.
        /// </summary>
        public static byte[] Encode128(byte[] value)
        {
            // Room for ceil(bits / 7) groups, so one input byte needs 2.
            byte[] encodedValue = new byte[(int)MathAssistant.Ceil(ASN1Any.IntToDouble(value.Length) * 8d / 7d)];
            // Walks backwards from the last bit in steps of 7. i is a bit position counted from
            // the first bit of value[0], u is the output group, x is the input byte and y is the
            // bit within that byte.
            for (var i = value.Length * 8 - 1; i >= 0; i -= 7)
            {
                var u = i / 7;
                var x = (int)MathAssistant.Floor(ASN1Any.IntToDouble(i) / 8d);
                var y = i % 8;
                var group = value[x];
                // When y is 7, the group ends on a byte boundary and is that byte's low seven
                // bits.
                if (y == 7)
                {
                    group &= 0x7F;
                }
                else if (y == 6)
                {
                    group &= 0xFE;
                }
                else
                {
                    // Otherwise the group straddles two bytes: the top bits of value[x] are
                    // shifted down and joined with the low bits of value[x - 1] shifted up, using
                    // the masks below.
                    var l = value[x] & 0xFF;
                    l &= ASN1Any.Encode128LowerBytes[y];
                    var r = (x == 0) ? 0 : value[x - 1] & 0xFF;
                    r &= ASN1Any.Encode128UpperBytes[y];
                    group = (byte)((l >> (7 - y)) | (r << (y + 1)));
                }
                // Every group except the last gets the continuation bit.
                if (u < (encodedValue.Length - 1))
                {
                    group |= 0x80;
                }
                encodedValue[u] = group;
            }
            // Strips leading 0x80 groups, which carry no value bits.
            for (; (encodedValue[0] & 0xFF) == 0x80; encodedValue = BitAssistant.SubArray(encodedValue, 1))
            {

            }
            return encodedValue;
        }

        public static byte[] Decode128(byte[] encoded)
        {
            return ASN1Any.Decode128(encoded, 0, encoded.Length);
        }

        /// <summary>
        /// Inverse of Encode128: joins the low seven bits of each group and splits them into bytes
        /// from the end. For example, {0x81, 0x01} decodes to {0x00, 0x81}; callers then pad the
        /// result and convert it to a number.
        /// </summary>
        public static byte[] Decode128(byte[] encoded, int offset, int length)
        {
            // ceil(length * 7 / 8) bytes, so 2 groups give 2 bytes; any surplus high bytes come
            // out zero.
            byte[] decodedValue = new byte[(int)MathAssistant.Ceil(ASN1Any.IntToDouble(length) * 7d / 8d)];
            for (var i = length * 7 - 1; i >= 0; i -= 8)
            {
                var x = Convert.ToInt32(MathAssistant.Floor(ASN1Any.IntToDouble(i) / 7d));
                var u = i / 8;
                var y = i % 7;
                var r = encoded[offset + x];
                r &= ASN1Any.Decode128LowerBytes[y];
                byte l = (x == 0) ? (byte)0 : encoded[offset + x - 1];
                l &= ASN1Any.Decode128UpperBytes[y];
                var b = (byte)(((int)r >> (6 - y)) | ((int)l << (y + 1)));
                decodedValue[u] = b;
            }
            return decodedValue;
        }

        /// <summary>
        /// Encode128 masks indexed by y: the bits of the current byte and of the previous byte that
        /// together form one 7-bit group.
        /// </summary>
        private static byte[] Encode128LowerBytes = new byte[] { 0x80, 0xC0, 0xE0, 0xF0, 0xF8, 0xFC };
        private static byte[] Encode128UpperBytes = new byte[] { 0x3F, 0x1F, 0x0F, 0x07, 0x03, 0x01 };

        /// <summary>
        /// Decode128 masks indexed by y: the bits of the current group and of the one before it
        /// that together form one output byte.
        /// </summary>
        private static byte[] Decode128LowerBytes = new byte[] { 0x40, 0x60, 0x70, 0x78, 0x7C, 0x7E, 0x7F };
        private static byte[] Decode128UpperBytes = new byte[] { 0x7F, 0x3F, 0x1F, 0x0F, 0x07, 0x03, 0x01 };

        private static double IntToDouble(int value)
        {
            return value;
        }

        /// <summary>
        /// Counts the bytes of one base-128 number starting at offset, up to and including the
        /// first byte whose high bit is clear; returns 0 if the array ends first.
        /// </summary>
        public static int Length128(byte[] encoded, int offset)
        {
            for (int n = offset; n < encoded.Length; n++)
            {
                if ((encoded[n] & 0x80) == 0)
                {
                    return n - offset + 1;
                }
            }
            return 0;
        }

        /// <summary>
        /// Trims leading zero bytes but keeps at least one, so 0 encodes as the single group 0x00.
        /// </summary>
        public static byte[] Encode128Long(long value)
        {
            byte[] bytes = BitAssistant.GetLongBytesNetwork(value);
            var trimmedBytes = ASN1Any.Trim(bytes, 1);
            return ASN1Any.Encode128(trimmedBytes);
        }

        public static long Decode128Long(byte[] bytes)
        {
            return ASN1Any.Decode128Long(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// The decoded bytes are left-padded to 8 for a 64-bit read, so Pad requires the decoded
        /// result to be at most 8 bytes.
        /// </summary>
        public static long Decode128Long(byte[] bytes, int offset, int length)
        {
            var decodedValue = ASN1Any.Decode128(bytes, offset, length);
            var paddedBytes = ASN1Any.Pad(decodedValue, 8);
            return BitAssistant.ToLongNetwork(paddedBytes, 0);
        }

        /// <summary>
        /// Same steps as Encode128Long, applied to a 4-byte value.
        /// </summary>
        public static byte[] Encode128Integer(int value)
        {
            byte[] bytes = BitAssistant.GetIntegerBytesNetwork(value);
            var trimmedBytes = ASN1Any.Trim(bytes, 1);
            return ASN1Any.Encode128(trimmedBytes);
        }

        public static int Decode128Integer(byte[] bytes)
        {
            return ASN1Any.Decode128Integer(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Same as Decode128Long but with 4 bytes; for example, {0x81, 0x01} decodes to {0x00,
        /// 0x81} and pads to {0x00, 0x00, 0x00, 0x81} before the read.
        /// </summary>
        public static int Decode128Integer(byte[] bytes, int offset, int length)
        {
            var decodedValue = ASN1Any.Decode128(bytes, offset, length);
            var paddedBytes = ASN1Any.Pad(decodedValue, 4);
            return BitAssistant.ToIntegerNetwork(paddedBytes, 0);
        }

        public static byte[] Encode128Short(short value)
        {
            byte[] bytes = BitAssistant.GetShortBytesNetwork(value);
            var trimmedBytes = ASN1Any.Trim(bytes, 1);
            return ASN1Any.Encode128(trimmedBytes);
        }

        public static short Decode128Short(byte[] bytes)
        {
            return ASN1Any.Decode128Short(bytes, 0, bytes.Length);
        }

        public static short Decode128Short(byte[] bytes, int offset, int length)
        {
            var decodedValue = ASN1Any.Decode128(bytes, offset, length);
            var paddedBytes = ASN1Any.Pad(decodedValue, 2);
            return BitAssistant.ToShortNetwork(paddedBytes, 0);
        }

        /// <summary>
        /// Writes each field as decimal digits forced to its given width: shorter fields get
        /// leading zeros and longer ones lose leading digits. So a four-digit year with yearLength
        /// 2 keeps its last two digits, and month 3 with width 2 becomes 03. Fields are taken from
        /// the DateTime as stored, and the caller appends any suffix.
        /// </summary>
        public static string SerializeTimestamp(DateTime timestamp,
            int yearLength, int monthLength, int dayLength,
            int hourLength, int minuteLength, int secondLength)
        {
            string year = timestamp.Year.ToString();
            string month = timestamp.Month.ToString();
            string day = timestamp.Day.ToString();
            string hour = timestamp.Hour.ToString();
            string minute = timestamp.Minute.ToString();
            string second = timestamp.Second.ToString();
            while (year.Length < yearLength)
            {
                year = "0" + year;
            }
            while (year.Length > yearLength)
            {
                year = year.Substring(1);
            }
            while (month.Length < monthLength)
            {
                month = "0" + month;
            }
            while (month.Length > monthLength)
            {
                month = month.Substring(1);
            }
            while (day.Length < dayLength)
            {
                day = "0" + day;
            }
            while (day.Length > dayLength)
            {
                day = day.Substring(1);
            }
            while (hour.Length < hourLength)
            {
                hour = "0" + hour;
            }
            while (hour.Length > hourLength)
            {
                hour = hour.Substring(1);
            }
            while (minute.Length < minuteLength)
            {
                minute = "0" + minute;
            }
            while (minute.Length > minuteLength)
            {
                minute = minute.Substring(1);
            }
            while (second.Length < secondLength)
            {
                second = "0" + second;
            }
            while (second.Length > secondLength)
            {
                second = second.Substring(1);
            }
            string timestampString = string.Format("{0}{1}{2}{3}{4}{5}",
                year, month, day, hour, minute, second);
            return timestampString;
        }

        /// <summary>
        /// Parses text of the form YYMMDD[hh[mm[ss]]]Z or YYYYMMDDhhmmssZ. When the trailing Z is
        /// missing, or the body is odd-length or shorter than six characters, it logs an error and
        /// returns the current UTC time instead of throwing.
        /// </summary>
        public static DateTime DeserializeTimestamp(string timestampString)
        {
            if (!timestampString.EndsWith("Z"))
            {
                Log.ErrorFormat("Timestamp format is incorrect: {0}.", timestampString);
                return DateTime.UtcNow;
            }
            string timestampWithoutZ = timestampString.Substring(0, timestampString.Length - 1);
            if (timestampWithoutZ.Length % 2 > 0 || timestampWithoutZ.Length < "YYMMDD".Length)
            {
                Log.ErrorFormat("Timestamp format is incorrect: {0}.", timestampString);
                return DateTime.UtcNow;
            }
            // The checks run in sequence so a short form is padded step by step: 6 characters
            // become 8, then 10, then 12, with the missing hours, minutes and seconds set to zero.
            if (timestampWithoutZ.Length == "YYMMDD".Length)
            {
                timestampWithoutZ += "00";
            }
            if (timestampWithoutZ.Length == "YYMMDDhh".Length)
            {
                timestampWithoutZ += "00";
            }
            if (timestampWithoutZ.Length == "YYMMDDhhmm".Length)
            {
                timestampWithoutZ += "00";
            }
            // A twelve-character body has a two-digit year, which is widened to four digits here;
            // a fourteen-character body already has four and skips this step.
            if (timestampWithoutZ.Length == "YYMMDDhhmmss".Length)
            {
                // two-digit years of 50 and above belong to the 1900s
                int utcTimeOffset = ParseAssistant.ParseIntegerValue(timestampWithoutZ.Substring(0, 2));
                if (utcTimeOffset >= 50)
                {
                    timestampWithoutZ = "19" + timestampWithoutZ;
                }
                else
                {
                    timestampWithoutZ = "20" + timestampWithoutZ;
                }
            }
            // Reads fixed-width fields from the fourteen-character body; new DateTime throws if
            // any field is out of range.
            int i = 0;
            int year = ParseAssistant.ParseIntegerValue(timestampWithoutZ.Substring(i, 4)); i += 4;
            int month = ParseAssistant.ParseIntegerValue(timestampWithoutZ.Substring(i, 2)); i += 2;
            int day = ParseAssistant.ParseIntegerValue(timestampWithoutZ.Substring(i, 2)); i += 2;
            int hour = ParseAssistant.ParseIntegerValue(timestampWithoutZ.Substring(i, 2)); i += 2;
            int minute = ParseAssistant.ParseIntegerValue(timestampWithoutZ.Substring(i, 2)); i += 2;
            int second = ParseAssistant.ParseIntegerValue(timestampWithoutZ.Substring(i, 2)); i += 2;
            return new DateTime(year, month, day, hour, minute, second);
        }

        #endregion
    }
}
