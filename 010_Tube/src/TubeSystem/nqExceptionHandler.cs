/*
 * Turns an exception into an ERROR log line and a modal error box headed "Error". Both show only
 * the exception's Message, not its stack trace. The thread overloads only prefix the source with
 * the thread name and ID, e.g. "Thread Data processing 3 (ID 3)", before calling HandleException.
 * The calling thread waits until the user closes the box.
 */
using System;
using TubeLog;

namespace TubeSystem
{
    /// <summary>
    /// Reports exceptions of the threads to the user (called on the UI thread) and logs the report
    /// </summary>
    public static class nqExceptionHandler
    {
        public static void HandleException(string aSource, Exception aException)
        {
            nqLog.LogError("Exception in {0} reported to the user: {1}", aSource, aException.Message);
            nqExceptionBox.Show(string.Format("{0}:\r\n{1}", aSource, aException.Message), "Error", nqExceptionBox.nqMessageBoxButtons.OK);
        }

        public static void HandleExceptionWithID(string aThreadName, Exception aException, int aThreadID)
        {
            HandleException(string.Format("Thread {0} (ID {1})", aThreadName, aThreadID), aException);
        }

        public static void HandleMessageWithExceptionWithID(string aThreadName, string aMessage, Exception aException, int aThreadID)
        {
            HandleException(string.Format("Thread {0} (ID {1}): {2}", aThreadName, aThreadID, aMessage), aException);
        }
    }
}
