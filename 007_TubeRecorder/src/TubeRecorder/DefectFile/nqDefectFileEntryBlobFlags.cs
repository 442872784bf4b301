/*
 * Declares combinable 16-bit flags describing what a defect blob record contains and where it
 * lies.
 */
using System;

namespace TubeRecorder.DefectFile
{
    [Flags]
    public enum nqDefectBlobFlags : UInt16
    {
        dbfHasPosition = 0x0001,
        dbfHasDefectPixels = 0x0002,
        dbfHasLivePixels = 0x0004,
        dbfInBackground = 0x0008,
        dbfInForeground = 0x0010,
    }
}
