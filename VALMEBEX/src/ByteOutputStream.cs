/*
 * Collects written bytes in order in a growing ByteCollection. ToArray and WriteTo copy out
 * whatever it currently holds.
 */
namespace VALMEBEX
{
	public class ByteOutputStream
	{
		public ByteOutputStream()
		{
		}

		private ByteCollection Bytes = new ByteCollection();

		/// <summary>
		/// Swaps in an empty collection, so arrays already returned by ToArray keep their contents.
		/// </summary>
		public void Reset()
		{
			Bytes = new ByteCollection();
		}

		public int Size
		{
			get
			{
				return Bytes.Count;
			}
		}

		public byte[] ToArray()
		{
			return Bytes.ToArray();
		}

		public void WriteBuffer(byte[] buffer)
		{
			Bytes.AddRange(buffer);
		}

		public void WriteBuffer(byte[] buffer, int offset, int length)
		{
			Bytes.AddRange(BitAssistant.SubArray(buffer, offset, length));
		}

		public void Write(byte value)
		{
			Bytes.Add(value);
		}

		public void WriteTo(ByteOutputStream stream)
		{
			stream.WriteBuffer(Bytes.ToArray());
		}
	}
}
