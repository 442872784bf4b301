/*
 * Declares 32-bit reference pixel format codes, with zero marking an unknown format.
 */
using System;

namespace TubeRecorder.DefectFile
{
    public enum nqReferenceEntryPixelFormat : UInt32
    {
        refUnknown
            = 0,
        refBGRA
            = 1,
        refBGR
            = 2
    }

}
