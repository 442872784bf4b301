namespace TubeBase
{
    /// <summary> One lane of the web: left position and width in pixels, enabled state and defect counter </summary>
    public struct LANEstruc
    {
        public int left_pos;
        public int width;
        public bool enabled;
        public int defect_count;
    }
}
