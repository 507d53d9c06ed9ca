namespace VALMEBEX
{
    public class StringAssistant
    {
        /// <summary>
        /// Returns true if the input string is null, a zero-length string, or consists only of white space characters.
        /// </summary>
        /// <param name="s">The input string.</param>
        /// <returns></returns>
        public static bool IsNullOrWhiteSpace(string s)
        {
            return string.IsNullOrWhiteSpace(s);
        }

        /// <summary>
        /// Copies from offset to the end. An offset equal to the length gives an empty array.
        /// </summary>
        public static string[] SubArray(string[] array, int offset)
        {
            return SubArray(array, offset, array.Length - offset);
        }

        /// <summary>
        /// No bounds checks are made, so an out-of-range offset or count throws from the array
        /// access.
        /// </summary>
        public static string[] SubArray(string[] array, int offset, int count)
        {
            string[] result = new string[count];
            for (int i = 0; i < count; i++) {
                result[i] = array[offset + i];
            }
            return result;
        }
    }
}
