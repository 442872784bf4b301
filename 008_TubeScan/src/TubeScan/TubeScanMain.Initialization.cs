/*
 * Brings the main form's runtime up after the global data object GD has loaded: it fills the GUI,
 * subscribes to events, opens the camera hardware, sizes the shared stripe memory, installs the
 * license interface and starts the worker threads. Order matters. The camera thread object must
 * exist before InitCameras writes sensor sizes into the settings, those sizes must exist before
 * the memory is sized, and the memory must exist before the ring buffer snapshot and white balance
 * use it. The same per-camera arrays are reordered in step when two camera IDs are swapped. Reset
 * helpers stop the GUI timer and the threads and clear the position counters, reporting failures
 * to the UI thread.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Threading;

using AuxiliaryFunctions;
using TubeBase;
using TubeForms;
using TubeHardware;
using TubeUtilities;
using TubeControls;
using Native;
using TubeSystem;
using System.Runtime.CompilerServices;
using TubeRecorder;
using TubeRecorder.DefectFile;
using TubeLog;






namespace TubeScan
{
    public partial class TubeScanMain : Form, nqIHardwareInfo
    {
        #region Mehtods ----------------------------------------------------

        /// <summary>
        /// Runs the whole start-up sequence once. Any failed precondition (a camera object that
        /// already exists, a wrong clock, a wrong camera count, no license) throws out of the
        /// method, and threads are started only at its end.
        /// </summary>
        private void InitializeAfterGDLoad(bool attachToProductionEvents)
        {
            label_Version.Text = "Version: " + nqTubeScanVersion.TubeScanVersion;

            //e35. initialize some stuff
            Update_LengthUnit_butSetRepeatLength_Text();
            // The lane count and images-per-lane button captions show the current settings as
            // plain numbers.
            this.butSetNoOfLanes.Text = Convert.ToString(GD.Settings.NumberOfLanes);
            this.butImagesPerLane.Text = Convert.ToString(GD.Settings.ImagesPerLane);
            UpdateCountersTexts();
            RefreshLaneDividers();



            // From here on the form subscribes to change notifications on settings, statistics,
            // system provider and traversing camera. No handler is removed in this method.
            GD.Settings.NeedReferenceImageViewRefresh += new Action(GD_Settings_NeedReferenceImageViewRefresh);
            GD.Settings.CountModeChanged += new Action(GD_Settings_CountModeChanged);
            GD.Settings.NumberOfLanesChanged += new Action(GD_Settings_NumberOfLanesChanged);


            // Each statistic event reports one min/average/max measurement to its own handler, so
            // each measured stage gets its own display.
            GD.Statistic.NewStoreStripeStatisticEvent += new nqStatistics.NewMinAverageMaxStatisticDelegate(_inv_Statistic_NewStoreStripeStatisticEvent);
            GD.Statistic.NewGuiFrameTimeStatisticEvent += new nqStatistics.NewMinAverageMaxStatisticDelegate(_inv_Statistic_NewGuiFrameTimeStatisticEvent);
            GD.Statistic.NewRegistrationHistogramMethodStatisticEvent += new nqStatistics.NewMinAverageMaxStatisticDelegate(_inv_Statistic_NewRegistrationHistogramMethodStatisticEvent);
            GD.Statistic.NewRegistrationNCCMethodStatisticEvent += new nqStatistics.NewMinAverageMaxStatisticDelegate(_inv_Statistic_NewRegistrationNCCMethodStatisticEvent);
            GD.Statistic.NewInspectionStatisticEvent += new nqStatistics.NewMinAverageMaxStatisticDelegate(_inv_Statistic_NewInspectionStatisticEvent);
            GD.Statistic.NewProcessNewStripesStatisticEvent += new nqStatistics.NewMinAverageMaxStatisticDelegate(_inv_Statistic_NewProcessNewStripesStatisticEvent);
            GD.Statistic.NewLineLagStatisticEvent += new nqStatistics.NewMinAverageMaxStatisticDelegate(_inv_Statistic_NewLineLagStatisticEvent);
            GD.Statistic.NewDataOverrunEvent += new nqStatistics.NewDataOverrunDelegate(_inv_Statistic_NewDataOverrunEvt);
            GD.Statistic.ResetStatusLedEvent += new nqStatistics.ResetStatusLedDelegate(_inv_Statistic_ResetStatusLedEvent);

            GD.StatisticFI.fiCollectedStatisticEvent += new nqStatisticsFI.fiCollectedStatisticDelegate(_inv_StatisticFI_fiCollectedStatisticEvent);

            // System provider requests (reference image grab and discard, inspection deactivation,
            // settings refresh, roll map appearance, license installation, info update) are routed
            // to the form's handlers.
            GD.SystemProvider.GrabNewReferenceImageEvent += new SenderHandler(SystemProvider_GrabNewReferenceImageEvent);
            GD.SystemProvider.GrabNewReferenceImageSequenceEvent += new SenderHandler(SystemProvider_GrabNewReferenceImageSequenceEvent);
            GD.SystemProvider.DiscardReferenceImageEvent += new SenderHandler(SystemProvider_DiscardReferenceImageEvent);
            GD.SystemProvider.DiscardReferenceImageSequenceEvent += new SenderHandler(SystemProvider_DiscardReferenceImageSequenceEvent);
            GD.SystemProvider.DeactivateInspectionEvent += new SenderHandler(SystemProvider_DeactivateInspectionEvent);
            GD.SystemProvider.UpdateSettingsWindowEvent += new SenderHandler(SystemProvider_UpdateSettingsWindowEvent);
            GD.SystemProvider.DeactivateInspectionAndDisableInspectionButtonEvent += new SenderHandler(SystemProvider_DeactivateInspectionAndDisableInspectionButtonEvent);
            GD.SystemProvider.ChangeRollMapAppearanceEvent += new SenderHandler(SystemProvider_ChangeRollMapAppearanceEvent);
            GD.SystemProvider.LicenseInterfaceInstalledEvent += new SenderHandler(SystemProvider_LicenseInterfaceInstalledEvent);
            GD.SystemProvider.UpdateInfosEvent += new SenderHandler(SystemProvider_UpdateInfosEvent);

            // These traversing camera events use method group syntax, unlike the explicit delegate
            // construction above. The effect is the same.
            GD.SystemProvider.TraversingCamera.CylinderSettingsChangedEvent += TraversingCamera_CylinderSettingsChangedEvent;
            GD.SystemProvider.TraversingCamera.SendDistanceBetweenImages += TraversingCamera_SendDistanceBetweenImages;
            GD.SystemProvider.TraversingCamera.DebugSendDistanceBetweenImages += TraversingCamera_DebugSendDistanceBetweenImages;
            GD.SystemProvider.TraversingCamera.SetTriggerOffsetInMm += TraversingCamera_SetTriggerOffsetInMm;
            GD.SystemProvider.TraversingCamera.ChangeTriggerOffsetInMm += TraversingCamera_ChangeTriggerOffsetInMm;

            // Production event subscriptions are optional, so a caller can run this sequence
            // without the form reacting to production changes.
            if (attachToProductionEvents)
            {
                GD.Production.qDefects.EvtInsertSignal += new SignalDelegate(qDefects_EvtInsertSignal);

                GD.Production.CurrentlyLoadedJobNameChangedEvent += Production_CurrentlyLoadedJobNameChangedEvent;
                GD.Production.ReplaceLiveViewByReferenceImageChanged += Production_ReplaceLiveViewByReferenceImageChanged;
                GD.Production.EvtSetSkipStripe += Production_EvtSetSkipStripe;
                GD.Production.EvtSetMissedTriggerAsEmergencyError += Production_EvtSetMissedTriggerAsEmergencyError;
                GD.Production.EvtAverageValue += Production_EvtAverageValue;
                GD.Production.ReferenceImageChanged += Production_ReferenceImageChanged;
                GD.Production.InspectionHasRunOnLastRepeatChanged += Production_InspectionHasRunOnLastRepeatChanged;

            }


            //------------------------
            //show settings window

            settingsWindow = new nqSettingsWindow(this) { SaveSettingsOnClose = true };

            // The settings window raises these events when the algorithm feed count, live
            // averaging, mirroring, rotation or thread termination change, and the form applies
            // them.
            settingsWindow.NumberOfParallelFeedsInAlgorithmsChanged += new SenderHandler(Update_nqAlgorithms_NumberOfFeeds);
            settingsWindow.EventCatchLiveAverageImage += new SenderHandler(settingsWindow_EventCatchLiveAverageImage);
            settingsWindow.EventLiveAverageImage += new SenderHandler(settingsWindow_EventLiveAverageImage);
            settingsWindow.EventChangeLeftRightMirrorMode += new SenderHandler(settingsWindow_EventChangeLeftRightMirrorMode);
            settingsWindow.EventChangeLiveRotationMode += new SenderHandler(settingsWindow_EventChangeLiveRotationMode);
            settingsWindow.EventTerminateSystemThreads += new SenderHandler(settingsWindow_EventTerminateSystemThreads);
            // The inspection settings window is created here, but only its close event is wired.
            inspectionSettingsWindow = new nqInspectionSettingsWindow();
            inspectionSettingsWindow.FormClosed += new FormClosedEventHandler(inspectionSettingsWindow_FormClosed);

            // Selecting a position in the defect queue window and clearing its queues are
            // forwarded to the form.
            defectQueueWindow = new nqDefectQueueWindow();
            defectQueueWindow.EvtPositionSelected += mDefectQueueWindow_EvtPositionSelected;
            defectQueueWindow.ClearDefectAndRewinderControlQueuesEvent += defectQueueWindow_ClearDefectAndRewinderControlQueuesEvent;

            Update_nqAlgorithms_NumberOfFeeds(); // it needs to be initialized, becaue we start using the system already. other window (not the settingsWindow) might stay closed, and would not set the initial values to the algorithms...
            //-------------------------



            GuiUpdateTimer.Start();


            // Create the camera threas object and wait until uEyes are started
            if (mEyeThreadClassObject == null)
                mEyeThreadClassObject = CreateCameraThreadClassObject();
            else throw new InvalidOperationException("uEye thread class object already exists.");

            // A day in .NET ticks is 86,400 s × 10,000,000 = 864,000,000,000. The clock is
            // rejected if it reads more than one day earlier than GD.SystemSettings.SaveTicks. For
            // example, a clock set two days behind that value throws here.
            if (DateTime.UtcNow.Ticks < GD.SystemSettings.SaveTicks - (3600 * 24) * 10000000L) throw new Exception(TubeResources.UserMessages.THE_SYSTEM_TIME_IS_INVALID);

            // The detected count must equal the full expected count, traversing camera included.
            // Otherwise start-up stops and the message shows both numbers.
            var nCams = nqEye.GetNumberOfCameras(GD.StartParams.IsUseRealCameras, GD.Settings.GetFullNumberOfCamerasExpected());

            if (nCams != GD.Settings.GetFullNumberOfCamerasExpected())
                throw new Exception(string.Format(TubeResources.UserMessages.WRONG_NUMBER_OF_CAMERAS, GD.Settings.GetFullNumberOfCamerasExpected(), nCams));


            // Expert strobe mode selects a ColorDepth of 64, and every other mode selects 2.
            UInt32 ColorDepth = (GD.SystemSettings.StrobeMode == nqStrobeMode.Expert) ? 64u : 2u;

            nqEye.nqEyeColorConverter PreferredColorConversionForStripeCameras = GD.SystemSettings.BayerFilter.ColorConversionMode;
            nqEye.nqEyeColorConverter PreferredColorConversionForTraversingCamera = GD.SystemSettings.TraversingCameraConfiguration.CameraImage.BayerFilter.ColorConversionMode;

		

            UInt32 FlashDuration;
            Int32 FlashDelay;
            UInt32 ExposureTime;
            // Flash duration, flash delay and exposure are taken as one set from either the UV or
            // the white light illumination settings, never mixed.
            if (GD.Settings.UVLightOn)
            {
                FlashDuration = GD.Settings.IlluminationSetting.UVLightFlashDuration_us;
                FlashDelay = GD.Settings.IlluminationSetting.UVLightFlashDelay_us;
                ExposureTime = GD.Settings.IlluminationSetting.UVLightExposureTime_us;
            }
            else
            {
                FlashDuration = GD.Settings.IlluminationSetting.WhiteLightFlashDuration_us;
                FlashDelay = GD.Settings.IlluminationSetting.WhiteLightFlashDelay_us;
                ExposureTime = GD.Settings.IlluminationSetting.WhiteLightExposureTime_us;
            }

            // Filled by InitCameras and tested against 75 later, where it decides whether the
            // speed strobe option is monitored.
            uint I2CErrors;

            // Besides opening the cameras, this call writes several values back through out and
            // ref parameters: stripe width per camera, stripe camera sensor height, traversing
            // camera image width and height, the traversing camera serial field and I2CErrors. The
            // memory sizing below relies on those values, so this call must come first.
            mEyeThreadClassObject.InitCameras(

                //manager data:
                GD.Settings.UVLightOn, GD.Settings.ScanModeInspectionSetting.EncoderStripeOffset_pulses, GD.Settings.EncoderStripeHeightWithOffset_pulses,

                //uEye initialization data
                ColorDepth, PreferredColorConversionForStripeCameras, PreferredColorConversionForTraversingCamera, uint.MaxValue, GD.Settings.NoOfStripeBuffers, GD.Settings.bLeftRightMirror, GD.Settings.bUpDownMirror,

                GD.Production.SoftwareTriggerForStripeCamerasEnabled, GD.Settings.NumberOfStripeCamerasExpected, GD.Settings.GetFullNumberOfCamerasExpected(), out GD.Settings.StripeWidthPerCamera, GD.Settings.CameraStripeHeight_lines, GD.Settings.ScanModeInspectionSetting.GlobalStripeOffset,

                GD.Settings.StripeOffsets, GD.SystemSettings.StripeCameraConfiguration.HiddenCameraAoiExtensionBottom, 200, out I2CErrors,

                GD.StartParams.UseSimulation, GD.StartParams.ForceUseRealTraversingCameraDuringSimulation, GD.SystemSettings.TraversingCameraExpected, GD.StartParams.TcGuiSimulation,

                
                GD.Settings.CameraSerialNumberOfTraversingCamera, ref GD.Settings.cameraSerialNumberOfTraversingCamera,
                
                GD.Settings.CameraSerialNumberOfCameraIDMinus1, GD.SystemSettings.CameraMasterGains, GD.SystemSettings.CameraGainBoosts, FlashDuration, FlashDelay, ExposureTime,
                out GD.Settings.CameraSensorHeightOfStripeCameras, GD.Settings.NumberOfCameraDriverImageBuffersForTraversingCamera,
                out GD.SystemSettings.TraversingCameraConfiguration.CameraImage.ImageWidth, out GD.SystemSettings.TraversingCameraConfiguration.CameraImage.ImageHeight,
                GD.Settings.StripeWidthTotal, GD.Settings.MaxCameraRepeatHeight_lines, GD.Settings.NumberOfTubeScanImageBuffersForTraversingCamera, GD.Settings.ColorSaturationU, GD.Settings.ColorSaturationV,
                    GD.TCProduction.SoftwareTriggerEnabled, GD.Settings.TraversingCameraLeftRightMirror, GD.Settings.TraversingCameraUpDownMirror,
                    GD.SystemSettings.TraversingCameraConfiguration.CameraImage.ColorSaturationU, GD.SystemSettings.TraversingCameraConfiguration.CameraImage.ColorSaturationV, 
                    GD.Settings.TraversingCameraCameraMasterGainFactor, 
                    GD.SystemSettings.TraversingCameraConfiguration.StepperMotor.TraverseResolution_mm, GD.SystemSettings.TraversingCameraConfiguration.StepperMotor.MaxPositionX,
                    GD.SystemSettings.TraversingCameraConfiguration.StepperMotor.AbsThr_ParameterForwardDirection, GD.SystemSettings.TraversingCameraConfiguration.StepperMotor.DelThr_ParameterForwardDirection,
                    GD.SystemSettings.TraversingCameraConfiguration.StepperMotor.AbsThr_ParameterReversedDirection, GD.SystemSettings.TraversingCameraConfiguration.StepperMotor.DelThr_ParameterReversedDirection,
                    GD.SystemSettings.StripeCameraConfiguration.CameraHShift, GD.SystemSettings.StripeCameraConfiguration.CameraVShift, GD.StartParams.InputSimulationDelayMS,
                    GD.Settings.CameraStripeHeight_lines, GD.StartParams.InputSimulationPixelWidth, GD.StartParams.InputSimulationStreamFileNamePattern);


            // Passes the system setting for missing triggers to the camera thread object.
            mEyeThreadClassObject.SetMissedTriggerAsEmergencyError(GD.SystemSettings.NumberOfMissingTriggerAsEmergencyError);

            //Disable Labels if TraversingCamera is not present
            if (!GD.SystemSettings.TraversingCameraExpected || mEyeThreadClassObject.TraversingCamera == null)
            {
                // The traversing camera error label is hidden when that camera is not expected or
                // was not created.
                label_TraversingCameraErrors.Visible = false;
            }


            // Settings and production get their follow-up initialization only now, because
            // InitCameras has just filled in the camera-derived values.
            GD.Settings.InitAfterCameraInitialization();
            GD.Production.InitAfterCameraInitializiation();

            //create general memory purpose piece of storage, but only if not already created
            uEyeThread_ReinitMainMemory(GD.Settings.StripeWidthTotal, GD.Settings.MaxCameraRepeatHeight_lines, GD.Settings.NumberOfStripeCamerasExpected, GD.Settings.StripeWidthPerCamera, GD.Settings.CameraSensorHeightOfStripeCameras, GD.Settings.TraversingCamera_MaxDistanceBetweenImages_StripeCameraLines, GD.Settings.NumberOfTubeScanImageBuffersForTraversingCamera, GD.SystemSettings.TraversingCameraConfiguration.CameraImage.ImageWidth, GD.SystemSettings.TraversingCameraConfiguration.CameraImage.ImageHeight);

            // The snapshot covers the ring buffer from row 0 over its full height. It has to be
            // taken after the memory above, because GD.Memory may have just been replaced.
            mEyeThreadClassObject.stripedBitmapRingBufferSnapshot = GD.Memory.StripedBitmapRingBuffer.CreateCircularSnapShot(0, GD.Memory.StripedBitmapRingBuffer.Height);

            // Subscribed only after the cameras and memory exist, because the handler swaps
            // entries in both.
            GD.Settings.CameraIDsSwappedEvent += CameraIDsSwappedEventHandler;



            GD.Production.UpdateNumberOfLinesToSkipFromTopDuringCopyStripe();

            // WhiteBalance should be recalculated after mEyeThreadClassObject is created, since CopyStripe for white balance is done now in CopyStripe
            mEyeThreadClassObject.CalculateColorCorrForStripeCameras(GD.Production.UseWhiteBalanceShadowBuffer, GD.Memory.WhiteBalanceBuffer, GD.Memory.WhiteBalanceShadowBuffer, GD.Settings.WhiteBalBlueAverage, GD.Settings.WhiteBalGreenAverage, GD.Settings.WhiteBalRedAverage, GD.Settings.bUpDownMirror, GD.Settings.bLeftRightMirror, GD.Settings.GenerateDebugImages);


            // Queues a task of type TESTNEW on the shared concurrent task list.
            nqTask.ConcurrentTasks.Add(new nqTask(nqTaskType.TESTNEW));



            // Try to install protection interface
            TubeScanProtection.LicenseInstallationCode code = default(TubeScanProtection.LicenseInstallationCode);
            // Installs the license interface. When a usable camera serial exists, the configured
            // serials are passed in. Otherwise the parameterless overload is used.
            try
            {
                string[] serial_mc_plus = GD.Settings.CameraSerialNumberOfCameraIDMinus1;

                // Starts at 0 so that "no usable serial" falls through to the parameterless
                // install.
                Int64? minimum_serial_mc_plus =
                    0L;

                // Each serial is parsed to a nullable Int64, and failed parses and zeros are
                // dropped. For serials {"0", "4711", "x"} this gives {0, 4711, null}, which
                // filters to {4711}. The minimum is then 4711, so the serial overload is chosen.
                if (serial_mc_plus.Select(t => t.TryParseInt64()).Where(long_t => long_t != null && long_t.Value != 0).Count() > 0)
                    minimum_serial_mc_plus = serial_mc_plus.Select(t => t.TryParseInt64()).Where(long_t => long_t != null && long_t.Value != 0).Min();

                // Only a positive minimum selects the serial overload. If every kept serial is
                // negative, the minimum is negative and the parameterless install is used.
                if (minimum_serial_mc_plus > 0L)
                    code = TubeScanProtection.tsLicense.InstallInterface(GD.Settings.CameraSerialNumberOfCameraIDMinus1);
                else code = TubeScanProtection.tsLicense.InstallInterface();


            }
            catch (BadImageFormatException)
            {
                // A BadImageFormatException gets its own message. It must be caught before the
                // general handler below, because that handler would otherwise catch it too.
                throw new Exception("License protection: License file is stolen or violated.");
            }
            catch (Exception)
            {
                // Any other failure during installation is replaced by the generic no-license
                // message.
                throw new Exception(TubeResources.UserMessages.NO_VALID_LICENSE_FOUND);
            }
            // Fire event if interface has been installed

            if (code == TubeScanProtection.LicenseInstallationCode.HardwareProtectionInterfaceInstalled) SystemProvider_LicenseInterfaceInstalledEvent();

            // If installation went right or we are in emergency mode start threads
            if (code == TubeScanProtection.LicenseInstallationCode.HardwareProtectionInterfaceInstalled || code == TubeScanProtection.LicenseInstallationCode.EmergencyOperationInstalled)
            {
                // When more than 75 I2C errors were reported and the license has the speed strobe
                // feature, the version label is extended and monitoring is switched off. Without
                // the feature, monitoring is switched on. At 75 or fewer errors, monitoring is
                // off.
                if (I2CErrors > 75)
                {
                    if (tsProductionLicense.LicenseFeatureSpeedStrobe == true)
                    {
                        SpeedStobeString = "Speed Strobe";
                        label_Version.Text = string.Format("Version: {0} ({1})", nqTubeScanVersion.TubeScanVersion, SpeedStobeString);
                        monitorSpeedStrobeOption = false;
                    }
                    else monitorSpeedStrobeOption = true;
                }
                else monitorSpeedStrobeOption = false;

                // Starting uEye thread. Thread begins with FreeRun mode and starts with copying stripes and signals if signals != null
                StartCameraThreadClassObject(mEyeThreadClassObject);

                // The dynamic roll map thread receives a freshly created defect file for writing
                // and owns it from here on.
                if (GD.Production.RunDynamicRollMap) //create Dynamic RollMap Processing thread
                {
                    nqDefectFile newDataStorageFile = GD.Production.CreateDefectStorageFileWrite();
                    CreateAndStartDynamicRollMapProcessingThread(newDataStorageFile);
                }

                if (GD.Production.RunSnapshotRecording)
                {
                    CreateAndStartSnapshotRecordingThread();
                }

                // The data processing thread is skipped in capture-only mode, so the cameras and
                // any recording threads run without processing.
                if (GD.Production.CaptureOnly == false) CreateAndStartDataProcessingThread();
            }
        }

        // Re-init the main stripe memory if stripe size does not fit anymore or first selected stripe size is equal or greater than the current storage needs
        private void uEyeThread_ReinitMainMemory(int aRequiredWidth, int aRequiredHeight, int aNumberOfStripeCamerasExpected, int aStripeWidthPerCamera, int aCameraSensorHeightOfStripeCameras, int maxDistanceBetweenTraversingCameraImages_StripeCameraLines, int traversingCameraImagesLength, int traversingCameraImageWidth, int traversingCameraImageHeight)
        {
            bool needReallocate;

            // No memory yet means a first allocation.
            if (GD.Memory == null)
            {
                needReallocate = true;
            }
            else if (GD.Memory.CurrentWidth < aRequiredWidth || GD.Memory.CurrentHeight < aRequiredHeight ||
                GD.Memory.CurrentNumberOfCameras < aNumberOfStripeCamerasExpected || GD.Memory.CurrentStripeWidthPerCamera < aStripeWidthPerCamera ||
                GD.Memory.CurrentCameraSensorHeightOfStripeCameras < aCameraSensorHeightOfStripeCameras ||
                GD.Memory.CurrentMaxDistanceBetweenTraversingCameraImages_StripeCameraLines < maxDistanceBetweenTraversingCameraImages_StripeCameraLines ||
                GD.Memory.CurrentTraversingCameraImagesLength != traversingCameraImagesLength ||
                GD.Memory.CurrentTraversingCameraImageWidth != traversingCameraImageWidth ||
                GD.Memory.CurrentTraversingCameraImageHeight != traversingCameraImageHeight)
            {
                // Stripe width, height, camera count, stripe width per camera, sensor height and
                // maximum traversing distance only force a reallocation when the current value is
                // too small, so a larger buffer is reused. The traversing camera buffer count and
                // image size must match exactly. For example, a width of 4096 still serves a
                // requirement of 2048, but a traversing image width of 1280 against 1024
                // reallocates.
                needReallocate = true;
                // The old memory is disposed through the ref before a new one is assigned, so the
                // two large buffers never exist side by side.
                Termination.SafeDispose(ref GD.Memory);
            }
            else needReallocate = false;

            
            if(needReallocate)
            {
                GD.Memory = new tsMemory(aRequiredWidth, aRequiredHeight, aNumberOfStripeCamerasExpected, aStripeWidthPerCamera, aCameraSensorHeightOfStripeCameras, maxDistanceBetweenTraversingCameraImages_StripeCameraLines, traversingCameraImagesLength, traversingCameraImageWidth, traversingCameraImageHeight);
            }
        }

        /// <summary>
        /// When two camera IDs trade places, every per-camera array (camera objects, gains, boosts,
        /// offsets, white balance buffers and shadow buffer flags) swaps the same two indices, so
        /// that index i keeps describing the same physical camera.
        /// </summary>
        private void CameraIDsSwappedEventHandler(int cameraID1, int cameraID2)
        {
            if (mEyeThreadClassObject != null)
            {
                mEyeThreadClassObject.StripeCameras.SwapElements(cameraID1, cameraID2);
            }

            // These swaps run even when the camera thread object is null. Only the camera list
            // swap above is guarded.
            GD.SystemSettings.CameraMasterGains.SwapElements(cameraID1, cameraID2);
            GD.SystemSettings.CameraGainBoosts.SwapElements(cameraID1, cameraID2);
            GD.Settings.StripeOffsets.SwapElements(cameraID1, cameraID2);

            GD.Memory.WhiteBalanceBuffer.SwapElements(cameraID1, cameraID2);
            GD.Memory.WhiteBalanceShadowBuffer.SwapElements(cameraID1, cameraID2);
            GD.Production.UseWhiteBalanceShadowBuffer.SwapElements(cameraID1, cameraID2);

            // After the reorder, the master camera's initial I2C instructions, the traversing
            // camera special modes and the physical stripe height are sent again, so the hardware
            // matches the new order.
            mEyeThreadClassObject.MasterCamera.I2C.SendMasterInitialI2CInstructions(GetFlashDurationIndex(), GD.Settings.bInvertEncoderDirection);
            if (GD.SystemSettings.TraversingCameraExpected) mEyeThreadClassObject.SendSpecialModes(GD.Settings.TraversingCamera_IsHardwareFullResolutionMode);
            GD.Vision.MasterCamera.I2C.SendPhysicalStripeHeight(GD.Settings.EncoderStripeHeightWithOffset_pulses);

            // The global trigger disable line is reset only while the stripe cameras are meant to
            // be running.
            if (mEyeThreadClassObject != null && mEyeThreadClassObject.DesiredStripeCameraState == uEyeThreadClass.State.Running)
            {
                // Leave GlobalTriggerDisable low - so cameras will also trigger if isFreerun becomes false
                mEyeThreadClassObject.MasterCamera.I2C.ResetGlobalTriggerDisableIO();
            }
        }


        private void ResetSystem()
        {
            // The timer is stopped before the threads are terminated, so no GUI tick runs during
            // the teardown.
            GuiUpdateTimer.Stop();

            TerminateSystemThreads();


            // Clears the dynamic roll map data and then the position counters. Both run after the
            // threads have ended, so no thread writes to them during the reset.
            ResetDynamicRollMapDataOnly();
            ResetSystemProperties();
        }

        /// <summary>
        /// Zeroes the line and repeat counters and marks that no first reference image exists yet.
        /// </summary>
        private void ResetSystemProperties()
        {
            accumulatedLines = 0;
            nextUsedLine = 0;

            veryFirstReferenceImageHasBeenTaken = false;

            currentTopLineAfterRegistration = 0;
            indexOfCurrentRepeatInLiveView = 0;
            topLineToDisplayFrom = 0;
        }

        /// <summary>
        /// Runs ResetSystem on a worker thread. Any exception is logged there and then posted to
        /// the UI thread through aUI for handling with this thread's ID.
        /// </summary>
        private void ResetSystemThreadBody(SynchronizationContext aUI, int aThreadId)
        {
            int threadID = aThreadId;

            try
            {
                ResetSystem();
            }
            catch (RuntimeWrappedException e)
            {
                TubeLog.nqLog.LogException(e);
                var exceptionJustForClosureCapture = e;
                // The thread name is read here on the worker thread. Inside the posted delegate,
                // Thread.CurrentThread would be the UI thread.
                var threadName = Thread.CurrentThread.Name;


                // Post queues the handler without waiting, so the worker thread ends without
                // blocking on the UI.
                aUI.Post(new SendOrPostCallback(delegate(object state)
                {
                    TubeSystem.nqExceptionHandler.HandleExceptionWithID(threadName, exceptionJustForClosureCapture, threadID);
                }), null);
            }
            catch (Exception e)
            {
                // Same handling as for RuntimeWrappedException: log, capture locals, post to the
                // UI thread.
                TubeLog.nqLog.LogException(e);
                var exceptionJustForClosureCapture = e;
                var threadName = Thread.CurrentThread.Name;


                aUI.Post(new SendOrPostCallback(delegate(object state)
                {
                    TubeSystem.nqExceptionHandler.HandleExceptionWithID(threadName, exceptionJustForClosureCapture, threadID);
                }), null);
            }
        }

        /// <summary>
        /// Called when the machine speed reaches zero. It resets the defect, final stop and
        /// slow-down outputs, refreshes the I/O and marks production as stopped.
        /// </summary>
        private void NotifyMachineZeroSpeed()
        {
            mEyeThreadClassObject.MasterCamera.I2C.ResetDefectIO(false);
            mEyeThreadClassObject.MasterCamera.I2C.ResetFinalStopIO(false);
            GD.Production.I2C_ResetSlowDownIO(false);
            mEyeThreadClassObject.MasterCamera.I2C.RefreshIO(false);
            GD.Production.MachineStopped = true;

            // The line lag is expressed in whole repeats, rounded down. For example, a lag of 2500
            // lines with 1000-line repeats gives floor(2.5) = 2, so the counter starts at -2. A
            // lag of -800 gives floor(-0.8) = -1, so the counter starts at 1.
            var d = (int)Math.Floor(GD.Statistic.LineLag / (double)GD.Settings.CameraRepeatHeightCorrected_lines);
            // -1 would be ideal (actual first drunk repeat would be 0) but part registration will reduce actual lag to about -0.8 or so
            GD.Production.NumberOfRepeatsSinceLastMachineStart = -d;
            // Queues a reset of the digital data processors and restarts the average machine speed
            // statistic, so averages after the stop do not include the previous run.
            nqTask.ConcurrentTasks.Add(new nqTask(nqTaskType.ResetDigitalDataProcessors));
            GD.Statistic.ResetAverageMachineSpeedStatistic();
        }
        #endregion
    }
}
