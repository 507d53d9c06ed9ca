using System;
using System.Linq;
using System.Security.Cryptography;

namespace VALMEBEX.IceLink
{
	/// <summary>
	/// A hash context.
	/// </summary>
	public class HashContext :
		HashContextBase
	{
		private static IDataBufferPool _DataBufferPool = DataBufferPool.GetTracer(typeof(HashContext));

		private HashAlgorithm Provider;
		private HashType _Type;

		/// <summary>
		/// Creates a new instance of the <see cref="HashContext" /> class.
		/// </summary>
		/// <param name="type">The hash type.</param>
		public HashContext(HashType type) :
			base(type)
		{

			_Type = type;
			// An unknown hash type throws here, so construction fails before any instance can
			// exist.
			SetProvider();
		}

		private void SetProvider()
		{
			switch (_Type)
			{
				case HashType.Md5:
					Provider = Crypto.Md5HashAlgorithm();
					break;
				case HashType.Sha1:
					Provider = Crypto.Sha1HashAlgorithm();
					break;
				case HashType.Sha256:
					Provider = Crypto.Sha256HashAlgorithm();
					break;
				default:
					throw new Exception("Unrecognized hash type.");
			}
		}

		internal HashAlgorithm GetProvider()
		{
			return Provider;
		}

		private void ClearProvider()
		{
			// Clear releases the algorithm's resources, so Compute must not be called after
			// Destroy.
			Provider.Clear();
		}

		/// <summary>
		/// Performs the destroy.
		/// </summary>
		protected override void DoDestroy()
		{
			ClearProvider();
		}

		/// <summary>
		/// Performs the compute.
		/// </summary>
		/// <param name="input">The input.</param>
		/// <returns></returns>
		protected override DataBuffer DoCompute(DataBuffer input)
		{
			// Only the Length bytes starting at Index are hashed, so views onto part of a larger
			// array are handled correctly.
			return DataBuffer.Wrap(Provider.ComputeHash(input.Data, input.Index, input.Length));
		}
	}
}
