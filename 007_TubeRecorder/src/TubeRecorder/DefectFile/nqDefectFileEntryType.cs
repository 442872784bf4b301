/*
 * Declares the 16-bit entry kinds; the index file stores them as two bytes.
 */
using System;

namespace TubeRecorder.DefectFile
{
    public enum nqDefectFileEntryType : UInt16
    {
        dfeReference
            = 1,
        dfeDefect
            = 2,
    }
}
