/*
 * Manages lane setup on the main inspection form across a sensor row that these methods limit to
 * pixels 0 to 1023. It toggles lanes on and off, spaces lane dividers evenly, places the divider
 * buttons and per-lane defect counters, and draws the lane lines. Lane state is shared through
 * GD.Settings.Lanes, which must hold at least 21 entries: entry i+1's left_pos is lane i's right
 * edge. InitLaneDividers sets those positions and then calls RefreshLaneDividers, which derives
 * widths and lays out the controls. Toggling a lane sets generateInspectionZones, and
 * RefreshLaneDividers sets needsRefresh while the mouse is down. Helpers build a neighbourhood
 * offset table and a default blob filter, and test whether a buffer overlaps the stripe correction
 * area.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Drawing;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Threading;
using System.Threading;
using System.Net.NetworkInformation;
using AuxiliaryFunctions;
using System.Windows.Interop;
using Native;
using TubeBase;
using TubeForms;
using TubeContracts;
using TubeControls;
using TubeRecorder;
using TubeResources;
using TubeSpeedAlgorithms;
using TubeSystem;
using TubeUtilities;
using TubeHardware;
using TubeTraverse;
using TubePDF;
using TubeWpfControls;

namespace TubeScan
{
    public partial class TubeScanMain : Form, nqIHardwareInfo
    {
        static long threadMinMaxCheck = 0;
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Panel pnlMainControl;
        internal System.Windows.Forms.Button butSetup;
        internal System.Windows.Forms.Button butTurnOff;
        internal System.Windows.Forms.Button button_InspectionSettings;

        private bool applyBlur3x3 = false;

        internal System.Windows.Forms.Button butLiveView;
        private System.Windows.Forms.Button butLeftLaneBoundary;
        private System.Windows.Forms.Button butRightLaneBoundary;
        internal System.Windows.Forms.Button butRepeatLengthUnitSelect;
        internal System.Windows.Forms.Button butSetRepeatLength;
        internal System.Windows.Forms.Label lblRepeatLength;
        internal System.Windows.Forms.Button button_TotalRepeats;

        internal System.Windows.Forms.Button butSetNoOfLanes;
        internal System.Windows.Forms.Label lblSetNoOfLanes;

        internal System.Windows.Forms.Button button_DefectiveRepeats;
        internal System.Windows.Forms.Label label_DefectiveRepeats;

        internal System.Windows.Forms.Label lblControl;

        internal System.Windows.Forms.Label label_TotalRepeats;
        internal System.Windows.Forms.Label lblCopyright;
        public System.Windows.Forms.PictureBox pictureBox_ReferenceImage;

        internal System.Windows.Forms.Button butReference;
        private System.Windows.Forms.Label lblCameraStatus;
        internal System.Windows.Forms.Button butImagesPerLane;
        internal System.Windows.Forms.Label lblImagesPerLane;
        private System.Windows.Forms.ListBox lbxImagesPerLane;
        private System.Windows.Forms.Label lblDefectsInQueue;
        private System.Windows.Forms.Label lblMachineStatus;
        private System.Windows.Forms.PictureBox pbxSyncLED;
        private System.Windows.Forms.Label lblSpeedValue;
        private System.Windows.Forms.Label lblSpeedText;

        internal System.Windows.Forms.Button button_VisualSettings;
        private System.Windows.Forms.Timer GuiUpdateTimer;
        private System.Windows.Forms.Timer refreshTimer;
        private System.Windows.Forms.Panel panel_LaneButtons;
        private System.Windows.Forms.Panel panel_LaneButtonsExtended;
        private System.Windows.Forms.Label label_AllStripeBuffersLocked;
        internal System.Windows.Forms.Button button_Jobs;
        private System.Windows.Forms.Panel panel_RepeatZone;
        private System.Windows.Forms.Panel panel_RegistrationSampleZone;
        private System.Windows.Forms.Panel panel_HistogramZone;
        private System.Windows.Forms.Label label_CurrentlyLoadedJobName;
        private TubeForms.nqShapeManager nqShapeManager1;
        internal System.Windows.Forms.Button button_Reports;

        private System.Windows.Forms.PictureBox pictureBox_ReferenceImageOverlay;
        private System.Windows.Forms.Button button_TraversingCamera;
        private System.Windows.Forms.Timer butLiveViewBlinkingTimer;
        internal System.Windows.Forms.Label label_CpuUsage;
        private System.Windows.Forms.Label label_Version;
        private System.Windows.Forms.Button button_Inspection;
        private System.Windows.Forms.Button button_SyncCorrection;
        private Button button_DynamicRollMapWindow;
        private Label label_StripeCamerasErrors;
        private Label label_TraversingCameraErrors;
        private bool veryFirstReferenceImageHasBeenTaken = false;

        private System.Windows.Forms.Button[] laneButtons;
        private TubeControls.nqIntButton[] defectCountButtons;
        /// <summary>
        /// Chooses the pen in DrawLanesOnGraphics: red while this is set, turquoise otherwise.
        /// </summary>
        private bool ReInitLaneDividersMoveMode;

        private bool clearDefectBuffers = false;
        private bool generateMinMaxImages = false;
        /// <summary>
        /// Set by DefectCountButton_Click when inspection is enabled and a lane really changed
        /// state, so the inspection zones can be rebuilt for the new set of active lanes.
        /// </summary>
        private bool generateInspectionZones = false;
        private bool canDoCalculationMinMaxImagesOrInspectionZones = false;
        private bool minMaxAndInspectionZonesBuffersReady = false;

        /// <summary>
        /// Volatile, so each read of the field sees the latest reference written, even when it was
        /// written on another thread.
        /// </summary>
        volatile private TubeWpfControls.nqWPFRollMapWindow dynamicRollMapWindow;

        /// <summary>
        /// Flips the enabled state of the lane whose counter was clicked, but never disables the
        /// last enabled lane. For example, with three lanes and only lane 1 enabled, a click on
        /// lane 1 ends as Nothing and changes nothing.
        /// </summary>
        private void DefectCountButton_Click(object sender, EventArgs e)
        {
            // The lane index is unboxed from the button's Tag, so each counter button must carry
            // its lane number as a boxed int, or this cast throws.
            int laneNo = (int)((Button)sender).Tag;
            DefectCountButtonClickAction defectCountButtonClickButton = DefectCountButtonClickAction.Nothing;

            // The action is chosen from the lane's current state: enabled lanes are deactivated
            // and disabled lanes are activated.
            if (GD.Settings.Lanes[laneNo].enabled)
            { defectCountButtonClickButton = DefectCountButtonClickAction.Deactivate; }
            else
            { defectCountButtonClickButton = DefectCountButtonClickAction.Activate; }

            if (defectCountButtonClickButton == DefectCountButtonClickAction.Deactivate)
            {
                // Counts enabled lanes among the first NumberOfLanes entries only; entries beyond
                // the configured lane count are ignored.
                int numberOfActiveLanes = 0;
                for (int index = 0; index < GD.Settings.NumberOfLanes; index++)
                {
                    if (GD.Settings.Lanes[index].enabled) numberOfActiveLanes++;
                }
                // Downgrades a deactivation to Nothing when it would leave zero active lanes.
                if (numberOfActiveLanes <= 1)
                { defectCountButtonClickButton = DefectCountButtonClickAction.Nothing; }
            }

            if (defectCountButtonClickButton != DefectCountButtonClickAction.Nothing)
            {
                if (defectCountButtonClickButton == DefectCountButtonClickAction.Deactivate)
                {
                    GD.Settings.Lanes[laneNo].enabled = false;
                    defectCountButtons[laneNo].Image = Properties.Resources.button_50x30red;
                    // A disabled lane's defect count is cleared and shown as "0". Re-enabling
                    // leaves the count as it is, so the lane resumes from zero.
                    GD.Settings.Lanes[laneNo].defect_count = 0;
                    defectCountButtons[laneNo].Text = "0";
                }
                else
                {
                    GD.Settings.Lanes[laneNo].enabled = true;
                    defectCountButtons[laneNo].Image = Properties.Resources.button_50x30;
                }
            }

            // Assigned rather than combined, so the flag ends false after a click that changed
            // nothing or while inspection is off.
            generateInspectionZones = GD.Production.InspectionEnabled && defectCountButtonClickButton != DefectCountButtonClickAction.Nothing;

            return;
        }

        private void InitLaneDividers()
        {
            // Needs at least 44 pixels per lane between the boundaries; otherwise the boundaries
            // fall back to the full range 0..1023. For example, 10 lanes need 440 pixels, so
            // boundaries 100..500 (400 pixels) are reset.
            if (GD.Settings.RightLaneBoundary - GD.Settings.LeftLaneBoundary < GD.Settings.NumberOfLanes * 44)
            {
                GD.Settings.LeftLaneBoundary = 0;
                GD.Settings.RightLaneBoundary = 1023;
            }

            // Spaces lanes evenly as a fraction. With 0..1023 and 10 lanes the step is 102.3, so
            // lane 3 starts at (int)(0 + 3 * 102.3) = 306. Truncation can make lanes differ by one
            // pixel.
            double DistanceBetweenLaneBoundaries = (double)(GD.Settings.RightLaneBoundary - GD.Settings.LeftLaneBoundary) / (double)GD.Settings.NumberOfLanes;

            for (int index = 0; index < GD.Settings.NumberOfLanes; index++)
                GD.Settings.Lanes[index].left_pos = (int)(GD.Settings.LeftLaneBoundary + index * DistanceBetweenLaneBoundaries);

            // underline positions initial at some place where they are unlikely dragged, e.g. left- and right lane boundaries
            GD.Settings.Lanes[GD.Settings.NumberOfLanes].left_pos = (int)(GD.Settings.RightLaneBoundary - GD.Settings.DefectInspectionSetting.GridX);
            // Entries after the end marker are parked at 1023, so lanes beyond the configured
            // count get zero width when RefreshLaneDividers subtracts neighbouring positions.
            for (int index = GD.Settings.NumberOfLanes + 1; index <= 20; index++)
            {
                GD.Settings.Lanes[index].left_pos = 1023;
            }

            // Widths and control positions are derived only in RefreshLaneDividers, so it must run
            // after any change to left_pos.
            RefreshLaneDividers();
        }

        private void RefreshLaneDividers()
        {

            // Raised before the widths below are recomputed, so a handler that reads width still
            // sees the values from the previous refresh.
            GD.Settings.RaiseLanePositionsChangedEvent();

            for (int index = 0; index < 20; index++)
            {
                // Each width is the next entry's left_pos minus this one. For example, 409 - 306 =
                // 103. Index 20 is read here, so Lanes needs 21 entries.
                GD.Settings.Lanes[index].width = GD.Settings.Lanes[index + 1].left_pos - GD.Settings.Lanes[index].left_pos;
            }
            // The last entry has no successor, so its width is fixed at zero.
            GD.Settings.Lanes[20].width = 0;

            // Centres the 44-pixel-high divider buttons vertically. For example, a panel 60 pixels
            // high gives (60 - 44) / 2 = 8.
            int ypos = (panel_LaneButtons.Height - 44) / 2;

            butLeftLaneBoundary.Location = new System.Drawing.Point(GD.Settings.LeftLaneBoundary, ypos);
            for (int index = 1; index < GD.Settings.NumberOfLanes; index++)
            {
                // N lanes have N - 1 inner dividers. The button for the divider at Lanes[index]
                // lives at laneButtons[index - 1] and is shifted left by 22 pixels, so it sits
                // over the boundary.
                laneButtons[index - 1].Location = new System.Drawing.Point(GD.Settings.Lanes[index].left_pos - 22, ypos);
                laneButtons[index - 1].Visible = true;
            }
            // Hides the divider buttons from NumberOfLanes - 1 up to index 18, so laneButtons must
            // hold at least 19 buttons.
            for (int index = GD.Settings.NumberOfLanes; index < 20; index++)
            {
                laneButtons[index - 1].Visible = false;
            }

            // Placed so the button's right edge lies on RightLaneBoundary. DrawLanesOnGraphics
            // draws the right line at that edge.
            butRightLaneBoundary.Location = new System.Drawing.Point(GD.Settings.RightLaneBoundary - butRightLaneBoundary.Width, ypos);

            // While the mouse is held (a drag), moving the counters and repainting the panel are
            // skipped and needsRefresh records that this work is still owed.
            if (mouseDown)
                needsRefresh = true;
            else
            {
                RefreshDefectCounters();
                panel_LaneButtonsExtended.Refresh();
            }
        }

        /// <summary>
        /// Centres each lane's counter between the lane's left edge and the next entry's left_pos.
        /// For example, edges 306 and 409 with a button 50 pixels wide give x = (306 + 409 - 50) /
        /// 2 = 332. Counters for unused lanes are hidden, so defectCountButtons needs 20 entries.
        /// </summary>
        private void RefreshDefectCounters()
        {
            for (int index = 0; index < GD.Settings.NumberOfLanes; index++)
            {
                defectCountButtons[index].Location = new System.Drawing.Point((GD.Settings.Lanes[index].left_pos + GD.Settings.Lanes[index + 1].left_pos - defectCountButtons[index].Width) / 2, DefectCounters_Location_Y);
                defectCountButtons[index].Visible = true;
                // The image follows the enabled flag with the same red and normal images that
                // DefectCountButton_Click uses, so both paths show a lane the same way.
                defectCountButtons[index].Image = GD.Settings.Lanes[index].enabled ? Properties.Resources.button_50x30 : Properties.Resources.button_50x30red;
            }
            for (int index = GD.Settings.NumberOfLanes; index < 20; index++)
            {
                defectCountButtons[index].Visible = false;
            }
        }

        /// <summary>
        /// Draws full-height lines over a fixed height of 900 pixels. The outer lines sit at the
        /// left button's left edge and the right button's right edge. Each inner line sits at the
        /// horizontal centre of its divider button, so the lines follow the buttons' current
        /// positions rather than the settings.
        /// </summary>
        private void DrawLanesOnGraphics(System.Drawing.Graphics eGraphics)
        {
            int Height = 900;
            Pen pen = ReInitLaneDividersMoveMode ? Pens.Red : Pens.Turquoise;

            // draw left and right boundaries
            eGraphics.DrawLine(pen, butLeftLaneBoundary.Left, 0, butLeftLaneBoundary.Left, Height);
            eGraphics.DrawLine(pen, butRightLaneBoundary.Right, 0, butRightLaneBoundary.Right, Height);
            for (int index = 1; index < GD.Settings.NumberOfLanes; index++)
            {
                int X = laneButtons[index - 1].Left + laneButtons[index - 1].Width / 2;
                eGraphics.DrawLine(pen, X, 0, X, Height);
            }
        }

        private DateTime lastTimeOfLaneButtonClick = DateTime.Now;

        private void butImagesPerLane_Click(object sender, EventArgs e)
        {
            // Shows the list with the current value written into its Text before it appears.
            lbxImagesPerLane.Text = GD.Settings.ImagesPerLane.ToString();
            lbxImagesPerLane.Visible = true;
        }

        private void lbxImagesPerLane_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The chosen item is converted to an int. Convert.ToInt32 returns 0 for a null object,
            // so a cleared selection would store 0.
            GD.Settings.ImagesPerLane = Convert.ToInt32(lbxImagesPerLane.SelectedItem);
            lbxImagesPerLane.Visible = false;
            // The button caption is updated from the stored setting, so it shows the value that
            // was actually saved.
            butImagesPerLane.Text = GD.Settings.ImagesPerLane.ToString();
        }

        /// <summary>
        /// Builds a two-row table of relative offsets for a (2*xDistance + 1) by (2*yDistance + 1)
        /// neighbourhood: row 0 holds x and row 1 holds y, ordered by y, then x. For (1,1) there
        /// are 9 columns: column 0 is (-1,-1), column 4 is the centre (0,0) and column 8 is (1,1).
        /// </summary>
        private static int[,] FillOffsets(int xDistance, int yDistance)
        {
            int[,] offsets = new int[2, (xDistance * 2 + 1) * (yDistance * 2 + 1)];

            int i = 0;
            for (int y = -yDistance; y <= yDistance; y++)
            {
                for (int x = -xDistance; x <= xDistance; x++)
                {
                    offsets[0, i] = x;
                    offsets[1, i] = y;
                    i++;
                }
            }

            return offsets;
        }

        #region initial definition of blob filter/settings
        /// <summary>
        /// create a blob filter with area and size constraints
        /// </summary>
        /// <returns>TubeSpeedAlgorithms.nqBlobFilter.</returns>
        private static nqBlobFilter CreateDefaultBlobFilter()
        {
            // The filter is sized to the full stripe width and the tallest camera repeat in lines.
            // Blobs smaller than 12 by 12 pixels are filtered out, and width and height are
            // checked separately because coupled filtering is off.
            nqBlobFilter f = new nqBlobFilter(GD.Settings.StripeWidthTotal, GD.Settings.MaxCameraRepeatHeight_lines, 1)
            {
                MinBlobWidth = 12,
                MinBlobHeight = 12,
                CoupledSizeFiltering = false,
                AreaSubFilterEnabled = true
            };

            // Copied after the object initializer has run, so the area sub-filter minimums follow
            // the 12 by 12 blob minimums set above. With a density of 100 percent, a qualifying
            // area must be completely filled.
            f.MinAreaWidth = f.MinBlobWidth;
            f.MinAreaHeight = f.MinBlobHeight;
            f.MinAreaDensityInPercent = 100;
            f.MinBlobExclusionWidth = 2;
            f.MinBlobExclusionHeight = 2;
            f.MinBlobSplashWidth = 3;
            f.MinBlobSplashHeight = 3;
            return f;
        }

        #endregion


        private int emergencyErrorCounter = 0;
        private const bool sendInspectionStateToI2C = true;
        private string lastMachineStatusText;
        private bool stripeCameraWasRunning;
        private Form JobLoadMessageForm;
        public bool ShouldShutdownSystem = false;



        private int lastDefaultView_GD_Production_RegistrationXY_RegX;
        private int lastDefaultView_firstLineToShow;
        private int lastDefaultView_heightToShow;

        private const int BarMaxHeight = 240;
        private const int BarBottom = 738;

        #region nqSettingsWindow dynamicRollMapWindow extraWindows

        private nqSettingsWindow settingsWindow = null;
        private StrobeWindowWPF strobeWindowWPF = null;
        private TraversingCameraControlWindow traversingCameraControlWindow = null;
        private TraversingCameraWindowWPF traversingCameraWindowWPF = null;
        private nqTotalCountWindow totalCountWindow = null;
        private nqDefectCountWindow defectCountWindow = null;
        private nqVisualSettingsWindow visualSettingsWindow = null;
        private nqInspectionSettingsWindow inspectionSettingsWindow = null;
        private nqJobsWindow jobsWindow = null;
        private nqReportManagementWindow reportManagementWindow = null;
        private nqJobManagementWindow jobManagementWindow = null;
        private nqDefectQueueWindow defectQueueWindow = null;

        #endregion

        uEyeThreadClass mEyeThreadClassObject;
        nqDataProcessingClass dataProcessingClassObject;
        nqThread dataProcessingThread;

        nqDynamicRollMapProcessingClass dynamicRollMapProcessingClassObject;

        nqSnapshotRecordingClass snapshotRecordingClassObject;


        private int currentTopLineAfterRegistration = -1;
        private int indexOfCurrentRepeatInLiveView;
        private int topLineToDisplayFrom;
        private bool showDefectBuffer;
        private int nextUsedLine = 0; 
        private int lastNextUsedLine;
        private long mCurrentTopLineOfSequence;
        /// <summary>
        /// Accumulated lines for interval of eg 100 milliseconds re. distance measurement
        /// </summary>
        private long accumulatedLines = 0;
        private long totalAccumulatedLines; // lines passing by during one job
        private long totalProcessedLines; // processed lines during one job
        private long totalRegistrationY = 0; // sum of all registration heights
        long lastEventTime_ticks = 0;

        bool createNewReferenceTemplateImages = false;
        bool showNewReference;

        private bool bCatchNextLiveAverageImage = false;
        int sequence_StripedBitmapRingBufferSnapshot_TopLine_Repeat = -1;
        int sequence_StripedBitmapRingBufferSnapshot_TopLine_LedCode = -1;
        int sequence_RowsInUse;
        bool useSequence;
        Native.ExclusiveNativeSnapshootBuffer lastDefaultView_stripedBitmapRingBufferSnapshot;
        int? lastRepeatNumberOfReferenceImageSinceLastProgramReset = null;

        long lastGuiFrameTime = 0;

        Bitmap referenceBitmap = null;
        int[,] mInspectionResults;
        bool ShowLiveAverageImage = false;

        /// <summary>
        /// Read by RefreshLaneDividers to defer the costly counter layout and repaint while a
        /// divider is being dragged.
        /// </summary>
        private bool mouseDown = false;
        private int mouseDownPositionX;
        private int mouseDownPositionY;
        public int mEmergencySaveImages = 0;
        bool takeNewReference = false;



        bool IsLedCodeWithinLinesRecentlyFound = false;
        private TubeForms.nqLedStartupCalibrationWindow LedStartupCalibrationWindow = null;



        #region private fields

        private bool shouldOnlyClose = false;
        private bool emergencyErrorDuringStripeCorrection = false;

        private bool monitorSpeedStrobeOption = false;

        private const double speedBelowSpeedStrobeThreshold = 291.5;
        private const double speedAboveZeroSpeedThreshold = 10; // we need clear values for speed above zero for disabling strobe because in some situations (not precisely determined) we get around 300 strobe flashes
        private const double fractionMeasurementsAboveSpeedStrobeThreshold = 0.10; // we have to go above threshold before strobing resumes, based on empirical results.

        private long accumulatedSpeedMesurementIntervalInTicks = 0;
        private long lastLongSpeedMesurementSnapshotTicks;

        // To prevent strobe flickering cause of low speed these variables are used
        // to keep track of the speed below and above strobe threshold.
        private long measurementsBelowSpeedStrobeThreshold = 0; // amount of measurements below speedStrobeThreshold.
        private long measurementsAboveSpeedStrobeThreshold = 0; // amount of measurements above speedStrobeThreshold.
        private bool isInShowShowSpeedStrobeRequired = false;

        #endregion




        #region public machine control functions

        private int incrementRollNumberAfterCreatePdf = 0;
        private nqCreateReportWindow createReportWindow = null;
        private nqSelectOperatorWindow selectOperatorWindow = null;
        private nqCameraErrorsForm traversingCameraErrors;
        private nqCameraErrorsForm stripeCameraErrors;
        /// <summary>
        /// Set by RefreshLaneDividers when it skipped the counter layout and repaint because the
        /// mouse was down.
        /// </summary>
        private bool needsRefresh = false;

        #endregion public machine control functions
        /// <summary>
        /// Returns true when the lines held in the snapshot, from processedLines to processedLines
        /// + RowsInUse, overlap the correction area shifted by the registration offset. A start of
        /// zero or less disables the area, and the result is then false.
        /// </summary>
        private bool IsInStripeCorrectionArea(
                             long processedLines,
                             Native.ExclusiveNativeSnapshootBuffer stripedBitmapRingBufferSnapshot,
                             long aStripeCorrectionAreaStart,
                             long aStripeCorrectionAreaEnd,
                             int aRegY
                             )
        {
            long aRowCount = stripedBitmapRingBufferSnapshot.RowsInUse;

            // Starts as "outside"; when the area is disabled this value is kept, so the negation
            // below returns false.
            bool result = true;

            if (aStripeCorrectionAreaStart > 0)
            {
                // Both ends are shifted by the vertical registration, so the area follows where
                // the repeat actually lies in the line count.
                aStripeCorrectionAreaStart += aRegY;
                aStripeCorrectionAreaEnd += aRegY;

                // Outside means the buffer ends before the area or starts after it. For example,
                // with processedLines 1000, 200 rows, area 1100..1500 and regY 50, the area
                // becomes 1150..1550. Neither test holds, so the method returns true. With
                // processedLines 900 the buffer ends at 1100, before 1150, so the method returns
                // false.
                result = processedLines + aRowCount < aStripeCorrectionAreaStart
                        || processedLines > aStripeCorrectionAreaEnd;
            }
            return !result;
        }

        private Label label_TriggersSinceLastMachineStopCounter;
        private Label label_SnapshotRecording;
        private Label label_AllTraversingBuffersLocked;
        private TubeControls.nqGradientFillLevel gfl_StripedRingBuffer;
        private System.Windows.Forms.Timer timerDistanceMonitoring;
    }
}
