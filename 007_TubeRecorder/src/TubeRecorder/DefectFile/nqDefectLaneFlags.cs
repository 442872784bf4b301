using System;

namespace TubeRecorder.DefectFile
{
    // Flags of a defective lane, stored as UInt32 per lane in the entry's lane block; no flag is named by the code yet.
    [Flags]
    public enum nqDefectLaneFlags : UInt32
    {
    }
}
