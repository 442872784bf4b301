using System;

namespace TubeSystem
{
    /// <summary>
    /// Options to record camera picture frames
    /// </summary>
    [Flags]
    public enum nqCameraWriterOptions : int
    {
        /// <summary>
        /// Record all frames,
        /// overwriting the frame recording option
        /// </summary>
        cwoRecordAll = 0x0001,

        /// <summary>
        /// Record the frame,
        /// when LED code is found in the frame
        /// </summary>
        cwoRecordWithAnyLedCode = 0x0002,

        /// <summary>
        /// Record the frame,
        /// when the wrong LED code is found in the frame
        /// </summary>
        cwoRecordWithBadLedCode = 0x0004,
    }
}
