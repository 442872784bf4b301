namespace TubeSystem
{
    /// <summary>
    /// Supervise thread states
    /// </summary>
    public static class tsThreadWatchDog
    {
        /// <summary>
        /// True when the Stripe scanning thread is running now
        /// </summary>
        public static bool IsStripeCameraThreadRunning
        {
            // True while the factory reports any running thread, not just one particular stripe
            // scanning thread.
            get { return nqStripeCameraThreadFactory.Instance.RunningThreadsCount > 0; }
        }

        /// <summary>
        /// True when the Traverse scanning thread is running now
        /// </summary>
        public static bool IsTraverseCameraThreadRunning
        {
            // Same rule: any running traverse thread makes this true.
            get { return nqTraverseCameraThreadFactory.Instance.RunningThreadsCount > 0; }
        }

        /// <summary>
        /// True when the Data processing thread is running now
        /// </summary>
        public static bool IsDataProcessingThreadRunning
        {
            // Same rule for data processing threads.
            get { return nqDataProcessingThreadFactory.Instance.RunningThreadsCount > 0; }
        }
    }
}
