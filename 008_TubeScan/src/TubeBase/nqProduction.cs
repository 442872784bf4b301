/*
 * Keeps the shared production state: switches, counters, registration histograms, roll defect
 * histories and the defect storage file. nqDynRepeatHeight averages measured repeat heights, and
 * nqProduction forwards each change of that average through EvtAverageValue. The per-camera arrays
 * stay empty until InitAfterCameraInitializiation sizes them from the settings and resets the
 * repeat height to the nominal value. Three signal queues map on/off to set/reset calls on the
 * master camera's I2C outputs. Roll defect histories come as an active/inactive pair chosen by one
 * flag, plus a separate copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TubePDFHistory;
using TubeRecorder.DefectFile;

namespace TubeBase
{
    /// <summary> Measured repeat heights (lines between registered repeats): weighted average of the accepted values </summary>
    public class nqDynRepeatHeight
    {
        /// <summary>
        /// Only the newest 16 accepted values count toward the average; older ones are dropped from
        /// the queue.
        /// </summary>
        private const int NumberOfValues = 16;
        /// <summary>
        /// This is a relative tolerance: with an average of 1000 lines, values from 950 to 1050 are
        /// accepted.
        /// </summary>
        private const double Tolerance = 0.05;
        /// <summary>
        /// Each pair holds a value (key) and its weight.
        /// </summary>
        private readonly Queue<KeyValuePair<double, double>> values = new Queue<KeyValuePair<double, double>>();

        /// <summary>
        /// Carries the old and the new average, and is raised only when the average actually
        /// changes.
        /// </summary>
        public event Action<double, double> AverageValueChanged;
        public double AverageValue { get; private set; }
        public double LastAcceptedValue { get; private set; }

        /// <summary>
        /// The nominal value is not queued, so the first accepted Push replaces it completely as
        /// the average.
        /// </summary>
        public void Reset(double nominalValue)
        {
            values.Clear();
            LastAcceptedValue = AverageValue = nominalValue;
        }

        /// <summary> a value more than 5 % off the average is rejected; stdDevWeight (0..1) lowers the weight of an uncertain value </summary>
        public void Push(int value, double stdDevWeight)
        {
            // A rejected value changes nothing and raises no event. With an average of 1000, a
            // value of 1060 is off by 60, which is more than 50, so it is ignored. While the
            // average is zero or negative, every value is accepted.
            if (AverageValue > 0 && Math.Abs(value - AverageValue) > AverageValue * Tolerance) return;
            LastAcceptedValue = value;
            // The weight is 1 - stdDevWeight, floored at 0.001. A stdDevWeight of 1 or more
            // therefore still gives a small positive weight, and the weight sum below can never be
            // zero.
            values.Enqueue(new KeyValuePair<double, double>(value, Math.Max(1e-3, 1 - stdDevWeight)));
            if (values.Count > NumberOfValues) values.Dequeue();
            double old = AverageValue;
            // Weighted mean of the queued values. For example, 1000 with weight 1 and 1010 with
            // weight 0.5 give (1000 + 505) / 1.5 = 1003.33.
            AverageValue = values.Sum(v => v.Key * v.Value) / values.Sum(v => v.Value);
            if (AverageValue != old) AverageValueChanged?.Invoke(old, AverageValue);
        }
    }

    /// <summary> Production state (GD.Production): counters, switches, registration, roll defect histories, defect storage file </summary>
    public class nqProduction
    {
        /// <summary>
        /// Capacities passed to each PdfRollDefectHistory.
        /// </summary>
        private const int MaxNumberOfLabelLinesPerRoll = 65536, MaxNumberOfLanes = 20;
        /// <summary> sizes of the defect storage file entries: lanes of the SIMD algorithms, images per lane </summary>
        private const int MaxNoOfLanesForSIMDAlgorithms = 32, MaxImagesPerLane = 4;
        /// <summary>
        /// Entry limit passed to each new nqDefectFile.
        /// </summary>
        private const uint MaxNumberOfDefectStorageEntries = 100000;

        /// <summary> defect, final-stop and slow-down signals; the camera thread switches their outputs on the master camera </summary>
        public readonly nqSignalQueue qDefects = new nqSignalQueue(on => { if (on) GD.Vision.MasterCamera.I2C.SetDefectIO(false); else GD.Vision.MasterCamera.I2C.ResetDefectIO(false); });
        public readonly nqSignalQueue qFinalStop = new nqSignalQueue(on => { if (on) GD.Vision.MasterCamera.I2C.SetFinalStopIO(false); else GD.Vision.MasterCamera.I2C.ResetFinalStopIO(false); });
        public readonly nqSignalQueue qSlowDown = new nqSignalQueue(on => { if (on) GD.Vision.MasterCamera.I2C.SetSlowDownIO(false); else GD.Vision.MasterCamera.I2C.ResetSlowDownIO(false); });

        #region Events
        public event Action<string> CurrentlyLoadedJobNameChangedEvent;
        public event Action ReplaceLiveViewByReferenceImageChanged;
        public event Action<int[]> EvtSetSkipStripe;
        public event Action<int> EvtSetMissedTriggerAsEmergencyError;
        public event Action<double, double> EvtAverageValue;
        public event Action<bool, ulong, double> ReferenceImageChanged;
        public event Action<bool, ulong> InspectionHasRunOnLastRepeatChanged;
        public event Action<bool> LiveViewLayoutChanged;
        public event Action<IntPtr> NewMasterCameraStripeOnEagleView;

        public void RaiseNewMasterCameraStripeOnEagleViewEvent(IntPtr stripe) { NewMasterCameraStripeOnEagleView?.Invoke(stripe); }
        #endregion

        public nqProduction()
        {
            // DynRepeatHeight is set by its property initializer before this body runs, so the
            // subscription is always made on that one instance.
            DynRepeatHeight.AverageValueChanged += (o, n) => EvtAverageValue?.Invoke(o, n);
        }

        #region Job
        private string currentlyLoadedJobName = "";
        public string CurrentlyLoadedJobName
        {
            get { return currentlyLoadedJobName; }
            // Raises the event on every assignment, even when the name is unchanged.
            set { currentlyLoadedJobName = value; CurrentlyLoadedJobNameChangedEvent?.Invoke(value); }
        }
        /// <summary>
        /// A null or empty job name is shown as the NO_JOB user message.
        /// </summary>
        public string CurrentlyLoadedJobNameOrNoName { get { return string.IsNullOrEmpty(CurrentlyLoadedJobName) ? TubeResources.UserMessages.NO_JOB : CurrentlyLoadedJobName; } }
        public bool GotoOSOnExit { get; set; }
        public bool DeveloperMode { get; set; }
        public bool ShowDebugButtons { get; set; }
        #endregion

        #region Switches
        public bool CameraInitializedOK { get; set; }
        public bool CaptureOnly { get; set; }
        public bool CaptureOnlyWithoutDisplay { get; set; }
        public bool SoftwareTriggerForStripeCamerasEnabled { get; set; }
        public bool RunCoarseInspection { get; set; }
        public bool RunFineInspection { get; set; } = true;
        public bool RunDynamicRollMap { get; set; } = true;
        public bool RunSnapshotRecording { get; set; }
        public bool SyncCorrectionEnabled { get; set; }
        public bool InspectionEnabled { get; set; }
        public bool MachineStopped { get; set; } = true;
        public bool PauseNormalDataProcessing { get; set; }
        public bool NormalDataProcessingPaused { get; set; }
        public bool LEDSet { get; set; }
        public bool WaitForManualDefectConfirmation { get; set; }
        public bool RaiseNewTraversingCameraImageEvent { get; set; } = true;
        public bool UseShadowBufferMinMax { get; set; }
        public bool UseShadowBufferInspectionZones { get; set; }
        /// <summary>
        /// Stays empty until InitAfterCameraInitializiation sizes it to the expected number of
        /// stripe cameras.
        /// </summary>
        public bool[] UseWhiteBalanceShadowBuffer { get; private set; } = new bool[0];
        /// <summary>
        /// Copy in nqImaging uses a skip of 0 for any camera beyond this array's length.
        /// </summary>
        public int[] NumberOfLinesToSkipFromTopDuringCopyStripe { get; private set; } = new int[0];

        /// <summary> after InitCameras: per stripe camera state and line skips are sized to the cameras </summary>
        public void InitAfterCameraInitializiation()
        {
            // Reallocating sets every camera back to false, so white-balanced copies use each
            // camera's main buffer again.
            UseWhiteBalanceShadowBuffer = new bool[GD.Settings.NumberOfStripeCamerasExpected];
            UpdateNumberOfLinesToSkipFromTopDuringCopyStripe();
            // Starts the measured repeat height from the corrected nominal height of the settings.
            DynRepeatHeight.Reset(GD.Settings.CameraRepeatHeightCorrected_lines);
            // Set last, after the per-camera arrays and the repeat height are ready.
            CameraInitializedOK = true;
        }

        /// <summary> the stripe of a camera with a larger stripe offset starts lower: skip lines so that all stripes start on the same line </summary>
        public void UpdateNumberOfLinesToSkipFromTopDuringCopyStripe()
        {
            int[] offsets = GD.Settings.StripeOffsets;
            int min = offsets.Length == 0 ? 0 : offsets.Min();
            // Each camera skips its offset minus the smallest offset. For example, offsets {12, 4,
            // 8} give skips {8, 0, 4}. Cameras without an offset, and every camera when there are
            // no offsets, get 0.
            NumberOfLinesToSkipFromTopDuringCopyStripe = Enumerable.Range(0, GD.Settings.NumberOfStripeCamerasExpected).Select(i => i < offsets.Length ? offsets[i] - min : 0).ToArray();
        }

        public void I2C_ResetSlowDownIO(bool refresh)
        {
            // Unlike the qSlowDown callback, which always passes false, this passes the caller's
            // refresh flag through.
            GD.Vision.MasterCamera.I2C.ResetSlowDownIO(refresh);
        }
        #endregion

        #region Live view
        public bool ShowLiveImages { get; set; } = true;
        public bool ShowDefectImages { get; set; } = true;
        public bool ShowLiveImagesInFullHeightDuringProcessStripedImage { get; set; }
        public bool ShowLiveImagesInFullHeightDuringSpecialProcessBuffer { get; set; }
        public bool ShowInspectionForegroundMapInsteadOfDefectImageInLiveView { get; set; }
        public bool DisableLiveImageLayout { get; set; }
        public double LiveViewZoom { get; set; } = 1.0;
        public double LiveViewZoomCenterX { get; set; } = 0.5;
        public double LiveViewZoomCenterY { get; set; } = 0.5;
        public double MaxLiveImageScreenWidth { get; set; }
        public double MaxLiveImageScreenHeight { get; set; }
        public int NumberOfRepeatsToShowInLiveView { get; set; } = 1;
        public int NumberOfVisibleExtraLinesBeforeAndAfterRepeat { get; set; } = 16;
        public int NumberOfInvisibleExtraLinesBeforeAndAfterRepeat { get; set; } = 16;
        public bool ReplaceLiveViewByRollMapDefectImage { get; set; }
        private bool replaceLiveViewByReferenceImage;
        public bool ReplaceLiveViewByReferenceImage
        {
            get { return replaceLiveViewByReferenceImage; }
            // Notifies on every assignment, whether or not the value changed.
            set { replaceLiveViewByReferenceImage = value; ReplaceLiveViewByReferenceImageChanged?.Invoke(); }
        }
        #endregion

        #region Registration and reference
        /// <summary>
        /// A public field rather than a property; ResetAccumulatedValues sets it back to
        /// sRegistration.Zero.
        /// </summary>
        public sRegistration RegistrationXY;
        public int CameraRepeatY { get; set; }
        public int LastGoodRegistrationX { get; set; }
        public double CurrentFineRegistrationPrecision { get; set; }
        public double LastFineRegistrationPrecision { get; set; }
        public double CurrentFineRegistrationPrecisionReference { get; set; }
        public nqDynRepeatHeight DynRepeatHeight { get; } = new nqDynRepeatHeight();
        public long[] HistogramRefXData { get; private set; } = new long[0];
        public long[] HistogramActXData { get; private set; } = new long[0];
        public long[] HistogramDif2XData { get; private set; } = new long[0];
        public long[] HistogramRefYData { get; private set; } = new long[0];
        public long[] HistogramActYData { get; private set; } = new long[0];
        public long[] HistogramDif2YData { get; private set; } = new long[0];

        /// <summary> Y histograms over a repeat and the visible extra lines around it </summary>
        public void CreateDynRegistrationY(int repeatHeight_lines)
        {
            // Uses the visible extra-line count at call time. For example, a repeat of 1000 lines
            // with 16 extra lines gives 1000 + 2 * 16 = 1032 entries. Changing that count later
            // requires calling this again.
            int n = repeatHeight_lines + 2 * NumberOfVisibleExtraLinesBeforeAndAfterRepeat;
            // All three arrays are replaced, so earlier histogram data is discarded.
            HistogramRefYData = new long[n]; HistogramActYData = new long[n]; HistogramDif2YData = new long[n];
        }

        /// <summary> X histograms over the width of the stripes </summary>
        public void CreateDynBestMatchX()
        {
            // Sized to the total stripe width from the settings at call time.
            int n = GD.Settings.StripeWidthTotal;
            HistogramRefXData = new long[n]; HistogramActXData = new long[n]; HistogramDif2XData = new long[n];
        }

        /// <summary> without sync correction the measured repeat height starts again from the nominal one </summary>
        public void ResetAccumulatedValues()
        {
            DynRepeatHeight.Reset(GD.Settings.CameraRepeatHeightCorrected_lines);
            RegistrationXY = sRegistration.Zero;
        }

        private bool referenceImagePresent;
        public bool ReferenceImagePresent
        {
            get { return referenceImagePresent; }
            // The event reads RepeatNumberOfReferenceImage and CurrentFineRegistrationPrecision at
            // this moment, so those must be set before this flag.
            set { referenceImagePresent = value; ReferenceImageChanged?.Invoke(value, (ulong)RepeatNumberOfReferenceImage, CurrentFineRegistrationPrecision); }
        }
        public int RepeatNumberOfReferenceImage { get; set; }
        public int RepeatNumberOfReferenceImageSinceLastProgramReset { get; set; }
        public long LineNumberOfReferenceImage { get; set; }
        #endregion

        #region Counters
        /// <summary>
        /// Reads the active history, so it jumps when UseRollDefectHistoryShadow is switched.
        /// </summary>
        public int RepeatCounterTotal { get { return ActiveRollDefectHistory.RepeatCounterTotal; } }
        public int NumberOfRepeatsSinceLastMachineStart { get; set; }
        public int NumberOfRepeatsSinceLastProgramReset { get; set; }
        public int DefectRepeatAccumulated { get; set; }
        public int RollCounter { get; set; } = 1;
        public bool RepeatCounterForDefectAlreadyTrigged { get; set; }
        public bool RepeatCounterForFinalStopAlreadyTrigged { get; set; }
        private bool inspectionHasRunOnLastRepeat;
        public bool InspectionHasRunOnLastRepeat
        {
            get { return inspectionHasRunOnLastRepeat; }
            // The event reports RepeatCounterTotal of the currently active history at the time of
            // the assignment.
            set { inspectionHasRunOnLastRepeat = value; InspectionHasRunOnLastRepeatChanged?.Invoke(value, (ulong)RepeatCounterTotal); }
        }
        #endregion

        #region Roll defect histories (the active one and its shadow swap on a counter reset; the copy feeds a report)
        private readonly PdfRollDefectHistory historyA = new PdfRollDefectHistory(MaxNumberOfLabelLinesPerRoll, MaxNumberOfLanes);
        private readonly PdfRollDefectHistory historyB = new PdfRollDefectHistory(MaxNumberOfLabelLinesPerRoll, MaxNumberOfLanes);
        public bool UseRollDefectHistoryShadow { get; set; }
        /// <summary>
        /// The flag only chooses between historyA and historyB; no data is moved, so switching it
        /// swaps the active and inactive views at once.
        /// </summary>
        public PdfRollDefectHistory ActiveRollDefectHistory { get { return UseRollDefectHistoryShadow ? historyB : historyA; } }
        public PdfRollDefectHistory InactiveRollDefectHistory { get { return UseRollDefectHistoryShadow ? historyA : historyB; } }
        /// <summary>
        /// Always the same instance, independent of the shadow flag.
        /// </summary>
        public PdfRollDefectHistory CopyRollDefectHistory { get; } = new PdfRollDefectHistory(MaxNumberOfLabelLinesPerRoll, MaxNumberOfLanes);

        public PdfRollDefectHistory GetHistory(PdfRollDefectVersion version)
        {
            switch (version)
            {
                case PdfRollDefectVersion.rdvActive: return ActiveRollDefectHistory;
                case PdfRollDefectVersion.rdvInactive: return InactiveRollDefectHistory;
                // Any version other than rdvActive or rdvInactive returns the copy.
                default: return CopyRollDefectHistory;
            }
        }
        #endregion

        #region Defect storage file
        public nqDefectFile defectFileWrite;
        public string DefectStorageDirectory { get; set; } = "Data";

        /// <summary> a new defect file (007) in the data folder for the current lanes and repeat size; replaces the open one </summary>
        public nqDefectFile CreateDefectStorageFileWrite()
        {
            // Disposes the currently open file before the new one takes its place.
            DisposeDefectStorageFileWrite();
            // Does nothing if the folder already exists; the relative default "Data" resolves
            // against the current working directory.
            Directory.CreateDirectory(DefectStorageDirectory);
            // The file name comes from the local time to the millisecond. Lane count, used pixel
            // width and repeat height are taken from the settings now and cast to uint.
            defectFileWrite = new nqDefectFile(MaxNoOfLanesForSIMDAlgorithms, MaxImagesPerLane, DefectStorageDirectory, "Defects_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff"),
                MaxNumberOfDefectStorageEntries, nqReferenceEntryPixelFormat.refBGRA, (uint)GD.Settings.NumberOfLanes,
                (uint)GD.Settings.StripeWidthTotalNumberOfUsedPixels, (uint)GD.Settings.CameraRepeatHeightCorrected_lines);
            return defectFileWrite;
        }

        public void DisposeDefectStorageFileWrite()
        {
            // Passing the field by ref lets the helper act on defectFileWrite itself, not on a
            // copy of the reference.
            AuxiliaryFunctions.Termination.SafeDispose(ref defectFileWrite);
        }
        #endregion
    }
}
