using System;
using System.Threading.Tasks;

namespace TubeSpeedAlgorithms
{
    /// <summary> Settings shared by the image algorithms </summary>
    public static class nqAlgorithms
    {
        private static int numberOfFeeds = Environment.ProcessorCount;

        /// <summary> number of parallel feeds (threads) the image algorithms split their rows into (GD.Settings.NumberOfParallelFeedsInAlgorithms) </summary>
        public static int NumberOfFeeds
        {
            get { return numberOfFeeds; }
            set { numberOfFeeds = Math.Max(1, value); }
        }

        /// <summary> runs aBody for the rows aFrom..aTo-1 on NumberOfFeeds feeds </summary>
        public static void ForRows(int aFrom, int aTo, Action<int> aBody)
        {
            Parallel.For(aFrom, aTo, new ParallelOptions { MaxDegreeOfParallelism = numberOfFeeds }, aBody);
        }
    }
}
