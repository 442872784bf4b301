/*
 * Appends one timestamped, level-tagged line per message to a single activity log file in the Log
 * folder. Every public method formats its text and passes it to Write. Format leaves the text
 * untouched when no arguments are given, so braces in a plain message are not parsed. The trace
 * methods write only while LogTraceDebugs is true. The error overload with aShowMessage also shows
 * the text through nqShowMessage, which adds its own INFO line after the ERROR line.
 */
using System;
using System.IO;
using System.Threading;
using TubeSystem;

namespace TubeLog
{
    /// <summary>
    /// Activity log of TubeScan: one line per message in nqFile.ActivityLogFileName under nqDirectory.pathLog
    /// </summary>
    public static class nqLog
    {
        /// <summary>
        /// Held around both the folder creation and the append, so threads of this process each
        /// write one whole line at a time.
        /// </summary>
        static readonly object sLock = new object();

        /// <summary>When false, LogTraceInfo and LogTraceWarning write nothing</summary>
        public static bool LogTraceDebugs = false;

        static void Write(string aLevel, string aText)
        {
            // The line holds local time to milliseconds, the level in brackets, the managed thread
            // ID in parentheses, then the text and a newline.
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] ({2}) {3}{4}", DateTime.Now, aLevel, Thread.CurrentThread.ManagedThreadId, aText, Environment.NewLine);
            lock (sLock)
            {
                // Done on every write, so a Log folder deleted while the program runs is made
                // again before the next append; an existing folder is left as is.
                Directory.CreateDirectory(nqDirectory.pathLog);
                File.AppendAllText(Path.Combine(nqDirectory.pathLog, nqFile.ActivityLogFileName), line);
            }
        }

        static string Format(string aFormat, object[] aArgs)
        {
            // With no arguments a text such as "{x}" is written literally; with arguments,
            // unmatched braces make string.Format throw a FormatException.
            return aArgs == null || aArgs.Length == 0 ? aFormat : string.Format(aFormat, aArgs);
        }

        public static void LogInfo(string aFormat, params object[] aArgs)
        {
            Write("INFO", Format(aFormat, aArgs));
        }

        public static void LogWarning(string aFormat, params object[] aArgs)
        {
            Write("WARNING", Format(aFormat, aArgs));
        }

        public static void LogError(string aFormat, params object[] aArgs)
        {
            Write("ERROR", Format(aFormat, aArgs));
        }

        /// <summary>Logs the error and shows it to the user when aShowMessage is true</summary>
        public static void LogError(bool aShowMessage, string aFormat, params object[] aArgs)
        {
            string text = Format(aFormat, aArgs);
            Write("ERROR", text);
            if (aShowMessage)
            {
                nqShowMessage.Show(text);
            }
        }

        public static void LogException(Exception aException)
        {
            Write("EXCEPTION", aException.ToString());
        }

        public static void LogExceptionWithCustomMessageWithID(Exception aException, string aMessage, int aThreadID)
        {
            Write("EXCEPTION", string.Format("{0} (thread ID {1}): {2}", aMessage, aThreadID, aException));
        }

        public static void LogTraceInfo(string aFormat, params object[] aArgs)
        {
            if (LogTraceDebugs)
            {
                Write("TRACE", Format(aFormat, aArgs));
            }
        }

        public static void LogTraceWarning(string aFormat, params object[] aArgs)
        {
            if (LogTraceDebugs)
            {
                Write("TRACE WARNING", Format(aFormat, aArgs));
            }
        }
    }
}
