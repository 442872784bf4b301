// Stand-in for the uEye camera driver API (the camera maker's .NET wrapper `uEye` over its native library).
// Only the members, constants, enums and structs TubeHardware uses. No camera is attached here: the camera list
// is empty, no camera is counted, and every camera call answers IS_INVALID_CAMERA_HANDLE, the driver's answer
// for a handle with no camera behind it.
using System;
using System.Runtime.InteropServices;

namespace TubeHardware
{
    public class uEye
    {
        #region Constants
        public const int IS_SUCCESS = 0;
        public const int IS_USE_DEVICE_ID = 0x8000;
        public const int IS_GET_COLOR_MODE = 0x8000;
        public const int IS_SET_ROP_MIRROR_UPDOWN = 0x0008;
        public const int IS_SET_ROP_MIRROR_LEFTRIGHT = 0x0010;
        private const int NoCamera = (int)Defines.Status.IS_INVALID_CAMERA_HANDLE;

        public static class Defines
        {
            public enum Status
            {
                IS_SUCCESS = 0,
                IS_INVALID_CAMERA_HANDLE = 1,
                IS_TIMED_OUT = 122
            }
        }

        public enum IS_DEVICE_FEATURE_CMD : uint
        {
            IS_DEVICE_FEATURE_CMD_SET_SHUTTER_MODE = 4,
            IS_DEVICE_FEATURE_CMD_GET_SHUTTER_MODE = 5
        }
        #endregion

        #region Structs
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct SENSORINFO
        {
            public ushort SensorID;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string strSensorName;
            public int nMaxWidth;
            public int nMaxHeight;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct CAMINFO
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 12)]
            public string SerNo;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 20)]
            public string id;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 10)]
            public string Version;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 12)]
            public string Date;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct UEYEIMAGEINFO
        {
            public ulong u64TimestampDevice;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct IS_RECT
        {
            public int s32X;
            public int s32Y;
            public int s32Width;
            public int s32Height;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct IO_FLASH_PARAMS
        {
            public int s32Delay;
            public uint u32Duration;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct UEYE_CAMERA_INFO
        {
            public uint dwDeviceID;
        }

        public struct UEYE_CAMERA_LIST
        {
            public uint dwCount;
            public UEYE_CAMERA_INFO[] uci;
        }
        #endregion

        #region Driver functions
        /// <summary>
        /// A fixed value here; the driver call reports the version of the installed library.
        /// </summary>
        public static int GetDLLVersion() { return 4 << 24 | 72 << 16; }
        public static int GetNumberOfCameras(ref int pnNumCams) { pnNumCams = 0; return IS_SUCCESS; }
        /// <summary>
        /// Only dwCount is set; uci is left as the caller passed it.
        /// </summary>
        public static int GetCameraList(ref UEYE_CAMERA_LIST pucl) { pucl.dwCount = 0; return IS_SUCCESS; }
        #endregion

        #region Camera functions (no camera behind the handle)
        /// <summary>
        /// Always 0 here, while the wrapper gives the handle of the camera it opened.
        /// </summary>
        public int Handle { get { return 0; } }
        public bool IsOpen() { return false; }
        /// <summary>
        /// phCam is set to 0 whatever hCam is, where the driver returns the opened camera's handle.
        /// </summary>
        public int InitCamera2(int hCam, int hWnd, out int phCam) { phCam = 0; return NoCamera; }
        public int InitCamera(int hCam, int hWnd) { return NoCamera; }
        public int Renumerate(int handle, int mode) { return NoCamera; }
        public int ExitCamera() { return NoCamera; }
        public int ClearSequence() { return NoCamera; }
        public int AllocImageMem(int width, int height, int bits, ref IntPtr ppcImg, ref int pid) { return NoCamera; }
        public int FreeImageMem(IntPtr pcImgMem, int id) { return NoCamera; }
        public int SetImageMem(IntPtr pcImgMem, int id) { return NoCamera; }
        public int AddToSequence(IntPtr pcImgMem, int nId) { return NoCamera; }
        public int InitImageQueue(int nMode) { return NoCamera; }
        public int ExitImageQueue() { return NoCamera; }
        public int WaitForNextImage(uint timeout, ref IntPtr ppcMem, ref int pid) { return NoCamera; }
        public int UnlockSeqBuf(int nNum, IntPtr pcMem) { return NoCamera; }
        public int GetImageInfo(int nImageBufferID, ref UEYEIMAGEINFO pImageInfo, int nImageInfoSize) { return NoCamera; }
        public int CaptureVideo(int wait) { return NoCamera; }
        public int StopLiveVideo(int wait) { return NoCamera; }
        public int FreezeVideo(int wait) { return NoCamera; }
        public int ForceTrigger() { return NoCamera; }
        public int AOI(uint nCommand, IntPtr pParam, uint cbSizeOfParam) { return NoCamera; }
        public int Exposure(uint nCommand, IntPtr pParam, uint cbSizeOfParam) { return NoCamera; }
        public int IO(uint nCommand, IntPtr pParam, uint cbSizeOfParam) { return NoCamera; }
        public int PixelClock(uint nCommand, IntPtr pParam, uint cbSizeOfParam) { return NoCamera; }
        public int EdgeEnhancement(uint nCommand, IntPtr pParam, uint cbSizeOfParam) { return NoCamera; }
        public int DeviceFeature(uint nCommand, IntPtr pParam, uint cbSizeOfParam) { return NoCamera; }
        public int CaptureStatus(uint nCommand, IntPtr pParam, uint cbSizeOfParam) { return NoCamera; }
        public int LoadParameters(byte[] pFilename) { return NoCamera; }
        public int SaveParameters(byte[] pFilename) { return NoCamera; }
        public int SetColorMode(int mode) { return NoCamera; }
        public int SetColorConverter(int colorMode, int convertMode) { return NoCamera; }
        public int GetColorConverter(int colorMode, ref int pCurrentConvertMode, ref int pDefaultConvertMode, ref int pSupportedConvertModes) { return NoCamera; }
        public int SetTriggerDelay(int us) { return NoCamera; }
        public int SetTriggerTimeout(uint timeout) { return NoCamera; }
        public int SetExternalTrigger(int nTriggerMode) { return NoCamera; }
        public int SetRopEffect(int effect, int param, int reserved) { return NoCamera; }
        public int SetSaturation(int chromU, int chromV) { return NoCamera; }
        public int SetHardwareGain(int master, int red, int green, int blue) { return NoCamera; }
        public int SetGainBoost(int mode) { return NoCamera; }
        public int SetGamma(int gamma) { return NoCamera; }
        public int GetCameraInfo(ref CAMINFO pInfo) { return NoCamera; }
        public int GetSensorInfo(ref SENSORINFO pInfo) { return NoCamera; }
        public int ReadI2C(int deviceAddr, int registerAddr, ref byte[] pData) { return NoCamera; }
        public int WriteI2C(int deviceAddr, int registerAddr, byte[] pData, int length) { return NoCamera; }
        #endregion
    }
}
