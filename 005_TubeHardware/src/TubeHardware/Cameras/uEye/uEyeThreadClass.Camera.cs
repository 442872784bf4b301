/*
 * Opens, assigns and configures every camera for a scan, and later pauses, restarts and closes
 * them. InitCameras forwards to InitAllCameras and marks success. InitAllCameras closes cameras
 * left open and enumerates real devices or invents simulated IDs. It places each camera by serial
 * number into a stripe slot or the traversing role, and unknown cameras fill the free stripe IDs.
 * It then configures the stripe cameras, the traversing camera with its stepper motor, stripe
 * height, UV light and overflow compensation, in that order. The stripe thread uses
 * PauseStripeCameras and ResumeStripeCameras around the global trigger, and ExitAllCameras needs
 * the traversing thread to have ended.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

using TubeLog;
using TubeSystem;

using TubeResources;

namespace TubeHardware
{

    #region Class uEyeThreadClass

    public partial class uEyeThreadClass
    {

        #region Camera methods

        #region Methods to init and close cameras

        /// <summary>
        /// Initializes the cameras.
        /// </summary>
        /// <remarks>
        /// Sets <see cref="CameraInitializedOK"/><c> = true</c> on success.
        /// </remarks>
        /// <param name="aUVLightOn">Indicates whether the UV light should be switched on.</param>
        /// <param name="aEncoderOffset">Encoder offset in pulses.</param>
        /// <param name="aEncoderStripeHeightCorrected_pulses">Encoder stripe height corrected in pulses.</param>
        /// <param name="aStripeCameraShutterMode">Shutter mode of stripe cameras.</param>
        /// <param name="aStripeCameraCcMode">All new stripe camera image get converted from raw color format to this format.</param>
        /// <param name="aTraversingCameraCcMode">All new traversing camera image get converted from raw color format to this format.</param>
        /// <param name="aMaxPixelClock">New pixel clock is set to maximally this value.</param>
        /// <param name="aNoOfStripeBuffers">Number of image buffers to be locked (required by stripe cameras).</param>
        /// <param name="aStripeCameraLeftRightMirror">Enables left/right mirror for stripe cameras.</param>
        /// <param name="aStripeCameraUpDownMirror">Enables up/down mirror for stripe cameras.</param>
        /// <param name="aSoftwareTriggerForStripeCamerasEnabled">Enables software trigger for stripe cameras.</param>
        /// <param name="aNumberOfStripeCamerasExpected">Number of stripe cameras expected to be found.</param>
        /// <param name="aNumberOfCamerasExpected">Total number of cameras (including traversing camera) expected to be found.</param>
        /// <param name="aStripeWidthPerCamera">Resolution (= width) of the stripe image reveiced from each stripe camera.</param>
        /// <param name="aStripeHeightPerCamera">Resolution (= height) of the stripe image reveiced from each stripe camera.</param>
        /// <param name="aGlobalStripeOffset">Offset of the stripe image.</param>
        /// <param name="aStripeOffsets">Additional stripe offsets of each stripe camera in <see cref="uEyeThreadClass.MasterCamera"/> to <see cref="uEyeThreadClass.StripeCameras"/> order.</param>
        /// <param name="aHiddenCameraAoiExtensionBottom">Additional image stripes to the bottom of each stripe AOI (area of interest).</param>
        /// <param name="aStripeMaxMemoryHeightPerCamera">Maximal height of stripe image buffers. Can be only set to a smaller value than <paramref name="aStripeHeightPerCamera"/> when doing camera simulateion where stripe images do not contain <see cref="CameraStripeMetadata"/>.</param>
        /// <param name="aCameraPixelClock">Currently used pixel clock.</param>
        /// <param name="aUseSimulation">True iff a simulation is expected.</param>
        /// <param name="aForceUseRealTraversingCameraDuringSimulation">True iff during a simulation the real traversing camera should be integrated.</param>
        /// <param name="aTraversingCameraExpected">True iff a traversing camera is expected to be found.</param>
        /// <param name="aGD_StartParams_TcGuiSimulation">True iff the application is in TC GUI debug mode.</param>
        /// <param name="aExpectedCameraSerialNumberOfTraversingCamera">The serial number of the traversing camera expected to be found.</param>
        /// <param name="aCameraSerialNumberOfTraversingCamera">The serial number of the found traversing camera.</param>
        /// <param name="aCameraSerialNumberOfCameraIDMinus1">The serial number of each found stripe camera indexed by the ID given in the TubeScan system for each camera - 1.</param>
        /// <param name="aCameraMasterGains">Master gain of each stripe camera indexed by the ID given in the TubeScan system for each camera - 1.</param>
        /// <param name="aCameraGainBoosts">Gain boost of each stripe camera indexed by the ID given in the TubeScan system for each camera - 1.</param>
        /// <param name="aFlashDuration_us">Flash duration in microseconds.</param>
        /// <param name="aFlashDelay_us">Flash delay in microseconds.</param>
        /// <param name="aExposureTime_us">Exposure time in microseconds.</param>
        /// <param name="aCameraSensorHeightOfStripeCameras">Camera height of the stripe cameras' sensor.</param>
        /// <param name="aNumberOfCameraDriverImageBuffersForTraversingCamera">Number of camera driver image buffers for the traversing camera.</param>
        /// <param name="aTraversingCameraImageWidth">Traversing camera image width.</param>
        /// <param name="aTraversingCameraImageHeight">Traversing camera image height.</param>
        /// <param name="aStripeWidthTotal">Total width of stripes.</param>
        /// <param name="aMaxCameraRepeatHeight_lines">Maximum camera repeat height in lines.</param>
        /// <param name="aNumberOfTubeScanImageBuffersForTraversingCamera">Number of TubeScan image buffers for the traversing camera.</param>
        /// <param name="aStripeCameraColorSaturationU">U color saturation for stripe camera.</param>
        /// <param name="aStripeCameraColorSaturationV">V color saturation for stripe camera.</param>
        /// <param name="aSoftwareTriggerForTraversingCameraEnabled">Indicates whether the software trigger for the traversing camera is enabled.</param>
        /// <param name="aTraversingCameraLeftRightMirror">Indicates whether the traversing camera uses left-right mirroring.</param>
        /// <param name="aTraversingCameraUpDownMirror">Indicates whether the traversing camera uses up-down mirroring.</param>
        /// <param name="aTraversingCameraColorSaturationU">U color saturation for traversing camera.</param>
        /// <param name="aTraversingCameraColorSaturationV">V color saturation for traversing camera.</param>
        /// <param name="aTraversingCameraMasterGainFactor">Master gain factor for traversing camera.</param>
        /// <param name="aStepperMotor_TraverseResolution_mm">Traverse resolution for stepper motor configuration in millimeters.</param>
        /// <param name="aStepperMotor_MaxPositionX">Maximum X position for stepper motor configuration.</param>
        /// <param name="aStepperMotor_AbsThr_ParameterForwardDirection">Absolute threshold for stepper motor configuration when moving in the forward direction.</param>
        /// <param name="aStepperMotor_DelThr_ParameterForwardDirection">Delay threshold for stepper motor configuration when moving in the forward direction.</param>
        /// <param name="aStepperMotor_AbsThr_ParameterReversedDirection">Absolute threshold for stepper motor configuration when moving in the reversed direction.</param>
        /// <param name="aStepperMotor_DelThr_ParameterReversedDirection">Delay threshold for stepper motor configuration when moving in the reversed direction.</param>
        /// <param name="aStripeCameraHShift">Indicates whether the stripe camera uses horizontal shift.</param>
        /// <param name="aStripeCameraVShift">Indicates whether the stripe camera uses vertical shift.</param>
        /// <param name="aInputSimulationDelayMS_forSimulation">Input simulation delay in milliseconds for simulation.</param>
        /// <param name="aCameraStripeHeight_lines_forSimulation">Camera stripe height in lines for simulation.</param>
        /// <param name="aStripeWidthPerCamera_forSimulation">Stripe width per camera for simulation.</param>
        /// <param name="aInputSimulationStreamFileNamePattern">Input simulation stream file name pattern.</param>
        /// <exception cref="CameraOperationException">If an operation went wrong while initialazing the cameras.</exception>
        /// <exception cref="CameraInitializationException">If an <see cref="CameraOperationException"/> happens during camera initialization (cameras cannot be used after this exception).</exception>
        public void InitCameras(bool aUVLightOn, int aEncoderOffset, int aEncoderStripeHeightCorrected_pulses, uint aStripeCameraShutterMode, nqEye.nqEyeColorConverter aStripeCameraCcMode, nqEye.nqEyeColorConverter aTraversingCameraCcMode, uint aMaxPixelClock, int aNoOfStripeBuffers, bool aStripeCameraLeftRightMirror, bool aStripeCameraUpDownMirror, bool aSoftwareTriggerForStripeCamerasEnabled, int aNumberOfStripeCamerasExpected, int aNumberOfCamerasExpected, out int aStripeWidthPerCamera, int aStripeHeightPerCamera, int aGlobalStripeOffset, int[] aStripeOffsets, int aHiddenCameraAoiExtensionBottom, int aStripeMaxMemoryHeightPerCamera, out uint aCameraPixelClock, bool aUseSimulation, bool aForceUseRealTraversingCameraDuringSimulation, bool aTraversingCameraExpected, bool aGD_StartParams_TcGuiSimulation, string aExpectedCameraSerialNumberOfTraversingCamera, ref string aCameraSerialNumberOfTraversingCamera, string[] aCameraSerialNumberOfCameraIDMinus1, int[] aCameraMasterGains, bool[] aCameraGainBoosts, uint aFlashDuration_us, int aFlashDelay_us, uint aExposureTime_us, out int aCameraSensorHeightOfStripeCameras, int aNumberOfCameraDriverImageBuffersForTraversingCamera, out int aTraversingCameraImageWidth, out int aTraversingCameraImageHeight, int aStripeWidthTotal, int aMaxCameraRepeatHeight_lines, int aNumberOfTubeScanImageBuffersForTraversingCamera, int aStripeCameraColorSaturationU, int aStripeCameraColorSaturationV, bool aSoftwareTriggerForTraversingCameraEnabled, bool aTraversingCameraLeftRightMirror, bool aTraversingCameraUpDownMirror, int aTraversingCameraColorSaturationU, int aTraversingCameraColorSaturationV, int aTraversingCameraMasterGainFactor, double aStepperMotor_TraverseResolution_mm, short aStepperMotor_MaxPositionX, int aStepperMotor_AbsThr_ParameterForwardDirection, int aStepperMotor_DelThr_ParameterForwardDirection, int aStepperMotor_AbsThr_ParameterReversedDirection, int aStepperMotor_DelThr_ParameterReversedDirection, int aStripeCameraHShift, int aStripeCameraVShift, int aInputSimulationDelayMS_forSimulation, int aCameraStripeHeight_lines_forSimulation, int aStripeWidthPerCamera_forSimulation, string aInputSimulationStreamFileNamePattern)
        {

            // All the work, including every out value and the writes into the caller's arrays,
            // happens in InitAllCameras. aStripeHeightPerCamera is a by-value parameter here but
            // is passed on by reference. A height that InitAllCameras or InitializeStripeCameras
            // derives from the camera resolution therefore changes only this local copy and does
            // not reach the caller of InitCameras.
            InitAllCameras(aUVLightOn, aEncoderOffset, aEncoderStripeHeightCorrected_pulses, aStripeCameraShutterMode, aStripeCameraCcMode, aTraversingCameraCcMode, aMaxPixelClock, aNoOfStripeBuffers, aStripeCameraLeftRightMirror, aStripeCameraUpDownMirror, aSoftwareTriggerForStripeCamerasEnabled, aNumberOfStripeCamerasExpected, aNumberOfCamerasExpected, out aStripeWidthPerCamera, ref aStripeHeightPerCamera, aGlobalStripeOffset, aStripeOffsets, aHiddenCameraAoiExtensionBottom, aStripeMaxMemoryHeightPerCamera, out aCameraPixelClock, aUseSimulation, aForceUseRealTraversingCameraDuringSimulation, aTraversingCameraExpected, aGD_StartParams_TcGuiSimulation, aExpectedCameraSerialNumberOfTraversingCamera, ref aCameraSerialNumberOfTraversingCamera, aCameraSerialNumberOfCameraIDMinus1, aCameraMasterGains, aCameraGainBoosts, aFlashDuration_us, aFlashDelay_us, aExposureTime_us, out aCameraSensorHeightOfStripeCameras, aNumberOfCameraDriverImageBuffersForTraversingCamera, out aTraversingCameraImageWidth, out aTraversingCameraImageHeight, aStripeWidthTotal, aMaxCameraRepeatHeight_lines, aNumberOfTubeScanImageBuffersForTraversingCamera, aStripeCameraColorSaturationU, aStripeCameraColorSaturationV, aSoftwareTriggerForTraversingCameraEnabled, aTraversingCameraLeftRightMirror, aTraversingCameraUpDownMirror, aTraversingCameraColorSaturationU, aTraversingCameraColorSaturationV, aTraversingCameraMasterGainFactor, aStepperMotor_TraverseResolution_mm, aStepperMotor_MaxPositionX, aStepperMotor_AbsThr_ParameterForwardDirection, aStepperMotor_DelThr_ParameterForwardDirection, aStepperMotor_AbsThr_ParameterReversedDirection, aStepperMotor_DelThr_ParameterReversedDirection, aStripeCameraHShift, aStripeCameraVShift, aInputSimulationDelayMS_forSimulation, aCameraStripeHeight_lines_forSimulation, aStripeWidthPerCamera_forSimulation, aInputSimulationStreamFileNamePattern);

            // Reached only when InitAllCameras returned without throwing. A
            // CameraOperationException from any checked configuration step leaves the flag at its
            // previous value. doEventUpdateInfos is a virtual hook that does nothing unless a
            // subclass overrides it.
            cameraInitializedOK = true;
            doEventUpdateInfos();
        }

        /// <summary>
        /// Opens all cameras, assigns them to the stripe and traversing roles and configures them.
        /// </summary>
        private void InitAllCameras(bool aUVLightOn, int aEncoderOffset, int aEncoderStripeHeightCorrected_pulses, uint aStripeCameraShutterMode, nqEye.nqEyeColorConverter aStripeCameraCcMode, nqEye.nqEyeColorConverter aTraversingCameraCcMode, uint aMaxPixelClock, int aNoOfStripeBuffers, bool aStripeCameraLeftRightMirror, bool aStripeCameraUpDownMirror, bool aSoftwareTriggerForStripeCamerasEnabled, int aNumberOfStripeCamerasExpected, int aTotalNumberOfCamerasExpected, out int aStripeWidthPerCamera, ref int aStripeHeightPerCamera, int aGlobalStripeOffset, int[] aStripeOffsets, int aHiddenCameraAoiExtensionBottom, int aStripeMaxMemoryHeightPerCamera, out uint aCameraPixelClock, bool aUseSimulation, bool aForceUseRealTraversingCameraDuringSimulation, bool aTraversingCameraExpected, bool aGD_StartParams_TcGuiSimulation, string aExpectedCameraSerialNumberOfTraversingCamera, ref string aCameraSerialNumberOfTraversingCamera, string[] aCameraSerialNumberOfCameraIDMinus1, int[] aCameraMasterGains, bool[] aCameraGainBoosts, uint aFlashDuration_us, int aFlashDelay_us, uint aExposureTime_us, out int aCameraSensorHeightOfStripeCameras, int aNumberOfCameraDriverImageBuffersForTraversingCamera, out int aTraversingCameraImageWidth, out int aTraversingCameraImageHeight, int aStripeWidthTotal, int aMaxCameraRepeatHeight_lines, int aNumberOfTubeScanImageBuffersForTraversingCamera, int aStripeCameraColorSaturationU, int aStripeCameraColorSaturationV, bool aSoftwareTriggerForTraversingCameraEnabled, bool aTraversingCameraLeftRightMirror, bool aTraversingCameraUpDownMirror, int aTraversingCameraColorSaturationU, int aTraversingCameraColorSaturationV, int aTraversingCameraCameraMasterGainFactor, double aTraversingCameraConfiguration_StepperMotor_TraverseResolution_mm, short aTraversingCameraConfiguration_StepperMotor_MaxPositionX, int aTraversingCameraConfiguration_StepperMotor_AbsThr_ParameterForwardDirection, int aTraversingCameraConfiguration_StepperMotor_DelThr_ParameterForwardDirection, int aTraversingCameraConfiguration_StepperMotor_AbsThr_ParameterReversedDirection, int aTraversingCameraConfiguration_StepperMotor_DelThr_ParameterReversedDirection, int aStripeCameraHShift, int aStripeCameraVShift, int aInputSimulationDelayMS_forSimulation, int aCameraStripeHeight_lines_forSimulation, int aStripeWidthPerCamera_forSimulation, string aInputSimulationStreamFileNamePattern)
        {
            // Stored first because UpdateUVLight, called near the end, and GetCurrentSpecialModes,
            // which builds the special-mode word, both read the property rather than this
            // parameter.
            this.UVLightOn = aUVLightOn;
            // Real hardware is enumerated only when simulation is off and no input stream file
            // pattern is set. A non-blank pattern alone is enough to switch every device to a
            // simulated camera, even with aUseSimulation false.
            Boolean useRealCameras = !aUseSimulation && String.IsNullOrWhiteSpace(aInputSimulationStreamFileNamePattern);
            // Kept in a field because the traversing camera thread reads it on every pass to
            // decide whether it must force a software trigger before waiting for an image.
            this.ForceUseRealTraversingCameraDuringSimulation = aForceUseRealTraversingCameraDuringSimulation;

            // On a second initialization, every stripe camera still open from the earlier call is
            // closed, with a warning, before the array holding it is replaced. Null slots are
            // skipped because the old array may have been only partly filled.
            if (this.m_uEyes != null)
            {
                foreach (nqEye cam in this.m_uEyes)
                {
                    if (cam != null && cam.IsOpen())
                    {
                        TubeLog.nqLog.LogWarning("uEyeThread.CameraInit: A stripe camera is already open.");
                        cam.ExitCamera();
                    }
                }
            }

            // The same cleanup for the traversing camera. The TraversingCamera property itself is
            // not reset here, so it keeps the old object until a camera is assigned to it below.
            if (this.TraversingCamera != null && this.TraversingCamera.IsOpen())
            {
                TubeLog.nqLog.LogWarning("uEyeThread.CameraInit: The Traversing camera is already open.");
                this.TraversingCamera.ExitCamera();
            }

            // Slot index equals TubeScan camera ID minus 1, and slot 0 is what MasterCamera
            // returns. Slots stay null until a camera is assigned below, so the array length
            // follows the expected count, not the number of devices found.
            this.m_uEyes = new nqEye[aNumberOfStripeCamerasExpected];
            List<nqEye> unknownCameras = new List<nqEye>();
            // Stripe IDs 1..N not yet taken by a camera whose serial number is configured. Unknown
            // cameras later take these IDs in ascending order.
            List<Int32> unassignedCameraIDs = Enumerable.Range(1, this.m_uEyes.Length).ToList();

            Int32 numberOfCameras;
            Int32[] deviceIDs;
            if (useRealCameras)
            {
                // Two-call pattern of the driver API. The first GetCameraList call, with dwCount
                // 0, only reports how many cameras are attached. The info array is then sized to
                // that count, and the second call fills it. Device IDs come from the entries, so
                // they need not run from 1 to N.
                uEye.UEYE_CAMERA_LIST cameraList = new uEye.UEYE_CAMERA_LIST();
                cameraList.dwCount = 0;
                uEye.GetCameraList(ref cameraList);
                cameraList.uci = new uEye.UEYE_CAMERA_INFO[cameraList.dwCount];
                uEye.GetCameraList(ref cameraList);
                numberOfCameras = (Int32)cameraList.dwCount;
                deviceIDs = cameraList.uci.Select(info => (Int32)info.dwDeviceID).ToArray();
            }
            else
            {
                // Simulation invents device IDs 1..total, so the last ID equals
                // aTotalNumberOfCamerasExpected and the traversing checks below match it. Example:
                // 4 stripe cameras plus one traversing camera give IDs 1..5, with ID 5 as the
                // traversing candidate.
                numberOfCameras = aTotalNumberOfCamerasExpected;
                deviceIDs = Enumerable.Range(1, aTotalNumberOfCamerasExpected).ToArray();
            }

            for (Int32 i = 0; i < numberOfCameras; i++)
            {
                Int32 deviceID = deviceIDs[i];
                // First guess of the mode: the device whose ID equals the total camera count
                // counts as traversing when a traversing camera is expected. The serial-number
                // sorting below sets CameraMode again for every camera, so this guess only affects
                // how the camera is created.
                nqEye.CameraModes cameraMode = (aTraversingCameraExpected && deviceID == aTotalNumberOfCamerasExpected)
                    ? nqEye.CameraModes.Traversing
                    : nqEye.CameraModes.Stripe;

                nqEye camera;
                // In simulation with a forced real traversing camera, the last device is opened as
                // real hardware with device ID 1 instead of its own ID. All other devices fall
                // through to the simulated branch.
                if (aUseSimulation && aForceUseRealTraversingCameraDuringSimulation && deviceID == aTotalNumberOfCamerasExpected)
                {
                    TubeLog.nqLog.LogInfo("uEyeThread.CameraInit: Initializing real traversing camera in TubeScan simulation mode.");
                    camera = nqEye.CreateRealCamera(cameraMode, 1, aStripeCameraHShift, aStripeCameraVShift, aHiddenCameraAoiExtensionBottom);
                }
                else if (deviceID == aTotalNumberOfCamerasExpected && aUseSimulation && !aTraversingCameraExpected && aGD_StartParams_TcGuiSimulation)
                {
                    camera = nqEye.CreateSimulatedCamera(cameraMode, deviceID, aStripeCameraHShift, aStripeCameraVShift, aHiddenCameraAoiExtensionBottom, aInputSimulationDelayMS_forSimulation, aNoOfStripeBuffers, aNumberOfCameraDriverImageBuffersForTraversingCamera, aCameraStripeHeight_lines_forSimulation, aStripeWidthPerCamera_forSimulation, aInputSimulationStreamFileNamePattern);
                }
                else if (useRealCameras)
                {
                    camera = nqEye.CreateRealCamera(cameraMode, deviceID, aStripeCameraHShift, aStripeCameraVShift, aHiddenCameraAoiExtensionBottom);
                }
                else
                {
                    camera = nqEye.CreateSimulatedCamera(cameraMode, deviceID, aStripeCameraHShift, aStripeCameraVShift, aHiddenCameraAoiExtensionBottom, aInputSimulationDelayMS_forSimulation, aNoOfStripeBuffers, aNumberOfCameraDriverImageBuffersForTraversingCamera, aCameraStripeHeight_lines_forSimulation, aStripeWidthPerCamera_forSimulation, aInputSimulationStreamFileNamePattern);
                }

                // Roles follow serial numbers, not enumeration order, so devices can be plugged in
                // any order. A match with the expected traversing serial is checked first and wins
                // over a match in the stripe serial table.
                String serialNumber = camera.GetSerialNumber();
                if (aTraversingCameraExpected && serialNumber == aExpectedCameraSerialNumberOfTraversingCamera)
                {
                    TubeLog.nqLog.LogInfo("uEyeThread.CameraInit: The current camera is the traversing camera.");
                    camera.CameraMode = nqEye.CameraModes.Traversing;
                    this.TraversingCamera = camera;
                }
                else
                {
                    // Array.IndexOf returns the first match, so if a serial appears twice in the
                    // table only the lower camera ID is used. -1 means the serial is not
                    // configured for any stripe slot.
                    Int32 index = Array.IndexOf(aCameraSerialNumberOfCameraIDMinus1, serialNumber);
                    if (index != -1)
                    {
                        TubeLog.nqLog.LogInfo("uEyeThread.CameraInit: The current camera is the stripe camera with TubeScan's camera ID {0}.", index + 1);
                        camera.CameraMode = nqEye.CameraModes.Stripe;
                        this.m_uEyes[index] = camera;
                        // Taking the ID off the free list keeps unknown cameras from claiming a
                        // slot that a configured camera already holds.
                        unassignedCameraIDs.Remove(index + 1);
                    }
                    else
                    {
                        TubeLog.nqLog.LogInfo("uEyeThread.CameraInit: The current camera is an unknown camera.");
                        unknownCameras.Add(camera);
                    }
                }
            }

            // Unknown cameras are placed only after all devices were seen, so configured serials
            // always keep their IDs. Each takes the lowest free stripe ID. Its serial is stored,
            // and its gain, gain boost and stripe offset are reset in the caller's arrays. Once no
            // stripe ID is free, the camera becomes the traversing camera, whether or not one is
            // expected, and a later one replaces an earlier one. Example: three slots, known
            // serials for IDs 1 and 3, unknown cameras A and B give A ID 2 and make B traversing.
            while (unknownCameras.Count != 0)
            {
                nqEye camera = unknownCameras[0];
                String serialNumber = camera.GetSerialNumber();
                if (unassignedCameraIDs.Count > 0)
                {
                    TubeLog.nqLog.LogInfo("uEyeThread.CameraInit: Making the current camera a stripe camera with TubeScan's camera ID {0}.", unassignedCameraIDs[0]);
                    camera.CameraMode = nqEye.CameraModes.Stripe;
                    Int32 index = unassignedCameraIDs[0] - 1;
                    this.m_uEyes[index] = camera;
                    // The arrays are shared with the caller, so the new serial and the reset
                    // values become visible to it without any out parameter.
                    aCameraSerialNumberOfCameraIDMinus1[index] = serialNumber;
                    aCameraMasterGains[index] = 0;
                    aCameraGainBoosts[index] = false;
                    aStripeOffsets[index] = 0;
                    unassignedCameraIDs.RemoveAt(0);
                }
                else
                {
                    TubeLog.nqLog.LogInfo("uEyeThread.CameraInit: Making the current camera the traversing camera.");
                    camera.CameraMode = nqEye.CameraModes.Traversing;
                    this.TraversingCamera = camera;
                    // Written back through the ref parameter so the caller learns the serial of
                    // the camera that was chosen as traversing camera.
                    aCameraSerialNumberOfTraversingCamera = serialNumber;
                }
                unknownCameras.RemoveAt(0);
            }

            // The first stripe camera's resolution stands for every stripe camera. If slot 0 is
            // still null, width and sensor height are reported as 0.
            if (this.MasterCamera != null)
            {
                TubeLog.nqLog.LogInfo("uEyeThread.CameraInit: Getting the resolution of a single stripe camera.");
                this.MasterCamera.GetResolution(out aStripeWidthPerCamera, out aCameraSensorHeightOfStripeCameras);
                TubeLog.nqLog.LogInfo("uEyeThread.CameraInit: The resolution of a single stripe camera is {0} × {1}.", aStripeWidthPerCamera, aCameraSensorHeightOfStripeCameras);
            }
            else
            {
                aStripeWidthPerCamera = 0;
                aCameraSensorHeightOfStripeCameras = 0;
            }

            // Both traversing dimensions are 0 when no traversing camera was assigned.
            // InitializeTraversingCamera then does nothing.
            if (this.TraversingCamera != null)
            {
                TubeLog.nqLog.LogInfo("uEyeThread.CameraInit: Getting the resolution of the traversing camera.");
                this.TraversingCamera.GetResolution(out aTraversingCameraImageWidth, out aTraversingCameraImageHeight);
                TubeLog.nqLog.LogInfo("uEyeThread.CameraInit: The resolution of the traversing camera is {0} × {1}.", aTraversingCameraImageWidth, aTraversingCameraImageHeight);
            }
            else
            {
                aTraversingCameraImageWidth = 0;
                aTraversingCameraImageHeight = 0;
            }

            // The order matters. Stripe cameras get their ini file, memory, trigger and gain
            // first, then the traversing camera and its stepper motor. SetPhysicalStripeHeight
            // then sends the stripe height over the master's I2C and sets AOIs and encoder
            // offsets. UpdateUVLight comes last and uses the traversing camera's I2C when one
            // exists, the master's otherwise. These steps expect every stripe slot to be filled.
            this.InitializeStripeCameras(aStripeCameraShutterMode, aStripeCameraCcMode, aMaxPixelClock, aNoOfStripeBuffers, aStripeCameraLeftRightMirror, aStripeCameraUpDownMirror, ref aStripeWidthPerCamera, ref aStripeHeightPerCamera, aGlobalStripeOffset, aStripeOffsets, aStripeMaxMemoryHeightPerCamera, out aCameraPixelClock, aCameraSensorHeightOfStripeCameras, aStripeCameraLeftRightMirror, aStripeCameraUpDownMirror, aSoftwareTriggerForStripeCamerasEnabled, aStripeCameraColorSaturationU, aStripeCameraColorSaturationV, aCameraMasterGains, aCameraGainBoosts, aFlashDuration_us, aFlashDelay_us, aExposureTime_us);
            this.InitializeTraversingCamera(aTraversingCameraCcMode, aNumberOfCameraDriverImageBuffersForTraversingCamera, aTraversingCameraImageWidth, aTraversingCameraImageHeight, aSoftwareTriggerForTraversingCameraEnabled, aTraversingCameraLeftRightMirror, aTraversingCameraUpDownMirror, aTraversingCameraColorSaturationU, aTraversingCameraColorSaturationV, aTraversingCameraCameraMasterGainFactor, aTraversingCameraConfiguration_StepperMotor_TraverseResolution_mm, aTraversingCameraConfiguration_StepperMotor_MaxPositionX, aTraversingCameraConfiguration_StepperMotor_AbsThr_ParameterForwardDirection, aTraversingCameraConfiguration_StepperMotor_DelThr_ParameterForwardDirection, aTraversingCameraConfiguration_StepperMotor_AbsThr_ParameterReversedDirection, aTraversingCameraConfiguration_StepperMotor_DelThr_ParameterReversedDirection);
            this.SetPhysicalStripeHeight(aEncoderOffset, aEncoderStripeHeightCorrected_pulses, aStripeCameraLeftRightMirror, aStripeCameraUpDownMirror, aCameraSensorHeightOfStripeCameras, aStripeWidthPerCamera, aStripeHeightPerCamera, aGlobalStripeOffset, aStripeOffsets);
            // isHardwareFullResolutionMode is whatever an earlier SendSpecialModes,
            // SendDistanceBetweenImages or trigger offset call left behind, and false on a fresh
            // instance.
            this.UpdateUVLight(this.UVLightOn, this.isHardwareFullResolutionMode);

            foreach (nqEye cam in this.m_uEyes)
            {
                // A return code other than StatusSuccess only logs a warning, and initialization
                // continues with the next camera.
                Int32 returnCode = cam.SetE2VSensorStartOverflowCompensation(true);
                if (returnCode != StatusSuccess)
                {
                    TubeLog.nqLog.LogWarning("Camera with handle number {0:X} can activate sensor overflow compensation. Return code is {1}.", cam.Handle, returnCode);
                }
            }

            // Traverse calibration runs only for a real TC setup where both camera and motor
            // exist. A topmost box is shown without blocking, and WaitForCalibrate gets 3 and the
            // progress callback. The box is then closed whether or not the callback already did
            // so. A failed stall detection shows the maximum and minimum positions found in a
            // modal box.
            if (aTraversingCameraExpected && !aGD_StartParams_TcGuiSimulation && this.TraversingCamera != null && this.TraversingCameraStepperMotor != null)
            {
                this.CalibrationMessageForm = nqTopMostMessageBox.ShowAsync(UserMessages.TRAVERSE_CALIBRATION_IN_PROGRESS, UserMessages.TRAVERSE_CALIBRATION_TITLE);
                StallDetectionResult stallDetectionResult = this.TraversingCameraStepperMotor.WaitForCalibrate(3, new ActualisationToken(ActualiseStepperMotorTargetPosition));
                this.CloseCalibrationMessageForm();
                if (!stallDetectionResult.IsOk)
                {
                    MessageBox.Show(String.Format(UserMessages.STALL_DETECTION_ERROR, stallDetectionResult.stallMaxPositionFound, stallDetectionResult.stallMinPositionFound), "Error on Calibrate", MessageBoxButtons.OK);
                }
            }

            // A final info refresh after calibration, since the master stripe camera's resolution
            // and all assignments are now known.
            doEventUpdateInfos();
        }

        /// <summary>
        /// Progress callback for WaitForCalibrate. It closes the calibration box as soon as a
        /// report arrives with a try counter of 1 or less, so the box can disappear before
        /// WaitForCalibrate returns.
        /// </summary>
        private void ActualiseStepperMotorTargetPosition(double aPositionInMm, bool finishedDrive, int currentTryCounter)
        {
            if (currentTryCounter <= 1)
            {
                this.CloseCalibrationMessageForm();
            }
        }

        /// <summary>
        /// May run on a thread other than the form's. If the form needs marshalling, the method
        /// re-runs itself on the form's thread through Invoke and returns, and the close and the
        /// reset to null happen there. After the reset a second call does nothing.
        /// </summary>
        private void CloseCalibrationMessageForm()
        {
            if (this.CalibrationMessageForm != null)
            {
                if (this.CalibrationMessageForm.InvokeRequired)
                {
                    this.CalibrationMessageForm.Invoke(new Action(() => CloseCalibrationMessageForm()));
                    return;
                }
                this.CalibrationMessageForm.Close();
                this.CalibrationMessageForm = null;
            }
        }

        /// <summary>
        /// Configures each stripe camera in slot order and expects no null slots. aCameraPixelClock
        /// ends up with the value reported by the last camera's LoadIniFile.
        /// aStripeMaxMemoryHeightPerCamera is a by-value parameter, so a value filled in below
        /// stays inside this call.
        /// </summary>
        private void InitializeStripeCameras(uint aShutterMode, nqEye.nqEyeColorConverter ccMode, uint aMaxPixelClock, int aNumberOfStripeBuffers, bool aStripeCameraLeftRightMirror, bool aStripeCameraUpDownMirror, ref int aStripeWidthPerCamera, ref int aStripeHeightPerCamera, int aGlobalStripeOffset, int[] aStripeOffsets, int aStripeMaxMemoryHeightPerCamera, out uint aCameraPixelClock, int aCameraSensorHeightOfStripeCameras, bool aLeftRightMirror, bool aUpDownMirror, bool aSoftwareTriggerForStripeCamerasEnabled, int aColorSaturationU, int aColorSaturationV, int[] aCameraMasterGains, bool[] aCameraGainBoosts, uint aFlashDuration_us, int aFlashDelay_us, uint aExposureTime_us)
        {
            aCameraPixelClock = 0;
            for (Int32 i = 0; i < this.m_uEyes.Length; i++)
            {
                nqEye cam = this.m_uEyes[i];
                cam.LoadIniFile(aMaxPixelClock, out aCameraPixelClock, false);

                // Fallback when a size is missing: the width always comes from the camera. The
                // height and memory height come from it only when both are 0. Example: height 0,
                // memory height 0 and a 1280 × 1024 camera give 1280, 1024 and 1024. Once both
                // values are nonzero, later cameras skip this block.
                if (aStripeWidthPerCamera == 0 || aStripeHeightPerCamera == 0)
                {
                    nqEye.Resolution resolution = cam.GetResolution();
                    aStripeWidthPerCamera = resolution.X;
                    if (aStripeHeightPerCamera == 0 && aStripeMaxMemoryHeightPerCamera == 0)
                    {
                        aStripeHeightPerCamera = resolution.Y;
                        aStripeMaxMemoryHeightPerCamera = aStripeHeightPerCamera;
                    }
                }

                // The AOI offset is the global offset plus this slot's own offset. Example: global
                // 10 and -3 for slot 2 give 7. aStripeOffsets needs one entry per slot.
                CheckUEyeReturnCode(cam.set_stripeAOI(aStripeCameraLeftRightMirror, aStripeCameraUpDownMirror, aCameraSensorHeightOfStripeCameras, aStripeWidthPerCamera, aStripeHeightPerCamera, aGlobalStripeOffset + aStripeOffsets[i]), "set_stripeAOI");
                // Buffers are sized with the memory height, not the AOI height. The buffer count
                // is kept because the stripe thread reduces image IDs modulo it.
                cam.InitializeImageMemory(aNumberOfStripeBuffers, aStripeWidthPerCamera, aStripeMaxMemoryHeightPerCamera);
                this.numberOfDriverImageBuggersPerStripeCamera = aNumberOfStripeBuffers;
                CheckUEyeReturnCode(cam.InitImageQueue(0), "InitImageQueue");
                CheckUEyeReturnCode(cam.SetColorMode(0), "SetColorMode");
                doEventUpdateInfos();

                // Software trigger when enabled, hardware trigger otherwise. Each wrapped call
                // throws CameraOperationException on a non-success code. SetIllumination and
                // SetShutterMode are called without a check.
                CheckUEyeReturnCode(cam.SetExternalTrigger(aSoftwareTriggerForStripeCamerasEnabled ? ExternalTriggerSoftware : ExternalTriggerHardware), "SetExternalTrigger");
                cam.SetIllumination(aExposureTime_us, aFlashDuration_us, aFlashDelay_us);
                CheckUEyeReturnCode(cam.SetTriggerTimeout(TriggerTimeout), "SetTriggerTimeout");
                CheckUEyeReturnCode(cam.set_LeftRightMirror(aLeftRightMirror), "set_LeftRightMirror");
                CheckUEyeReturnCode(cam.set_UpDownMirror(aUpDownMirror), "set_UpDownMirror");
                CheckUEyeReturnCode(cam.SetSaturation(aColorSaturationU, aColorSaturationV), "SetSaturation");
                // Gain and boost are read by slot index, so they follow the same ID-minus-1 order
                // as the serial table. Only the master gain channel is set, and the other channels
                // get IgnoreParameter.
                CheckUEyeReturnCode(cam.SetHardwareGain(aCameraMasterGains[i], IgnoreParameter, IgnoreParameter, IgnoreParameter), "SetHardwareGain");
                CheckUEyeReturnCode(cam.SetGainBoost(aCameraGainBoosts[i]), "SetGainBoost");
                cam.SetShutterMode(aShutterMode);
                CheckUEyeReturnCode(cam.SetCurrentColorConverter(ccMode), "SetCurrentColorConverter");
                doEventUpdateInfos();
            }
        }

        private void InitializeTraversingCamera(nqEye.nqEyeColorConverter ccMode, int GD_Settings_NumberOfCameraDriverImageBuffersForTraversingCamera, int GD_TCProduction_TraversingCameraImageWidth, int GD_TCProduction_TraversingCameraImageHeight, bool GD_TCProduction_SoftwareTriggerForTraversingCameraEnabled, bool GD_Settings_TraversingCameraLeftRightMirror, bool GD_Settings_TraversingCameraUpDownMirror, int GD_SystemSettings_TraversingCameraConfiguration_CameraImage_ColorSaturationU, int GD_SystemSettings_TraversingCameraConfiguration_CameraImage_ColorSaturationV, int GD_Settings_TraversingCameraCameraMasterGainFactor, double GD_SystemSettings_TraversingCameraConfiguration_StepperMotor_TraverseResolution_mm, short GD_SystemSettings_TraversingCameraConfiguration_StepperMotor_MaxPositionX, int GD_SystemSettings_TraversingCameraConfiguration_StepperMotor_AbsThr_ParameterForwardDirection, int GD_SystemSettings_TraversingCameraConfiguration_StepperMotor_DelThr_ParameterForwardDirection, int GD_SystemSettings_TraversingCameraConfiguration_StepperMotor_AbsThr_ParameterReversedDirection, int GD_SystemSettings_TraversingCameraConfiguration_StepperMotor_DelThr_ParameterReversedDirection)
        {
            // Without a traversing camera nothing is configured, and TraversingCameraStepperMotor
            // keeps whatever value it had.
            if (this.TraversingCamera != null)
            {
                UInt32 pixelClock;
                // UInt32.MaxValue is passed where stripe cameras get aMaxPixelClock, and the pixel
                // clock reported back is not used.
                this.TraversingCamera.LoadIniFile(UInt32.MaxValue, out pixelClock, true);
                this.TraversingCamera.InitializeImageMemory(GD_Settings_NumberOfCameraDriverImageBuffersForTraversingCamera, GD_TCProduction_TraversingCameraImageWidth, GD_TCProduction_TraversingCameraImageHeight);
                this.numberOfDriverImageBuggersForTraversingCamera = GD_Settings_NumberOfCameraDriverImageBuffersForTraversingCamera;

                // These calls use the one-argument CheckUEyeReturnCode, which returns without
                // looking at the code, so a failing setting here does not stop initialization.
                CheckUEyeReturnCode(this.TraversingCamera.SetExternalTrigger(GD_TCProduction_SoftwareTriggerForTraversingCameraEnabled ? ExternalTriggerSoftware : ExternalTriggerHardware));
                CheckUEyeReturnCode(this.TraversingCamera.SetTriggerTimeout(TriggerTimeout));
                CheckUEyeReturnCode(this.TraversingCamera.set_LeftRightMirror(GD_Settings_TraversingCameraLeftRightMirror));
                CheckUEyeReturnCode(this.TraversingCamera.set_UpDownMirror(GD_Settings_TraversingCameraUpDownMirror));
                CheckUEyeReturnCode(this.TraversingCamera.SetSaturation(GD_SystemSettings_TraversingCameraConfiguration_CameraImage_ColorSaturationU, GD_SystemSettings_TraversingCameraConfiguration_CameraImage_ColorSaturationV));
                CheckUEyeReturnCode(this.TraversingCamera.SetHardwareGain(GD_Settings_TraversingCameraCameraMasterGainFactor, IgnoreParameter, IgnoreParameter, IgnoreParameter));
                CheckUEyeReturnCode(this.TraversingCamera.SetCurrentColorConverter(ccMode));

                // A simulated camera, one with mEyeSim set, gets a simulator through
                // SetStepperMotorSimulation with checking off, so any earlier motor is replaced. A
                // real camera gets a stepper motor that talks over this camera's I2C.
                if (this.TraversingCamera.mEyeSim != null)
                {
                    this.SetStepperMotorSimulation(false, GD_SystemSettings_TraversingCameraConfiguration_StepperMotor_TraverseResolution_mm, GD_SystemSettings_TraversingCameraConfiguration_StepperMotor_MaxPositionX);
                }
                else
                {
                    this.TraversingCameraStepperMotor = new nqStepperMotor()
                    {
                        CameraProvidingI2C = this.TraversingCamera,
                        ResolutionInMM = GD_SystemSettings_TraversingCameraConfiguration_StepperMotor_TraverseResolution_mm,
                        FullDistanceInSteps = GD_SystemSettings_TraversingCameraConfiguration_StepperMotor_MaxPositionX
                    };
                }

                // A failed motor initialization is logged and shown to the user but not rethrown.
                // The threshold bytes below are still sent.
                try
                {
                    this.TraversingCameraStepperMotor.Initialize();
                }
                catch (Exception ex)
                {
                    TubeLog.nqLog.LogError("uEyeThreadClass.CameraInit: Initializing the traversing camera stepper motor failed.");
                    TubeLog.nqLog.LogException(ex);
                    TubeLog.nqShowMessage.Show("Initializing the traversing camera stepper motor failed. Please ensure the right camera is selected as the traversing camera in the settings window, tab \"Traversing Camera\".");
                }

                // Each byte packs two 4-bit values, the AbsThr value in the high nibble and the
                // DelThr value in the low nibble. Example: 3 and 5 give 0x35 = 53. Both values
                // must stay within 0..15, since larger ones overlap the other nibble or are cut
                // off by the Byte cast.
                Byte forwardThresholds = (Byte)(GD_SystemSettings_TraversingCameraConfiguration_StepperMotor_AbsThr_ParameterForwardDirection << 4 | GD_SystemSettings_TraversingCameraConfiguration_StepperMotor_DelThr_ParameterForwardDirection);
                Byte reversedThresholds = (Byte)(GD_SystemSettings_TraversingCameraConfiguration_StepperMotor_AbsThr_ParameterReversedDirection << 4 | GD_SystemSettings_TraversingCameraConfiguration_StepperMotor_DelThr_ParameterReversedDirection);
                // false takes the forward byte and true the reversed byte, matching the directions
                // named in the source parameters.
                this.TraversingCameraStepperMotor.SetStallDetectionThresholds(false, forwardThresholds);
                this.TraversingCameraStepperMotor.SetStallDetectionThresholds(true, reversedThresholds);
            }
        }

        /// <summary>
        /// The global trigger is disabled on the master's I2C before the cameras stop, so no
        /// trigger arrives while the queues are torn down. MasterCamera must be set. Image ID
        /// history and last stripe pointers are cleared so that the next frame is not compared with
        /// one from before the pause.
        /// </summary>
        private void PauseStripeCameras(Int32[] previousImageIDs, IntPtr[] lastStripes)
        {
            CheckUEyeReturnCode(this.MasterCamera.I2C.SetGlobalTriggerDisableIO(), "I2C.SetGlobalTriggerDisableIO");
            for (Int32 i = 0; i < this.m_uEyes.Length; i++)
            {
                CheckUEyeReturnCode(this.m_uEyes[i].StopLiveVideo(ForceVideoStop), "nqEye.StopLiveVideo");
                CheckUEyeReturnCode(this.m_uEyes[i].ExitImageQueue(), "nqEye.ExitImageQueue");
                previousImageIDs[i] = 0;
                lastStripes[i] = IntPtr.Zero;
            }
            // Both locked flags are cleared because the queues were just released. The traversing
            // flag is cleared here too, although only the stripe cameras were touched.
            this.allStripeBuffersLocked = false;
            this.allTraversingBuffersLocked = false;
        }

        public bool AllStripeBuffersLocked { get { return this.allStripeBuffersLocked; } }

        public bool AllTraversingBuffersLocked { get { return this.allTraversingBuffersLocked; } }

        /// <summary>
        /// The reverse of PauseStripeCameras. Every camera gets its queue and live capture back
        /// before the global trigger is re-enabled last, so the first trigger finds all cameras
        /// ready. Per-camera codes are not checked.
        /// </summary>
        private void ResumeStripeCameras()
        {
            Int32 returnCode;
            foreach (nqEye cam in this.m_uEyes)
            {
                returnCode = cam.InitImageQueue(0);
                CheckUEyeReturnCode(returnCode);
                returnCode = cam.CaptureVideo(0);
                CheckUEyeReturnCode(returnCode);
            }

            // An I2C failure here is shown in a message box, not thrown, so the stripe thread
            // carries on with the trigger possibly still disabled.
            returnCode = this.MasterCamera.I2C.ResetGlobalTriggerDisableIO();
            if (returnCode != StatusSuccess)
            {
                nqExceptionBox.Show(String.Format("I2C communication problem occured!\r\nThe ResetGlobalTriggerDisableIO operation during camera start finished with code {0}.", returnCode), nqExceptionBox.nqMessageBoxButtons.OK);
            }
        }

        /// <summary>
        /// Used by the stripe thread after the first master timeout since the last start. It blocks
        /// for the whole pause and resume.
        /// </summary>
        private void RestartStripeCameras(Int32[] previousImageIDs, IntPtr[] lastStripes)
        {
            this.PauseStripeCameras(previousImageIDs, lastStripes);
            this.ResumeStripeCameras();
        }

        /// <summary>
        /// Clears the initialized flag first and reports it, so that observers see the change
        /// before any camera is closed.
        /// </summary>
        private void ExitAllCameras()
        {
            this.cameraInitializedOK = false;
            doEventUpdateInfos();

            if (this.m_uEyes != null)
            {
                foreach (nqEye cam in this.m_uEyes)
                {
                    if (cam != null)
                    {
                        // Each stripe camera is stopped with waiting, then its queue and sequence
                        // are released and its memory freed before the handle is closed. The slot
                        // array itself is kept.
                        cam.StopLiveVideo(ForceVideoStopAndWait);
                        cam.ExitImageQueue();
                        cam.ClearSequence();
                        cam.FreeImageMem();
                        cam.ExitCamera();
                    }
                }
            }

            // The motor is uninitialized while the traversing camera is still open, since the real
            // motor was built on that camera's I2C.
            if (this.TraversingCameraStepperMotor != null)
            {
                this.TraversingCameraStepperMotor.Uninitialize();
            }

            if (this.TraversingCamera != null)
            {
                // If the traversing thread ever left NotYetStarted, this blocks until its finally
                // block sets TraversingCameraMayBeClosed. StopCameraThread therefore ends that
                // thread first, and a call without a finished thread would wait indefinitely.
                if (this.CurrentTraversingCameraState != State.NotYetStarted)
                {
                    this.TraversingCameraMayBeClosed.WaitOne();
                }
                this.TraversingCamera.StopLiveVideo(ForceVideoStopAndWait);
                this.TraversingCamera.ExitImageQueue();
                this.TraversingCamera.ClearSequence();
                this.TraversingCamera.FreeImageMem();
                this.TraversingCamera.ExitCamera();
            }
        }

        #endregion //Methods to init and close cameras

        #endregion //Camera methods

    }

    #endregion //Class uEyeThreadClass

}
