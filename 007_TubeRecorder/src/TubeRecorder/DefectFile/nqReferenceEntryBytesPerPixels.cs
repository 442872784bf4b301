/*
 * Maps a reference pixel format to its byte count per pixel; for example, 100 pixels of refBGR
 * need 100 × 3 = 300 bytes.
 */
using System;

namespace TubeRecorder.DefectFile
{
    public static class nqReferenceEntryBytesPerPixels
    {
        // Returns number of bytes per pixel for the given pixel format
        public static UInt32 Value(nqReferenceEntryPixelFormat aFormat)
        {
                switch (aFormat)
                {
                    case nqReferenceEntryPixelFormat.refBGRA:
                            return 4;
                    case nqReferenceEntryPixelFormat.refBGR:
                            return 3;
                    // refUnknown and any other value return 0, so a buffer size computed from it
                    // comes out as zero.
                    default:
                            return 0;
                }
        }
    }
}
