/*
 * Provides static helpers for a SHA-1 digest of a string's UTF-8 bytes and for Base64 conversion.
 * Decoding first checks the input against a strict pattern and returns null, rather than throwing,
 * when it does not match. The Try methods turn both null results and exceptions into false.
 */
using System;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace VALMEBEX
{
	public class Crypto
	{
		/// <summary>
		/// Accepts only whole 4-character groups, with "=" padding allowed only in the last group
		/// and no whitespace, so a 6-character input fails.
		/// </summary>
		private static Regex Base64Regex = new Regex("^(?:[A-Za-z0-9+/]{4})*(?:[A-Za-z0-9+/]{2}==|[A-Za-z0-9+/]{3}=)?$");

		public static byte[] Sha1Hash(string s)
		{
			var algorithm = new SHA1Managed();
			return algorithm.ComputeHash(Encoding.UTF8.GetBytes(s));
		}

		public static string Base64Encode(byte[] b)
		{
			if (b == null)
				return null;
			return Convert.ToBase64String(b);
		}

		public static byte[] Base64Decode(string s)
		{
			if (s == null)
				return null;
			if (!Base64Regex.IsMatch(s))
				return null;
			return Convert.FromBase64String(s);
		}

		public static bool TryBase64Encode(byte[] b, out string encoded)
		{
			try
			{
				encoded = Base64Encode(b);
				if (encoded == null)
					return false;
				return true;
			}
			catch (Exception)
			{
				encoded = null;
				return false;
			}
		}

		public static bool TryBase64Decode(string s, out byte[] decoded)
		{
			try
			{
				decoded = Base64Decode(s);
				if (decoded == null)
					return false;
				return true;
			}
			catch (Exception)
			{
				decoded = null;
				return false;
			}
		}
	}
}
