using System;
using System.Threading;
using System.Windows.Forms;

using TubeLog;
using TubeSystem;

namespace TubeHardware
{
    #region Class uEyeThreadClass

    public partial class uEyeThreadClass
    {
        #region Enum State

        /// <summary>
        /// States of the stripe camera thread and the traversing camera thread.
        /// </summary>
        public enum State
        {
            NotYetStarted, //not created yet
            Paused, //created but not started
            Running, //started and running
            Stopped, //stopped and camera correctly closed
            Exception //internal exception
        }

        #endregion

        #region Construction

        /// <summary>
        /// Provides access to the current color converter of the master stripe camera.
        /// </summary>
        /// <returns>The current color converter of the master stripe camera.</returns>
        public nqEye.nqEyeColorConverter GetCurrentColorConverterForStripeCamera()
        {
            // Before InitCameras, or with slot 0 empty, this returns IS_UNKNOWN.
            return this.MasterCamera != null
                ? this.MasterCamera.GetCurrentColorConverter()
                : nqEye.nqEyeColorConverter.IS_UNKNOWN;
        }

        /// <summary>
        /// Provides access to the current color converter of the traversing camera.
        /// </summary>
        /// <returns>The current color converter of the traversing camera.</returns>
        public nqEye.nqEyeColorConverter GetCurrentColorConverterForTraversingCamera()
        {
            return (this.TraversingCamera != null)
                ? this.TraversingCamera.GetCurrentColorConverter()
                : nqEye.nqEyeColorConverter.IS_UNKNOWN;
        }

        /// <summary>
        /// Sets the current color converter for all stripe cameras.
        /// </summary>
        /// <param name="ccMode">The color converter which should be used as current color converter.</param>
        /// <exception cref="CameraOperationException">If an operation went wrong.</exception>
        public void SetCurrentColorConverterForStripeCameras(nqEye.nqEyeColorConverter ccMode)
        {
            // m_uEyes must be set and every slot filled, because there is no null check here.
            foreach (nqEye cam in this.m_uEyes)
            {
                uEyeThreadClass.CheckUEyeReturnCode(cam.SetCurrentColorConverter(ccMode));
            }
        }

        /// <summary>
        /// Sets the shutter mode for all stripe cameras.
        /// </summary>
        /// <param name="shutterMode">Shutter mode.</param>
        /// <exception cref="CameraOperationException">If an operation went wrong.</exception>
        public void SetShutterModeForStripeCameras(UInt32 shutterMode)
        {
            foreach (nqEye cam in this.m_uEyes)
            {
                uEyeThreadClass.CheckUEyeReturnCode(cam.SetShutterMode(shutterMode));
            }
        }

        /// <summary>
        /// Sets the current color converter for the traversing camera.
        /// </summary>
        /// <param name="mode">The color converter which should be used as current color converter.</param>
        /// <returns>If the traversing camera does not exist, 133 is returned.</returns>
        /// <exception cref="CameraOperationException">If an operation went wrong.</exception>
        public Int32 SetCurrentColorConverterForTraversingCamera(nqEye.nqEyeColorConverter mode)
        {
            return (this.TraversingCamera != null)
                ? this.TraversingCamera.SetCurrentColorConverter(mode)
                : StatusTraversingCameraMissing;
        }

        /// <summary>
        /// Sets the current edge enhancement for the traversing camera.
        /// </summary>
        /// <param name="sharpenValue">Sharpen factor: 0 (= off; default) to 100.</param>
        /// <returns>If the traversing camera does not exist, 133 is returned.</returns>
        /// <exception cref="CameraOperationException">If an operation went wrong.</exception>
        public Int32 SetCurrentEdgeEnhancementForTraversingCamera(UInt32 sharpenValue)
        {
            return (this.TraversingCamera != null)
                ? this.TraversingCamera.SetEdgeEnhancementValue(sharpenValue)
                : StatusTraversingCameraMissing;
        }

        /// <summary>
        /// Stripe and traversing state changes use separate locks, so one does not block the other.
        /// Each lock serializes the callers of one Sync method.
        /// </summary>
        private object changeStripeCameraStateLockObject = new object();
        private object changeTraversingCameraStateLockObject = new object();

        /// <summary>
        /// Change the state of the stripe camera thread (see type <see cref="State"/> and synchronize with this thread.
        /// </summary>
        /// <param name="desiredState">The desired state which should be reached.</param>
        public void ChangeStripeCameraStateSync(State desiredState)
        {
            // Only a thread in Paused or Running acts on a new desired state. In NotYetStarted,
            // Stopped or Exception the call returns immediately and changes nothing.
            lock (this.changeStripeCameraStateLockObject)
            {
                if ((this.CurrentStripeCameraState != State.NotYetStarted) &&
                    (this.CurrentStripeCameraState != State.Stopped) &&
                    (this.CurrentStripeCameraState != State.Exception))
                {
                    //CurrentStripeCameraState && desiredStripeCameraState must currently have the same value
                    this.desiredStripeCameraState = desiredState;

                    // Polls without a timeout. DoEvents keeps the calling thread's message loop
                    // running during the wait.
                    while (this.CurrentStripeCameraState != desiredState)
                    {
                        Application.DoEvents();
                    }
                }
            }
        }

        /// <summary>
        /// Change the state of the traversing camera thread (see type <see cref="State"/> and synchronize with this thread.
        /// </summary>
        /// <param name="desiredState">The desired state which should be reached.</param>
        public void ChangeTraversingCameraStateSync(State desiredState)
        {
            lock (this.changeTraversingCameraStateLockObject)
            {
                if ((this.CurrentTraversingCameraState != State.NotYetStarted) &&
                    (this.CurrentTraversingCameraState != State.Stopped) &&
                    (this.CurrentTraversingCameraState != State.Exception))
                {
                    //currentTraversingCameraState && desiredTraversingCameraState must currently have the same value
                    this.desiredTraversingCameraState = desiredState;

                    // Same rule as the stripe version: no timeout, and the message loop is pumped
                    // while waiting.
                    while (this.CurrentTraversingCameraState != this.desiredTraversingCameraState)
                    {
                        Application.DoEvents();
                    }
                }
            }
        }
        #endregion //Construction

        #region Methods

        #region Central controll methods

        /// <summary>
        /// Accepts the return code of a uEye camera session without checking it.
        /// </summary>
        /// <param name="uEyeReturnCode">The return code of a uEye camera session.</param>
        public static void CheckUEyeReturnCode(Int32 uEyeReturnCode)
        {
        }

        /// <summary>
        /// Throws a CameraOperationException iff a uEye camera session returned an error code.
        /// </summary>
        /// <param name="uEyeReturnCode">The return code of a uEye camera session.</param>
        /// <param name="message">The message which should be wrapped in the exception.</param>
        /// <exception cref="CameraOperationException">If an operation went wrong.</exception>
        public static void CheckUEyeReturnCode(Int32 uEyeReturnCode, String message)
        {
            // Only StatusSuccess (0) passes. Every other code, including timeouts, throws.
            if (uEyeReturnCode != StatusSuccess)
            {
                throw new CameraOperationException(uEyeReturnCode, message);
            }
        }

        #endregion //Central controll methods

        #region Methods for group "TubeScan emergency debug features"

        /// <summary>
        /// Initializes the stripe areas of interest (AOIs) of all stripe cameras.
        /// </summary>
        /// <param name="aLeftRightMirror">Indicates whether left-right mirroring is enabled.</param>
        /// <param name="aUpDownMirror">Indicates whether up-down mirroring is enabled.</param>
        /// <param name="GD_Production_CameraSensorHeightOfStripeCameras">Camera sensor height of stripe cameras.</param>
        /// <param name="GD_Production_StripeWidthPerCamera">Width of a stripe image per camera.</param>
        /// <param name="GD_Production_CameraStripeHeight_lines">Height of camera stripes in lines.</param>
        /// <param name="aGlobalStripeOffset">Global stripe offset value.</param>
        /// <param name="aStripeOffsets">Additional stripe offsets of each stripe camera in <see cref="MasterCamera"/> to <see cref="StripeCameras"/> order.</param>
        /// <exception cref="CameraOperationException">If an operation went wrong.</exception>
        public void InitStripeAOIs(Boolean aLeftRightMirror, Boolean aUpDownMirror, Int32 GD_Production_CameraSensorHeightOfStripeCameras, Int32 GD_Production_StripeWidthPerCamera, Int32 GD_Production_CameraStripeHeight_lines, Int32 aGlobalStripeOffset, Int32[] aStripeOffsets)
        {
            // Empty slots are skipped. Each AOI offset is the global offset plus the offset for
            // that slot. The 200 ms pause runs once after all AOIs, and only when cameras exist.
            if (this.m_uEyes != null)
            {
                for (int i = 0; i < this.m_uEyes.Length; ++i)
                {
                    if (this.m_uEyes[i] != null)
                    {
                        CheckUEyeReturnCode(this.m_uEyes[i].set_stripeAOI(aLeftRightMirror, aUpDownMirror, GD_Production_CameraSensorHeightOfStripeCameras, GD_Production_StripeWidthPerCamera, GD_Production_CameraStripeHeight_lines, aGlobalStripeOffset + aStripeOffsets[i]));
                    }
                }
                Thread.Sleep(200);
            }
        }

        public void SetSkipStripes(Int32[] aNumberOStripesToSkip)
        {
            // TotalSkipStripes is the sum of the per-camera counts, e.g. {2, 0, 1} gives 3.
            // SkipStripes is allocated when the stripe thread starts, so this must not be called
            // before that. The input needs an entry for every stripe camera.
            TotalSkipStripes = 0;
            for (Int32 i = 0; i < this.m_uEyes.Length; ++i)
            {
                SkipStripes[i] = aNumberOStripesToSkip[i];
                TotalSkipStripes += SkipStripes[i];
            }
        }

        public void SetEmergencyGenerateDefects(Int32 aNumberOfEmergencyGenerateDefects)
        {
            mEmergencyGenerateDefects = aNumberOfEmergencyGenerateDefects;
        }

        public void SetMissedTriggerAsEmergencyError(Int32 aNumberOfMissedTriggerAsEmergencyError)
        {
            // Const is static, so the new threshold applies to every instance. A frame in which
            // one camera misses at least this many triggers raises an emergency; with 1, any
            // single missed trigger does.
            Const.MissedTriggerAsEmergencyError = aNumberOfMissedTriggerAsEmergencyError;
        }

        #endregion //Methods for group "TubeScan emergency debug features"

        #region Methods for group "configuration"

        /// <summary>
        /// Sets all global settings used in TubeScan to the camera's ini file.
        /// </summary>
        /// <exception cref="CameraOperationException">If an operation went wrong.</exception>
        public static void FactoryDefaultConfiguration()
        {
        }

        #endregion //Methods for group "configuration"

        #region Methods for group "stripe camera settings"

        /// <summary>
        /// Sets the physical stripe height (encoder stripe height corrected in pulses, encoder offset, sets stripe AOIs).
        /// </summary>
        /// <param name="aEncoderOffset">Encoder offset in pulses.</param>
        /// <param name="aEncoderStripeHeightCorrected_pulses">Encoder stripe height corrected in pulses.</param>
        /// <param name="aLeftRightMirror">Indicates whether left-right mirroring is enabled.</param>
        /// <param name="aUpDownMirror">Indicates whether up-down mirroring is enabled.</param>
        /// <param name="aCameraSensorHeightOfStripeCameras">Camera sensor height of stripe cameras.</param>
        /// <param name="aStripeWidthPerCamera">Width of a stripe image per camera.</param>
        /// <param name="aCameraStripeHeight_lines">Height of camera stripes in lines.</param>
        /// <param name="aGlobalStripeOffset">Global stripe offset value.</param>
        /// <param name="aStripeOffsets">Additional stripe offsets of each stripe camera in <see cref="MasterCamera"/> to <see cref="StripeCameras"/> order.</param>
        /// <exception cref="CameraOperationException">If an operation went wrong.</exception>
        public void SetPhysicalStripeHeight(Int32 aEncoderOffset, Int32 aEncoderStripeHeightCorrected_pulses, Boolean aLeftRightMirror, Boolean aUpDownMirror, Int32 aCameraSensorHeightOfStripeCameras, Int32 aStripeWidthPerCamera, Int32 aCameraStripeHeight_lines, Int32 aGlobalStripeOffset, Int32[] aStripeOffsets)
        {
            // Requires MasterCamera. The stripe height goes to the hardware first, then the AOIs
            // are set, then every camera gets the encoder offset.
            this.MasterCamera.I2C.SendPhysicalStripeHeight(aEncoderStripeHeightCorrected_pulses);

            //for stripe cameras only!
            this.InitStripeAOIs(aLeftRightMirror, aUpDownMirror, aCameraSensorHeightOfStripeCameras, aStripeWidthPerCamera, aCameraStripeHeight_lines, aGlobalStripeOffset, aStripeOffsets);

            foreach (nqEye cam in this.m_uEyes)
            {
                cam.SetEncoderOffset(aEncoderOffset);
            }
        }

        /// <summary>
        /// Sets the LED illumination for all cameras.
        /// </summary>
        /// <param name="exposureTime_us">Exposure time in microseconds.</param>
        /// <param name="flashDuration_us">Flash duration in microseconds.</param>
        /// <param name="flashDelay_us">Flash delay in microseconds.</param>
        /// <exception cref="CameraOperationException">If an operation went wrong.</exception>
        public void SetIllumination(UInt32 exposureTime_us, UInt32 flashDuration_us, Int32 flashDelay_us)
        {
            // There are no null checks here, so every slot must hold a camera.
            foreach (nqEye cam in this.m_uEyes)
            {
                cam.SetIllumination(exposureTime_us, flashDuration_us, flashDelay_us);
            }
        }

        /// <summary>
        /// Sets the delay (in us) of the input trigger.
        /// </summary>
        /// <param name="us">The delay in us.</param>
        /// <exception cref="CameraOperationException">If an operation went wrong.</exception>
        public void SetTriggerDelayForStripeCameras(Int32 us)
        {
            if (this.m_uEyes != null)
            {
                foreach (nqEye cam in this.m_uEyes)
                {
                    if (cam != null)
                    {
                        cam.SetTriggerDelay(us);
                    }
                }
            }
        }

        public void SetTriggerForStripeCameras(Int32 trigger)
        {
            if (this.m_uEyes != null)
            {
                foreach (nqEye cam in this.m_uEyes)
                {
                    if (cam != null)
                    {
                        cam.SetExternalTrigger(trigger);

                        // Switching to hardware trigger also resets the trigger delay to 0. With a
                        // software trigger the delay stays as it was.
                        if (trigger == ExternalTriggerHardware)
                        {
                            cam.SetTriggerDelay(0);
                        }
                    }
                }
            }
        }

        public void SetTriggerForTraversingCameras(Int32 trigger)
        {
            if (this.TraversingCamera != null)
            {
                this.TraversingCamera.SetExternalTrigger(trigger);
            }
        }

        #endregion //Methods for group "stripe camera settings"

        #region Methods for group "color skew correction"

        /// <summary>
        /// Calculates the color correction value of all stripe cameras.
        /// </summary>
        /// <param name="GD_Production_UseWhiteBalanceShadowBuffer">Use shadow buffer flags (in all columns of the array).</param>
        /// <param name="GD_Memory_WhiteBalanceBuffer">White balance buffers (in all columns of the array).</param>
        /// <param name="GD_Memory_WhiteBalanceShadowBuffer">White balance shadow buffers (in all columns of the array).</param>
        /// <param name="GD_Settings_WhiteBalBlueAverage">Average value of blue W.I.R. strip image.</param>
        /// <param name="GD_Settings_WhiteBalGreenAverage">Average value of green W.I.R. strip image.</param>
        /// <param name="GD_Settings_WhiteBalRedAverage">Average value of red W.I.R. strip image.</param>
        /// <param name="GD_Settings_bUpDownMirror">Indicates whether up-down mirroring is enabled.</param>
        /// <param name="GD_Settings_bLeftRightMirror">Indicates whether left-right mirroring is enabled.</param>
        /// <param name="GD_Settings_GenerateDebugImages">Indication whether debug images should be generated.</param>
        /// <exception cref="CameraOperationException">If an operation went wrong.</exception>
        public void CalculateColorCorrForStripeCameras(Boolean[] GD_Production_UseWhiteBalanceShadowBuffer, Native.ExclusiveNativeBuffer[] GD_Memory_WhiteBalanceBuffer, Native.ExclusiveNativeBuffer[] GD_Memory_WhiteBalanceShadowBuffer, Int32 GD_Settings_WhiteBalBlueAverage, Int32 GD_Settings_WhiteBalGreenAverage, Int32 GD_Settings_WhiteBalRedAverage, Boolean GD_Settings_bUpDownMirror, Boolean GD_Settings_bLeftRightMirror, Boolean GD_Settings_GenerateDebugImages)
        {
            // All flag and buffer arrays need at least as many entries as StripeCameras.
            for (Int32 i = 0; i < this.StripeCameras.Length; ++i)
            {
                if (this.StripeCameras[i] != null)
                {
                    // toggle shadow buffer usage per camera
                    Native.ExclusiveNativeBuffer bufferToUse = GD_Production_UseWhiteBalanceShadowBuffer[i]
                        ? GD_Memory_WhiteBalanceBuffer[i]
                        : GD_Memory_WhiteBalanceShadowBuffer[i];

                    this.StripeCameras[i].CalculateColorCorr(
                        bufferToUse,
                        GD_Settings_WhiteBalBlueAverage,
                        GD_Settings_WhiteBalGreenAverage,
                        GD_Settings_WhiteBalRedAverage,
                        GD_Settings_bUpDownMirror,
                        GD_Settings_bLeftRightMirror,
                        GD_Settings_GenerateDebugImages
                    );

                    // The flag is flipped in the caller's array so that the next call uses the
                    // other buffer for this camera. Empty slots keep their flag.
                    GD_Production_UseWhiteBalanceShadowBuffer[i] = !GD_Production_UseWhiteBalanceShadowBuffer[i];
                }
            }
        }

        /// <summary>
        /// Calculates the skew correction value of all stripe cameras.
        /// </summary>
        /// <exception cref="CameraOperationException">If an operation went wrong.</exception>
        public void CalculateSkewCorr()
        { }
        #endregion //Methods for group "color skew correction"

        #region Methods for group "gamma, color saturation, master gain, gain boost"

        /// <summary>
        /// Sets a new gamma value for a camera.
        /// </summary>
        /// <param name="cameraID">ID of the camera (TubeScan internal).</param>
        /// <param name="value">New gamma value.</param>
        /// <exception cref="CameraOperationException">If an operation went wrong.</exception>
        public void SetGamma(Int32 cameraID, Int32 value)
        {
            // cameraID is 1-based. 0 or a value above the slot count throws
            // IndexOutOfRangeException, and an empty slot is ignored. SetColorSaturation,
            // SetMasterGain and SetGainBoost follow the same rule.
            if (this.m_uEyes != null && this.m_uEyes[cameraID - 1] != null)
            {
                this.m_uEyes[cameraID - 1].SetGamma(value);
            }
        }

        /// <summary>
        /// Sets a new color saturation value for a camera.
        /// </summary>
        /// <param name="cameraID">ID of the camera (TubeScan internal).</param>
        /// <param name="ChromU">Color saturation of the U signal of the YUV color space.</param>
        /// <param name="ChromV">Color saturation of the V signal of the YUV color space.</param>
        /// <exception cref="CameraOperationException">If an operation went wrong.</exception>
        public void SetColorSaturation(Int32 cameraID, Int32 ChromU, Int32 ChromV)
        {
            if (this.m_uEyes != null && this.m_uEyes[cameraID - 1] != null)
            {
                this.m_uEyes[cameraID - 1].SetSaturation(ChromU, ChromV);
            }
        }

        /// <summary>
        /// Sets a new master gain value for a camera.
        /// </summary>
        /// <param name="cameraID">ID of the camera (TubeScan internal).</param>
        /// <param name="masterGain">New master gain value.</param>
        /// <exception cref="CameraOperationException">If an operation went wrong.</exception>
        public void SetMasterGain(Int32 cameraID, Int32 masterGain)
        {
            if (this.m_uEyes != null && this.m_uEyes[cameraID - 1] != null)
            {
                this.m_uEyes[cameraID - 1].SetHardwareGain(masterGain, IgnoreParameter, IgnoreParameter, IgnoreParameter);
            }
        }

        /// <summary>
        /// Sets a new gain boost value for a camera.
        /// </summary>
        /// <param name="cameraID">ID of the camera (TubeScan internal).</param>
        /// <param name="gainBoost">New gain boost value.</param>
        /// <exception cref="CameraOperationException">If an operation went wrong.</exception>
        public void SetGainBoost(Int32 cameraID, Boolean gainBoost)
        {
            if (this.m_uEyes != null && this.m_uEyes[cameraID - 1] != null)
            {
                this.m_uEyes[cameraID - 1].SetGainBoost(gainBoost);
            }
        }

        /// <summary>
        /// Sets left-right mirroring for all stripe cameras.
        /// </summary>
        /// <param name="activate">Enables or disables left-right mirroring.</param>
        /// <exception cref="CameraOperationException">If an operation went wrong.</exception>
        public void SetLeftRightMirrorForStripeCameras(bool activate)
        {
            if (this.m_uEyes != null)
            {
                foreach (nqEye cam in this.m_uEyes)
                {
                    if (cam != null)
                    {
                        cam.set_LeftRightMirror(activate);
                    }
                }
            }
        }

        /// <summary>
        /// Sets left-right mirror for the traversing camera.
        /// </summary>
        /// <param name="activate">Enables or disables left-right mirroring.</param>
        /// <exception cref="CameraOperationException">If an operation went wrong.</exception>
        public void SetLeftRightMirrorForTraversingCameras(bool activate)
        {
            if (this.TraversingCamera != null)
            {
                this.TraversingCamera.set_LeftRightMirror(activate);
            }
        }

        /// <summary>
        /// Sets up-down mirroring for all stripe cameras.
        /// </summary>
        /// <param name="activate">Enables or disables up-down mirroring.</param>
        /// <exception cref="CameraOperationException">If an operation went wrong.</exception>
        public void SetUpDownMirrorForStripeCameras(bool activate)
        {
            if (this.m_uEyes != null)
            {
                foreach (nqEye cam in this.m_uEyes)
                {
                    if (cam != null)
                    {
                        cam.set_UpDownMirror(activate);
                    }
                }
            }
        }

        /// <summary>
        /// Sets up-down mirror for the traversing camera.
        /// </summary>
        /// <param name="activate">Enables or disables up-down mirroring.</param>
        /// <exception cref="CameraOperationException">If an operation went wrong.</exception>
        public void SetUpDownMirrorForTraversingCameras(bool activate)
        {
            if (this.TraversingCamera != null)
            {
                this.TraversingCamera.set_UpDownMirror(activate);
            }
        }
        #endregion //Methods for group "gamma, color saturation, master gain, gain boost"

        #endregion //Methods

        #region Methods for group "traversing camera specific"

        public Boolean IsOpen(Int32 cameraID)
        {
            // cameraID is 1-based, as in SetGamma. An empty slot gives false.
            return m_uEyes != null && m_uEyes[cameraID - 1] != null && m_uEyes[cameraID - 1].IsOpen();
        }

        public uEye.SENSORINFO GetSensorInfo(Int32 cameraID)
        {
            if (m_uEyes != null && m_uEyes[cameraID - 1] != null)
            {
                m_uEyes[cameraID - 1].GetSensorInfo();
            }
            return m_uEyes[cameraID - 1].sensorInfo;
        }

        public uEye.CAMINFO GetCameraInfo(Int32 cameraID)
        {
            // Without a camera, the default-initialised struct is returned unchanged.
            var ci = new uEye.CAMINFO();
            if (m_uEyes != null && m_uEyes[cameraID - 1] != null)
            {
                m_uEyes[cameraID - 1].GetCameraInfo(ref ci);
            }
            return ci;
        }

        public bool UVLightOn { get; set; }

        public bool LocateLedsLive = true;
        public bool LocateLedsInCalibrationMode = false;

        public void SetLedsParams(bool aTraversingCamera_IsHardwareFullResolutionMode, bool aLocateLedsLive, bool aLocateLedsInCalibrationMode)
        {
            // These flags are stored before sending because GetCurrentSpecialModes reads them. A
            // traversing camera must exist.
            LocateLedsLive = aLocateLedsLive;
            LocateLedsInCalibrationMode = aLocateLedsInCalibrationMode;

            SendSpecialModes(aTraversingCamera_IsHardwareFullResolutionMode);
        }

        public void UpdateUVLight(bool aUVLightOn, bool aTraversingCamera_IsHardwareFullResolutionMode)
        {
            // Stored first because both paths below read the property.
            UVLightOn = aUVLightOn;
            //the master camera controls the UV light directly via gpio - if using transversal camera then that controls the master via i2c
            if (TraversingCamera != null)
            {
                SendSpecialModes(aTraversingCamera_IsHardwareFullResolutionMode);
            }
            else
            {
                UpdateUVLightOnDS();
            }
        }

        private void UpdateUVLightOnDS()
        {
            // Value 2 in the strobed special outputs switches the UV light. Every other bit is
            // sent as 0.
            const Byte uvLight_bit = 2;

            Byte outputsSpecial = this.UVLightOn
                ? uvLight_bit
                : (byte)0x00;

            this.MasterCamera.I2C.RefreshIOSpecialStrobed(outputsSpecial);
        }

        /// <summary>
        /// Returns the current trigger offset in mm.
        /// </summary>
        /// <returns>The current trigger offset in mm.</returns>
        public double GetTriggerOffset_mm()
        {
            return this.triggerOffset_mm;
        }

        /// <summary>
        /// Sets a new trigger offset value (in mm).
        /// </summary>
        /// <param name="aTriggerOffset_mm">The new trigger offset value (in mm).</param>
        /// <param name="aDistanceBetweenImages_mm">The distance between images  (in mm).</param>
        /// <param name="aIsHardwareFullResolutionMode">Indicates whether the traversing camera is in full resolution mode.</param>
        /// <param name="aEncoderResolution_mm">The encoder resolution (in mm).</param>
        /// <param name="aCorrectionFactor">The correction factor (multiplication).</param>
        public void SetTriggerOffset_mm(double aTriggerOffset_mm, double aDistanceBetweenImages_mm, Boolean aIsHardwareFullResolutionMode, float aEncoderResolution_mm, double aCorrectionFactor)
        {
            // Wraps the offset into [0, distance), e.g. with a 10 mm distance -3 becomes 7 and 23
            // becomes 3. aDistanceBetweenImages_mm must be positive for these loops to end.
            double temp = aTriggerOffset_mm;

            while (temp < 0)
            {
                temp += aDistanceBetweenImages_mm;
            }

            while (temp >= aDistanceBetweenImages_mm)
            {
                temp -= aDistanceBetweenImages_mm;
            }

            this.triggerOffset_mm = temp;
            // Converted to full encoder pulses and truncated toward zero, e.g. 7 mm / 0.25 mm /
            // 1.0 = 28 pulses.
            int triggerOffset_FullEncoderPulses = (int)(this.triggerOffset_mm / aEncoderResolution_mm / aCorrectionFactor);

            // The mm value above is stored even when system sends are disabled and nothing reaches
            // the hardware.
            SendTriggerOffsetFromSystem(triggerOffset_FullEncoderPulses, aIsHardwareFullResolutionMode);
        }

        public void ChangeTriggerOffset_mm(double aDelta_mm, double aDistanceBetweenImages_mm, Boolean aIsHardwareFullResolutionMode, float aEncoderResolution_mm)
        {
            // The change is relative to the stored, already wrapped offset, with the correction
            // factor fixed at 1.
            SetTriggerOffset_mm(this.triggerOffset_mm + aDelta_mm, aDistanceBetweenImages_mm, aIsHardwareFullResolutionMode, aEncoderResolution_mm, 1);
        }

        #endregion //Methods for group "traversing camera specific"
        #region Methods for group "traversing camera specific - Distance between images"
        private double triggerOffset_mm;

        /// <summary>
        /// Indicates the distance between images in pulses.
        /// </summary>
        private ushort currentDistanceBetweenImages_EncoderPulses;

        public ushort CurrentDistanceBetweenImages_EncoderPulses { get { return currentDistanceBetweenImages_EncoderPulses; } }

        private Boolean isHardwareFullResolutionMode;

        public Boolean IsHardwareFullResolutionMode { get { return isHardwareFullResolutionMode; } }

        public double CurrentDistanceBetweenImages_mm(double aEncoderResolution_mm)
        {
            // This undoes the encoding in SendDistanceBetweenImages_FullEncoderPulses: add back
            // the 2, then double in half resolution. Example: a stored 48 in half resolution gives
            // (48 + 2) << 1 = 100 pulses. Halving drops an odd pulse, so 101 also reads back as
            // 100. Because of the clamp to 1, small distances read back as 3 (full) or 6 (half).
            int CurrentDistanceBetweenImages_RealPhysPulses = isHardwareFullResolutionMode
                ? currentDistanceBetweenImages_EncoderPulses + 2
                : (currentDistanceBetweenImages_EncoderPulses + 2) << 1;
            return aEncoderResolution_mm * CurrentDistanceBetweenImages_RealPhysPulses;
        }

        /// <summary>
        /// Sets a new distance between images value (in pulses).
        /// </summary>
        /// <param name="aDistanceBetweenImages_FullEncoderImpulses">New distance (full encoder steps).</param>
        /// <param name="aIsHardwareFullResolutionMode">Indicates whether the traversing camera is in full resolution mode.</param>
        /// <param name="aResetTriggerOffset">Reset can be either to zero or to max. value.</param>
        public void SendDistanceBetweenImages_FullEncoderPulses(Int32 aDistanceBetweenImages_FullEncoderImpulses, Boolean aIsHardwareFullResolutionMode, ResetTriggerOffsetControl aResetTriggerOffset)
        {
            // Stored before SendSpecialModes, which both reads and sets this field.
            isHardwareFullResolutionMode = aIsHardwareFullResolutionMode;

            // Changing the distance always switches live LED locating back on, and the special
            // modes are sent before the distance.
            LocateLedsLive = true;
            SendSpecialModes(isHardwareFullResolutionMode);

            // Half resolution halves the pulses, and the value sent is 2 less. Results of 0 or
            // less are sent as 1. Example: 100 full pulses give 98 (full) or 48 (half); 4 full
            // pulses in half resolution give 0, which is sent as 1.
            Int32 distancebetweenimages = isHardwareFullResolutionMode
                ? aDistanceBetweenImages_FullEncoderImpulses
                : aDistanceBetweenImages_FullEncoderImpulses >> 1;

            distancebetweenimages -= 2;

            if (distancebetweenimages <= 0)
            {
                distancebetweenimages = 1;
            }

            // unchecked keeps only the low 16 bits, so an encoded value above 65535 wraps around.
            currentDistanceBetweenImages_EncoderPulses = unchecked((ushort)distancebetweenimages);
            TraversingCamera.I2C.SendIOExpanderOfCamera4InstructionWithClockSignal(Camera4DistanceBetweenImagesInstruction, currentDistanceBetweenImages_EncoderPulses);

            // Listeners are told about the new distance before the trigger offset is adjusted
            // below.
            NotifyUpdateDistanceBetweenImagesHandler dbiHandler = NotifyUpdateDistanceBetweenImages;
            if (dbiHandler != null)
            {
                dbiHandler(isHardwareFullResolutionMode, currentDistanceBetweenImages_EncoderPulses, aResetTriggerOffset);
            }

            //whilst driving
            //reset at end of scan
            //reset to max value if required to avoid LEDs being off - has to set max value which does not cause LEDs to blink
            if (aResetTriggerOffset == ResetTriggerOffsetControl.tocResetToZero)
            {
                //reset to zero
                SendTriggerOffset_FullEncoderPulses(0, isHardwareFullResolutionMode);
            }
            else if (aResetTriggerOffset == ResetTriggerOffsetControl.tocSetToMaxValue)
            {
                // The trigger offset is moved only when it lies beyond the new distance. It is
                // then set to the distance itself, which encodes to the same value, e.g. 100 full
                // pulses gives 48 for both in half resolution.
                if (this.currentDistanceBetweenImages_EncoderPulses < this.currentTriggerOffset_EncoderPulses)
                {
                    //reset to max value
                    SendTriggerOffset_FullEncoderPulses(aDistanceBetweenImages_FullEncoderImpulses, isHardwareFullResolutionMode);
                }
            }
        }
        #endregion //Methods for group "traversing camera specific - Distance between images"

        #region Methods for group "traversing camera specific - Trigger offset"

        private Object lockSendTriggerOffset = new Object();

        /// <summary>
        /// Sets a new trigger offset value (in pulses) and sends it to the corresponding i2c device.
        /// </summary>
        /// <remarks>
        /// Implementation details:
        /// With current hardware of Nov 4th, 2014 and Jun 4th, 2017, the old DS value for
        /// the trigger offset must not be changed while the machine is driving. Otherwise
        /// trailing LEDs may blink (can sometimes be seen softly but also when the source
        /// of the light is focussed).
        /// </remarks>
        /// <param name="aTriggerOffset_FullEncoderImpulses">The new value (in full encoder steps).</param>
        /// <param name="aIsHardwareFullResolutionMode">Indicates whether the traversing camera is in full resolution mode.</param>
        private void SendTriggerOffsetFromSystem(Int32 aTriggerOffset_FullEncoderImpulses, Boolean aIsHardwareFullResolutionMode)
        {
            // The flag is checked twice. The unlocked check avoids the lock when sends are
            // disabled. The check under the lock catches a debug call that disabled sends in the
            // meantime.
            if (!this.DisableSendTriggerOffsetFromSystem)
            {
                lock (lockSendTriggerOffset)
                {
                    if (!this.DisableSendTriggerOffsetFromSystem)
                    {
                        SendTriggerOffset_FullEncoderPulses(aTriggerOffset_FullEncoderImpulses, aIsHardwareFullResolutionMode);
                    }
                }
            }
        }

        public void SendTriggerOffsetFromDebug(Int32 aTriggerOffset_FullEncoderPulses, Boolean aDisableFromSystem, Boolean aIsHardwareFullResolutionMode)
        {
            // The flag is set before the lock is taken, so a system send that has not yet reached
            // its inner check sees it and gives up. With aDisableFromSystem false nothing is sent;
            // the call only re-enables system sends.
            this.DisableSendTriggerOffsetFromSystem = aDisableFromSystem;

            lock (lockSendTriggerOffset)
            {
                if (aDisableFromSystem)
                {
                    SendTriggerOffset_FullEncoderPulses(aTriggerOffset_FullEncoderPulses, aIsHardwareFullResolutionMode);
                }
            }
        }

        /// <summary>
        /// Indicates the trigger offset in pulses.
        /// </summary>
        private ushort currentTriggerOffset_EncoderPulses;

        public ushort CurrentTriggerOffset_EncoderPulses { get { return currentTriggerOffset_EncoderPulses; } }

        public double CurrentCurrentTriggerOffset_mm(double aEncoderResolution_mm)
        {
            // Same inverse as CurrentDistanceBetweenImages_mm: add 2, then double in half
            // resolution.
            int CurrentCurrentTriggerOffset_RealPhysPulses = isHardwareFullResolutionMode
                ? currentTriggerOffset_EncoderPulses + 2
                : (currentTriggerOffset_EncoderPulses + 2) << 1;
            return aEncoderResolution_mm * CurrentCurrentTriggerOffset_RealPhysPulses;
        }

        private DateTime lastSendTriggerOffset = DateTime.Now;

        /// <summary>
        /// Sets a new trigger offset value (in pulses).
        /// </summary>
        /// <param name="aTriggerOffset_FullEncoderPulses">New trigger offset value (full encoder steps).</param>
        /// <param name="aIsHardwareFullResolutionMode">Indicates whether the traversing camera is in full resolution mode.</param>
        /// <exception cref="CameraOperationException">If an operation went wrong.</exception>
        private void SendTriggerOffset_FullEncoderPulses(Int32 aTriggerOffset_FullEncoderPulses, Boolean aIsHardwareFullResolutionMode)
        {
            // Side effect: this also updates the resolution flag that GetCurrentSpecialModes and
            // the _mm readers use.
            this.isHardwareFullResolutionMode = aIsHardwareFullResolutionMode;

            DateTime now = DateTime.Now;

            // Same encoding as the distance: halve in half resolution, subtract 2, send values of
            // 0 or less as 1. Example: 30 full pulses in half resolution give 13.
            Int32 triggeroffset = isHardwareFullResolutionMode
                ? aTriggerOffset_FullEncoderPulses
                : aTriggerOffset_FullEncoderPulses >> 1;

            triggeroffset -= 2;

            if (triggeroffset <= 0)
            {
                triggeroffset = 1;
            }

            // Only the low 16 bits are kept.
            currentTriggerOffset_EncoderPulses = unchecked((ushort)triggeroffset);
            this.TraversingCamera.I2C.SendIOExpanderOfCamera4InstructionWithClockSignal(Camera4TriggerOffsetInstruction, currentTriggerOffset_EncoderPulses);
            this.lastSendTriggerOffset = now;

            NotifyUpdateTriggerOffsetHandler toHandler = NotifyUpdateTriggerOffset;
            if (toHandler != null)
            {
                toHandler(isHardwareFullResolutionMode, currentTriggerOffset_EncoderPulses);
            }
        }
        #endregion //Methods for group "traversing camera specific - Trigger offset"

        #region Methods for group "traversing camera specific - Special modes"

        /// <summary>
        /// Builds the 16-bit mode mask. The calibration-image bit is set only while live locating
        /// is off.
        /// </summary>
        protected ushort GetCurrentSpecialModes(Boolean isHardwareFullResolutionMode)
        {
            const ushort locateLedsLiveImage_bit = 1;
            const ushort locateLedsCalibrationImage_bit = 2;
            const ushort fullResolution_bit = 4;
            const ushort uvlight_bit = 8;

            //LED for live image
            int liveImageMode = LocateLedsLive ? locateLedsLiveImage_bit : 0;

            //LED for priorioty "traversing camera"
            ushort calibrationImageMode = (!this.LocateLedsLive && this.LocateLedsInCalibrationMode)
                ? locateLedsCalibrationImage_bit
                : (ushort)0;

            ushort resolutionMode = isHardwareFullResolutionMode ? fullResolution_bit : (ushort)0;

            ushort uvLightMode = UVLightOn ? uvlight_bit : (ushort)0;

            // Example: live on, full resolution and UV on give 1 | 4 | 8 = 13. Live off,
            // calibration on, half resolution and UV off give 2.
            return (ushort)(liveImageMode | calibrationImageMode | resolutionMode | uvLightMode);
        }

        /// <summary>
        /// Indicates the special modes last sent to the traversing camera.
        /// </summary>
        private ushort currentSpecialModes;

        public UInt16 CurrentSpecialModes { get { return this.currentSpecialModes; } }

        /// <summary>
        /// Indicates whether sending the trigger offset from the system is disabled.
        /// </summary>
        public Boolean DisableSendTriggerOffsetFromSystem;

        public void SendSpecialModes(Boolean aIsHardwareFullResolutionMode)
        {
            isHardwareFullResolutionMode = aIsHardwareFullResolutionMode;
            // The mask is stored so that CurrentSpecialModes reports what was last sent.
            // TraversingCamera must not be null.
            currentSpecialModes = GetCurrentSpecialModes(isHardwareFullResolutionMode);

            TraversingCamera.I2C.SendIOExpanderOfCamera4InstructionWithClockSignal(Camera4SpecialModesInstruction, currentSpecialModes);

            var specialModeHandler = this.NotifyUpdateSpecialModes;
            if (specialModeHandler != null)
            {
                // The handler receives the current distance, not the mode mask.
                specialModeHandler.Invoke(aIsHardwareFullResolutionMode, this.CurrentDistanceBetweenImages_EncoderPulses);
            }
        }

        #endregion //Methods for group "traversing camera specific - Special modes"
    }

    #endregion //Class uEyeThreadClass

}
