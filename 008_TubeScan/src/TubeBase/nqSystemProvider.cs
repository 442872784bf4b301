/*
 * Event hubs between windows and processing. Each event has a Raise method that invokes it through
 * ?., so raising with no subscribers does nothing, and handlers run synchronously on the caller's
 * thread. nqSystemProvider carries job, reference-image and inspection-state notices, and it owns
 * one nqTraversingCameraProvider for calibration, trigger-offset and image-sequence events.
 * nqDebugProvider passes emergency debug requests, nqManagedMemory empties the roll defect
 * histories on GD.Production, and nqStartParams holds start switches with their defaults.
 */
using System;
using System.Drawing;
using Native;
using TubeHardware;

namespace TubeBase
{
    /// <summary> Event hub between the windows and the processing (GD.SystemProvider) </summary>
    public class nqSystemProvider
    {
        /// <summary>
        /// The Raise methods below invoke these SenderHandler events with no arguments.
        /// </summary>
        public event SenderHandler GrabNewReferenceImageEvent, GrabNewReferenceImageSequenceEvent, DiscardReferenceImageEvent, DiscardReferenceImageSequenceEvent,
            DeactivateInspectionEvent, DeactivateInspectionAndDisableInspectionButtonEvent, UpdateSettingsWindowEvent, ChangeRollMapAppearanceEvent,
            LicenseInterfaceInstalledEvent, UpdateInfosEvent;
        /// <summary>
        /// These are plain Action events; only LoadNewJobFinishedEvent below carries data.
        /// </summary>
        public event Action LoadNewJobEvent, MeasurementZoneSettingsChangedEvent, RepeatLengthChangedEvent;
        public event Action<bool> LoadNewJobFinishedEvent, ToggleDebugButtons;

        public void RaiseGrabNewReferenceImageEvent() { GrabNewReferenceImageEvent?.Invoke(); }
        public void RaiseGrabNewReferenceImageSequenceEvent() { GrabNewReferenceImageSequenceEvent?.Invoke(); }
        public void RaiseDiscardReferenceImageEvent() { DiscardReferenceImageEvent?.Invoke(); }
        public void RaiseDiscardReferenceImageSequenceEvent() { DiscardReferenceImageSequenceEvent?.Invoke(); }
        /// <summary>
        /// Exactly one of the two events fires per call, chosen by the flag. A window subscribed to
        /// only one of them does not see the other case.
        /// </summary>
        public void RaiseDeactivateInspectionEvent(bool aDisableInspectionButton)
        {
            if (aDisableInspectionButton) DeactivateInspectionAndDisableInspectionButtonEvent?.Invoke();
            else DeactivateInspectionEvent?.Invoke();
        }
        public void RaiseChangeRollMapAppearanceEvent() { ChangeRollMapAppearanceEvent?.Invoke(); }
        public void RaiseUpdateInfosEvent() { UpdateInfosEvent?.Invoke(); }
        public void RaiseLoadNewJobEvent() { LoadNewJobEvent?.Invoke(); }
        /// <summary>
        /// Passes the flag through unchanged, so subscribers can restore the stripe camera's
        /// previous state after the job load.
        /// </summary>
        public void RaiseLoadNewJobFinishedEvent(bool aStripeCameraWasRunning) { LoadNewJobFinishedEvent?.Invoke(aStripeCameraWasRunning); }
        public void RaiseMeasurementZoneSettingsChangedEvent() { MeasurementZoneSettingsChangedEvent?.Invoke(); }
        public void RaiseRepeatLengthChangedEvent() { RepeatLengthChangedEvent?.Invoke(); }

        /// <summary>
        /// Get-only and created once with this provider, so subscriptions to the traversing
        /// camera's events last as long as the provider does.
        /// </summary>
        public nqTraversingCameraProvider TraversingCamera { get; } = new nqTraversingCameraProvider();
    }

    /// <summary> Events of the traversing camera </summary>
    public class nqTraversingCameraProvider
    {
        /// <summary>
        /// Carries two buffers plus the sequence, label, repeat, LED code and size values a
        /// subscriber needs to read them.
        /// </summary>
        public delegate void ImageSequenceReadyHandler(bool aUseSequence, ExclusiveNativeBuffer aSequence, int aSequenceLength, int aLabelsOnCylinder, bool aComplete,
            ExclusiveNativeBuffer aRingBuffer, int aTopLineRepeat, int aTopLineLedCode, int aRows, int aColumns);

        public event Action CylinderSettingsChangedEvent, ForceTakeNewReferenceImage, ImageStabilizationEnabledChanged, NumberOfReferenceImagesTakenSinceLastProgramResetChanged,
            CameraPositionCalibrationActivated, SyncLedsCalibrationCompleteEvent;
        public event Action<double> CalibrationReady, StepperMotorStarted, StepperMotorStopped;
        public event Action<ResetTriggerOffsetControl> SendDistanceBetweenImages;
        public event Action<int, ResetTriggerOffsetControl> DebugSendDistanceBetweenImages;
        public event Action<double, double, bool, float, double> SetTriggerOffsetInMm;
        public event Action<double, double, bool, float> ChangeTriggerOffsetInMm;
        public event Action<long, int, int, int> NewLedCode;
        public event Action<Rectangle> RegistrationAreaChanged;
        public event ImageSequenceReadyHandler ImageSequenceReady;
        public event Action<bool, int> NotifyUpdateTriggerOffset;
        public event Action<bool, ushort> NotifyUpdateSpecialModes;
        public event Action<bool, int, ResetTriggerOffsetControl> NotifyUpdateDistanceBetweenImages;

        public void RaiseCylinderSettingsChangedEvent() { CylinderSettingsChangedEvent?.Invoke(); }
        /// <summary>
        /// Raises ForceTakeNewReferenceImage; callers must use the method name as spelled here.
        /// </summary>
        public void RaiseForceTakeNewreRerenceImageEvent() { ForceTakeNewReferenceImage?.Invoke(); }
        public void RaiseImageStabilizationEnabledChangedEvent() { ImageStabilizationEnabledChanged?.Invoke(); }
        public void RaiseNumberOfReferenceImagesTakenSinceLastProgramResetChangedEvent() { NumberOfReferenceImagesTakenSinceLastProgramResetChanged?.Invoke(); }
        public void RaiseSyncLedsCalibrationCompleteEvent() { SyncLedsCalibrationCompleteEvent?.Invoke(); }
        /// <summary>
        /// The started event carries the target position and the stopped event the reached
        /// position, both in millimetres.
        /// </summary>
        public void RaiseStepperMotorStartedEvent(double aTargetPosition_mm) { StepperMotorStarted?.Invoke(aTargetPosition_mm); }
        public void RaiseStepperMotorStoppedEvent(double aPosition_mm) { StepperMotorStopped?.Invoke(aPosition_mm); }
        public void RaiseSendDistanceBetweenImagesEvent(ResetTriggerOffsetControl aControl) { SendDistanceBetweenImages?.Invoke(aControl); }
        /// <summary>
        /// Forwards the delta, distance, resolution flag and encoder resolution unchanged and in
        /// this order.
        /// </summary>
        public void RaiseChangeTriggerOffsetInMmEvent(double aDelta_mm, double aDistance_mm, bool aFullResolution, float aEncoderResolution_mm) { ChangeTriggerOffsetInMm?.Invoke(aDelta_mm, aDistance_mm, aFullResolution, aEncoderResolution_mm); }
        public void RaiseRegistrationAreaChangedEvent(Rectangle aArea) { RegistrationAreaChanged?.Invoke(aArea); }
        public void RaiseImageSequenceReadyEvent(bool aUseSequence, ExclusiveNativeBuffer aSequence, int aSequenceLength, int aLabelsOnCylinder, bool aComplete,
            ExclusiveNativeBuffer aRingBuffer, int aTopLineRepeat, int aTopLineLedCode, int aRows, int aColumns)
        {
            // Eight of the ten values are ints or bools of like type, so a swapped argument would
            // still compile; the order here must match the delegate's exactly.
            ImageSequenceReady?.Invoke(aUseSequence, aSequence, aSequenceLength, aLabelsOnCylinder, aComplete, aRingBuffer, aTopLineRepeat, aTopLineLedCode, aRows, aColumns);
        }
        /// <summary>
        /// The bool tells subscribers whether the value belongs to the full-resolution mode.
        /// </summary>
        public void RaiseNotifyUpdateTriggerOffsetEvent(bool aFullResolution, int aOffset) { NotifyUpdateTriggerOffset?.Invoke(aFullResolution, aOffset); }
        public void RaiseNotifyUpdateSpecialModesEvent(bool aFullResolution, ushort aModes) { NotifyUpdateSpecialModes?.Invoke(aFullResolution, aModes); }
        /// <summary>
        /// The distance is given in encoder pulses, together with the reset control object.
        /// </summary>
        public void RaiseNotifyUpdateDistanceBetweenImagesEvent(bool aFullResolution, int aPulses, ResetTriggerOffsetControl aControl) { NotifyUpdateDistanceBetweenImages?.Invoke(aFullResolution, aPulses, aControl); }
    }

    /// <summary> Debug events (GD.Debug) </summary>
    public class nqDebugProvider
    {
        /// <summary>
        /// Both events pass a count: images to save or defects to generate.
        /// </summary>
        public event Action<int> EmergencySaveImages, EmergencyGenerateDefects;
        public void RaiseEmergencySaveImagesEvent(int aNumberOfImages) { EmergencySaveImages?.Invoke(aNumberOfImages); }
        public void RaiseEmergencyGenerateDefectsEvent(int aNumberOfDefects) { EmergencyGenerateDefects?.Invoke(aNumberOfDefects); }
    }

    /// <summary> Memory kept for the reports (GD.ManagedMemory): the roll defect histories </summary>
    public class nqManagedMemory
    {
        /// <summary>
        /// Empties all three histories on GD.Production, so GD.Production must be set before this
        /// is called.
        /// </summary>
        public void ClearReportHistory()
        {
            GD.Production.ActiveRollDefectHistory.Clear();
            GD.Production.InactiveRollDefectHistory.Clear();
            GD.Production.CopyRollDefectHistory.Clear();
        }
    }

    /// <summary> Start parameters from the command line (GD.StartParams) </summary>
    public class nqStartParams
    {
        public bool UseSimulation { get; set; }
        /// <summary>
        /// Real cameras are on by default; simulation has to be switched on explicitly.
        /// </summary>
        public bool IsUseRealCameras { get; set; } = true;
        public bool ForceUseRealTraversingCameraDuringSimulation { get; set; }
        public bool UseSimulationMenu { get; set; }
        public bool TcGuiSimulation { get; set; }
        public bool TcLedSimulationLeft { get; set; }
        public bool TcLedSimulationRight { get; set; }
        /// <summary>
        /// Empty by default; with no pattern given, no input file name is set.
        /// </summary>
        public string InputSimulationStreamFileNamePattern { get; set; } = "";
        /// <summary>
        /// Simulated input defaults to a 20 ms delay and a width of 1024 pixels.
        /// </summary>
        public int InputSimulationDelayMS { get; set; } = 20;
        public int InputSimulationPixelWidth { get; set; } = 1024;
    }
}
