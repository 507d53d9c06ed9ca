/*
 * Wraps one file path and at most one open FileStream, which Open creates. Length, Flush, Write,
 * WriteTo and Read act on that stream, and return 0 or false while none is open. Close disposes it
 * and sets it back to null.
 */
namespace VALMEBEX
{
	public class File
	{
		private string _Path;
		public string Path {
			get { return _Path; }
		}
		
		private System.IO.FileStream fileStream = null;
		
		public File (string path)
		{
			_Path = path;
		}
		
		public long Length {
			get {
				// Reports 0 while the file is closed, even if the file on disk has content.
				if (fileStream == null)
					return 0;
				else
					return fileStream.Length;
			}
		}
		
		public bool Exists ()
		{
			return System.IO.File.Exists (Path);
		}
		
		public void Open (FileAccess access)
		{
			if (access == FileAccess.Read) {
				fileStream = System.IO.File.OpenRead (Path);
			} else if (access == FileAccess.Write) {
				// OpenOrCreate keeps existing contents and creates the file if it is missing; the
				// stream then starts writing at its end.
				fileStream = System.IO.File.Open (Path, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.Write);
				fileStream.Seek (0, System.IO.SeekOrigin.End);
			} else if (access == FileAccess.CreateReadWrite) {
				// Create empties a file that exists.
				fileStream = System.IO.File.Open (Path, System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite);
			}
		}
		
		public void Close ()
		{
			if (fileStream != null) {
				fileStream.Close ();
				fileStream.Dispose ();
				fileStream = null;
			}
		}
		
		public bool Flush ()
		{
			if (fileStream == null)
				return false;
			
			fileStream.Flush ();
			
			return true;
		}
		
		public bool Write (byte[] data, int index, int length)
		{
			if (fileStream == null)
				return false;
			
			fileStream.Write (data, index, length);
			
			return true;
		}
		
		public bool WriteTo (int location, byte[] data, int index, int length)
		{
			if (fileStream == null)
				return false;
			
			// The saved position is restored after the write. For example, at position 100,
			// WriteTo(4, ...) writes from byte 4, and the next Write still starts at 100.
			long currentLocation = fileStream.Position;
			
			fileStream.Seek (location, System.IO.SeekOrigin.Begin);
			fileStream.Write (data, index, length);
			fileStream.Seek (currentLocation, System.IO.SeekOrigin.Begin);
			
			return true;
		}
		
		public int Read (byte[] data, int index, int length)
		{
			if (fileStream == null)
				return 0;
			
			// May return fewer bytes than requested; 0 means end of file or no open stream.
			return fileStream.Read (data, index, length);
		}
	}
}
