using System;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// The base class for all media recorders.
    /// </summary>
    /// <typeparam name="TBuffer">The buffer to operate on.</typeparam>
    /// <typeparam name="TFormat">The format to operate on.</typeparam>
    public abstract class MediaRecorder<TBuffer, TFormat>
        where TBuffer : MediaBuffer<TFormat, TBuffer>
        where TFormat : MediaFormat<TFormat>
    {
        /// <summary>
        /// Gets the underlying stream being used for recording the media stream.
        /// </summary>
        /// <value>The underlying stream being used for recording the media stream.</value>
        protected FileStream File { get; set; }

        /// <summary>
        /// Gets the file assistant being used for recording the media stream.
        /// </summary>
        /// <value>The file assistant being used for recording the media stream.</value>
        protected FileAssistant FileStream { get; set; }

        /// <summary>
        /// Gets whether the recorder was ever opened (regardless of if it is opened now).
        /// </summary>
        /// <value>Whether the recorder was ever opened.</value>
        protected bool WasOpened { get; set; }

        /// <summary>
        /// Gets whether the recorder is open (can be successfully recorded to).
        /// </summary>
        /// <value>Whether the recorder is open.</value>
        public bool Opened { get { return WasOpened; } }

        /// <summary>
        /// Path is the requested path, and OpenPath is the one actually opened after collision
        /// renaming.
        /// </summary>
        private string _Path;
        /// <summary>
        /// Gets the recorder output path.
        /// </summary>
        /// <value>The recorder output path.</value>
        public string Path { get { return _Path; } }

        private string _OpenPath;
        /// <summary>
        /// Gets the recorder opened (possibly different) output path.
        /// </summary>
        /// <value>The recorder opened (possibly different) output path.</value>
        public string OpenPath { get { return _OpenPath; } }

        private TFormat _Format;
        /// <summary>
        /// Gets the recorder format.
        /// </summary>
        /// <value>The recorder format.</value>
        public TFormat Format { get { return _Format; } }
        
        //
        // Constructors
        //

        /// <summary>
        /// Initializes a new instance of the <see cref="T:VALMEBEX.IceLink.MediaRecorder`2"/> class, writing to the specified file path.
        /// </summary>
        /// <param name="path">The path of the output file.</param>
        public MediaRecorder(string path)
        {
            _Path = path;
        }

        //
        // MediaRecorder
        //

        private int FlushEvery = 102400; // Flush every 100 KB.
        /// <summary>
        /// Bytes written since the last flush; a flush happens once this exceeds FlushEvery
        /// (102400).
        /// </summary>
        private long WrittenSinceLastFlush = 0;
        /// <summary>
        /// The first written timestamp becomes zero, so recorded timestamps are relative. This base
        /// is not reset by Close.
        /// </summary>
        private long BasePresentationTimestamp = -1;

        /// <summary>
        /// Opens the recorder to user-defined rules.
        /// </summary>
        public void Open()
        {
            try
            {
                File = new FileStream(Path);
                int fileNumber = 1;
                // On a name clash a number is inserted before the extension: "a.mp4" becomes
                // "a-1.mp4", then "a-2.mp4". A path with no "." gets the number appended at the end.
                while (File.Exists())
                {
                    int dot = Path.LastIndexOf(".");
                    string extension = dot < 0 ? string.Empty : Path.Substring(dot);
                    string pathWithoutExtension = Path.Substring(0, Path.Length - extension.Length);;
                    File = new FileStream(string.Format("{0}-{1}{2}", pathWithoutExtension, fileNumber.ToString(), extension));
                    fileNumber++;
                }
                // The header is written before WasOpened is set, so a failure while writing the
                // header leaves the recorder marked as not opened.
                File.Open(FileStreamAccess.Write);
                _OpenPath = File.Path;
                FileStream = new FileAssistant(File);
                FileStream.LittleEndian = true;
                DoWriteHeader();
                WasOpened = true;
            }
            catch (Exception ex)
            {
                Log.Error("Recorder cannot open file.", ex);
                WasOpened = false;
            }
        }
        
        /// <summary>
        /// Closes the recorder.
        /// </summary>
        public void Close()
        {
            if (File != null)
            {
                // The header is updated before closing, while the stream is still writable.
                // Nulling File makes later Write calls fail and a second Close do nothing.
                DoUpdateHeader();
                File.Close();
                File = null;
                _OpenPath = null;
            }
        }

        /// <summary>
        /// Writes a buffer to the recorded media stream.
        /// </summary>
        /// <param name="buffer">The buffer to write.</param>
        /// <returns>Whether the buffer was written successfully.</returns>
        public bool Write(TBuffer buffer, long presentationTimestamp)
        {
            if (File != null)
            {
                if (BasePresentationTimestamp == -1)
                {
                    BasePresentationTimestamp = presentationTimestamp;
                }
                bool written = DoWrite(buffer, presentationTimestamp - BasePresentationTimestamp);
                if (written)
                {
                    // Only buffers that were actually written count toward the flush threshold,
                    // measured in data-buffer bytes.
                    WrittenSinceLastFlush+= buffer.DataBuffer.Length;
                    if (WrittenSinceLastFlush > FlushEvery)
                    {
                        File.Flush();
                        WrittenSinceLastFlush = 0;
                    }
                }
                return written;
            }
            else
            {
                string message = "Cannot write to " + _Path + ".";
                // WasOpened is never cleared by Close, so it tells a closed recorder apart from
                // one that was never opened.
                if (WasOpened)
                {
                    message += " The file was closed.";
                }
                else
                {
                    message += " The file must be opened first.";
                }
                Log.Error(message);
                return false;
            }
        }

        protected abstract bool DoWrite(TBuffer buffer, long presentationTimestamp); // IMPORTANT: subclasses can override this method, but should not call it.

        protected abstract void DoWriteHeader(); // IMPORTANT: subclasses can override this method, but should not call it.

        protected abstract void DoUpdateHeader(); // IMPORTANT: subclasses can override this method, but should not call it.
    }
}
