/*
 * Opens the TubeScan windows and dialogs and drives them through their public controls, checking
 * events, text and the shared GD settings they change. AnswerDialog uses a Windows Forms timer,
 * which ticks on the UI thread while a modal dialog pumps messages. It finds the dialog by type
 * and clicks its buttons by text, so a blocking Get…FromKeyboard call can return. The class is in
 * the "GD" collection because the settings window writes to the static GD settings. The last test
 * runs the native recolour routines in place on a pinned array.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Resources;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using TubeBase;
using TubeControls;
using TubeForms;
using TubeHardware;
using TubeSystem;
using Xunit;

namespace Tests
{
    [Collection("GD")]
    public class WindowsTests
    {
        #region helpers

        /// <summary>
        /// A fixed stub whose image distance of 12.5 mm and 100 pulses appear in the info text
        /// checked by the settings test.
        /// </summary>
        private class HardwareInfo : nqIHardwareInfo
        {
            public ushort CurrentSpecialModes { get { return 0x12; } }
            public double CurrentDistanceBetweenImages_mm { get { return 12.5; } }
            public double CurrentCurrentTriggerOffset_mm { get { return 1.25; } }
            public ushort CurrentDistanceBetweenImages_EncoderPulses { get { return 100; } }
            public ushort CurrentTriggerOffset_EncoderPulses { get { return 10; } }
            public bool IsHardwareFullResolutionMode { get { return true; } }
        }

        /// <summary>
        /// Runs a dialog entry and, while it is open, clicks the given buttons of the open dialog of type T.
        /// </summary>
        private static TResult AnswerDialog<T, TResult>(Func<TResult> aOpenDialog, params string[] aButtonTexts) where T : Form
        {
            // A Windows Forms timer is used because its Tick runs through the message loop that
            // the modal dialog pumps. That way the clicks happen on the UI thread while
            // aOpenDialog blocks.
            var timer = new Timer() { Interval = 100 };
            timer.Tick += (sender, e) =>
            {
                T dialog = Application.OpenForms.OfType<T>().FirstOrDefault();
                // The dialog may not be created or shown yet. In that case the timer simply tries
                // again on the next tick.
                if (dialog == null || !dialog.Visible) return;
                // Stopping first ensures the button sequence is clicked only once, even if
                // clicking pumps messages.
                timer.Stop();
                foreach (string text in aButtonTexts)
                {
                    // Buttons are matched by exact Text, and only among the dialog's direct child
                    // controls.
                    dialog.Controls.OfType<Button>().First(b => b.Text == text).PerformClick();
                }
            };
            timer.Start();
            try
            {
                return aOpenDialog();
            }
            finally
            {
                // Disposed even when the dialog call throws, so the timer cannot tick into a later
                // test.
                timer.Dispose();
            }
        }

        #endregion

        [Fact]
        public void EachWindowOpensAndShowsItsControls()
        {
            var errors = new tsCameraErrors();
            // This count must show up in the camera errors form text checked at the end.
            errors.StripeCameras.IS_TIMED_OUT_Errors = 7;
            var windows = new Form[]
            {
                new nqSettingsWindow(new HardwareInfo()), new nqInspectionSettingsWindow(), new nqVisualSettingsWindow(), new nqDefectQueueWindow(),
                new nqTotalCountWindow(), new nqDefectCountWindow(), new nqCameraErrorsForm(errors.StripeCameras, new tsI2CErrors()),
                new nqLedStartupCalibrationWindow(), new nqJobsWindow(Path.GetTempPath()), new nqJobManagementWindow(), new nqReportManagementWindow(),
                new nqCreateReportWindow(3, "Job", 1), new nqSelectOperatorWindow(), new nqPdfViewerControlWindow("report.pdf"),
                new nqSelectCylinderWindow(), new nqTraverseImageAdjust(), new nqNumKeyboard("1", true, true, null), new nqTextKeyboard(null)
            };
            foreach (Form window in windows)
            {
                window.Show();
                // Processes pending messages so load and layout run before Visible and Controls
                // are checked.
                Application.DoEvents();
                // The type name serves as the failure message, so a failing window is named.
                Assert.True(window.Visible && window.Controls.Count > 0, window.GetType().Name);
                window.Dispose();
            }
            // Index 6 in the array is the camera errors form.
            Assert.Contains("IS_TIMED_OUT_Errors: 7", ((nqCameraErrorsForm)windows[6]).tbxErrors.Text);
        }

        [Fact]
        public void DefectQueueCountsTheLinesFromTheNewestCameraPosition()
        {
            using (var queue = new nqDefectQueueWindow())
            {
                queue.ShowQueue(1000);
                // With 1500 as the newest camera position and 1200 as the defect's, the entry
                // reads 1500 − 1200 = 300 lines.
                queue.ReachedSignal(1500, 1200, 0, 1, 2, 0.5);
                Application.DoEvents();
                Assert.StartsWith("Defect 300 lines ago", queue.lbxQueue.GetItemText(queue.lbxQueue.Items[0]));
            }
        }

        [Fact]
        public void SettingsWindowRaisesItsEventsAndShowsTheHardwareInfos()
        {
            using (var window = new nqSettingsWindow(new HardwareInfo()))
            {
                window.Show();
                var raised = new List<string>();
                // Handlers are attached after Show, so only the actions below are recorded.
                window.EventLiveAverageImage += () => raised.Add("average");
                window.EventChangeLeftRightMirrorMode += () => raised.Add("mirror");
                window.NumberOfParallelFeedsInAlgorithmsChanged += () => raised.Add("feeds");
                // The originals are saved so the shared GD settings can be restored at the end.
                bool mirror = GD.Settings.bLeftRightMirror;
                int feeds = GD.Settings.NumberOfParallelFeedsInAlgorithms;

                window.butLiveAverageImage.PerformClick();
                window.chkLeftRightMirror.Checked = !mirror;
                // Toggles between 1 and 2 so the value always changes and the event fires.
                window.nudParallelFeeds.Value = window.nudParallelFeeds.Value == 1 ? 2 : 1;
                // ReloadData and UpdateInfos run after the changes. The checks below expect the
                // changed mirror setting to remain afterwards.
                window.ReloadData();
                window.UpdateInfos();

                // The events must arrive once each, in the order the controls were changed.
                Assert.Equal(new[] { "average", "mirror", "feeds" }, raised);
                Assert.Equal(!mirror, GD.Settings.bLeftRightMirror);
                Assert.Contains("12.500 mm (100 encoder pulses)", window.tbxInfos.Text);
                // Restores the shared settings for the other tests in the collection.
                window.chkLeftRightMirror.Checked = mirror;
                window.nudParallelFeeds.Value = feeds;
            }
        }

        [Fact]
        public void NumericKeyboardParsesWithinItsLimits()
        {
            using (var keyboard = new nqNumKeyboard("42", false, false, null))
            {
                // With both flags false, "-" and "." are not accepted. The first accepted key
                // replaces the start value "42", leaving "7".
                foreach (char key in "-.7") keyboard.PressKey(key);
                Assert.Equal("7", keyboard.tbxValue.Text);
                // Thirteen digits are pressed, but the text stops at MaxDigits. The capped value
                // is not expected to parse as an int.
                foreach (char key in "1234567890123") keyboard.PressKey(key);
                Assert.Equal(nqNumKeyboard.MaxDigits, keyboard.tbxValue.Text.Length);
                Assert.Null(nqNumKeyboard.ParseInt(keyboard.tbxValue.Text));
                // 'C' is pressed, and the remaining text does not parse as an int either.
                keyboard.PressKey('C');
                Assert.Null(nqNumKeyboard.ParseInt(keyboard.tbxValue.Text));
            }
            using (var keyboard = new nqNumKeyboard("-1", true, true, null))
            {
                // The backspaces remove the start text, a second "." is ignored, and the trailing
                // "-" gives the sign, for -0.52 in total.
                foreach (char key in "-\b\b.5.2-") keyboard.PressKey(key);
                Assert.Equal("-0.52", keyboard.tbxValue.Text);
                Assert.Equal(-0.52, nqNumKeyboard.ParseDouble(keyboard.tbxValue.Text));
            }
            // A lone minus is not a number, so parsing returns null.
            Assert.Null(nqNumKeyboard.ParseDouble("-"));
        }

        [Fact]
        public void KeyboardsReturnWhatIsTypedAndNullOnCancel()
        {
            // The typed "1" replaces the start value "3", and "-" after the digits makes the
            // result −15.
            Assert.Equal(-15, AnswerDialog<nqNumKeyboard, int?>(() => nqNumKeyboard.GetIntFromNumericalKeyboard("3", true), "1", "5", "-", "OK"));
            // Cancel returns null instead of the typed value.
            Assert.Null(AnswerDialog<nqNumKeyboard, int?>(() => nqNumKeyboard.GetIntFromNumericalKeyboard(), "1", "Cancel"));
            Assert.Equal(2.5, AnswerDialog<nqNumKeyboard, double?>(() => nqNumKeyboard.GetDoubleFromNumericalKeyboard(), "2", ".", "5", "OK"));
            Assert.Equal("AB1", AnswerDialog<nqTextKeyboard, string>(() => nqTextKeyboard.GetStringFromTextKeyboard(null, "Code"), "A", "B", "1", "OK"));
            Assert.Null(AnswerDialog<nqTextKeyboard, string>(() => nqTextKeyboard.GetStringFromTextKeyboard(null, null), "A", "Cancel"));
        }

        [Fact]
        public void JobsWindowSelectsAndSavesJobsByName()
        {
            string directory = Path.Combine(Path.GetTempPath(), "jobs" + Guid.NewGuid().ToString("N"));
            // Beta is created before Alpha, yet the list is expected in name order.
            Directory.CreateDirectory(Path.Combine(directory, "Beta"));
            Directory.CreateDirectory(Path.Combine(directory, "Alpha"));
            try
            {
                using (var window = new nqJobsWindow(directory))
                {
                    window.Show();
                    var updates = new List<string>();
                    window.JobUpdate += (mode, name) => updates.Add(mode + ":" + name);
                    Assert.Equal(new[] { "Alpha", "Beta" }, window.lbxJobs.Items.Cast<string>().ToArray());

                    // No job is selected yet, so this click raises no JobUpdate.
                    window.butSelect.PerformClick();
                    window.lbxJobs.SelectedIndex = 1;
                    window.butSelect.PerformClick();
                    // Gamma is created on disk after the window opened. After Save the list is
                    // expected to show all 3 folders.
                    Directory.CreateDirectory(Path.Combine(directory, "Gamma"));
                    window.butSave.PerformClick();

                    Assert.Equal(new[] { "Select:Beta", "Save:Beta" }, updates);
                    Assert.Equal(3, window.lbxJobs.Items.Count);
                }
            }
            finally
            {
                // Deletes the temp jobs folder even when an assertion fails.
                Directory.Delete(directory, true);
            }
        }

        [Fact]
        public void ShapeManagerRoundTripsAShapeList()
        {
            using (var container = new Panel() { Size = new Size(400, 300) })
            using (var manager = new nqShapeManager() { ContainerControl = container })
            {
                var polygon = new nqShapePolygon() { Location = new Point(50, 60), Size = new Size(40, 30) };
                polygon.PolygonPoints.AddRange(new[] { new Point(50, 60), new Point(90, 60), new Point(70, 90) });
                // A plain nqShape comes back as a Rectangle. The polygon keeps its points.
                var shapes = new List<nqShape>() { new nqShape() { Location = new Point(10, 20), Size = new Size(30, 40) }, polygon };

                manager.FromShapeList(shapes);
                List<nqShape> result = manager.ToShapeList();
                // Changing the returned list must not affect the original polygon, as the checks
                // on polygon below require.
                result[1].Location = new Point(0, 0);
                ((nqShapePolygon)result[1]).PolygonPoints[0] = new Point(1, 1);
                // A null list clears the manager and removes its controls from the container.
                manager.FromShapeList(null);

                Assert.Equal(new[] { nqShapeType.Rectangle, nqShapeType.Polygon }, result.Select(s => s.ShapeType).ToArray());
                Assert.Equal(new Rectangle(10, 20, 30, 40), new Rectangle(result[0].Location, result[0].Size));
                Assert.Equal(new Size(40, 30), result[1].Size);
                Assert.Equal(new Point(90, 60), ((nqShapePolygon)result[1]).PolygonPoints[1]);
                Assert.Equal(new Point(50, 60), polygon.Location);
                Assert.Equal(new Point(50, 60), polygon.PolygonPoints[0]);
                Assert.Empty(manager.ToShapeList());
                Assert.Empty(container.Controls);
            }
        }

        [Fact]
        public void DesignerResourcesLoadWithTypedValues()
        {
            var assembly = typeof(nqShapeManager).Assembly;
            var main = new ResourceManager("TubeScan.TubeScanMain", assembly);
            var traversing = new ResourceManager("TubeScan.TraversingCameraControlWindow", assembly);

            Assert.Equal(new Size(1024, 768), main.GetObject("$this.ClientSize"));
            // The list items are stored under "Items", "Items1", "Items2" and "Items3" and hold
            // the strings 1 to 4.
            Assert.Equal(new[] { 1, 2, 3, 4 }, new[] { "", "1", "2", "3" }.Select(i => Convert.ToInt32(main.GetString("lbxImagesPerLane.Items" + i))));
            Assert.IsType<Size>(traversing.GetObject("panel_WindowLocationSelection.Size"));
            Assert.Equal(false, traversing.GetObject("panelServiceMode.Visible"));
            // the licence-gated controls start hidden: only SystemProvider_LicenseInterfaceInstalledEvent shows them
            foreach (string name in new[] { "label_TotalRepeats", "button_TotalRepeats", "button_SyncCorrection", "butLiveView", "butReference", "button_VisualSettings",
                "button_InspectionSettings", "button_TraversingCamera", "button_Jobs", "button_Reports", "lblImagesPerLane", "butImagesPerLane", "lblSetNoOfLanes",
                "butSetNoOfLanes", "lblDefectsInQueue", "button_Inspection", "label_DefectiveRepeats", "button_DefectiveRepeats", "panel_LaneButtons", "panel_LaneButtonsExtended" })
                Assert.True(false.Equals(main.GetObject(name + ".Visible")), name);
        }

        [Fact]
        public void DefectImageIsRecolouredAndTransparentWhereBlack()
        {
            // The pixels are opaque black, an opaque colour, fully transparent black, and red with
            // zero alpha.
            uint[] pixels = { 0xFF000000, 0xFF123456, 0x00000000, 0x00FF0000 };
            // Pinned so the native routines get a fixed address. Source and destination are the
            // same pointer, so the work is done in place.
            GCHandle handle = GCHandle.Alloc(pixels, GCHandleType.Pinned);
            try
            {
                IntPtr p = handle.AddrOfPinnedObject();
                // Width and height are 2×2, covering the four pixels.
                TubeSpeedBaseAlgorithms.nqBaseAlgorithms.MultiColorToSpecificColor(p, p, 2, 2, 0x0000FF00);
                TubeSpeedBaseAlgorithms.nqBaseAlgorithms.SetAlphaWhereColor(p, p, 2, 2);
            }
            finally
            {
                handle.Free();
            }
            // Pixels with RGB black become 0. Every other pixel becomes opaque green whatever its
            // alpha, so 0x00FF0000 ends as 0xFF00FF00.
            Assert.Equal(new uint[] { 0, 0xFF00FF00, 0, 0xFF00FF00 }, pixels);
        }
    }
}
