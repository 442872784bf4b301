/*
 * Handles dragging of the lane dividers and boundaries, opens and tracks the main form's secondary
 * windows, and supplies hardware status for the hardware-info interface. A drag runs as press,
 * move, release. Mouse-down stores the cursor's offset from the dragged element in the shared
 * mouseDown and mouseDownPositionX fields, stops inspection and starts refreshTimer. Each
 * mouse-move clamps a new position and writes it into the lane data in GD.Settings, and mouse-up
 * clears the flag, stops the timer and redraws. Most secondary windows sit in a field that is
 * filled on first request and set back to null by their FormClosed handler. The hardware
 * properties read from mEyeThreadClassObject.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.Integration;

using TubeLog;
using TubeBase;
using TubeUtilities;
using TubeHardware;
using TubeForms;
using TubeControls;
using TubeResources;

using AuxiliaryFunctions;
using System.Collections.Concurrent;
using System.Linq;


namespace TubeScan
{
    public partial class TubeScanMain : Form, nqIHardwareInfo
    {
        #region panel_LaneButtonsExtended handling

        /// <summary>
        /// Moves the left outer boundary while the button is held, keeping it at least 44 px left
        /// of the first inner divider and leaving room for 44 px per lane before the right
        /// boundary.
        /// </summary>
        private void butLeftLaneBoundary_MouseMove(object sender, MouseEventArgs e)
        {
            if (mouseDown)
            {
                int currentRightBoundaryPos_px = GD.Settings.Lanes[1].left_pos;
                // Control.MousePosition is in screen coordinates; subtracting the offset stored at
                // mouse-down keeps the grab point under the cursor.
                int LeftBoundaryPosCandidate = Control.MousePosition.X - mouseDownPositionX;

                // Example: Lanes[1] at 300, right boundary 900, 4 lanes: min(300-44, 900-176) =
                // 256, so the boundary is clamped to 0..256.
                int MaxLeftBoundaryPos = Math.Min(currentRightBoundaryPos_px - 44, GD.Settings.RightLaneBoundary - GD.Settings.NumberOfLanes * 44);
                int LeftBoundaryPos = AuxMath.LimitValue<int>(LeftBoundaryPosCandidate, 0, MaxLeftBoundaryPos);
                GD.Settings.LeftLaneBoundary = LeftBoundaryPos;
                // Lanes[0] always mirrors the left boundary, so the first lane starts exactly at
                // it.
                GD.Settings.Lanes[0].left_pos = GD.Settings.LeftLaneBoundary;
                // In move mode (toggled by a double click) the dividers are fully re-initialised
                // from the new boundary; otherwise only their display is refreshed.
                if (ReInitLaneDividersMoveMode)
                    InitLaneDividers();
                else
                    RefreshLaneDividers();
            }
        }

        private void butLeftLaneBoundary_MouseUp(object sender, MouseEventArgs e)
        {
            HandleLaneControlsMouseUpEvent();
        }

        /// <summary>
        /// Starts a right-boundary drag, measuring the offset from the button's right edge rather
        /// than from the stored boundary value.
        /// </summary>
        private void butRightLaneBoundary_MouseDown(object sender, MouseEventArgs e)
        {
            mouseDown = true;
            mouseDownPositionX = Control.MousePosition.X - butRightLaneBoundary.Right;

            // Both boundary buttons are raised so that lane buttons stacked on them cannot cover
            // them during the drag.
            butLeftLaneBoundary.BringToFront();
            butRightLaneBoundary.BringToFront();
            // Inspection is stopped before any lane geometry changes.
            DeactivateInspection(false, false);

            // The timer redraws periodically during the drag; HandleLaneControlsMouseUpEvent stops
            // it.
            refreshTimer.Start();
        }

        private void butRightLaneBoundary_MouseMove(object sender, MouseEventArgs e)
        {
            if (mouseDown)
            {
                // Index NumberOfLanes-1 is the last inner divider; Lanes holds NumberOfLanes+1
                // entries, the last one belonging to the right boundary.
                int currentLeftBoundaryPos_px = GD.Settings.Lanes[GD.Settings.NumberOfLanes - 1].left_pos;
                int RightBoundaryPosCandidate = Control.MousePosition.X - mouseDownPositionX;

                // Mirror of the left-boundary rule. Example: last divider at 700, left boundary
                // 100, 4 lanes: max(744, 276) = 744, so the range is 744..1023.
                int MinRightBoundaryPos = Math.Max(currentLeftBoundaryPos_px + 44, GD.Settings.LeftLaneBoundary + GD.Settings.NumberOfLanes * 44);
                int RightBoundaryPos = AuxMath.LimitValue<int>(RightBoundaryPosCandidate, MinRightBoundaryPos, 1023);
                GD.Settings.RightLaneBoundary = RightBoundaryPos;
                // The closing entry is placed one GridX step inside the right boundary instead of
                // on it.
                GD.Settings.Lanes[GD.Settings.NumberOfLanes].left_pos = GD.Settings.RightLaneBoundary - GD.Settings.DefectInspectionSetting.GridX;
                if (ReInitLaneDividersMoveMode)
                    InitLaneDividers();
                else
                    RefreshLaneDividers();
            }
        }

        private void butRightLaneBoundary_MouseUp(object sender, MouseEventArgs e)
        {
            HandleLaneControlsMouseUpEvent();
        }


        /// <summary>
        /// Starts dragging an inner divider; the button's Tag is one more than the index of the
        /// Lanes entry it moves.
        /// </summary>
        private void LaneButton_MouseDown(object sender, MouseEventArgs e)
        {
            int tag = (int)((Button)sender).Tag;
            int ll = tag - 1;
            int ll_left = ll - 1;
            mouseDown = true;
            // Offset between the cursor and the divider's current position, used by
            // LaneButton_MouseMove to keep the grab point fixed.
            mouseDownPositionX = Control.MousePosition.X - GD.Settings.Lanes[ll].left_pos;

            butLeftLaneBoundary.BringToFront();
            butRightLaneBoundary.BringToFront();
            // The button of the lane to the left is raised as well; with Tag 1 this index would be
            // -1, so Tag values start above 1.
            laneButtons[ll_left].BringToFront();
            DeactivateInspection(false, false);

            refreshTimer.Start();
        }

        private void LaneButton_MouseMove(object sender, MouseEventArgs e)
        {
            if (mouseDown)
            {
                // Recomputes the indices from Tag because the same handler serves every lane
                // button.
                int tag = (int)((Button)sender).Tag;
                int ll = tag - 1;
                int ll_left = ll - 1;

                int ll_left_pos = GD.Settings.Lanes[ll_left].left_pos;
                int ll_right_pos = GD.Settings.Lanes[ll + 1].left_pos;

                // Each divider must keep at least 44 px from both neighbours. Example: neighbours
                // at 200 and 400 give the range 244..356.
                int ll_left_zav = ll_left_pos + 44;
                int ll_zav = ll_right_pos - 44;

                int mouse_pos = Control.MousePosition.X - mouseDownPositionX;

                // Unlike the boundary drags, this path never re-initialises the dividers, even in
                // move mode.
                int new_ll_pos = AuxMath.LimitValue<int>(mouse_pos, ll_left_zav, ll_zav);
                GD.Settings.Lanes[ll].left_pos = new_ll_pos;
                RefreshLaneDividers();
            }
        }

        private void LaneButton_MouseUp(object sender, MouseEventArgs e)
        {
            HandleLaneControlsMouseUpEvent();
        }

        /// <summary>
        /// A second click reloads the open window's contents instead of creating another one.
        /// </summary>
        private void button_VisualSettings_Click(object sender, EventArgs e)
        {
            // Открываем окно с настройками визуализации.
            if (visualSettingsWindow == null)
            {
                visualSettingsWindow = new nqVisualSettingsWindow();
                visualSettingsWindow.FormClosed += visualSettingsWindow_FormClosed;
                visualSettingsWindow.Show();
            }
            else
                visualSettingsWindow.Reload();

            visualSettingsWindow.BringToFront();
        }

        void visualSettingsWindow_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Unsubscribing and clearing the field lets the next click build a new window.
            visualSettingsWindow.FormClosed -= visualSettingsWindow_FormClosed;
            visualSettingsWindow = null;
        }

        /// <summary>
        /// The window is created once and shown on every click; its FormClosed handler leaves the
        /// field set, so the same instance stays referenced.
        /// </summary>
        private void button_InspectionSettings_Click(object sender, EventArgs e)
        {
            // Открываем окно с настройками инспекции.
            if (inspectionSettingsWindow == null)
            {
                inspectionSettingsWindow = new nqInspectionSettingsWindow();
                inspectionSettingsWindow.FormClosed += inspectionSettingsWindow_FormClosed;
            }
            inspectionSettingsWindow.Show();
            inspectionSettingsWindow.BringToFront();
        }

        void inspectionSettingsWindow_FormClosed(object sender, FormClosedEventArgs e)
        {
        }

        #region Simulation Menu

        /// <summary>
        /// Opens the jobs window once and forwards its JobUpdate notifications to
        /// jobsWindow_JobUpdate.
        /// </summary>
        void ShowSimulationMenu()
        {
            if (jobsWindow == null)
            {
                jobsWindow = new nqJobsWindow();
                jobsWindow.JobUpdate += jobsWindow_JobUpdate;
                jobsWindow.FormClosed += jobsWindow_FormClosed;
                jobsWindow.Show();
            }
            jobsWindow.BringToFront();
        }

        /// <summary>
        /// Select either loads the job through the normal path, recording its name first so
        /// OnLoadNewJob picks it up, or, when the simulation menu is enabled, loads it as a
        /// simulation job. Save stores the current job; other modes are ignored.
        /// </summary>
        private void jobsWindow_JobUpdate(nqJobUpdateMode aUpdateMode, string jobName)
        {
            switch (aUpdateMode)
            {
                case nqJobUpdateMode.Select:
                    if (!GD.StartParams.UseSimulationMenu)
                    {
                        GD.Production.CurrentlyLoadedJobName = jobName;
                        OnLoadNewJob();
                    }
                    else
                        LoadSimulationJob(jobName);
                    
                    break;
                case nqJobUpdateMode.Save:
                    SaveJob();
                    break;

                default:
                    break;
            }
        }

        #endregion
        
        private void button_Reports_Click(object sender, EventArgs e)
        {
            if (reportManagementWindow == null)
            {
                reportManagementWindow = new nqReportManagementWindow();
                reportManagementWindow.FormClosed += reportManagementWindow_FormClosed;
                reportManagementWindow.Show();
            }
            reportManagementWindow.BringToFront();
        }

        void reportManagementWindow_FormClosed(object sender, FormClosedEventArgs e)
        {
            reportManagementWindow.FormClosed -= reportManagementWindow_FormClosed;
            reportManagementWindow = null;
        }

        private void button_Jobs_Click(object sender, EventArgs e)
        {
            if (jobManagementWindow == null)
            {
                jobManagementWindow = new nqJobManagementWindow();
                jobManagementWindow.FormClosed += jobManagementWindow_FormClosed;
                jobManagementWindow.Show();
            }
            jobManagementWindow.BringToFront();
        }

        /// <summary>
        /// Handler for the load-finished event; the flag tells whether live view was running before
        /// the load.
        /// </summary>
        void OnLoadNewJobFinished(bool doRestartLiveView)
        {
            // Если была начата LiveView- то возвращаемся в этот режим
            if (doRestartLiveView)
                StartLiveView();
        }

        void jobManagementWindow_FormClosed(object sender, FormClosedEventArgs e)
        {
            jobManagementWindow.FormClosed -= jobManagementWindow_FormClosed;
            jobManagementWindow = null;
        }

        void jobsWindow_FormClosed(object sender, FormClosedEventArgs e)
        {
            jobsWindow.FormClosed -= jobsWindow_FormClosed;
            jobsWindow = null;
        }

        

        /// <summary>
        /// The control window exists only if TubeScanMain_Shown created it; after it is closed the
        /// field is null and this button does nothing.
        /// </summary>
        private void button_TraversingCamera_Click(object sender, EventArgs e)
        {
            if (traversingCameraControlWindow == null)
                return;

            // Removing before adding ensures repeated clicks never register the close handler more
            // than once.
            traversingCameraControlWindow.FormClosed -= traversingCameraControlWindow_FormClosed;
            traversingCameraControlWindow.FormClosed += traversingCameraControlWindow_FormClosed;
            traversingCameraControlWindow.Show();
            traversingCameraControlWindow.BringToFront();
        }

        void traversingCameraControlWindow_FormClosed(object sender, FormClosedEventArgs e)
        {
            traversingCameraControlWindow.FormClosed -= traversingCameraControlWindow_FormClosed;
            traversingCameraControlWindow = null;
        }

        /// <summary>
        /// Clears the WPF window reference once it closes so that TubeScanMain_Shown would create a
        /// new one.
        /// </summary>
        void traversingCameraWindowWPF_Closed(object sender, EventArgs e)
        {
            traversingCameraWindowWPF.Closed -= traversingCameraWindowWPF_Closed;
            traversingCameraWindowWPF = null;
        }

        /// <summary>
        /// Two clicks on either boundary button within 500 ms switch move mode on or off.
        /// </summary>
        private void butLeftLaneBoundary_Click(object sender, EventArgs e)
        {
            if (DoubleClickOccured())
                ToggleLaneDividersMoveMode();
        }

        private void butRightLaneBoundary_Click(object sender, EventArgs e)
        {
            if (DoubleClickOccured())
                ToggleLaneDividersMoveMode();
        }

        /// <summary>
        /// Move mode survives focus passing between the two boundary buttons and ends when focus
        /// goes anywhere else.
        /// </summary>
        private void butLeftLaneBoundary_Leave(object sender, EventArgs e)
        {
            if (!butRightLaneBoundary.Focused)
                DeactivateLaneDividersMoveMode();
        }

        private void butRightLaneBoundary_Leave(object sender, EventArgs e)
        {
            if (!butLeftLaneBoundary.Focused)
                DeactivateLaneDividersMoveMode();
        }

        /// <summary>
        /// Reports whether this click came within 500 ms of the previous lane-button click, using
        /// UTC to avoid local clock jumps.
        /// </summary>
        bool DoubleClickOccured()
        {
            DateTime now = DateTime.UtcNow;
            var boolt = (now - lastTimeOfLaneButtonClick) < new TimeSpan(0, 0, 0, 0, 500);
            // The timestamp updates on every call, so three quick clicks count as two double
            // clicks.
            lastTimeOfLaneButtonClick = now;
            return boolt;
        }

        void ToggleLaneDividersMoveMode()
        {
            ReInitLaneDividersMoveMode = !ReInitLaneDividersMoveMode;
            // Repainting the panel shows or removes the red move-mode frame.
            panel_LaneButtonsExtended.Refresh();
        }

        void DeactivateLaneDividersMoveMode()
        {
            ReInitLaneDividersMoveMode = false;
            panel_LaneButtonsExtended.Refresh();
        }


        private void panel_LaneButtons_Paint(object sender, PaintEventArgs e)
        {
            if (ReInitLaneDividersMoveMode)
            {
                // Two nested one-pixel rectangles make a two-pixel red frame; the -1 and -3 keep
                // it inside the client area.
                e.Graphics.DrawRectangle(Pens.Red, 0, 0, panel_LaneButtons.Width - 1, panel_LaneButtons.Height - 1);
                e.Graphics.DrawRectangle(Pens.Red, 1, 1, panel_LaneButtons.Width - 3, panel_LaneButtons.Height - 3);
            }
        }


        /// <summary>
        /// Redraws only when needsRefresh is set, then clears it, so several changes between ticks
        /// cost one redraw.
        /// </summary>
        private void refreshTimer_Tick(object sender, EventArgs e)
        {
            if (needsRefresh)
            {
                RefreshDefectCounters();
                panel_LaneButtonsExtended.Refresh();
                needsRefresh = false;
            }
        }


        /// <summary>
        /// Dragging the panel itself moves every divider and both boundaries together; the offset
        /// is relative to the left boundary.
        /// </summary>
        private void panel_LaneButtons_MouseDown(object sender, MouseEventArgs e)
        {
            mouseDown = true;
            mouseDownPositionX = Control.MousePosition.X - GD.Settings.LeftLaneBoundary;

            butRightLaneBoundary.BringToFront();
            butLeftLaneBoundary.BringToFront();
            DeactivateInspection(false, false);

            refreshTimer.Start();
        }


        private void panel_LaneButtons_MouseMove(object sender, MouseEventArgs e)
        {
            if (mouseDown)
            {
                // Because LeftLaneBoundary is updated on each move, this value is the displacement
                // since the previous move event, not since mouse-down.
                int x = Control.MousePosition.X - mouseDownPositionX - GD.Settings.LeftLaneBoundary;
                // The shift is clamped so the right boundary stays at or below 1023 and the left
                // boundary at or above 0. Example: boundaries 100 and 1000 allow shifts from -100
                // to 23.
                int mx_delevoi_draga_vpravo = 1023 - GD.Settings.RightLaneBoundary;
                int mx_delevoi_draga_vlevo = -GD.Settings.LeftLaneBoundary;
                int real_x = AuxMath.LimitValue<int>(x, mx_delevoi_draga_vlevo, mx_delevoi_draga_vpravo);
                GD.Settings.LeftLaneBoundary += real_x;

                // The loop includes index NumberOfLanes, the entry tied to the right boundary, so
                // all entries move together.
                for (int i = 0; i <= GD.Settings.NumberOfLanes; i++)
                    GD.Settings.Lanes[i].left_pos += real_x;

                GD.Settings.RightLaneBoundary += real_x;

                RefreshLaneDividers();
            }
        }


        private void panel_LaneButtons_MouseUp(object sender, MouseEventArgs e)
        {
            HandleLaneControlsMouseUpEvent();
        }

        /// <summary>
        /// Shared end of every drag: clears the flag, stops periodic redraws and does one final
        /// unconditional refresh.
        /// </summary>
        private void HandleLaneControlsMouseUpEvent()
        {
            mouseDown = false;
            refreshTimer.Stop();

            RefreshDefectCounters();
            panel_LaneButtonsExtended.Refresh();
        }
        #endregion panel_LaneButtonsExtended handling

        #region panel_RegistrationSampleZone handling

        private void panel_RegistrationSampleZone_LocationChanged(object sender, EventArgs e)
        {
            Place_panel_HistogramZone();
        }

        private void panel_RegistrationSampleZone_SizeChanged(object sender, EventArgs e)
        {
            Place_panel_HistogramZone();
        }

        /// <summary>
        /// Centres the histogram panel horizontally over the registration sample panel. Example:
        /// sample panel at 50, width 400, histogram width 200 gives 50 + 100 = 150; odd differences
        /// round toward zero.
        /// </summary>
        void Place_panel_HistogramZone()
        {
            panel_HistogramZone.Left = panel_RegistrationSampleZone.Left + (panel_RegistrationSampleZone.Width - panel_HistogramZone.Width) / 2;
            // The parent is repainted so the old position does not stay visible.
            panel_HistogramZone.Parent.Refresh();
        }

        #endregion panel_RegistrationSampleZone handling

        #region pictureBox_ReferenceImageOverlay

        private void pictureBox_ReferenceImageOverlay_Paint(object sender, PaintEventArgs e)
        {
            DrawLanesOnGraphics(e.Graphics);
        }

        #endregion pictureBox_ReferenceImageOverlay


        /// <summary>
        /// Redrawing the lane panel also repaints the reference image overlay so both show the same
        /// lanes.
        /// </summary>
        private void panel_LaneButtonsExtended_Paint(object sender, PaintEventArgs e)
        {
            DrawLanesOnGraphics(e.Graphics);
            pictureBox_ReferenceImageOverlay.Refresh();
        }


        /// <summary>
        /// Each tick alternates the live-view button image between none and the start image, making
        /// it blink.
        /// </summary>
        private void butLiveViewBlinkingTimer_Tick(object sender, EventArgs e)
        {
	        butLiveView.Image = (butLiveView.Image != null) ? (butLiveView.Image = null) :
                TubeScan.Properties.Resources.button_Start;
	        butLiveView.Refresh();
        }

        /// <summary>
        /// May be called from any thread; off the UI thread it queues itself with BeginInvoke
        /// without waiting, and the queued call then takes the else branch.
        /// </summary>
        private void AdvertisementSnapshotRecordingOn()
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new Action(() => { AdvertisementSnapshotRecordingOn(); }));
            }
            else
            {
                label_SnapshotRecording.Visible = true;
            }
        }

        void AdvertisementSnapshotRecordingOff()
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new Action(() => { AdvertisementSnapshotRecordingOff(); }));
            }
            else
            {
                label_SnapshotRecording.Visible = false;
            }
        }


        #region Camera Errors

        private void label_TraversingCameraErrors_Click(object sender, EventArgs e)
        {
            // Does nothing until the worker object has recorded errors for the traversing camera.
            if (mEyeThreadClassObject != null && mEyeThreadClassObject.CameraErrors != null && mEyeThreadClassObject.CameraErrors.TraversingCamera != null)
            {
                // Any open errors window is closed and replaced, so the new one shows the current
                // error data.
                if (traversingCameraErrors != null)
                {
                    traversingCameraErrors.Close();
                    traversingCameraErrors = null;
                }
                // I2C errors are passed only if the traversing camera object exists; otherwise
                // null is given.
                traversingCameraErrors = new nqCameraErrorsForm(mEyeThreadClassObject.CameraErrors.TraversingCamera, mEyeThreadClassObject.TraversingCamera != null ? mEyeThreadClassObject.TraversingCamera.I2CErrors : null);
                traversingCameraErrors.Text = "Traversing Camera Errors";
                traversingCameraErrors.FormClosed += traversingCameraErrors_FormClosed;
                traversingCameraErrors.Show();
            }
        }

        void traversingCameraErrors_FormClosed(object sender, FormClosedEventArgs e)
        {
            traversingCameraErrors = null;
        }

        private void label_StripeCamerasErrors_Click(object sender, EventArgs e)
        {
            // Same pattern as the traversing camera errors, using the stripe camera errors and the
            // master camera's I2C errors.
            if (mEyeThreadClassObject != null && mEyeThreadClassObject.CameraErrors != null && mEyeThreadClassObject.CameraErrors.StripeCameras != null)
            {
                if (stripeCameraErrors != null)
                {
                    stripeCameraErrors.Close();
                    stripeCameraErrors = null;
                }
                stripeCameraErrors = new nqCameraErrorsForm(mEyeThreadClassObject.CameraErrors.StripeCameras, mEyeThreadClassObject.MasterCamera != null ? mEyeThreadClassObject.MasterCamera.I2CErrors : null);
                stripeCameraErrors.Text = "Stripe Camera(s) Errors";
                stripeCameraErrors.FormClosed += stripeCameraErrors_FormClosed;
                stripeCameraErrors.Show();
            }
        }

        void stripeCameraErrors_FormClosed(object sender, FormClosedEventArgs e)
        {
            stripeCameraErrors = null;
        }
        #endregion Camera Errors

        
        /// <summary>
        /// The WPF window is created only once, but a new control window wrapping it is made each
        /// time this handler runs, provided a traversing camera is expected or its GUI is
        /// simulated.
        /// </summary>
        private void TubeScanMain_Shown(object sender, EventArgs e)
        {
            if (GD.SystemSettings.TraversingCameraExpected || GD.StartParams.TcGuiSimulation)
            {
                if (traversingCameraWindowWPF == null)
                {
                    traversingCameraWindowWPF = new TraversingCameraWindowWPF();
                    traversingCameraWindowWPF.Closed += traversingCameraWindowWPF_Closed;
                }
                traversingCameraControlWindow = new TraversingCameraControlWindow(traversingCameraWindowWPF, this);
            }
        }

        /// <summary>
        /// Removes the job-load subscriptions so the closed form no longer receives these system
        /// events.
        /// </summary>
        private void TubeScanMain_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Освобождаем разного рода системные событие, которые мы успели захватить
            GD.SystemProvider.LoadNewJobEvent -= OnLoadNewJob;
            GD.SystemProvider.LoadNewJobFinishedEvent -= OnLoadNewJobFinished;
        }

        /// <summary>
        /// Each tick redraws the measurement data.
        /// </summary>
        private void timerDistanceMonitoring_Tick(object sender, EventArgs e)
        {
            DrawMeasurementData();
        }

        #region nqIHardwareInfo

        /// <summary>
        /// The hardware-info members are explicit interface implementations that read live values
        /// from mEyeThreadClassObject; they are reachable only through the interface.
        /// </summary>
        ushort nqIHardwareInfo.CurrentSpecialModes
        {
            get { return mEyeThreadClassObject.CurrentSpecialModes; }
        }

        /// <summary>
        /// The conversion to millimetres is done by the worker object using the configured encoder
        /// resolution.
        /// </summary>
        double nqIHardwareInfo.CurrentDistanceBetweenImages_mm
        {
            get
            {
                return mEyeThreadClassObject.CurrentDistanceBetweenImages_mm(GD.SystemSettings.EncoderResolution_mm);
            }
        }

        double nqIHardwareInfo.CurrentCurrentTriggerOffset_mm
        {
            get
            {
                return mEyeThreadClassObject.CurrentCurrentTriggerOffset_mm(GD.SystemSettings.EncoderResolution_mm);
            }
        }

        ushort nqIHardwareInfo.CurrentDistanceBetweenImages_EncoderPulses
        {
            get
            {
                return mEyeThreadClassObject.CurrentDistanceBetweenImages_EncoderPulses;
            }
        }

        ushort nqIHardwareInfo.CurrentTriggerOffset_EncoderPulses
        {
            get
            {
                return mEyeThreadClassObject.CurrentTriggerOffset_EncoderPulses;
            }
        }

        bool nqIHardwareInfo.IsHardwareFullResolutionMode
        {
            get { return mEyeThreadClassObject.IsHardwareFullResolutionMode; }
        }
        #endregion

        /// <summary>
        /// Disposes the designer-created components container before the base form cleans up.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
