/*
 * Each factory singleton names the nqThread objects of one kind and counts those whose body is
 * running. IDs come from one static counter shared by all factories, so they are unique across
 * kinds and start at 1. A created thread calls ThreadStarted when it begins and ThreadEnded in a
 * finally when its body ends, before its stop delegate runs. The two CreateThread overloads differ
 * only in whether a parameter object is captured for the body.
 */
using System.Threading;

namespace TubeSystem
{
    /// <summary>
    /// Makes the named threads of one kind and counts those running
    /// </summary>
    public abstract class nqThreadFactory
    {
        /// <summary>
        /// Shared by every factory; Interlocked.Increment gives each CreateThread call its own
        /// number even when called from several threads, and it wraps to int.MinValue after
        /// int.MaxValue.
        /// </summary>
        static int sSequence;
        /// <summary>
        /// Counts running bodies, not created threads: a thread that is made but never started is
        /// not counted, and the count drops before the stop delegate runs.
        /// </summary>
        int mRunningThreadsCount;

        public readonly string Name;

        protected nqThreadFactory(string aName)
        {
            Name = aName;
        }

        public int RunningThreadsCount
        {
            // Volatile.Read sees the latest Interlocked update from other threads, but the count
            // can change right after, so the value is only a snapshot.
            get { return Volatile.Read(ref mRunningThreadsCount); }
        }

        internal void ThreadStarted()
        {
            Interlocked.Increment(ref mRunningThreadsCount);
        }

        internal void ThreadEnded()
        {
            Interlocked.Decrement(ref mRunningThreadsCount);
        }

        public nqThread CreateThread(SynchronizationContext aUI, nqThreadBody aBody, nqThreadStop aStop = null)
        {
            // The ID is drawn when the thread object is made, not when it starts, so IDs follow
            // creation order; the lambda adapts nqThreadBody to the Action that nqThread takes.
            return new nqThread(this, Interlocked.Increment(ref sSequence), aUI, (ui, id) => aBody(ui, id), aStop);
        }

        public nqThread CreateThread(SynchronizationContext aUI, nqParametrizedThreadBody aBody, object aParameters, nqThreadStop aStop)
        {
            // aParameters is captured as given, so the body sees any changes made to a mutable
            // object after this call.
            return new nqThread(this, Interlocked.Increment(ref sSequence), aUI, (ui, id) => aBody(ui, id, aParameters), aStop);
        }
    }

    public sealed class nqStripeCameraThreadFactory : nqThreadFactory
    {
        /// <summary>
        /// Made on first use of the class; the private constructor keeps it the only instance, so
        /// all stripe camera threads share one running count.
        /// </summary>
        public static readonly nqStripeCameraThreadFactory Instance = new nqStripeCameraThreadFactory();
        nqStripeCameraThreadFactory() : base("Stripe camera") { }
    }

    public sealed class nqTraverseCameraThreadFactory : nqThreadFactory
    {
        public static readonly nqTraverseCameraThreadFactory Instance = new nqTraverseCameraThreadFactory();
        nqTraverseCameraThreadFactory() : base("Traverse camera") { }
    }

    public sealed class nqDataProcessingThreadFactory : nqThreadFactory
    {
        public static readonly nqDataProcessingThreadFactory Instance = new nqDataProcessingThreadFactory();
        nqDataProcessingThreadFactory() : base("Data processing") { }
    }

    public sealed class nqSystemResetThreadFactory : nqThreadFactory
    {
        public static readonly nqSystemResetThreadFactory Instance = new nqSystemResetThreadFactory();
        nqSystemResetThreadFactory() : base("System reset") { }
    }

    public sealed class nqSystemThreadsTerminationThreadFactory : nqThreadFactory
    {
        public static readonly nqSystemThreadsTerminationThreadFactory Instance = new nqSystemThreadsTerminationThreadFactory();
        nqSystemThreadsTerminationThreadFactory() : base("System threads termination") { }
    }

    public sealed class nqCoarseInspectionGenerateMinMaxImagesAndInspectionZonesThreadFactory : nqThreadFactory
    {
        public static readonly nqCoarseInspectionGenerateMinMaxImagesAndInspectionZonesThreadFactory Instance = new nqCoarseInspectionGenerateMinMaxImagesAndInspectionZonesThreadFactory();
        nqCoarseInspectionGenerateMinMaxImagesAndInspectionZonesThreadFactory() : base("Coarse inspection min/max images and zones") { }
    }

    public sealed class nqFineInspectionGenerateMinMaxImagesAndInspectionZonesThreadFactory : nqThreadFactory
    {
        public static readonly nqFineInspectionGenerateMinMaxImagesAndInspectionZonesThreadFactory Instance = new nqFineInspectionGenerateMinMaxImagesAndInspectionZonesThreadFactory();
        nqFineInspectionGenerateMinMaxImagesAndInspectionZonesThreadFactory() : base("Fine inspection min/max images and zones") { }
    }
}
