namespace TubeBase
{
    /// <summary> Absolute line of a traversing camera trigger and the top line of the ring buffer it lies in </summary>
    public struct AbsLine_TopLine
    {
        public long AbsLine;
        /// <summary>
        /// An int row index inside the ring buffer, unlike the long absolute line.
        /// </summary>
        public int TopLine;
    }
}
