namespace TubeBase
{
    /// <summary> A signal (defect, final stop) inserted into a signal queue of GD.Production </summary>
    public delegate void SignalDelegate(long currentCameraPosition, long position, long dataLine, int regX, int regY, double regQuality);
}
