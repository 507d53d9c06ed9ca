using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace VALMEBEX.WebSync
{
	/// <summary>
	/// Provides support for cryptography.
	/// </summary>
	class Crypto
	{
		/// <summary>
		/// Matches valid base 64 strings.
		/// </summary>
		private static Regex Base64Regex = new Regex(@"^(?:[A-Za-z0-9+/]{4})*(?:[A-Za-z0-9+/]{2}==|[A-Za-z0-9+/]{3}=)?$");

		/// <summary>
		/// Computes the SHA1 hash for the given string.
		/// </summary>
		/// <param name="s">The string to hash.</param>
		/// <returns>The hash.</returns>
		public static byte[] Sha1Hash(string s)
		{
			// The text is hashed as UTF-8, giving a 20-byte digest.
			return (new System.Security.Cryptography.SHA1Managed()).ComputeHash(Encoding.UTF8.GetBytes(s));
		}


		#region Base64


		/// <summary>
		/// Attempts to get the base 64 string value from the byte buffer.
		/// </summary>
		/// <param name="b">The byte buffer to encode.</param>
		/// <param name="encoded">The result.</param>
		/// <returns>True, if successful.</returns>
		public static bool TryBase64Encode(byte[] b, out string encoded)
		{
			try
			{
				encoded = Base64Encode(b);
				// Only a null buffer yields null, so it fails without throwing.
				if (encoded == null)
				{
					return false;
				}
				return true;
			}
			catch (Exception)
			{
				encoded = null;
				return false;
			}
		}


		/// <summary>
		/// Gets the base 64 string value from the byte buffer.
		/// </summary>
		/// <param name="b">The byte buffer to encode.</param>
		/// <returns>The base 64 string.</returns>
		public static string Base64Encode(byte[] b)
		{
			if (b == null)
			{
				return null;
			}
			return Convert.ToBase64String(b);
		}


		/// <summary>
		/// Attempts to decode the given base 64 string into a byte buffer.
		/// </summary>
		/// <param name="s">The base 64 string.</param>
		/// <param name="decoded">The result.</param>
		/// <returns>True, if successful.</returns>
		public static bool TryBase64Decode(string s, out byte[] decoded)
		{
			try
			{
				decoded = Base64Decode(s);
				// Null here means the input was null or failed the pattern, and both count as
				// failure.
				if (decoded == null)
				{
					return false;
				}
				return true;
			}
			catch (Exception)
			{
				decoded = null;
				return false;
			}
		}


		/// <summary>
		/// Decodes the given base 64 string into a byte buffer.
		/// </summary>
		/// <param name="s">The base 64 string.</param>
		/// <returns>The byte buffer.</returns>
		public static byte[] Base64Decode(string s)
		{
			if (s == null)
			{
				return null;
			}
			// The pattern accepts only padded text with no whitespace or line breaks, which
			// Convert.FromBase64String would otherwise tolerate. An empty string matches and
			// decodes to an empty array, so TryBase64Decode reports success for it.
			if (!Base64Regex.IsMatch(s))
			{
				return null;
			}
			return Convert.FromBase64String(s);
		}


		#endregion


	}

}
