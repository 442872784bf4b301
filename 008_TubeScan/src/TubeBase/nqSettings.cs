/*
 * Holds the settings of one inspection job as plain stored values grouped by topic. Read-only
 * properties derive line counts, encoder pulses and screen geometry from those values on every
 * read, so the results always match their inputs. Derivations that need machine data go through
 * mSystemSettings, which is excluded from XML and must be assigned before any of those getters or
 * GetFullNumberOfCamerasExpected are used. Some setters (lane count, the two counter modes, live
 * image rotation) raise events only when the value actually changes, so views can refresh. Lane
 * boundaries have no such hook, so callers raise that event themselves through
 * RaiseLanePositionsChangedEvent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using DomainObjects.Inspection;
using TubeForms;

namespace TubeBase
{
    /// <summary> Job settings (GD.Settings), stored in job_settings.ini; values that derive from others are computed, not stored </summary>
    public class nqSettings
    {
        #region Events
        /// <summary>
        /// Raised by the bRotateLiveImage setter when the rotation flag flips.
        /// </summary>
        public event Action NeedReferenceImageViewRefresh;
        /// <summary>
        /// Raised by both counter-mode setters when either of them changes, so listeners should
        /// re-read both flags.
        /// </summary>
        public event Action CountModeChanged;
        public event Action NumberOfLanesChanged;
        public event Action LanePositionsChanged;
        public event Action<int, int> CameraIDsSwappedEvent;

        /// <summary>
        /// LeftLaneBoundary and RightLaneBoundary are auto-properties with no change hook, so code
        /// that moves lanes calls this to notify listeners.
        /// </summary>
        public void RaiseLanePositionsChangedEvent() { LanePositionsChanged?.Invoke(); }
        #endregion

        #region Setting groups
        /// <summary>
        /// Each nested class is one serialised group of settings; the group instances below are
        /// created with their defaults, so a fresh settings object already carries usable values.
        /// </summary>
        public class nqColorInspectionSetting { public int ColorToleranceRed { get; set; } = 40; public int ColorToleranceGreen { get; set; } = 40; public int ColorToleranceBlue { get; set; } = 40; }
        public class nqLightInspectionSetting { public int LightToleranceRed { get; set; } = 40; public int LightToleranceGreen { get; set; } = 40; public int LightToleranceBlue { get; set; } = 40; }
        public class nqDefectInspectionSetting { public int GridX { get; set; } = 4; public int GridY { get; set; } = 4; public int SearchRadius { get; set; } = 2; public int DefectsInRadius { get; set; } = 2; }
        /// <summary>
        /// The data processing thread copies these into its blob filter before each processing
        /// task: MinWidth and MinHeight set both the blob and the area minimums, SplashLengthX sets
        /// the splash width and SplashLength sets the splash height.
        /// </summary>
        public class nqHRDefectInspectionSetting
        {
            public bool CoupledFiltering { get; set; }
            public int MinWidth { get; set; } = 3;
            public int MinHeight { get; set; } = 3;
            public int MinDensityInPercent { get; set; } = 20;
            public int SplashLength { get; set; } = 3;
            public int SplashLengthX { get; set; } = 3;
        }
        public class nqIlluminationSetting
        {
            /// <summary>
            /// Times are in microseconds; durations and exposures are unsigned, while delays are
            /// signed ints.
            /// </summary>
            public uint WhiteLightFlashDuration_us { get; set; } = 30;
            public int WhiteLightFlashDelay_us { get; set; }
            public uint WhiteLightExposureTime_us { get; set; } = 100;
            public uint UVLightFlashDuration_us { get; set; } = 200;
            public int UVLightFlashDelay_us { get; set; }
            public uint UVLightExposureTime_us { get; set; } = 300;
        }
        /// <summary>
        /// PhysicalStripeHeight_mm and EncoderStripeOffset_pulses feed
        /// EncoderStripeHeightWithOffset_pulses further down.
        /// </summary>
        public class nqScanModeInspectionSetting { public int EncoderStripeOffset_pulses { get; set; } public int GlobalStripeOffset { get; set; } public double PhysicalStripeHeight_mm { get; set; } = 10.0; }
        public class nqSharpenVisualSetting { public double Width { get; set; } = 1.0; public double Amount { get; set; } }
        public class nqMeasurementSettings { public List<MeasurementData> MeasurementZones { get; set; } = new List<MeasurementData>(); }

        public nqColorInspectionSetting ColorInspectionSetting { get; set; } = new nqColorInspectionSetting();
        public nqLightInspectionSetting LightInspectionSetting { get; set; } = new nqLightInspectionSetting();
        public nqDefectInspectionSetting DefectInspectionSetting { get; set; } = new nqDefectInspectionSetting();
        public nqHRDefectInspectionSetting HRDefectInspectionSetting { get; set; } = new nqHRDefectInspectionSetting();
        public nqIlluminationSetting IlluminationSetting { get; set; } = new nqIlluminationSetting();
        public nqScanModeInspectionSetting ScanModeInspectionSetting { get; set; } = new nqScanModeInspectionSetting();
        public nqSharpenVisualSetting SharpenVisualSetting { get; set; } = new nqSharpenVisualSetting();
        public nqMeasurementSettings mMeasurementSettings { get; set; } = new nqMeasurementSettings();

        /// <summary> the machine settings these job values are computed with (GD.SystemSettings) </summary>
        [XmlIgnore]
        public nqSystemSettings mSystemSettings { get; set; }
        #endregion

        #region Cameras
        public int NumberOfStripeCamerasExpected { get; set; } = 2;
        /// <summary>
        /// Indexed by camera ID minus one; the default holds two entries, matching
        /// NumberOfStripeCamerasExpected = 2.
        /// </summary>
        public string[] CameraSerialNumberOfCameraIDMinus1 { get; set; } = new string[] { "0", "0" };
        /// <summary>
        /// Public field behind a read-only property, so it is written directly rather than through
        /// CameraSerialNumberOfTraversingCamera.
        /// </summary>
        public string cameraSerialNumberOfTraversingCamera = "";
        public string CameraSerialNumberOfTraversingCamera { get { return cameraSerialNumberOfTraversingCamera; } }
        /// <summary>
        /// Plain fields rather than properties; StripeWidthTotal multiplies this width by the
        /// stripe camera count.
        /// </summary>
        public int StripeWidthPerCamera = 1024;
        public int CameraSensorHeightOfStripeCameras = 1024;
        public int CameraStripeHeight_lines { get; set; } = 64;
        public int[] StripeOffsets { get; set; } = new int[2];
        public int NoOfStripeBuffers { get; set; } = 8;
        public int NumberOfCameraDriverImageBuffersForTraversingCamera { get; set; } = 4;
        public int NumberOfTubeScanImageBuffersForTraversingCamera { get; set; } = 4;
        public int MaxCameraRepeatHeight_lines { get; set; } = 4096;
        public double CameraResolution_mm { get; set; } = 0.1;
        public double StaticStripeCorrectionFactor { get; set; } = 1.0;
        public int ColorSaturationU { get; set; } = 100;
        public int ColorSaturationV { get; set; } = 100;
        public bool bLeftRightMirror { get; set; }
        public bool bUpDownMirror { get; set; }
        public bool bInvertEncoderDirection { get; set; }
        public bool bDeSkew { get; set; }
        public bool bWhiteBalance { get; set; }
        public int WhiteBalRedAverage { get; set; } = 200;
        public int WhiteBalGreenAverage { get; set; } = 200;
        public int WhiteBalBlueAverage { get; set; } = 200;
        public bool UVLightOn { get; set; }
        public int FlashDurationIndex { get; set; }
        public bool GenerateDebugImages { get; set; }

        /// <summary>
        /// Counts the stripe cameras plus one when the machine settings expect a traversing camera,
        /// e.g. 2 + 1 = 3 with the defaults. Needs mSystemSettings to be set.
        /// </summary>
        public int GetFullNumberOfCamerasExpected()
        {
            return NumberOfStripeCamerasExpected + (mSystemSettings.TraversingCameraExpected ? 1 : 0);
        }

        /// <summary>
        /// With the defaults this is 1024 × 2 = 2048. The next property masks with ~3 to clear the
        /// two low bits, rounding down to a multiple of 4: 2048 stays 2048, while 3 × 1023 = 3069
        /// becomes 3068.
        /// </summary>
        public int StripeWidthTotal { get { return StripeWidthPerCamera * NumberOfStripeCamerasExpected; } }
        /// <summary> pixels of the stripes used by the algorithms (multiple of 4) </summary>
        public int StripeWidthTotalNumberOfUsedPixels { get { return StripeWidthTotal & ~3; } }

        /// <summary> called when the cameras told their stripe width: the lane boundaries must lie on the stripes </summary>
        public void InitAfterCameraInitialization()
        {
            // Resets the right boundary to the full used width when it is unset (0 or less) or
            // lies beyond the stripes, e.g. 0 becomes 2048 with the defaults.
            if (RightLaneBoundary <= 0 || RightLaneBoundary > StripeWidthTotalNumberOfUsedPixels) RightLaneBoundary = StripeWidthTotalNumberOfUsedPixels;
            // Clamps the left boundary into 0 .. Right − 1, keeping at least one column between
            // the two; with Right = 2048 a stored 3000 becomes 2047 and −5 becomes 0. This needs
            // the right boundary settled first.
            LeftLaneBoundary = Math.Max(0, Math.Min(LeftLaneBoundary, RightLaneBoundary - 1));
        }
        #endregion

        #region Repeat and encoder
        public double PhysicalRepeatHeight_mm { get; set; } = 200.0;
        public double LengthOffset_mm { get; set; }
        public double CameraToDefect_mm { get; set; } = 1000;
        public double CameraToTarget_mm { get; set; } = 1000;
        public int HoldBeforeStop_lines { get; set; } = 1000;

        /// <summary>
        /// Converts a web length to stripe camera lines: divide by the resolution, scale by the
        /// static correction factor, then round. With 0.1 mm and a factor of 1.0, 200 mm gives 2000
        /// lines. Math.Round uses banker's rounding here, so 2.5 lines become 2.
        /// </summary>
        private long MmToLines(double mm) { return (long)Math.Round(mm / CameraResolution_mm * StaticStripeCorrectionFactor); }

        /// <summary>
        /// 2000 lines with the default 200 mm repeat.
        /// </summary>
        public int CameraRepeatHeightCorrected_lines { get { return (int)MmToLines(PhysicalRepeatHeight_mm); } }
        /// <summary>
        /// Uses floating division so a fractional stripe count is kept: 2000 / 64 = 31.25 stripes
        /// per repeat.
        /// </summary>
        public double CameraRepeatHeightCorrectedVsCameraStripeHeightRatio { get { return CameraRepeatHeightCorrected_lines / (double)CameraStripeHeight_lines; } }
        /// <summary>
        /// Both distances use the same conversion; the default 1000 mm gives 10000 lines.
        /// </summary>
        public long CameraToDefect_lines { get { return MmToLines(CameraToDefect_mm); } }
        public long CameraToTarget_lines { get { return MmToLines(CameraToTarget_mm); } }
        /// <summary>
        /// Stripe height in encoder pulses, rounded, plus a signed pulse offset. With 10 mm and an
        /// encoder resolution of 0.05 mm this is 200 pulses, or 198 with an offset of −2.
        /// </summary>
        public int EncoderStripeHeightWithOffset_pulses { get { return (int)Math.Round(ScanModeInspectionSetting.PhysicalStripeHeight_mm / mSystemSettings.EncoderResolution_mm) + ScanModeInspectionSetting.EncoderStripeOffset_pulses; } }
        /// <summary>
        /// Converts the offset pulse count back to millimetres, so the offset is included: 198 ×
        /// 0.05 = 9.9 mm.
        /// </summary>
        public double EncoderStripeHeightWithOffset_mm_per_stripe { get { return EncoderStripeHeightWithOffset_pulses * (double)mSystemSettings.EncoderResolution_mm; } }
        #endregion

        #region Traversing camera
        /// <summary>
        /// Key CurrentCylinderSetting uses to find the cylinder in the machine's cylinder list.
        /// </summary>
        public string TraversingCameraSelectedCylinderName { get; set; } = "";
        public int TraversingCameraPositionCenterX { get; set; }
        public int TraversingCameraCameraMasterGainFactor { get; set; } = 100;
        public bool TraversingCameraLeftRightMirror { get; set; }
        public bool TraversingCameraUpDownMirror { get; set; }
        public bool TraversingCamera_IsHardwareFullResolutionMode { get; set; }
        /// <summary>
        /// Converted to stripe camera lines by
        /// TraversingCamera_MaxDistanceBetweenImages_StripeCameraLines.
        /// </summary>
        public int TraversingCamera_MaxDistanceBetweenImages_EncoderImpulses { get; set; } = 10000;

        /// <summary> the selected cylinder, null for a single image </summary>
        public nqCylinderSetting CurrentCylinderSetting { get { return mSystemSettings.CylinderSettings.ElementFromName(TraversingCameraSelectedCylinderName); } }
        /// <summary> one traversing camera image per cylinder turn, or per repeat without cylinder </summary>
        public double TraversingCamera_DistanceBetweenImages_mm { get { return CurrentCylinderSetting != null ? CurrentCylinderSetting.RealLength_mm : PhysicalRepeatHeight_mm + LengthOffset_mm; } }
        /// <summary>
        /// Image spacing in encoder pulses; a 610 mm cylinder at 0.05 mm per pulse gives 12200.
        /// </summary>
        public int TraversingCamera_DistanceBetweenImages_EncoderImpulses { get { return (int)Math.Round(TraversingCamera_DistanceBetweenImages_mm / mSystemSettings.EncoderResolution_mm); } }
        /// <summary>
        /// Converts pulses to millimetres, then millimetres to lines: 10000 × 0.05 = 500 mm, which
        /// is 5000 lines at 0.1 mm.
        /// </summary>
        public int TraversingCamera_MaxDistanceBetweenImages_StripeCameraLines { get { return (int)MmToLines(TraversingCamera_MaxDistanceBetweenImages_EncoderImpulses * (double)mSystemSettings.EncoderResolution_mm); } }
        /// <summary>
        /// Same formula as MmToLines but left unrounded, so the per-label division below rounds
        /// only once; 610 mm gives 6100.0 lines.
        /// </summary>
        public double TraversingCamera_CorrectedDistanceBetweenImages_StripeCameraLinesDouble { get { return TraversingCamera_DistanceBetweenImages_mm / CameraResolution_mm * StaticStripeCorrectionFactor; } }
        public int TraversingCamera_CorrectedDistanceBetweenImages_StripeCameraLinesRounded { get { return (int)Math.Round(TraversingCamera_CorrectedDistanceBetweenImages_StripeCameraLinesDouble); } }
        /// <summary>
        /// Labels around the cylinder: cylinder length over repeat height, rounded, and at least 1.
        /// For example 610 / 200 = 3.05 gives 3. Without a cylinder, one image covers one repeat,
        /// so the result is 1.
        /// </summary>
        public int TraversingCamera_NumberOfLabelsOnCylinder { get { return CurrentCylinderSetting != null ? Math.Max(1, (int)Math.Round(CurrentCylinderSetting.RealLength_mm / PhysicalRepeatHeight_mm)) : 1; } }
        /// <summary>
        /// Lines per label: 6100.0 / 3 = 2033.33, which the next property rounds to 2033.
        /// </summary>
        public double TraversingCamera_CorrectedLabelRepeatHeight_linesDouble { get { return TraversingCamera_CorrectedDistanceBetweenImages_StripeCameraLinesDouble / TraversingCamera_NumberOfLabelsOnCylinder; } }
        public int TraversingCamera_CorrectedLabelRepeatHeight_linesInt { get { return (int)Math.Round(TraversingCamera_CorrectedLabelRepeatHeight_linesDouble); } }
        #endregion

        #region Lanes
        /// <summary>
        /// Backing field so the setter can raise NumberOfLanesChanged only on a real change.
        /// </summary>
        private int numberOfLanes = 1;
        public int NumberOfLanes
        {
            get { return numberOfLanes; }
            set { if (numberOfLanes != value) { numberOfLanes = value; NumberOfLanesChanged?.Invoke(); } }
        }
        public int ImagesPerLane { get; set; } = 1;
        /// <summary>
        /// 21 lane slots, all created enabled; NumberOfLanes decides how many of them are in use.
        /// </summary>
        public LANEstruc[] Lanes { get; set; } = Enumerable.Repeat(new LANEstruc { enabled = true }, 21).ToArray();
        /// <summary>
        /// Pixel columns within the used stripe width; InitAfterCameraInitialization brings them
        /// into range.
        /// </summary>
        public int LeftLaneBoundary { get; set; }
        public int RightLaneBoundary { get; set; }
        public int LeftOffsetInReferenceImage { get; set; }
        /// <summary>
        /// Indices of the enabled lanes among the first NumberOfLanes slots, so NumberOfLanes must
        /// not exceed the length of Lanes. With 4 lanes and lane 2 disabled, the result is {0, 1,
        /// 3}.
        /// </summary>
        public int[] ActiveLanes { get { return Enumerable.Range(0, NumberOfLanes).Where(i => Lanes[i].enabled).ToArray(); } }
        #endregion

        #region Registration and inspection
        public int HistogramX { get; set; } = 100;
        public int HistogramW { get; set; } = 64;
        public int WebMovementXMax { get; set; } = 100;
        public int RegistrationSampleZoneX { get; set; } = 100;
        public int RegistrationSampleZoneY { get; set; } = 100;
        public int RegistrationSampleZoneBorderWidth { get; set; } = 8;
        public int RegistrationSampleZoneBorderHeight { get; set; } = 8;
        public bool DisableXSynchronisation { get; set; }
        public bool DisableYSynchronisation { get; set; }
        public bool EnableRegistrationFineTuning { get; set; } = true;
        /// <summary>
        /// Has no initialiser, so it stays null until it is assigned or loaded.
        /// </summary>
        public List<nqShape> ExclusionRegions { get; set; }
        public int NumberOfParallelFeedsInAlgorithms { get; set; } = 1;
        public int ResumeAfterStart_repeats { get; set; } = 3;
        public bool ManualDefectConfirmation { get; set; }

        /// <summary> the sample zone is the 64 x 64 template of the NCC registration </summary>
        public const int RegistrationSampleZoneWidth = 64, RegistrationSampleZoneHeight = 64;

        /// <summary>
        /// These factors are not serialised; the UIScaled properties multiply pixel settings by
        /// them to get on-screen sizes.
        /// </summary>
        [XmlIgnore] public float UserControlWindowScaleWidth { get; set; } = 1f;
        [XmlIgnore] public float UserControlWindowScaleHeight { get; set; } = 1f;
        public float RegistrationSampleZoneWidthUIScaled { get { return RegistrationSampleZoneWidth * UserControlWindowScaleWidth; } }
        public float RegistrationSampleZoneHeightUIScaled { get { return RegistrationSampleZoneHeight * UserControlWindowScaleHeight; } }
        public float RegistrationSampleZoneBorderWidthUIScaled { get { return RegistrationSampleZoneBorderWidth * UserControlWindowScaleWidth; } }
        public float RegistrationSampleZoneBorderHeightUIScaled { get { return RegistrationSampleZoneBorderHeight * UserControlWindowScaleHeight; } }
        /// <summary>
        /// Top-left corner of the zone including its border, shifted left by the reference image
        /// offset, then scaled: (100 − 8 − 0) × 1.5 = 138.
        /// </summary>
        public float RegistrationSampleZoneOnScreenXUIScaled { get { return (RegistrationSampleZoneX - RegistrationSampleZoneBorderWidth - LeftOffsetInReferenceImage) * UserControlWindowScaleWidth; } }
        public float RegistrationSampleZoneOnScreenYUIScaled { get { return (RegistrationSampleZoneY - RegistrationSampleZoneBorderHeight) * UserControlWindowScaleHeight; } }
        /// <summary>
        /// Template size plus a border on each side: 64 × 1.5 + 2 × 8 × 1.5 = 120.
        /// </summary>
        public float RegistrationSampleZoneOnScreenWidthUIScaled { get { return RegistrationSampleZoneWidthUIScaled + 2 * RegistrationSampleZoneBorderWidthUIScaled; } }
        public float RegistrationSampleZoneOnScreenHeightUIScaled { get { return RegistrationSampleZoneHeightUIScaled + 2 * RegistrationSampleZoneBorderHeightUIScaled; } }
        #endregion

        #region Counters, signals and display
        /// <summary>
        /// Backing fields for the three setters below, which raise events only when their value
        /// changes.
        /// </summary>
        private bool useLabelCountInsteadOfRepeatCount, showGoodCounterInsteadOfDefectiveCounter, rotateLiveImage;
        public bool UseLabelCountInsteadOfRepeatCount
        {
            get { return useLabelCountInsteadOfRepeatCount; }
            set { if (useLabelCountInsteadOfRepeatCount != value) { useLabelCountInsteadOfRepeatCount = value; CountModeChanged?.Invoke(); } }
        }
        public bool ShowGoodCounterInsteadOfDefectiveCounter
        {
            get { return showGoodCounterInsteadOfDefectiveCounter; }
            set { if (showGoodCounterInsteadOfDefectiveCounter != value) { showGoodCounterInsteadOfDefectiveCounter = value; CountModeChanged?.Invoke(); } }
        }
        public bool bRotateLiveImage
        {
            get { return rotateLiveImage; }
            // This is the only place that raises NeedReferenceImageViewRefresh;
            // TraversingCameraConfiguration also reads this flag for its X and Y swap.
            set { if (rotateLiveImage != value) { rotateLiveImage = value; NeedReferenceImageViewRefresh?.Invoke(); } }
        }
        public bool CountLabelsAsBadWhenInspectionIsOff { get; set; }
        public int AlarmSignalDuration_ms { get; set; } = 500;
        public int DefectSignalDuration_stripes { get; set; } = 4;
        public bool DefectStopEnabled { get; set; }
        public bool GoodCountStopEnabled { get; set; }
        public bool TotalRepeatCountStopEnabled { get; set; }
        public int TotalRepeatCountStop { get; set; } = 10000;
        public int DefectRepeatAccumulation { get; set; } = 1;
        public bool UseDefectSignalControl { get; set; }
        public bool UseRewinderControl { get; set; }
        public bool AskToCreateAndShowPdfReport { get; set; } = true;
        public string SettingsDlgCode { get; set; } = "";
        public double DefectBlinkingOnTime { get; set; } = 500;
        public double DefectBlinkingOffTime { get; set; } = 500;
        public long DefectsAfterGlowTime { get; set; } = 3000;
        public bool FreezeLiveViewDuringDefectsAfterGlowTime { get; set; }
        public uint? LRDefectWindowDefectImageMonoColor { get; set; }
        public double LRDefectWindowReferenceImageOpacityInPercent { get; set; } = 50;
        #endregion
    }
}
