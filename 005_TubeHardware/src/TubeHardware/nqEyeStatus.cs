/*
 * Turns a camera's capture status counters into a set of flags. The driver's detail counters are
 * read into unmanaged memory. Each of the eight watched counters that is above zero sets its flag
 * and is optionally logged. The driver counters are then reset, so the next call sees only new
 * events. If the read fails, nothing is reset and no flag is returned, so the counts carry over to
 * the next successful call.
 */
using System;
using System.Runtime.InteropServices;
using TubeLog;

namespace TubeHardware
{
    /// <summary>
    /// Reads (and resets) the capture status counters of a camera after WaitForNextImage returned the capture status code.
    /// </summary>
    public static class nqEyeStatus
    {
        /// <summary>
        /// Bit i of these flags stands for the counter at CaptureStatusOfFlag[i], so the values
        /// must stay consecutive powers of two starting at 1.
        /// </summary>
        [Flags]
        public enum nqEyeStatusFlags
        {
            IS_CAP_STATUS_API_NO_DEST_MEM = 0x01,
            IS_CAP_STATUS_API_IMAGE_LOCKED = 0x02,
            IS_CAP_STATUS_DRV_OUT_OF_BUFFERS = 0x04,
            IS_CAP_STATUS_DRV_DEVICE_NOT_READY = 0x08,
            IS_CAP_STATUS_USB_TRANSFER_FAILED = 0x10,
            IS_CAP_STATUS_DEV_TIMEOUT = 0x20,
            IS_CAP_STATUS_ETH_BUFFER_OVERRUN = 0x40,
            IS_CAP_STATUS_ETH_MISSED_IMAGES = 0x80
        }

        #region Capture status info of the driver
        private const uint CaptureStatusInfoCmdReset = 1;
        private const uint CaptureStatusInfoCmdGet = 2;
        /// <summary>UEYE_CAPTURE_STATUS_INFO: total count (4 bytes), 60 reserved bytes, then 256 counters indexed by the capture status.</summary>
        private const int DetailCountersOffset = 64;
        /// <summary>
        /// 64 + 256 * 4 = 1088 bytes, so every byte-sized status index has a counter slot.
        /// </summary>
        private const int CaptureStatusInfoSize = DetailCountersOffset + 256 * 4;
        /// <summary>Capture status of each flag, in the order of <see cref="nqEyeStatusFlags"/>.</summary>
        private static readonly int[] CaptureStatusOfFlag = { 0xA2, 0xA5, 0xB2, 0xB4, 0xC7, 0xD6, 0xE4, 0xE5 };
        #endregion

        public static nqEyeStatusFlags CaptureStatusAndLogErrors(nqEye[] aCameras, int aCameraIndex, bool aLogErrors)
        {
            return CaptureStatusAndLogErrors(aCameras[aCameraIndex], aCameraIndex, aLogErrors);
        }

        public static nqEyeStatusFlags CaptureStatusAndLogErrors(nqEye aCamera, int aCameraIndex, bool aLogErrors)
        {
            nqEyeStatusFlags flags = 0;
            // Freed in the finally block, also when the read fails or an exception leaves the
            // loop.
            IntPtr info = Marshal.AllocHGlobal(CaptureStatusInfoSize);
            try
            {
                int returnCode = aCamera.CaptureStatus(CaptureStatusInfoCmdGet, info, CaptureStatusInfoSize);
                if (returnCode != 0)
                {
                    nqLog.LogError("Camera {0}: Reading the capture status failed with return code {1}.", aCameraIndex, returnCode);
                    return flags;
                }
                for (int i = 0; i < CaptureStatusOfFlag.Length; i++)
                {
                    // Counters are 4-byte ints; for i = 0 the offset is 64 + 4 * 0xA2 = 712.
                    int count = Marshal.ReadInt32(info, DetailCountersOffset + 4 * CaptureStatusOfFlag[i]);
                    if (count > 0)
                    {
                        flags |= (nqEyeStatusFlags)(1 << i);
                        if (aLogErrors)
                        {
                            nqLog.LogError("Camera {0}: Capture status {1} occurred {2} times.", aCameraIndex, (nqEyeStatusFlags)(1 << i), count);
                        }
                    }
                }
                // Reset only after a successful read, so no counts are dropped before they are
                // seen.
                aCamera.CaptureStatus(CaptureStatusInfoCmdReset, IntPtr.Zero, 0);
            }
            finally
            {
                Marshal.FreeHGlobal(info);
            }
            return flags;
        }
    }
}
