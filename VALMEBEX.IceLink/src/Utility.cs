using System;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Shared helpers.
    /// </summary>
    public static class Utility
    {
        /// <summary>
        /// A new random identifier (32 hexadecimal digits).
        /// </summary>
        public static string GenerateId()
        {
            return Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// The first element, or the default when the array is null or empty.
        /// </summary>
        public static T FirstOrDefault<T>(T[] array)
        {
            return array == null || array.Length == 0 ? default(T) : array[0];
        }
    }
}
