/*
 * Sends log messages to Android logcat, choosing the logcat priority from the message's LogLevel
 * and tagging every entry with one fixed tag. WriteLine goes to the console rather than logcat.
 * The level passed to the constructor is stored in Level.
 */
using System;

using Android;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace VALMEBEX {
  public class AndroidLogProvider : LogProvider {

    /// <summary>
    /// Without an argument the provider is created with the Warn level.
    /// </summary>
    public AndroidLogProvider() : this(LogLevel.Warn) {
    }

    /// <summary>
    /// Filtering logcat by this tag shows every entry this provider writes.
    /// </summary>
    private string Tag = "fm";
    
    public AndroidLogProvider(LogLevel level) {
      Level = level;
    }

    public override void WriteLine(string text) {
      Console.WriteLine(text);
    }

    /// <summary>
    /// Fatal uses the same Error priority as Error, and any level not matched here falls through to
    /// Verbose.
    /// </summary>
    protected override void Log(LogLevel level, string message) {
      if (level.Equals(LogLevel.Debug)) {
        Android.Util.Log.Debug(Tag, message);
      }
      else if (level.Equals(LogLevel.Info)) {
        Android.Util.Log.Info(Tag, message);
      }
      else if (level.Equals(LogLevel.Warn)) {
        Android.Util.Log.Warn(Tag, message);
      }
      else if (level.Equals(LogLevel.Error)) {
        Android.Util.Log.Error(Tag, message);
      }
      else if (level.Equals(LogLevel.Fatal)) {
        Android.Util.Log.Error(Tag, message);
      }
      else {
        Android.Util.Log.Verbose(Tag, message);
      }
    }

    /// <summary>
    /// Only ex.Message is appended, after a single space, so the stack trace and inner exceptions
    /// are not written. The exception must not be null, because every branch reads ex.Message.
    /// </summary>
    protected override void Log(LogLevel level, string message, Exception ex) {
      if (level.Equals(LogLevel.Debug)) {
        Android.Util.Log.Debug(Tag, string.Format("{0} {1}", message, ex.Message));
      }
      else if (level.Equals(LogLevel.Info)) {
        Android.Util.Log.Info(Tag, string.Format("{0} {1}", message, ex.Message));
      }
      else if (level.Equals(LogLevel.Warn)) {
        Android.Util.Log.Warn(Tag, string.Format("{0} {1}", message, ex.Message));
      }
      else if (level.Equals(LogLevel.Error)) {
        Android.Util.Log.Error(Tag, string.Format("{0} {1}", message, ex.Message));
      }
      else if (level.Equals(LogLevel.Fatal)) {
        Android.Util.Log.Error(Tag, string.Format("{0} {1}", message, ex.Message));
      }
      else {
        Android.Util.Log.Verbose(Tag, string.Format("{0} {1}", message, ex.Message));
      }
    }
  }
}
