/*
 * Declares combinable 64-bit flags marking which extra information a defect repeat record carries.
 */
using System;

namespace TubeRecorder.DefectFile
{
    [Flags]
    public enum nqDefectRepeatFlags : UInt64
    {
        drfHasLaneInformation = 0x0000000000000001,
        drfHasBlobInformation = 0x0000000000000002,
    }
}
