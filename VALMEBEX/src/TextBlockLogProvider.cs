/*
 * Writes log lines into a XAML TextBlock, appending each one on the UI thread through the given
 * dispatcher. Log puts a level prefix before the message and passes the text to WriteLine.
 * WriteLine queues the append and returns without waiting for it. When a ScrollViewer is given, it
 * is scrolled to the bottom after each append.
 */
using System;
using System.Threading.Tasks;
using Windows.UI.Core;
using Windows.UI.Xaml.Controls;

namespace VALMEBEX
{
    [System.Security.SecuritySafeCritical]
    public class TextBlockLogProvider : LogProvider
    {
        private CoreDispatcher Dispatcher;
        private TextBlock TextBlock;
        private ScrollViewer ScrollViewer;

        /// <summary>
        /// All constructors chain to the four-argument one. Without a level the provider uses Warn,
        /// and without a ScrollViewer it does no scrolling.
        /// </summary>
        public TextBlockLogProvider(CoreDispatcher dispatcher, TextBlock textBlock) : this(dispatcher, textBlock, (ScrollViewer)null)
        {
        }

        public TextBlockLogProvider(CoreDispatcher dispatcher, TextBlock textBlock, ScrollViewer scrollViewer) : this(dispatcher, textBlock, scrollViewer, LogLevel.Warn)
        {
        }

        public TextBlockLogProvider(CoreDispatcher dispatcher, TextBlock textBlock, LogLevel level) : this(dispatcher, textBlock, null, level)
        {
        }

        public TextBlockLogProvider(CoreDispatcher dispatcher, TextBlock textBlock, ScrollViewer scrollViewer, LogLevel level)
        {
            Dispatcher = dispatcher;
            TextBlock = textBlock;
            ScrollViewer = scrollViewer;
            Level = level;
        }

        protected override void Log(LogLevel level, string message, Exception ex)
        {
            // The exception goes through interpolation, so its ToString text appears on the line
            // after the message.
            Log(level, $"{message}\n{ex}");
        }

        protected override void Log(LogLevel level, string message)
        {
            string text = $"{GetPrefix(level, true)} {message}";
            WriteLine(text);
        }

        public override void WriteLine(string text)
        {
            // The task is not awaited, so callers return before the text actually shows.
            WriteLineAsync(text);
        }

        private Task WriteLineAsync(string text)
        {
            return Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
            {
                // Each line is added to the end of the whole existing text, followed by the
                // platform newline.
                TextBlock.Text += $"{text}{Environment.NewLine}";
                if (ScrollViewer != null)
                {
                    // Scrolling to the end of the content keeps the newest line in view; skipped when
                    // no ScrollViewer was given.
                    ScrollViewer.UpdateLayout();
                    // The UpdateLayout call just before lets ScrollableHeight count the line that
                    // was just appended.
                    ScrollViewer.ChangeView(null, ScrollViewer.ScrollableHeight, null);
                }
            }).AsTask();
        }
    }
}
