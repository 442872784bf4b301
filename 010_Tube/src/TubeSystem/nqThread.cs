using System;
using System.Threading;
using TubeLog;

namespace TubeSystem
{
    /// <summary>
    /// Background thread made by a thread factory
    /// </summary>
    public abstract class nqBaseThread
    {
        protected readonly Thread mThread;

        protected nqBaseThread(Thread aThread)
        {
            mThread = aThread;
        }

        public void Start()
        {
            mThread.Start();
        }
    }

    /// <summary>
    /// Runs the body of a thread factory's thread, then its stop delegate; counted by the factory while it runs
    /// </summary>
    public class nqThread : nqBaseThread
    {
        public readonly int uniqueSequencyID;

        internal nqThread(nqThreadFactory aFactory, int aID, SynchronizationContext aUI, Action<SynchronizationContext, int> aBody, nqThreadStop aStop)
            : base(new Thread(() => Run(aFactory, aID, aUI, aBody, aStop)) { Name = aFactory.Name + " " + aID, IsBackground = true })
        {
            uniqueSequencyID = aID;
        }

        static void Run(nqThreadFactory aFactory, int aID, SynchronizationContext aUI, Action<SynchronizationContext, int> aBody, nqThreadStop aStop)
        {
            aFactory.ThreadStarted();
            try
            {
                aBody(aUI, aID);
            }
            catch (Exception e) when (!(e is ThreadAbortException))
            {
                nqLog.LogException(e);
                string name = Thread.CurrentThread.Name;
                if (aUI != null)
                {
                    aUI.Post(state => nqExceptionHandler.HandleExceptionWithID(name, e, aID), null);
                }
            }
            finally
            {
                aFactory.ThreadEnded();
            }
            if (aStop != null)
            {
                aStop(aUI, aID);
            }
        }

        /// <summary>Waits aTimeout ms for the thread to end, aborts it otherwise; true when it had to be aborted</summary>
        public static bool TerminateThread(ref nqThread aThread, int aTimeout)
        {
            if (aThread == null)
            {
                return false;
            }
            Thread thread = aThread.mThread;
            aThread = null;
            return AuxiliaryFunctions.Termination.TerminateThread(ref thread, aTimeout);
        }
    }
}
