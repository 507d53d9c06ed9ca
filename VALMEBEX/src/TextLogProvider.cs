/*
 * Collects log lines in memory as newline-terminated text under a single lock, and can pass each
 * new line on to a callback.
 */
using System;
using System.Text;

namespace VALMEBEX
{
    public class TextLogProvider : LogProvider
    {
        /// <summary>
        /// Clear replaces this builder with a new one rather than emptying it.
        /// </summary>
        private StringBuilder _Text = new StringBuilder();
        private object _TextLock = new object();
        private SingleAction<string> _Callback;

        public string Text {
            get {
                string text;
                lock (_TextLock) {
                    text = _Text.ToString();
                }
                return text;
            }
        }

        /// <summary>
        /// Callback function that is called when a new log is added.  Note that the most recent log is already added to the log.
        /// </summary>
        public SingleAction<string> Callback {
            get {
                return _Callback;
            }
            set {
                // Setting a callback first replays the text logged so far, minus one trailing
                // newline, and then stores the callback; both happen under the lock, so a line
                // written at the same moment is neither missed nor passed twice.
                string text;
                lock (_TextLock) {
                    text = _Text.ToString();
                    if (value != null && !string.IsNullOrEmpty(text)) {
                        // take off the trailing \n
                        if (text.EndsWith("\n")) {
                            text = text.Substring(0, text.Length - 1);
                        }
                        value(text);
                    }
                    _Callback = value;
                }
            }
        }


        /// <summary>
        /// Defaults to the Warn level.
        /// </summary>
        public TextLogProvider()
            : this(LogLevel.Warn)
        {
        }

        public TextLogProvider(LogLevel level)
        {
            Level = level;
        }

        /// <summary>
        /// Clears the list of logs and returns the log text.
        /// </summary>
        public string Clear()
        {
            string text;
            lock (_TextLock) {
                text = _Text.ToString();
                // Swaps in a new builder and returns the old contents.
                _Text = new StringBuilder();
            }
            return text;
        }

        public override void WriteLine(string text)
        {
            lock (_TextLock) {
                // The callback gets the line without its newline and runs while the lock is held,
                // so lines reach it in the order they were stored.
                _Text.Append(text + "\n");
                if (_Callback != null) {
                    _Callback(text);
                }
            }
        }

        protected override void Log(LogLevel level, string message, Exception ex)
        {
            // The exception text is formatted on its own line after the message.
            Log(level, string.Format("{0}\n{1}", message, ex));
        }

        protected override void Log(LogLevel level, string message)
        {
            // Each line is the level prefix from GetPrefix, then a space, then the message.
            WriteLine(
                string.Format(
                    "{0} {1}", GetPrefix(level, true), message
                )
            );
        }
    }
}
