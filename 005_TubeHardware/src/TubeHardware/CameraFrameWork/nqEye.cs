/*
 * Wraps one camera behind a single class: a real one through the uEye SDK wrapper mEye, or a
 * simulated one through nqEyeSimulation mEyeSim. Instances come from the two factory methods,
 * because the constructors are protected; each factory constructs the object and then calls
 * InitCamera. Each constructor sets exactly one of mEye and mEyeSim, and the forwarding members in
 * the partial files pick the backend by testing them. On top of that the class builds per-camera
 * file names from the camera model, camera mode, serial number and strobe mode, loads the camera
 * parameter file, caps the pixel clock, computes the stripe area of interest and builds the white
 * balance lookup table. CheckUEyeReturnCode turns non-zero SDK return codes into exceptions.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

using TubeInterop;

using TubeLog;

using TubeResources;
using TubeSystem;

using System.IO;
using System.Diagnostics.CodeAnalysis;

namespace TubeHardware
{
    //-----------------------------------------
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposable")]
    public partial class nqEye
    {
        //-----------------------------------------
        public enum CameraModes {Stripe = 0, Traversing = 1};
        //-----------------------------------------
        public class Resolution
        {
            /// <summary>
            /// Immutable sensor size in pixels, filled from sensorInfo.nMaxWidth and nMaxHeight by
            /// GetResolution; the private parameterless constructor leaves only the (X, Y)
            /// constructor callable from outside.
            /// </summary>
            public readonly int X;
            public readonly int Y;
            //---
            private Resolution() : base()
            {
            }
            //---
            public Resolution(int aX, int aY) : base()
            {
               X = aX;
               Y = aY;
            }
        }
        //-----------------------------------------
        [StructLayout(LayoutKind.Sequential)]
        private class Exposure_Struc
        {
            /// <summary>
            /// Marshaled as a block holding one double by set_Exposure and get_Exposure. Sequential
            /// layout keeps the field at the start of the block, and being a class lets
            /// Marshal.PtrToStructure fill an existing instance in get_Exposure.
            /// </summary>
            public double Exposure_value;
            //---
            public Exposure_Struc()
            {
            }
        }
        //-----------------------------------------
        private struct UEYEIMAGE
        {
            /// <summary>
            /// pMemory points to a small unmanaged cell from which the code reads the image
            /// address; it does not point to the image itself. InitializeImageMemory allocates the
            /// cell, and FreeImageMem and UnlockAllImageBuffers read the address back from it.
            /// MemID is the buffer ID returned by the allocation.
            /// </summary>
            public IntPtr pMemory;
            public int MemID;
        }
        //-----------------------------------------
        public enum nqEyeColorConverter
        {
            /// <summary>
            /// Local numbering, not the SDK's: GetCurrentColorConverter maps the SDK's converter
            /// value onto these members and GetEyeConvMode maps back. The first three are status
            /// results (SDK error, simulated camera, unmapped value) with no SDK counterpart, so
            /// GetEyeConvMode turns them and IS_CONV_MODE_JPEG into 0, the same value as
            /// IS_CONV_MODE_NONE.
            /// </summary>
            IS_RETURN_ERROR = 0,
            IS_NOT_PORTABLE = 1,
            IS_UNKNOWN = 2,
            IS_CONV_MODE_NONE = 3,
            IS_CONV_MODE_SOFTWARE = 4,
            IS_CONV_MODE_SOFTWARE_3X3 = 5,
            IS_CONV_MODE_SOFTWARE_5X5 = 6,
            IS_CONV_MODE_HARDWARE_3X3 = 7,
            IS_CONV_MODE_OPENCL_3X3 = 8,
            IS_CONV_MODE_OPENCL_5X5 = 9,
            IS_CONV_MODE_JPEG = 10,
        }
        //---------------------------
        public readonly tsI2CErrors I2CErrors = new tsI2CErrors();
        /// <summary>
        /// Cache filled by GetSensorInfo. hasSensorInfo becomes true after the first query,
        /// whatever its return code, and later calls return 0 without asking the camera again.
        /// </summary>
        public uEye.SENSORINFO sensorInfo;
        protected bool hasSensorInfo;
        /// <summary>
        /// Built in both constructors with this instance; I2CErrors above collects the return codes
        /// of real ReadI2C and WriteI2C calls.
        /// </summary>
        public readonly I2C I2C;
        /// <summary>
        /// Empty until GetSerialNumber runs, so ToString before that call yields only the device
        /// ID, e.g. "2: ".
        /// </summary>
        protected string _serialNumber = string.Empty;
        /// <summary>
        /// InitRealCamera passes this to the SDK combined with IS_USE_DEVICE_ID; the simulation
        /// constructor receives it as is.
        /// </summary>
        protected readonly int _deviceID;
        /// <summary>
        /// Null until InitializeImageMemory runs; FreeImageMem() and UnlockAllImageBuffers iterate
        /// over it, so they must not be called before it.
        /// </summary>
        private UEYEIMAGE[] ImageBuffers;
        /// <summary>
        /// One-element buffer that SetPixelClock and GetPixelClock both pin as the in/out parameter
        /// of their pixel clock commands, so the two calls share it.
        /// </summary>
        private uint[] pixelClock = new uint[1];
        //--------------------------
        private CameraModes cameraMode;
        /// <summary>
        /// Fixed per instance and fed by set_stripeAOI into ComputeStripeStartAndStripeHeight. The
        /// horizontal shift applies only with left-right mirroring and the vertical shift only with
        /// up-down mirroring, while the hidden bottom extension always enlarges the stripe.
        /// </summary>
        private readonly int cameraHShift;
        private readonly int cameraVShift;
        private readonly int cameraHiddenCameraAoiExtensionBottom;
        //--------------------------
        private readonly uEye mEye;
        public readonly nqEyeSimulation mEyeSim;
        //--------------------------
        public bool SuppressI2CWriteCommunication { get; set; } // Hack to suppress communication with camera, e.g. during live for repeated settings.
        /// <summary>
        /// When true, ReadI2C returns 0 at once and pData is left as the caller passed it.
        /// </summary>
        public bool SuppressI2CReadCommunication { get; set; } // Hack to suppress communication with camera, e.g. during live for repeated settings.
        //--------------------------
        #region Factory methods
        //-----------------------------------------
        public static nqEye CreateRealCamera(CameraModes aCameraMode, int deviceID, int aGD_SystemSettings_StripeCameraConfiguration_CameraHShift, int aGD_SystemSettings_StripeCameraConfiguration_CameraVShift, int HiddenCameraAoiExtensionBottom)
        {
            // The constructor only stores settings and creates the backend. InitCamera must follow
            // before any other call, and if it throws, no instance is returned.
            var newNqEye = new nqEye(aCameraMode, deviceID, aGD_SystemSettings_StripeCameraConfiguration_CameraHShift, aGD_SystemSettings_StripeCameraConfiguration_CameraVShift, HiddenCameraAoiExtensionBottom);
            newNqEye.InitCamera();
            return newNqEye;
        }
        //-----------------------------------------
        public static nqEye CreateSimulatedCamera(CameraModes aCameraMode, int deviceID, int aGD_SystemSettings_StripeCameraConfiguration_CameraHShift, int aGD_SystemSettings_StripeCameraConfiguration_CameraVShift, int aHiddenCameraAoiExtensionBottom, int aGD_Production_InputSimulationDelayMS_forSimulation, int aGD_Settings_NoOfStripeBuffers_forSimulation, int aGD_Settings_NumberOfCameraDriverImageBuffersForTraversingCamera_forSimulation, int aGD_Production_CameraStripeHeight_lines_forSimulation, int aGD_Production_StripeWidthPerCamera_forSimulation, string aGD_Production_InputSimulationStreamFileNamePattern)
        {
            // Same sequence as CreateRealCamera with a simulated backend; the simulation-only
            // values go to nqEyeSimulation and nowhere else.
            var newNqEye = new nqEye(aCameraMode, deviceID, aGD_SystemSettings_StripeCameraConfiguration_CameraHShift, aGD_SystemSettings_StripeCameraConfiguration_CameraVShift, aHiddenCameraAoiExtensionBottom, aGD_Production_InputSimulationDelayMS_forSimulation, aGD_Settings_NoOfStripeBuffers_forSimulation, aGD_Settings_NumberOfCameraDriverImageBuffersForTraversingCamera_forSimulation, aGD_Production_CameraStripeHeight_lines_forSimulation, aGD_Production_StripeWidthPerCamera_forSimulation, aGD_Production_InputSimulationStreamFileNamePattern);
            newNqEye.InitCamera();
            return newNqEye;
        }
        //-----------------------------------------
        protected nqEye(CameraModes aCameraMode, int aDeviceID, int aCameraHShift, int aCameraVShift, int aCameraHiddenCameraAoiExtensionBottom)
        {
            // mEyeSim is still null here, so the property only stores the mode.
            CameraMode = aCameraMode;
            cameraHShift = aCameraHShift;
            cameraVShift = aCameraVShift;
            cameraHiddenCameraAoiExtensionBottom = aCameraHiddenCameraAoiExtensionBottom;
            //--
            mEye = new uEye();
            mEyeSim = null;
            //--
            _deviceID = aDeviceID;
            //--
            I2C = new I2C(this);
        }
        //-----------------------------------------
        protected nqEye(CameraModes aCameraMode, int aDeviceID, int aCameraHShift, int aCameraVShift, int aCameraHiddenCameraAoiExtensionBottom, int aGD_Production_InputSimulationDelayMS, int aGD_Settings_NoOfStripeBuffers, int aGD_Settings_NumberOfCameraDriverImageBuffersForTraversingCamera, int aGD_Production_CameraStripeHeight_lines, int aGD_Production_StripeWidthPerCamera, string aGD_Production_InputSimulationStreamFileNamePattern)
        {
            // Assigned before mEyeSim exists, so nothing is propagated here; the simulation
            // receives aCameraMode through its constructor below.
            CameraMode = aCameraMode;
            cameraHShift = aCameraHShift;
            cameraVShift = aCameraVShift;
            cameraHiddenCameraAoiExtensionBottom = aCameraHiddenCameraAoiExtensionBottom;
            //--
            mEye = null;
            mEyeSim = new nqEyeSimulation(aCameraMode, aDeviceID, aGD_Production_InputSimulationDelayMS, aGD_Settings_NoOfStripeBuffers, aGD_Settings_NumberOfCameraDriverImageBuffersForTraversingCamera, aGD_Production_CameraStripeHeight_lines, aGD_Production_StripeWidthPerCamera, aGD_Production_InputSimulationStreamFileNamePattern);
            //--
            _deviceID = aDeviceID;
            //--
            I2C = new I2C(this);
        }
        #endregion
        //-----------------------------------------
        #region ToString
        public override string ToString()
        {
            return string.Format("{0}: {1}", _deviceID, _serialNumber);
        }
        #endregion
        //-----------------------------------------
        #region Common camera functions that are forwarded to the camera or simulation class
        //-----------------------------------------
        public static implicit operator nqEyeSimulation(nqEye v)
        {
            // Yields null for a real camera, because mEyeSim is null then; a null v throws
            // NullReferenceException.
            return v.mEyeSim;
        }
        //-----------------------------------------
        public CameraModes CameraMode
        {
            get
            {
                return cameraMode;
            }
            set
            {
                // The setter also copies the mode into the simulation so both agree; the real SDK
                // is not told about the change here.
                cameraMode = value;
                if (mEyeSim!=null)
                {
                    mEyeSim.mCameraMode = cameraMode;
                }
            }
        }
        //-----------------------------------------
        public int Handle
        {
            get
            {
                // A simulated camera has no SDK handle and reports 0.
                if (mEye!=null)
                {
                    return mEye.Handle;
                }
                else
                    return 0;
            }
        }
        //-----------------------------------------
        public static void CheckUEyeReturnCode(int uEyeReturnCode)
        {
            // Zero is success; any other value throws CameraOperationException with the code
            // formatted into a user message.
            if (uEyeReturnCode != 0)
            {
                var exceptionMessage = string.Format(UserMessages.CAMERA_RETURNED_ERROR_CODE, uEyeReturnCode);
                throw new TubeHardware.CameraOperationException(exceptionMessage);
            }
        }
        //-----------------------------------------
        public static void CheckUEyeReturnCode(int uEyeReturnCode, string message)
        {
            // Same rule as the overload above, but the code and the caller's message go to the
            // exception as separate values.
            if (uEyeReturnCode != 0)
            {
                throw new CameraOperationException(uEyeReturnCode, message);
            }
        }
        //-----------------------------------------
        public static string GetDLLVersion()
        {
            int version = uEye.GetDLLVersion();
            // Splits the packed integer into its top byte, the next byte and the low 16 bits; for
            // example 0x04280123 gives 4.40.291.
            string sVersion = string.Format("Brilato Systems SDK Version {0}.{1}.{2}", version >> 24, (version >> 16) & 0xFF, version & 0xFFFF);
            return sVersion;
        }
        //-----------------------------------------
        public static int GetNumberOfCameras(out int pnNumCams,
                                             bool IsUseRealCameras,
                                             int numberOfCamerasExpected,
                                             bool traversingCameraExpected,
                                             bool traversingCameraGuiSimulation)
        {
            // Returns the SDK code without checking it. In simulation the expected count is
            // reported with IS_SUCCESS and no hardware is touched.
            pnNumCams = 0;
            if (IsUseRealCameras)
            {
                return uEye.GetNumberOfCameras(ref pnNumCams);
            }
            else
            {
                pnNumCams = numberOfCamerasExpected;
                return (int)uEye.IS_SUCCESS;
            }
        }
        //-------------------------
        public static int GetNumberOfCameras(bool IsUseRealCameras,
                                             int aNumberOfCamerasExpected)
        {
            // ret stays 0 in simulation, so the check below passes; with real cameras a failing
            // enumeration throws instead of returning a count.
            int ret = 0;
            int camCount = 0;
            if (IsUseRealCameras)
            {
                ret = uEye.GetNumberOfCameras(ref camCount);
            }
            else
            {
                camCount = aNumberOfCamerasExpected;
            }
            CheckUEyeReturnCode(ret);
            return camCount;
        }
        #region Compute stripe mirror functions - replaced by registers
        //-----------------------------------------
        //-----------------------------------------
        public static void ComputeStripeStartAndStripeHeight(bool leftRightMirror, int aConstCameraHShift, bool upDownMirror, int aConstCameraVShift, int aConstHiddenCameraAoiExtensionBottom,
                                                             int sensorHeight, int requestedStripeHeight, int stripeOffset,
                                                             out int modifiedStripeStartX, out int desiredStripeStartY, out int modifiedStripeStartY, out int modifiedStripeHeight)
        {
            //--
            modifiedStripeStartX = (leftRightMirror ? aConstCameraHShift : 0);
            //--
            desiredStripeStartY = ((sensorHeight - requestedStripeHeight) / 2) + stripeOffset;
            // The stripe is centred on the sensor and moved by stripeOffset before mirroring is
            // applied. Example: sensorHeight 1000, requestedStripeHeight 200 and stripeOffset 5
            // give desiredStripeStartY 405, and up-down mirroring with aConstCameraVShift 3 makes
            // it 408. The X start is aConstCameraHShift with left-right mirroring and 0 otherwise.
            if (upDownMirror)
                desiredStripeStartY = desiredStripeStartY + aConstCameraVShift;
            //--
            //****************************************************
            //  Y-Offset is an interlaced register and must be
            //  even 0,2,4,...
            //  if (line shift is an odd value)
            //     shift stripe to next line number, sensor intern mask line shift
            //     Yoffset-1 (must not be smaller than 0)
            //     AOI height +1 (must be an even value)
            //  In both cases (Mirror Up/Down On or Off) use this.
            //****************************************************
            int s32NewTopLine = (upDownMirror ? desiredStripeStartY - aConstHiddenCameraAoiExtensionBottom : desiredStripeStartY);
            // Shifting right and then left clears bit 0, which rounds the top line down to an even
            // number, e.g. 405 to 404.
            modifiedStripeStartY = (s32NewTopLine >> 1) << 1;
            // if we start from an uneven line, the skipped line is added to the stripe height
            int yOffset = s32NewTopLine - modifiedStripeStartY;
            // The height grows by the hidden bottom extension and by the line lost to rounding.
            // Unmirrored, with an extension of 4: top 405, start 404, yOffset 1, height 200 + 4 +
            // 1 = 205. Mirrored: top 408 - 4 = 404, yOffset 0, height 204.
            modifiedStripeHeight = requestedStripeHeight + aConstHiddenCameraAoiExtensionBottom + yOffset;
            // An odd sum is padded by one line to keep it even, so 205 becomes 206.
            if (modifiedStripeHeight % 2 != 0)
            {
                modifiedStripeHeight = modifiedStripeHeight + 1;
            }
        }

        #endregion
        public string GetSerialNumber()
        {
            TubeLog.nqLog.LogInfo("nqEye.GetSerialNumber: Getting the serial number of the current camera.");
            uEye.CAMINFO cameraInfo = new uEye.CAMINFO();
            // Queries the camera on every call rather than reusing _serialNumber, and a failing
            // query throws from the check below.
            int retCI = GetCameraInfo(ref cameraInfo);
            CheckUEyeReturnCode(retCI);
            // Only the first 10 characters of SerNo are kept; Substring throws
            // ArgumentOutOfRangeException if SerNo is shorter than that.
            string serialNumberString = retCI == (int)uEye.IS_SUCCESS ? cameraInfo.SerNo.Substring(0, 10) : null;
            TubeLog.nqLog.LogInfo("nqEye.GetSerialNumber: Serial number of the current camera: {0}.", serialNumberString);
            _serialNumber = serialNumberString;
            //--
            return _serialNumber;
        }
        //-------------------------
        public void GetResolution(out int Width,
                                  out int Height)
        {
            // Values come from the GetSensorInfo cache, so repeated calls do not reach the camera.
            CheckUEyeReturnCode(GetSensorInfo());
            Width = sensorInfo.nMaxWidth;
            Height = sensorInfo.nMaxHeight;
        }
        //-------------------------
        public Resolution GetResolution()
        {
            CheckUEyeReturnCode(GetSensorInfo());
            return new Resolution(sensorInfo.nMaxWidth, sensorInfo.nMaxHeight);
        }
        // Note: We cannot rely on the camera model id reported by the camera to distinguish between e.g. SuperNova Revision 1 and 2.2.
        public string GetCameraModel()
        {
            CheckUEyeReturnCode(GetSensorInfo());
            // The sensor name arrives padded with NUL characters; trimming them makes it usable
            // inside file names.
            return sensorInfo.strSensorName.TrimEnd('\0');
        }
        //-------------------------
        public void LoadIniFile(uint maxPixelClock, out uint pixelClock, Boolean checkSimulationMode = false)
        {
            //Check Parameter
            if ((checkSimulationMode == true) && (mEyeSim != null))
            {
                // File handling is skipped only when the caller asks for the simulation check. A
                // simulated camera called with the default false still builds the names, may copy
                // the default file, and reaches the no-op LoadParameters.
                pixelClock = 1; // Just to return something useful.
                return;
            };
            //Default ini file
            string cameraDefaultIni = AppendCameraModelAndCameraModeToFilenamePrefix(nqFile.DefaultCameraIniFilenamePrefix, '_') + ".ini";
            string cameraDefaultFile = Path.Combine(nqDirectory.pathRenlatixConfig, cameraDefaultIni);
            //--
            string cameraSerialNumberIni = AppendSerialNumberToFilename(cameraDefaultIni, '_');
            string cameraSerialIni = Path.Combine(nqDirectory.pathRenlatixConfig, cameraSerialNumberIni);
            //--
            string oldCameraName = AppendSerialNumberToFilename("ueye.ini", ' ');
            string oldCamera = Path.Combine(nqDirectory.pathRenlatixConfig, oldCameraName);
            //-- Check for old Camera name without leading zeros of SerialNumber
            if (File.Exists(oldCamera))
            {
                File.Move(oldCamera, cameraSerialIni);
            }
            // A missing per-camera file is created as a copy of the default after a message to the
            // user; File.Copy throws if the default is missing as well.
            if (!File.Exists(cameraSerialIni))
            {
                TubeLog.nqShowMessage.Show(string.Format("Could not find camera initialization file \"{0}\". Creating it from default \"{1}\".", cameraSerialNumberIni, cameraDefaultIni));
                File.Copy(cameraDefaultFile, cameraSerialIni);
            }
            //-- Load parameters
            CheckUEyeReturnCode(LoadParameters(Encoding.ASCII.GetBytes(cameraSerialIni)));
            CheckUEyeReturnCode(GetPixelClock(out pixelClock));
            // A clock above maxPixelClock is lowered and then read back, so the out value reports
            // what the camera holds rather than what was requested.
            if (maxPixelClock < pixelClock)
            {
                CheckUEyeReturnCode(SetPixelClock(maxPixelClock));
                uint newPixelClock;
                CheckUEyeReturnCode(GetPixelClock(out newPixelClock));
                TubeLog.nqShowMessage.Show(string.Format("Your camera pixel clock {0} MHz is too high. Please check your license. Camera pixel clock is now set to {1} MHz.", pixelClock, newPixelClock));
                pixelClock = newPixelClock;
            }
        }
        //-------------------------
        public string GetWhiteBalanceFilename(int StrobeModeIndex, bool forceWithSerialNumber = false)
        {
            //---
            string whiteBalanceFilenameWithoutSerialNumber;
            // Returns a bare file name, not a path. It is the per-camera name when that file
            // exists in the config directory or forceWithSerialNumber is true; otherwise it is the
            // default name without serial or strobe suffix.
            string whiteBalanceFilenameWithSerialNumberAndOtherStuff;
            //--
            whiteBalanceFilenameWithoutSerialNumber = AppendCameraModelAndCameraModeToFilenamePrefix(nqFile.DefaultWhiteBalanceFilenamePrefix, '_') + ".bmp";
            //--
            whiteBalanceFilenameWithSerialNumberAndOtherStuff = AppendSerialNumberToFilename(whiteBalanceFilenameWithoutSerialNumber, '_');
            // Example: P_M_Stripe.bmp becomes P_M_Stripe_0123456789.bmp and, for StrobeModeIndex
            // 1, P_M_Stripe_0123456789_Expert.bmp.
            whiteBalanceFilenameWithSerialNumberAndOtherStuff = AppendStrobeModeToFilename(whiteBalanceFilenameWithSerialNumberAndOtherStuff, StrobeModeIndex, '_');
            string whiteBalanceFileWithSerialNumberAndOtherStuff = Path.Combine(nqDirectory.pathRenlatixConfig, whiteBalanceFilenameWithSerialNumberAndOtherStuff);
            // A file named whtbal.bmp with the serial inserted after a space is renamed to the
            // per-camera name if it exists; File.Move throws if both files exist.
            string oldwhiteBalanceFilenameWithUnknowSerialNumber = AppendSerialNumberToFilename("whtbal.bmp", ' ');
            string oldWhiteBalanceFileWithUnknowSerialNumber = Path.Combine(nqDirectory.pathRenlatixConfig, oldwhiteBalanceFilenameWithUnknowSerialNumber);
            //-- Check for old white balance name without leading zeros of SerialNumber
            if (File.Exists(oldWhiteBalanceFileWithUnknowSerialNumber))
            {
                File.Move(oldWhiteBalanceFileWithUnknowSerialNumber, whiteBalanceFileWithSerialNumberAndOtherStuff);
            }
            // With forceWithSerialNumber the per-camera name is returned even when no such file
            // exists, and no message is shown.
            if (!File.Exists(whiteBalanceFileWithSerialNumberAndOtherStuff) && !forceWithSerialNumber)
            {
                TubeLog.nqShowMessage.Show(string.Format("Could not find white balance file \"{0}\". Using default \"{1}\" instead.",
                    whiteBalanceFilenameWithSerialNumberAndOtherStuff,
                    whiteBalanceFilenameWithoutSerialNumber));
                whiteBalanceFilenameWithSerialNumberAndOtherStuff = whiteBalanceFilenameWithoutSerialNumber;
            }
            return whiteBalanceFilenameWithSerialNumberAndOtherStuff;
        }
        //-------------------------
        private string AppendCameraModelAndCameraModeToFilenamePrefix(string filenamePrefix, char separator)
        {
            // Uses the cached sensor name through GetCameraModel.
            var cameraModel = GetCameraModel();
            string cameraModeString = "";
            // Any other enum value leaves the mode text empty, giving e.g. P_M_ with a trailing
            // separator.
            switch (CameraMode)
            {
                case nqEye.CameraModes.Stripe:
                    cameraModeString = "Stripe";
                    break;
                case nqEye.CameraModes.Traversing:
                    cameraModeString = "Traversing";
                    break;
            }
            return filenamePrefix + separator + cameraModel + separator + cameraModeString;
        }
        //-------------------------
        public string AppendSerialNumberToFilename(string filename, char separator)
        {
            // Reads the serial from the camera on each call and inserts the separator plus serial
            // before the last '.'. A name without '.' makes LastIndexOf return -1, and Insert then
            // throws ArgumentOutOfRangeException.
            var serialNumber = GetSerialNumber();
            return filename.Insert(filename.LastIndexOf('.'), separator + serialNumber);
        }
        //-------------------------
        private string AppendStrobeModeToFilename(string filename, int StrobeModeIndex, char separator)
        {
            string strLEDModeName;
            // Only index 1 adds a suffix (_Expert with '_'); index 0 and every other value leave
            // the name unchanged.
            if (StrobeModeIndex == 1)
            {
                strLEDModeName = "Expert";
                return filename.Insert(filename.LastIndexOf('.'), separator + strLEDModeName);
            }
            else
                return filename;
        }
        //---------------------------
        public void CalculateColorCorr(Native.ExclusiveNativeBuffer aWhiteBalanceBuffer,
                                       int GD_Settings_WhiteBalBlueAverage, int GD_Settings_WhiteBalGreenAverage, int GD_Settings_WhiteBalRedAverage,
                                       bool GD_Settings_bUpDownMirror, bool GD_Settings_bLeftRightMirror,
                                       bool GD_Settings_GenerateDebugImages)
        {
            uint currentShutterMode;
            // A failing shutter query makes CheckUEyeReturnCode throw, and the catch turns that
            // into strobe index 0 instead of stopping the calculation.
            var ret = GetShutterMode(out currentShutterMode); int currentStrobeModeIndex = -1; bool isExceptionOnGetShutter = false;
            try
            {
                CheckUEyeReturnCode(ret);
            }
            catch (Exception) { isExceptionOnGetShutter = true; currentStrobeModeIndex = 0; }

            if (!isExceptionOnGetShutter)
            {
                // Shutter mode 2 selects index 0 and 64 selects index 1; any other value leaves
                // -1, which throws below with the mode in hex.
                if (currentShutterMode == 2u)
                {
                    currentStrobeModeIndex = 0;
                }
                else if (currentShutterMode == 64u)
                {
                    currentStrobeModeIndex = 1;
                }
                if (currentStrobeModeIndex < 0 || currentStrobeModeIndex > 1)
                {
                    throw new Exception(string.Format("Camera reported unknown shutter mode with value {0:X}", currentShutterMode));
                }
            }
            //------
            string whtBalFilename = GetWhiteBalanceFilename(currentStrobeModeIndex, false);
            // The white balance image is read from the config directory under the chosen name,
            // which may be the default fallback. The lookup table is written into
            // aWhiteBalanceBuffer, with the channel averages and mirror flags passed through.
            nqUtilities.CalculateWhtBalLUT(aWhiteBalanceBuffer, nqDirectory.pathRenlatixConfig, whtBalFilename, GD_Settings_WhiteBalBlueAverage, GD_Settings_WhiteBalGreenAverage, GD_Settings_WhiteBalRedAverage, GD_Settings_bUpDownMirror, GD_Settings_bLeftRightMirror);
            if (GD_Settings_GenerateDebugImages)
            {
                // The debug copy goes to the debug directory as WhiteBalanceLut_<serial>.bmp;
                // building that name queries the serial again.
                string whtBalFileForDebug = AppendSerialNumberToFilename("WhiteBalanceLut.bmp", '_');
                nqUtilities.SaveWhtBalLUT(aWhiteBalanceBuffer, nqDirectory.pathDebug, whtBalFileForDebug);
            }
        }
        #endregion
    }
}
