/*
 * Holds the machine settings as plain objects whose properties carry their defaults, so a freshly
 * constructed nqSystemSettings is populated down to every nested group. The tree is shaped for
 * XmlSerializer: public properties with getters and setters, and nested classes, with [XmlIgnore]
 * keeping the traversing camera calibration and the cylinder list out of this serialization. Two
 * parts carry behaviour. The calibration settings turn traversing camera image coordinates into
 * corrected positions, using a reference row plus offsets interpolated between supporting points.
 * Each camera image also wires itself as owner of its stabilization settings, so the registration
 * area can read the image height.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;
using TubeHardware;

namespace TubeBase
{
    /// <summary>
    /// StrobeMode below defaults to Expert, not to the first member Standard, so a new settings
    /// object starts in Expert.
    /// </summary>
    public enum nqStrobeMode
    {
        Standard,
        Expert,
    }

    /// <summary> Machine settings (GD.SystemSettings), stored in definition.xml </summary>
    public class nqSystemSettings
    {
        /// <summary>
        /// The colour conversion defaults to software 3x3 conversion; the same class is reused per
        /// traversing camera image below, each with its own instance.
        /// </summary>
        public class nqBayerFilter { public nqEye.nqEyeColorConverter ColorConversionMode { get; set; } = nqEye.nqEyeColorConverter.IS_CONV_MODE_SOFTWARE_3X3; }
        public class nqStripeCameraConfiguration { public int CameraHShift { get; set; } public int CameraVShift { get; set; } public int HiddenCameraAoiExtensionBottom { get; set; } }
        /// <summary>
        /// Defaults: lanes empty, smallest visual defect 3, registration quality threshold 50, and
        /// both bookmark displays switched on.
        /// </summary>
        public class nqRollmapConfiguration
        {
            public string RollmapDirection { get; set; } = "LeftToRight";
            public string LaneArrangement { get; set; } = "";
            public int MinimumVisualDefectSize { get; set; } = 3;
            public double MinimumRegistrationQualityForLivePixelsShow { get; set; } = 50;
            public bool HideWebDisplacementIndicator { get; set; }
            public bool ShowBookmarksOnLiveViewScreen { get; set; } = true;
            public bool ShowBookmarksOnRollMapScrollbar { get; set; } = true;
        }
        public class nqSnapshotRecordingConfiguration
        {
            public string SnapshotDestination { get; set; } = "";
            public string SnapshotImageFileFormat { get; set; } = (string)ImageFileFormat.Default;
            public double SnapshotMinimumDistance { get; set; } = 1000;
        }

        /// <summary>
        /// Every group is created with its defaults here, so callers can read nested values of a
        /// newly built object without null checks.
        /// </summary>
        public nqBayerFilter BayerFilter { get; set; } = new nqBayerFilter();
        public nqStripeCameraConfiguration StripeCameraConfiguration { get; set; } = new nqStripeCameraConfiguration();
        public nqSystemSettingTraversingCamera TraversingCameraConfiguration { get; set; } = new nqSystemSettingTraversingCamera();
        [XmlIgnore] // own file, see GD.SaveTCCalibrationSettings
        public nqTraversingCameraCalibrationSettings TraversingCameraCalibrationSettings { get; set; } = new nqTraversingCameraCalibrationSettings();
        public nqRollmapConfiguration RollmapConfiguration { get; set; } = new nqRollmapConfiguration();
        public nqSnapshotRecordingConfiguration SnapshotRecordingConfiguration { get; set; } = new nqSnapshotRecordingConfiguration();
        [XmlIgnore] // own file, see GD.SaveCylinderSettings
        public nqCylinderSettings CylinderSettings { get; set; } = new nqCylinderSettings();

        /// <summary>
        /// Both arrays start with two entries, zero gain and no boost; this class does not tie
        /// their length to any camera count.
        /// </summary>
        public int[] CameraMasterGains { get; set; } = new int[] { 0, 0 };
        public bool[] CameraGainBoosts { get; set; } = new bool[] { false, false };
        public float EncoderResolution_mm { get; set; } = 0.1f;
        public double TraversingCameraSyncLedsResolution_mm { get; set; } = 1.0;
        public bool TraversingCameraExpected { get; set; }
        /// <summary> time from the final stop signal until the machine reacts </summary>
        public double FinalStopReactionTime_ms { get; set; }
        public bool EnableStripeCamerasMissingTriggerDetection { get; set; } = true;
        public int NumberOfMissingTriggerAsEmergencyError { get; set; } = 10;
        public nqStrobeMode StrobeMode { get; set; } = nqStrobeMode.Expert;
        public bool bMetric { get; set; } = true;
        /// <summary> time of the last save (DateTime ticks, UTC): a system clock before it is invalid </summary>
        public long SaveTicks { get; set; }
    }

    /// <summary> Configuration of the traversing camera </summary>
    public class nqSystemSettingTraversingCamera
    {
        public class nqCameraImage
        {
            public class nqStabilization
            {
                public int FirstColumn { get; set; }
                public int NumberOfColumns { get; set; } = 64;
                public int FirstDynamicColumn { get; set; }
                public bool AllowDynamicCalculationOfYRegistrationZone { get; set; }
                public double MinRegistrationQuality { get; set; } = 0.5;
                public int NumberOfRegistrationQualityFailsBeforeTakingANewReferenceImage { get; set; } = 10;
                /// <summary> the registration columns (the dynamic ones when they may be computed) over the image height </summary>
                [XmlIgnore]
                public System.Drawing.Rectangle RegistrationArea { get { return new System.Drawing.Rectangle(AllowDynamicCalculationOfYRegistrationZone ? FirstDynamicColumn : FirstColumn, 0, NumberOfColumns, Owner.ImageHeight); } }
                /// <summary>
                /// Read by RegistrationArea: with the dynamic zone allowed, FirstDynamicColumn 200
                /// and NumberOfColumns 64 on a 1024-high image, the area is x 200, y 0, 64 wide and
                /// 1024 high; otherwise x starts at FirstColumn.
                /// </summary>
                [XmlIgnore] internal nqCameraImage Owner;
            }

            /// <summary>
            /// Going through the Stabilization setter sets Owner at construction, so
            /// RegistrationArea works on a new object without further setup.
            /// </summary>
            public nqCameraImage() { Stabilization = new nqStabilization(); }
            private nqStabilization stabilization;
            /// <summary>
            /// Any assignment, including one made while deserializing, re-points Owner at this
            /// image; assigning null throws because the setter dereferences value.
            /// </summary>
            public nqStabilization Stabilization { get { return stabilization; } set { stabilization = value; stabilization.Owner = this; } }
            public nqSystemSettings.nqBayerFilter BayerFilter { get; set; } = new nqSystemSettings.nqBayerFilter();
            /// <summary>
            /// ImageWidth and ImageHeight are public fields, not properties; XmlSerializer writes
            /// them too, and ImageHeight sets the height of RegistrationArea.
            /// </summary>
            public int ImageWidth = 1280;
            public int ImageHeight = 1024;
            public double Resolution_mm { get; set; } = 0.05;
            public int ColorSaturationU { get; set; } = 100;
            public int ColorSaturationV { get; set; } = 100;
        }
        public class nqCameraPosition { public bool OppositeXOrientations { get; set; } public bool OppositeYOrientations { get; set; } }
        public class nqStepperMotor
        {
            public double TraverseResolution_mm { get; set; } = 0.1;
            /// <summary>
            /// Stored as a short, so positions above 32767 cannot be held.
            /// </summary>
            public short MaxPositionX { get; set; } = 10000;
            public int AbsThr_ParameterForwardDirection { get; set; }
            public int DelThr_ParameterForwardDirection { get; set; }
            public int AbsThr_ParameterReversedDirection { get; set; }
            public int DelThr_ParameterReversedDirection { get; set; }
        }
        public class nqSyncLeds { public int LedX { get; set; } public int LedY { get; set; } public int BrightnessThreshold { get; set; } = 128; }
        public class nqUserInterface
        {
            public double ProcessingAreaTransparencyPercentage { get; set; } = 50;
            public int ReferenceSequenceUpdateTimerIntervalInSeconds { get; set; } = 5;
            public bool AllowRepeatNavigation { get; set; } = true;
            public bool ShowRepeatSeparators { get; set; } = true;
        }
        public class nqViewWindow
        {
            public bool ViewEnabled { get; set; }
            public int ViewLocationX { get; set; }
            public int ViewLocationY { get; set; }
            public double ViewZoom { get; set; } = 1.0;
            public double AoiZoom { get; set; } = 1.0;
            /// <summary> zoom area of the traversing camera image shown in the viewer (reference image pixels) </summary>
            public bool CanZoomOut { get; set; }
            public int ZoomLeft { get; set; }
            public int ZoomTop { get; set; }
            public int ZoomWidth { get; set; }
            public int ZoomHeight { get; set; }
        }

        public nqCameraImage CameraImage { get; set; } = new nqCameraImage();
        public nqCameraPosition CameraPosition { get; set; } = new nqCameraPosition();
        public nqStepperMotor StepperMotor { get; set; } = new nqStepperMotor();
        public nqSyncLeds SyncLeds { get; set; } = new nqSyncLeds();
        public nqUserInterface UserInterface { get; set; } = new nqUserInterface();
        public nqViewWindow ViewWindow { get; set; } = new nqViewWindow();
    }

    /// <summary> A calibration row: offsets found at an image position of the traversing camera </summary>
    public class nqTraversingCameraCalibrationPosition
    {
        public int XPosition { get; set; }
        public int YPosition { get; set; }
        public int XOffset { get; set; }
        public int YOffset { get; set; }

        [Browsable(false), XmlIgnore]
        public bool IsEmpty { get { return XPosition == 0 && YPosition == 0 && XOffset == 0 && YOffset == 0; } }

        /// <summary>
        /// MemberwiseClone copies all four ints, so the copy changes independently of the original.
        /// </summary>
        public nqTraversingCameraCalibrationPosition Copy() { return (nqTraversingCameraCalibrationPosition)MemberwiseClone(); }
        public bool HasEqualValues(nqTraversingCameraCalibrationPosition other)
        {
            // A null other gives false rather than throwing.
            return other != null && XPosition == other.XPosition && YPosition == other.YPosition && XOffset == other.XOffset && YOffset == other.YOffset;
        }
        public void CopyFromOther(nqTraversingCameraCalibrationPosition other)
        {
            // Precondition: other is not null; all four values are overwritten.
            XPosition = other.XPosition; YPosition = other.YPosition; XOffset = other.XOffset; YOffset = other.YOffset;
        }
    }

    /// <summary> Position calibration of the traversing camera: row 0 is the reference point, the others correct X along the web </summary>
    public class nqTraversingCameraCalibrationSettings
    {
        /// <summary>
        /// Row 0 is the reference; the rest may be stored in any order, since CalculateXPosition
        /// sorts a copy by XPosition.
        /// </summary>
        public List<nqTraversingCameraCalibrationPosition> SupportingPoints { get; set; } = new List<nqTraversingCameraCalibrationPosition>();
        public double StepperMotorEndPointToleranceInMillimeter { get; set; } = 5.0;

        /// <summary> image X corrected by the reference offset and the offset interpolated between the supporting points </summary>
        public double CalculateXPosition(int imageX)
        {
            // With no rows there is nothing to correct, so the image X passes through unchanged.
            if (SupportingPoints.Count == 0) return imageX;
            // The sort builds a new list and leaves SupportingPoints in its stored order; with a
            // single stored row this list is empty, and only the reference offset applies.
            var points = SupportingPoints.Skip(1).OrderBy(p => p.XPosition).ToList();
            double offset = SupportingPoints[0].XOffset;
            // A single supporting point applies its offset at every X. With several, an X at or
            // left of the first point takes that point's offset, and an X at or right of the last
            // takes the last one's, so nothing is extrapolated.
            if (points.Count == 1 || (points.Count > 1 && imageX <= points[0].XPosition)) offset += points[0].XOffset;
            else if (points.Count > 1 && imageX >= points[points.Count - 1].XPosition) offset += points[points.Count - 1].XOffset;
            else if (points.Count > 1)
            {
                // Here imageX lies strictly between the first and last X, so i is at least 0 and
                // i+1 names a point whose X is above imageX.
                int i = points.FindLastIndex(p => p.XPosition <= imageX);
                var a = points[i]; var b = points[i + 1];
                // Linear interpolation: with reference XOffset 2, points (100, 4) and (300, 8),
                // and imageX 200, this gives 4 + 4 * 100 / 200 = 6, for a total offset of 8.
                offset += b.XPosition == a.XPosition ? a.XOffset : a.XOffset + (b.XOffset - a.XOffset) * (imageX - a.XPosition) / (double)(b.XPosition - a.XPosition);
            }
            // Continuing the example, the result is 208.0; between points the offset can be
            // fractional, which is why the result is a double.
            return imageX + offset;
        }

        /// <summary> image Y corrected by the offset of the reference point </summary>
        public int CalculateYPosition(int imageY)
        {
            // Only the reference row corrects Y, and the other rows are not used here: a YOffset
            // of -3 turns 500 into 497.
            return SupportingPoints.Count == 0 ? imageY : imageY + SupportingPoints[0].YOffset;
        }
    }

    /// <summary> A printing cylinder: its length as entered and the offset found by the traversing camera </summary>
    public class nqCylinderSetting
    {
        public string Name { get; set; } = "";
        public double UserEnteredLength_mm { get; set; }
        public double LengthOffset_mm { get; set; }
        /// <summary>
        /// An entered length of 500 with offset -1.5 gives 498.5; the offset can lengthen or
        /// shorten the cylinder.
        /// </summary>
        public double RealLength_mm { get { return UserEnteredLength_mm + LengthOffset_mm; } }
    }

    public class nqCylinderSettings : List<nqCylinderSetting>
    {
        /// <summary>
        /// Returns a new list sorted by name with ordinal, case-ignoring comparison; the collection
        /// itself keeps its order.
        /// </summary>
        public List<nqCylinderSetting> ToSortedList() { return this.OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase).ToList(); }
        /// <summary>
        /// Exact, case-sensitive match that returns the first entry with that name, or null when
        /// none matches.
        /// </summary>
        public nqCylinderSetting ElementFromName(string name) { return this.FirstOrDefault(c => c.Name == name); }
    }
}
