namespace VALMEBEX
{
	/// <summary>
	/// Writes 16, 32 and 64-bit values to an open File, in network (big-endian) order unless
	/// LittleEndian is set.
	/// </summary>
	public class FileStream
	{
		private File _File;

		public bool LittleEndian
		{
			get;
			set;
		}

		public FileStream(File file)
		{
			_File = file;
		}

		public bool Write(byte[] data)
		{
			return _File.Write(data, 0, data.Length);
		}

		public bool Write16(int value)
		{
			return Write(Binary.ToBytes16(value, LittleEndian));
		}

		public bool Write32(long value)
		{
			return Write(Binary.ToBytes32(value, LittleEndian));
		}

		public bool Write64(long value)
		{
			return Write(Binary.ToBytes64(value, LittleEndian));
		}

		/// <summary>
		/// Overwrites two bytes at the location; the position of the next Write is kept.
		/// </summary>
		public bool Write16To(int location, int value)
		{
			byte[] data = Binary.ToBytes16(value, LittleEndian);
			return _File.WriteTo(location, data, 0, data.Length);
		}

		/// <summary>
		/// Overwrites four bytes at the location; the position of the next Write is kept.
		/// </summary>
		public bool Write32To(int location, long value)
		{
			byte[] data = Binary.ToBytes32(value, LittleEndian);
			return _File.WriteTo(location, data, 0, data.Length);
		}
	}
}
