using System.Text;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// UTF-8 text to and from bytes.
    /// </summary>
    public static class Utf8
    {
        /// <summary>The UTF-8 bytes of <paramref name="s" />.</summary>
        public static byte[] Encode(string s)
        {
            return Encoding.UTF8.GetBytes(s);
        }

        /// <summary>The text of UTF-8 bytes.</summary>
        public static string Decode(byte[] bytes)
        {
            return Encoding.UTF8.GetString(bytes);
        }

        /// <summary>The text of UTF-8 bytes.</summary>
        public static string Decode(byte[] bytes, int index, int length)
        {
            return Encoding.UTF8.GetString(bytes, index, length);
        }

        /// <summary>The number of UTF-8 bytes of <paramref name="s" />.</summary>
        public static int GetByteCount(string s)
        {
            return Encoding.UTF8.GetByteCount(s);
        }
    }
}
