/*
 * Gathers settings and diagnostics on six tabs. Control-page changes are written straight into
 * GD.Settings and then raise an event so the owner can apply them, while the buttons only raise
 * events. Outside code fills the public timing boxes, and DiagnosisUpdateable and
 * FITimingUpdateable report whether those pages are showing. A user close only hides the window
 * and saves when SaveSettingsOnClose is set.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using TubeBase;
using TubeControls;
using TubeHardware;

namespace TubeForms
{
    /// <summary>
    /// Settings and diagnostics window: live-image modes, algorithm feeds, the average-image and thread buttons,
    /// the job and machine settings, the timing figures the main form writes, the hardware infos and the debug page.
    /// </summary>
    public class nqSettingsWindow : Form
    {
        private readonly nqIHardwareInfo hardwareInfo;
        /// <summary>
        /// Set while ReloadData assigns controls, so the change handlers neither write the loaded
        /// values back nor raise events.
        /// </summary>
        private bool reloading;
        /// <summary>
        /// Volatile so that reads from other threads see the latest value UpdateFlags wrote on the
        /// UI thread.
        /// </summary>
        private volatile bool diagnosisUpdateable;
        private volatile bool fiTimingUpdateable;

        private TabControl tabControl;
        private TabPage tabControlPage, tabSettings, tabSystemSettings, tabDiagnosis, tabFITiming, tabDebug;
        internal CheckBox chkLeftRightMirror, chkRotateLiveImage;
        internal NumericUpDown nudParallelFeeds;
        private PropertyGrid pgSettings, pgSystemSettings;
        internal TextBox tbxInfos;
        public Button butLiveAverageImage;

        /// <summary>
        /// Public so outside code can write the figures; each line holds one Row's min, average and
        /// max boxes, in that order.
        /// </summary>
        public TextBox tbxStripeTimeMin, textBox_stripeTimeAverage, tbxStripeTimeMax;
        public TextBox tbxGUIFrameTimeMin, textBox_GUIFrameTimeAverage, tbxGUIFrameTimeMax;
        public TextBox tbxHistogramTimeMin, textBox_histogramTimeAverage, tbxHistogramTimeMax;
        public TextBox textBox_registrationFineTuningTimeMin, textBox_registrationFineTuningTimeAverage, textBox_registrationFineTuningTimeMax;
        public TextBox textBox_InspectionMin, textBox_InspectionAverage, textBox_InspectionMax;
        public TextBox tbxThreadFrametimeMin, textBox_threadFrametimeAverage, tbxThreadFrametimeMax;
        public TextBox textBox_lineLagMin, textBox_lineLagAverage, textBox_lineLagMax;
        public TextBox tbxRegistrationX, tbxRegistrationY, textBox_RegistrationFineTuningX, textBox_RegistrationFineTuningY, textBox_FineRegistrationPrecision;
        public TextBox tbxFiMMSumTimeMin, tbxFiMMSumTimeAvg, tbxFiMMSumTimeMax;
        public TextBox tbxFiMMSplitTimeMin, tbxFiMMSplitTimeAvg, tbxFiMMSplitTimeMax;
        public TextBox tbxFiMMMinMaxTimeMin, tbxFiMMMinMaxTimeAvg, tbxFiMMMinMaxTimeMax;
        public TextBox tbxFiMMErodeTimeMin, tbxFiMMErodeTimeAvg, tbxFiMMErodeTimeMax;
        public TextBox tbxFiMMDilateTimeMin, tbxFiMMDilateTimeAvg, tbxFiMMDilateTimeMax;
        public TextBox tbxFiDDSumTimeMin, tbxFiDDSumTimeAvg, tbxFiDDSumTimeMax;
        public TextBox tbxFiDDCompareTimeMin, tbxFiDDCompareTimeAvg, tbxFiDDCompareTimeMax;
        public TextBox tbxFiDDMorphTimeMin, tbxFiDDMorphTimeAvg, tbxFiDDMorphTimeMax;
        public TextBox tbxFiDDLaneMaskTimeMin, tbxFiDDLaneMaskTimeAvg, tbxFiDDLaneMaskTimeMax;
        public TextBox tbxFiDDBlobFilterTimeMin, tbxFiDDBlobFilterTimeAvg, tbxFiDDBlobFilterTimeMax;
        public TextBox tbxFiDDErrorAssignTimeMin, tbxFiDDErrorAssignTimeAvg, tbxFiDDErrorAssignTimeMax;

        public nqUCDebug UCDebug;

        /// <summary>
        /// The change events fire after the new value is already stored in GD.Settings, so handlers
        /// read it from there; none of the events carry data.
        /// </summary>
        public event SenderHandler NumberOfParallelFeedsInAlgorithmsChanged;
        public event SenderHandler EventCatchLiveAverageImage;
        public event SenderHandler EventLiveAverageImage;
        public event SenderHandler EventChangeLeftRightMirrorMode;
        public event SenderHandler EventChangeLiveRotationMode;
        public event SenderHandler EventTerminateSystemThreads;

        public nqSettingsWindow(nqIHardwareInfo aHardwareInfo)
        {
            hardwareInfo = aHardwareInfo;
            InitializeComponent();
            // Loads the current values once so the controls do not show defaults before the first
            // outside ReloadData.
            ReloadData();
        }

        /// <summary>
        /// Read only by the FormClosing handler: when true, a user close also saves the settings.
        /// </summary>
        public bool SaveSettingsOnClose { get; set; }

        /// <summary>
        /// True while the diagnosis page is shown (read from the statistics threads).
        /// </summary>
        public bool DiagnosisUpdateable { get { return diagnosisUpdateable; } }

        public bool FITimingUpdateable { get { return fiTimingUpdateable; } }

        /// <summary>
        /// True only when the window is shown and not minimized; since a close only hides it, a
        /// closed window counts as false.
        /// </summary>
        public bool OnDesktop { get { return Visible && WindowState != FormWindowState.Minimized; } }

        #region public methods

        public void ReloadData()
        {
            ReloadData(true, true);
        }

        /// <summary>
        /// Either part can be refreshed alone: (false, true) points only the machine-settings grid
        /// at GD.SystemSettings and leaves the control page and the job grid as they are.
        /// </summary>
        public void ReloadData(bool aReloadSettings, bool aReloadSystemSettings)
        {
            reloading = true;
            if (aReloadSettings)
            {
                chkLeftRightMirror.Checked = GD.Settings.bLeftRightMirror;
                chkRotateLiveImage.Checked = GD.Settings.bRotateLiveImage;
                // Clamped into the spinner's 1..64 range because a Value outside Minimum..Maximum
                // would throw; a stored 0 shows as 1, and the reloading flag keeps GD.Settings
                // unchanged.
                nudParallelFeeds.Value = Math.Max(nudParallelFeeds.Minimum, Math.Min(nudParallelFeeds.Maximum, GD.Settings.NumberOfParallelFeedsInAlgorithms));
                pgSettings.SelectedObject = GD.Settings;
            }
            if (aReloadSystemSettings)
            {
                pgSystemSettings.SelectedObject = GD.SystemSettings;
            }
            reloading = false;
        }

        /// <summary>
        /// Hides the window without saving.
        /// </summary>
        public void ExternalClose()
        {
            // Unlike a user close, this never saves, whatever SaveSettingsOnClose says.
            Hide();
        }

        public void SelectDebugTab()
        {
            tabControl.SelectedTab = tabDebug;
        }

        public void UpdateInfos()
        {
            // Special modes print as four hex digits, so 5 shows as 0x0005; the distances use
            // three decimals.
            tbxInfos.Text = string.Format("Special modes: 0x{0:X4}\r\nDistance between images: {1:0.000} mm ({2} encoder pulses)\r\nTrigger offset: {3:0.000} mm ({4} encoder pulses)\r\nHardware resolution mode: {5}",
                hardwareInfo.CurrentSpecialModes, hardwareInfo.CurrentDistanceBetweenImages_mm, hardwareInfo.CurrentDistanceBetweenImages_EncoderPulses,
                hardwareInfo.CurrentCurrentTriggerOffset_mm, hardwareInfo.CurrentTriggerOffset_EncoderPulses, hardwareInfo.IsHardwareFullResolutionMode ? "full" : "half");
        }

        #endregion

        #region event handlers

        private void chkLeftRightMirror_CheckedChanged(object sender, EventArgs e)
        {
            // Skipped during ReloadData so that loading values does not raise the mirror event.
            if (reloading) return;
            GD.Settings.bLeftRightMirror = chkLeftRightMirror.Checked;
            EventChangeLeftRightMirrorMode?.Invoke();
        }

        private void chkRotateLiveImage_CheckedChanged(object sender, EventArgs e)
        {
            if (reloading) return;
            GD.Settings.bRotateLiveImage = chkRotateLiveImage.Checked;
            EventChangeLiveRotationMode?.Invoke();
        }

        private void nudParallelFeeds_ValueChanged(object sender, EventArgs e)
        {
            if (reloading) return;
            // DecimalPlaces stays at 0, so the value is whole and within 1..64, and the cast loses
            // nothing.
            GD.Settings.NumberOfParallelFeedsInAlgorithms = (int)nudParallelFeeds.Value;
            NumberOfParallelFeedsInAlgorithmsChanged?.Invoke();
        }

        private void butCatchLiveAverageImage_Click(object sender, EventArgs e)
        {
            EventCatchLiveAverageImage?.Invoke();
        }

        private void butLiveAverageImage_Click(object sender, EventArgs e)
        {
            EventLiveAverageImage?.Invoke();
        }

        private void butTerminateSystemThreads_Click(object sender, EventArgs e)
        {
            EventTerminateSystemThreads?.Invoke();
        }

        private void UpdateFlags(object sender, EventArgs e)
        {
            // Both flags need the window visible, so hiding it clears them even while a timing tab
            // stays selected; only one tab is selected at a time, so at most one flag is true.
            diagnosisUpdateable = Visible && tabControl.SelectedTab == tabDiagnosis;
            fiTimingUpdateable = Visible && tabControl.SelectedTab == tabFITiming;
        }

        private void nqSettingsWindow_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Closes for other reasons, such as the owner closing or a system shutdown, go
            // through; only a user close becomes Hide.
            if (e.CloseReason != CloseReason.UserClosing) return;
            e.Cancel = true;
            Hide();
            if (SaveSettingsOnClose)
            {
                GD.SaveSettings();
            }
        }

        #endregion

        private static void Row(TabPage aPage, int aRow, string aCaption, out TextBox aMin, out TextBox aAverage, out TextBox aMax)
        {
            // Rows are 26 pixels apart below the header, so row 3 lands at y = 40 + 78 = 118, with
            // the label 3 pixels lower to line up with the boxes.
            int y = 40 + aRow * 26;
            nqControlFactory.Label(aPage, aCaption, 10, y + 3, 220);
            aMin = nqControlFactory.TextBox(aPage, 240, y, 90);
            aAverage = nqControlFactory.TextBox(aPage, 340, y, 90);
            aMax = nqControlFactory.TextBox(aPage, 440, y, 90);
        }

        private static void Header(TabPage aPage)
        {
            nqControlFactory.Label(aPage, "Min", 240, 12, 90);
            nqControlFactory.Label(aPage, "Average", 340, 12, 90);
            nqControlFactory.Label(aPage, "Max", 440, 12, 90);
        }

        private void InitializeComponent()
        {
            Text = "Settings";
            ClientSize = new Size(720, 520);
            StartPosition = FormStartPosition.CenterScreen;
            tabControl = nqControlFactory.Place(this, new TabControl() { Dock = DockStyle.Fill }, 0, 0, 720, 520);
            tabControlPage = new TabPage("Control");
            tabSettings = new TabPage("Job settings");
            tabSystemSettings = new TabPage("Machine settings");
            tabDiagnosis = new TabPage("Diagnosis");
            tabFITiming = new TabPage("Fine inspection timing");
            tabDebug = new TabPage("Debug");
            tabControl.TabPages.AddRange(new[] { tabControlPage, tabSettings, tabSystemSettings, tabDiagnosis, tabFITiming, tabDebug });

            // control page
            chkLeftRightMirror = nqControlFactory.Place(this.tabControlPage, new CheckBox(), 10, 10, 300, 24, "Left/right mirror");
            chkLeftRightMirror.CheckedChanged += chkLeftRightMirror_CheckedChanged;
            chkRotateLiveImage = nqControlFactory.Place(this.tabControlPage, new CheckBox(), 10, 40, 300, 24, "Rotate live image by 180°");
            chkRotateLiveImage.CheckedChanged += chkRotateLiveImage_CheckedChanged;
            nqControlFactory.Label(tabControlPage, "Parallel feeds in algorithms", 10, 73, 200);
            nudParallelFeeds = nqControlFactory.Place(this.tabControlPage, new NumericUpDown() { Minimum = 1, Maximum = 64 }, 220, 70, 80, 24);
            nudParallelFeeds.ValueChanged += nudParallelFeeds_ValueChanged;
            nqControlFactory.Button(tabControlPage, "Catch Average Image", 10, 110, 220, 40, butCatchLiveAverageImage_Click);
            butLiveAverageImage = nqControlFactory.Button(tabControlPage, "Show Average Image", 240, 110, 220, 40, butLiveAverageImage_Click);
            nqControlFactory.Button(tabControlPage, "Terminate Threads", 470, 110, 220, 40, butTerminateSystemThreads_Click);
            tbxInfos = nqControlFactory.Place(this.tabControlPage, new TextBox() { Multiline = true, ReadOnly = true }, 10, 170, 680, 100);

            pgSettings = nqControlFactory.Place(tabSettings, new PropertyGrid() { Dock = DockStyle.Fill }, 0, 0, 700, 480);
            pgSystemSettings = nqControlFactory.Place(tabSystemSettings, new PropertyGrid() { Dock = DockStyle.Fill }, 0, 0, 700, 480);

            // diagnosis page
            Header(tabDiagnosis);
            Row(tabDiagnosis, 0, "Stripe time [ms]", out tbxStripeTimeMin, out textBox_stripeTimeAverage, out tbxStripeTimeMax);
            Row(tabDiagnosis, 1, "GUI frame time [ms]", out tbxGUIFrameTimeMin, out textBox_GUIFrameTimeAverage, out tbxGUIFrameTimeMax);
            Row(tabDiagnosis, 2, "Histogram time [ms]", out tbxHistogramTimeMin, out textBox_histogramTimeAverage, out tbxHistogramTimeMax);
            Row(tabDiagnosis, 3, "Registration fine tuning [ms]", out textBox_registrationFineTuningTimeMin, out textBox_registrationFineTuningTimeAverage, out textBox_registrationFineTuningTimeMax);
            Row(tabDiagnosis, 4, "Inspection time [ms]", out textBox_InspectionMin, out textBox_InspectionAverage, out textBox_InspectionMax);
            Row(tabDiagnosis, 5, "Thread frame time [ms]", out tbxThreadFrametimeMin, out textBox_threadFrametimeAverage, out tbxThreadFrametimeMax);
            Row(tabDiagnosis, 6, "Line lag [mm]", out textBox_lineLagMin, out textBox_lineLagAverage, out textBox_lineLagMax);
            nqControlFactory.Label(tabDiagnosis, "Registration X / Y", 10, 225, 220);
            tbxRegistrationX = nqControlFactory.TextBox(tabDiagnosis, 240, 222, 90);
            tbxRegistrationY = nqControlFactory.TextBox(tabDiagnosis, 340, 222, 90);
            nqControlFactory.Label(tabDiagnosis, "Fine tuning X / Y, precision", 10, 251, 220);
            textBox_RegistrationFineTuningX = nqControlFactory.TextBox(tabDiagnosis, 240, 248, 90);
            textBox_RegistrationFineTuningY = nqControlFactory.TextBox(tabDiagnosis, 340, 248, 90);
            textBox_FineRegistrationPrecision = nqControlFactory.TextBox(tabDiagnosis, 440, 248, 90);

            // fine inspection timing page
            Header(tabFITiming);
            Row(tabFITiming, 0, "Min/max: total [µs]", out tbxFiMMSumTimeMin, out tbxFiMMSumTimeAvg, out tbxFiMMSumTimeMax);
            Row(tabFITiming, 1, "Min/max: split [µs]", out tbxFiMMSplitTimeMin, out tbxFiMMSplitTimeAvg, out tbxFiMMSplitTimeMax);
            Row(tabFITiming, 2, "Min/max: min/max [µs]", out tbxFiMMMinMaxTimeMin, out tbxFiMMMinMaxTimeAvg, out tbxFiMMMinMaxTimeMax);
            Row(tabFITiming, 3, "Min/max: erode [µs]", out tbxFiMMErodeTimeMin, out tbxFiMMErodeTimeAvg, out tbxFiMMErodeTimeMax);
            Row(tabFITiming, 4, "Min/max: dilate [µs]", out tbxFiMMDilateTimeMin, out tbxFiMMDilateTimeAvg, out tbxFiMMDilateTimeMax);
            Row(tabFITiming, 5, "Defects: total [µs]", out tbxFiDDSumTimeMin, out tbxFiDDSumTimeAvg, out tbxFiDDSumTimeMax);
            Row(tabFITiming, 6, "Defects: compare [µs]", out tbxFiDDCompareTimeMin, out tbxFiDDCompareTimeAvg, out tbxFiDDCompareTimeMax);
            Row(tabFITiming, 7, "Defects: morphology [µs]", out tbxFiDDMorphTimeMin, out tbxFiDDMorphTimeAvg, out tbxFiDDMorphTimeMax);
            Row(tabFITiming, 8, "Defects: lane mask [µs]", out tbxFiDDLaneMaskTimeMin, out tbxFiDDLaneMaskTimeAvg, out tbxFiDDLaneMaskTimeMax);
            Row(tabFITiming, 9, "Defects: blob filter [µs]", out tbxFiDDBlobFilterTimeMin, out tbxFiDDBlobFilterTimeAvg, out tbxFiDDBlobFilterTimeMax);
            Row(tabFITiming, 10, "Defects: error assignment [µs]", out tbxFiDDErrorAssignTimeMin, out tbxFiDDErrorAssignTimeAvg, out tbxFiDDErrorAssignTimeMax);

            UCDebug = nqControlFactory.Place(tabDebug, new nqUCDebug() { Dock = DockStyle.Fill }, 0, 0, 700, 480);

            tabControl.SelectedIndexChanged += UpdateFlags;
            VisibleChanged += UpdateFlags;
            FormClosing += nqSettingsWindow_FormClosing;
        }
    }
}
