/*
 * Wraps the framework parsers for numeric, Boolean and Guid values behind a shared null-or-empty
 * check. The Parse methods throw a plain Exception on null or empty input and otherwise let the
 * framework parser throw on bad or out-of-range text. The TryParse methods return false with a
 * zero or default result instead. The numeric methods parse with NumberStyles.Any under the
 * invariant culture, so results do not depend on the machine's locale.
 */
using System;
using System.Linq;
using System.Globalization;

namespace VALMEBEX
{
    public class ParseAssistant
	{
        public static byte ParseByteValue(string s)
        {
            // Null and empty input are rejected here with a general Exception, not the
            // ArgumentNullException or FormatException the framework parser would raise, so
            // callers that catch only FormatException miss this case.
            if (String.IsNullOrEmpty(s))
            {
                throw new Exception("String is empty.");
            }

            // NumberStyles.Any allows surrounding whitespace, a sign, parentheses for negatives,
            // thousands separators, a decimal point and an exponent. Under the invariant culture "
            // 1,234 " becomes 1234 for the wider types, while "256" overflows a byte and throws
            // OverflowException.
            return Byte.Parse(s, NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture);
        }

        public static Int16 ParseShortValue(string s)
        {
            if (String.IsNullOrEmpty(s))
            {
                throw new Exception("String is empty.");
            }

            return Int16.Parse(s, NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture);
        }

        public static Int32 ParseIntegerValue(string s)
        {
            if (String.IsNullOrEmpty(s))
            {
                throw new Exception("String is empty.");
            }

            return Int32.Parse(s, NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture);
        }

        public static Int64 ParseLongValue(string s)
        {
            if (String.IsNullOrEmpty(s))
            {
                throw new Exception("String is empty.");
            }

            return Int64.Parse(s, NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture);
        }

        public static Single ParseFloatValue(string s)
        {
            if (String.IsNullOrEmpty(s))
            {
                throw new Exception("String is empty.");
            }

            // The floating and decimal methods use the same style set, so "1e3" gives 1000 and
            // "(2.5)" gives -2.5.
            return Single.Parse(s, NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture);
        }

        public static Double ParseDoubleValue(string s)
        {
            if (String.IsNullOrEmpty(s))
            {
                throw new Exception("String is empty.");
            }

            return Double.Parse(s, NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture);
        }

        public static Decimal ParseDecimalValue(string s)
        {
            if (String.IsNullOrEmpty(s))
            {
                throw new Exception("String is empty.");
            }

            return Decimal.Parse(s, NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture);
        }

        public static Boolean ParseBooleanValue(string s)
        {
            if (String.IsNullOrEmpty(s))
            {
                throw new Exception("String is empty.");
            }

            // Boolean.Parse takes no culture or style. It accepts True or False in any letter case
            // with surrounding whitespace, and it throws FormatException on anything else,
            // including 1 or 0.
            return Boolean.Parse(s);
        }

        public static Guid ParseGuidValue(string s)
        {
            if (String.IsNullOrEmpty(s))
            {
                throw new Exception("String is empty.");
            }

            // The Guid constructor accepts standard layouts such as 32 hex digits with or without
            // hyphens, braces or parentheses, and it throws FormatException otherwise.
            return new Guid(s);
        }

        public static Boolean TryParseByteValue(string s, out byte byteResult)
        {
            if (String.IsNullOrEmpty(s))
            {
                // The out parameter must be assigned before returning, so empty input yields 0
                // alongside false. Each TryParse method below repeats this pattern.
                byteResult = 0;
                return false;
            }

            // This uses the same style set and culture as ParseByteValue, but overflow or
            // malformed text returns false with byteResult set to 0 instead of throwing.
            return Byte.TryParse(s, NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out byteResult);
        }

        public static Boolean TryParseShortValue(string s, out Int16 shortResult)
        {
            if (String.IsNullOrEmpty(s))
            {
                shortResult = 0;
                return false;
            }

            return Int16.TryParse(s, NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out shortResult);
        }

        public static Boolean TryParseIntegerValue(string s, out Int32 intResult)
        {
            if (String.IsNullOrEmpty(s))
            {
                intResult = 0;
                return false;
            }

            return Int32.TryParse(s, NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out intResult);
        }

        public static Boolean TryParseLongValue(string s, out Int64 longResult)
        {
            if (String.IsNullOrEmpty(s))
            {
                longResult = 0;
                return false;
            }

            return Int64.TryParse(s, NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out longResult);
        }

        public static Boolean TryParseFloatValue(string s, out Single floatResult)
        {
            if (String.IsNullOrEmpty(s))
            {
                floatResult = 0;
                return false;
            }

            return Single.TryParse(s, NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out floatResult);
        }

        public static Boolean TryParseDoubleValue(string s, out Double doubleResult)
        {
            if (String.IsNullOrEmpty(s))
            {
                doubleResult = 0;
                return false;
            }

            return Double.TryParse(s, NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out doubleResult);
        }

        public static Boolean TryParseDecimalValue(string s, out Decimal decimalResult)
        {
            if (String.IsNullOrEmpty(s))
            {
                decimalResult = 0;
                return false;
            }

            return Decimal.TryParse(s, NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimalResult);
        }

        public static Boolean TryParseBooleanValue(string s, out Boolean boolResult)
        {
            if (String.IsNullOrEmpty(s))
            {
                boolResult = false;
                return false;
            }

            return Boolean.TryParse(s, out boolResult);
        }

        public static Boolean TryParseGuidValue(string s, out Guid guidResult)
        {
            // Unlike the other TryParse methods, this one calls the throwing Guid constructor and
            // catches any exception, which turns malformed text into a false result.
            try
            {
                if (!String.IsNullOrEmpty(s))
                {
                    guidResult = new Guid(s);
                    return true;
                }
            }
            catch (Exception)
            {
            }
            
            // This line is reached on null, empty or malformed input, and the result is the
            // default Guid, equal to Guid.Empty.
            guidResult = new Guid();
            return false;
        }
	}
}
