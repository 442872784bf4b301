/*
 * Shows inspection timing and line-backlog statistics on the main form, loads and saves jobs,
 * loads simulation jobs, builds and loads the form, and handles shutdown. Statistic events may
 * arrive on worker threads; each handler re-invokes itself on the UI thread before touching
 * controls, and the two backlog handlers share showDataOverrunMessage for their logging. Loading a
 * job and closing the form follow the same pattern: a factory thread stops the system threads, its
 * continuation posts back to the UI SynchronizationContext captured before the thread started, and
 * the UI-side method finishes the work. Closing runs twice: the first FormClosing is cancelled,
 * and the second passes once shouldOnlyClose is set.
 */
namespace TubeScan
{
    using System;
    using System.Diagnostics;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.Drawing.Printing;
    using System.IO;
    using System.Security.Permissions;
    using System.Threading;
    using System.Windows.Forms;
    using System.Windows.Forms.Integration;
    using TubeAlgorithms;
    using TubeBase;
    using TubeControls;
    using TubeForms;
    using TubeHardware;
    using TubeLog;
    using TubeResources;
    using TubeSystem;

    public partial class TubeScanMain : Form, nqIHardwareInfo
    {
        nqFastNcc64x64 fastNcc64x64 = new nqFastNcc64x64();

        int[,] mNCCoffsetsXY = FillOffsets(4, 4);

        private bool compareMinMaxLiveToRef = true;
        private bool compareMinMaxRefToLive = true;
        private bool combinedAnalyze = true;

        // ------------------------------------------ inspection
        nqFineInspection fineInspection = new nqFineInspection();

        nqFineInspection.TimeProfileCreateMinMax profileMM = new nqFineInspection.TimeProfileCreateMinMax();
        nqFineInspection.TimeProfileDefectDetect profileDD = new nqFineInspection.TimeProfileDefectDetect();
        nqDistanceMonitoring distanceMonitoring = new nqDistanceMonitoring();

        /// <summary>
        /// Fills the settings window's timing boxes only while FITimingUpdateable is set; the check
        /// comes before the UI-thread hop, so no invoke is queued when updates are off. Indices 0
        /// to 4 belong to min-max creation and 5 to 10 to defect detection, with 0 and 5 holding
        /// each group's sum, so the array needs at least 11 entries.
        /// </summary>
        private void _inv_StatisticFI_fiCollectedStatisticEvent(StatisticEntry[] entries)
        {
            if (settingsWindow.FITimingUpdateable)
            {
                // The text boxes belong to the UI thread, so the call is re-run there with the
                // same entries and this pass returns.
                if (this.InvokeRequired) { this.MethInvoke(() => this._inv_StatisticFI_fiCollectedStatisticEvent(entries)); return; }
                FillTextBoxesWithStatisticEntry(entries[1], settingsWindow.tbxFiMMSplitTimeMin, settingsWindow.tbxFiMMSplitTimeAvg, settingsWindow.tbxFiMMSplitTimeMax);
                FillTextBoxesWithStatisticEntry(entries[2], settingsWindow.tbxFiMMMinMaxTimeMin, settingsWindow.tbxFiMMMinMaxTimeAvg, settingsWindow.tbxFiMMMinMaxTimeMax);
                FillTextBoxesWithStatisticEntry(entries[3], settingsWindow.tbxFiMMErodeTimeMin, settingsWindow.tbxFiMMErodeTimeAvg, settingsWindow.tbxFiMMErodeTimeMax);
                FillTextBoxesWithStatisticEntry(entries[4], settingsWindow.tbxFiMMDilateTimeMin, settingsWindow.tbxFiMMDilateTimeAvg, settingsWindow.tbxFiMMDilateTimeMax);
                FillTextBoxesWithStatisticEntry(entries[0], settingsWindow.tbxFiMMSumTimeMin, settingsWindow.tbxFiMMSumTimeAvg, settingsWindow.tbxFiMMSumTimeMax);

                FillTextBoxesWithStatisticEntry(entries[6], settingsWindow.tbxFiDDCompareTimeMin, settingsWindow.tbxFiDDCompareTimeAvg, settingsWindow.tbxFiDDCompareTimeMax);
                FillTextBoxesWithStatisticEntry(entries[7], settingsWindow.tbxFiDDMorphTimeMin, settingsWindow.tbxFiDDMorphTimeAvg, settingsWindow.tbxFiDDMorphTimeMax);
                FillTextBoxesWithStatisticEntry(entries[8], settingsWindow.tbxFiDDLaneMaskTimeMin, settingsWindow.tbxFiDDLaneMaskTimeAvg, settingsWindow.tbxFiDDLaneMaskTimeMax);
                FillTextBoxesWithStatisticEntry(entries[9], settingsWindow.tbxFiDDBlobFilterTimeMin, settingsWindow.tbxFiDDBlobFilterTimeAvg, settingsWindow.tbxFiDDBlobFilterTimeMax);
                FillTextBoxesWithStatisticEntry(entries[10], settingsWindow.tbxFiDDErrorAssignTimeMin, settingsWindow.tbxFiDDErrorAssignTimeAvg, settingsWindow.tbxFiDDErrorAssignTimeMax);
                FillTextBoxesWithStatisticEntry(entries[5], settingsWindow.tbxFiDDSumTimeMin, settingsWindow.tbxFiDDSumTimeAvg, settingsWindow.tbxFiDDSumTimeMax);
            }
        }

        /// <summary>
        /// Converts each tick count to microseconds and shows it with one decimal, so 12.34 µs
        /// becomes "12.3", written with the current culture's decimal separator.
        /// </summary>
        private void FillTextBoxesWithStatisticEntry(StatisticEntry Entry,
            TextBox tbxMin, TextBox tbxAvg, TextBox tbxMax)
        {
            double min = AuxiliaryFunctions.Convert.Time.FromTicksToMicroseconds(Entry.MinTime);
            double avg = AuxiliaryFunctions.Convert.Time.FromTicksToMicroseconds(Entry.AvgTime);
            double max = AuxiliaryFunctions.Convert.Time.FromTicksToMicroseconds(Entry.MaxTime);
            tbxMin.Text = min.ToString("0.0");
            tbxAvg.Text = avg.ToString("0.0");
            tbxMax.Text = max.ToString("0.0");
        }

        /// <summary>
        /// Shared by both backlog handlers: it is passed to nqLog.LogError, cleared after each
        /// error, and set again once the lag is back in range.
        /// </summary>
        private bool showDataOverrunMessage = true;

        private void _inv_Statistic_NewDataProcessedEvt(int aAcquiredLines, int aProcessedLines, int aMaxPendingLines)
        {
            if (this.InvokeRequired) { this.MethInvoke(() => this._inv_Statistic_NewDataProcessedEvt(aAcquiredLines, aProcessedLines, aMaxPendingLines)); return; }

            // A negative lag, meaning more lines processed than acquired, counts as an error too.
            // With 5000 acquired, 1000 processed and a maximum of 4000, the lag is 4000, which is
            // not below 4000, so the error is logged.
            int lineLag = aAcquiredLines - aProcessedLines;
            if (lineLag < 0 || lineLag >= aMaxPendingLines)
            {
                nqLog.LogError(showDataOverrunMessage,
                     @"New data: Difference between accumulated and processed lines grows to {0} and becomes greater than the maximum value of {1}",
                      lineLag, aMaxPendingLines);
                showDataOverrunMessage = false;
            }
            else
            {
                showDataOverrunMessage = true;
            }
        }
        object wpfShowLockObject = new object();

        ExitWindow exitWindow = new ExitWindow();
        LiveAverageWindowWPF liveAverageWindowWPF = new LiveAverageWindowWPF();
        DefectWindowWPF defectWindowWPF = new DefectWindowWPF();

        /// <summary>
        /// Compares the same lag against three limits: critical turns the LED red, warn turns it
        /// gray, and message logs an error. Critical is tested first, so red wins when both are
        /// exceeded. With warn 1000 and critical 5000, a lag of 3000 gives gray and 6000 gives red.
        /// </summary>
        private void _inv_Statistic_NewDataOverrunEvt(long aAcquiredLines, long aProcessedLines, long aMaxPendingLinesWarn, long aMaxPendingLinesCritical, long aMaxPendingLinesMessage)
        {
            if (this.InvokeRequired) { GD.MethInvoke(this, () => this._inv_Statistic_NewDataOverrunEvt(aAcquiredLines, aProcessedLines, aMaxPendingLinesWarn, aMaxPendingLinesCritical, aMaxPendingLinesMessage)); return; }

            long lineLag = aAcquiredLines - aProcessedLines;
            if (lineLag < 0 || lineLag >= aMaxPendingLinesCritical)
            {
                pbxSyncLED.Image = global::TubeScan.Properties.Resources.LED_red;
                // LEDSet stays true until _inv_Statistic_ResetStatusLedEvent turns the LED green
                // again; lags below warn do not reset it here.
                GD.Production.LEDSet = true;
            }
            else if (lineLag < 0 || lineLag >= aMaxPendingLinesWarn)
            {
                pbxSyncLED.Image = global::TubeScan.Properties.Resources.LED_gray;
                GD.Production.LEDSet = true;
            }
            // The limit is 104857.6 lines and does not depend on the thresholds passed in;
            // reaching it stops inspection even if the LED limits are higher.
            double emergencyStop = 100 * 1024 * 1024 / 1000.0;       // 100MB emergency stop before overrun
            if (lineLag < 0 || lineLag >= emergencyStop)
            {
                this.DeactivateInspection(false, false);
            }

            if (lineLag < 0 || lineLag >= aMaxPendingLinesMessage)
            {
                // The number of concurrent tasks is added to the message to show how much work is
                // still queued when the overrun is logged.
                int messages = nqTask.ConcurrentTasks.Count;

                nqLog.LogError(showDataOverrunMessage,
                    "Data overrun: Difference between accumulated and processed lines grows to {0} and becomes greater than the maximum value of {1}" + Environment.NewLine +
                    "Messages in queue: {2}",
                    lineLag, aMaxPendingLinesMessage, messages);
                showDataOverrunMessage = false;
            }
            else
            {
                showDataOverrunMessage = true;
            }
        }

        /// <summary>
        /// Undoes both overrun LED states at once by showing green and clearing LEDSet.
        /// </summary>
        private void _inv_Statistic_ResetStatusLedEvent()
        {
            if (this.InvokeRequired) { this.MethInvoke(() => this._inv_Statistic_ResetStatusLedEvent()); return; }
            pbxSyncLED.Image = global::TubeScan.Properties.Resources.LED_green;
            GD.Production.LEDSet = false;
        }

        #region LoadingJob and ReloadingJob

        /// <summary>
        /// Asks for the name on the on-screen keyboard and makes it file-safe with '_' as the
        /// replacement character. A blank or whitespace-only result saves nothing and leaves the
        /// loaded job name unchanged; otherwise the saved name becomes the loaded job name.
        /// </summary>
        private void SaveJob()
        {
            string newJobName = nqTextKeyboard.GetStringFromTextKeyboard(null, null);
            newJobName = nqFile.MakeSafeFileName(newJobName, '_');
            if (!string.IsNullOrWhiteSpace(newJobName))
            {
                GD.SaveJob(newJobName);
                GD.Production.CurrentlyLoadedJobName = newJobName;
            }
        }

        /// <summary>
        /// Handler for LoadNewJobEvent. Stores whether the stripe camera was running so
        /// _OnLoadNewJob can pass it to LoadNewJobFinishedEvent, closes the job window, and shows a
        /// non-blocking message that _OnLoadNewJob closes at the end.
        /// </summary>
        private void OnLoadNewJob()
        {
            this.stripeCameraWasRunning = GD.Vision.IsSCRunning;

            nqLog.LogInfo("All threads will be terminated before new job is loaded.");

            if (this.jobManagementWindow != null)
            {
                this.jobManagementWindow.Close();
            }

            this.JobLoadMessageForm = nqTopMostMessageBox.ShowAsync(UserMessages.JOB_LOAD_IN_PROGRESS, UserMessages.JOB_LOAD_TITLE);

            // Captured here on the UI thread, because the continuation runs on the reset thread
            // and needs this context to get back.
            SynchronizationContext UI = SynchronizationContext.Current;
            nqSystemResetThreadFactory.Instance.CreateThread(UI,
                this.ResetSystemThreadBody, this.Continuation_OnLoadNewJob).Start();
        }

        /// <summary>
        /// Runs on the reset thread after ResetSystemThreadBody; Post queues _OnLoadNewJob on the
        /// UI thread without waiting for it.
        /// </summary>
        private void Continuation_OnLoadNewJob(SynchronizationContext aUI, int aThreadId)
        {
            aUI.Post(state => this._OnLoadNewJob(), null);
        }

        /// <summary>
        /// Loads the job whose name is in CurrentlyLoadedJobName when this runs, from the jobs
        /// directory, after all system threads have been stopped.
        /// </summary>
        private void _OnLoadNewJob()
        {
            if (this.InvokeRequired) { this.Invoke(new Action(this._OnLoadNewJob)); return; }

            nqLog.LogInfo("All threads are successully terminated.");

            string jobName = GD.Production.CurrentlyLoadedJobName;
            string jobDirectory = Path.Combine(nqDirectory.pathJobs, jobName);
            string referencePath = Path.Combine(jobDirectory, nqFile.ReferenceFileName);

            bool wasNotCompletelyLoaded = false;

            GD.ReInitFromDirectory(jobDirectory, wasNotCompletelyLoaded, true);

            if (wasNotCompletelyLoaded)
            {
                GD.Production.CurrentlyLoadedJobName = jobName;
            }
            else
            {
                // A fresh job starts its repeat and reference counters at zero and drops the
                // report history of the previous job.
                GD.Production.NumberOfRepeatsSinceLastProgramReset = 0;
                GD.Production.RepeatNumberOfReferenceImageSinceLastProgramReset = 0;
                GD.TCProduction.NumberOfReferenceImagesTakenSinceLastProgramReset = 0;
                GD.Production.ReplaceLiveViewByRollMapDefectImage = false;

                GD.ManagedMemory.ClearReportHistory();
            }

            // Removes the dynamic roll map window when the newly loaded settings turn that feature
            // off.
            if (!GD.Production.RunDynamicRollMap && this.IsDynamicRollMap)
            {
                this.DestroyDynamicRollMapWindow();
            }
            this.InitializeAfterGDLoad(wasNotCompletelyLoaded); // OnLoadnewJob

            // und dann bekommen die referenzbilder auch einen offset
            if (GD.Production.CameraInitializedOK)
            {
                // The reference bitmap is read from the job's reference file and placed with a
                // negative offset equal to the invisible extra lines. RowsInUse leaves out those
                // lines at both ends and divides by 4 with integer truncation: a height of 4100
                // with 50 extra lines gives (4100 - 100) / 4 = 1000.
                Bitmap tempReferenceImage = new Bitmap(referencePath);
                GD.Memory.mReference.FromBitmap(tempReferenceImage, -GD.Production.NumberOfInvisibleExtraLinesBeforeAndAfterRepeat);
                GD.Memory.mReference.RowsInUse = (tempReferenceImage.Height - 2 * GD.Production.NumberOfInvisibleExtraLinesBeforeAndAfterRepeat) / 4;
                // The bitmap is disposed once mReference has been filled and its height has been
                // read.
                tempReferenceImage.Dispose();

                this.veryFirstReferenceImageHasBeenTaken = true;
                GD.Production.ReferenceImagePresent = true;

                this.createNewReferenceTemplateImages = true;

                this.ShowNewReference();

                // Raised only when the camera initialized, and carries the stripe camera state
                // saved in OnLoadNewJob.
                GD.SystemProvider.RaiseLoadNewJobFinishedEvent(this.stripeCameraWasRunning);
            }

            if (this.settingsWindow != null)
            {
                this.settingsWindow.ReloadData(true, true);
            }

            // Runs on every path, so the progress message also closes when the camera did not
            // initialize.
            this.CloseJobLoadMessageForm();
        }

        /// <summary>
        /// Marshals to the message form's own thread when needed. Setting the field to null
        /// afterwards makes a second call do nothing.
        /// </summary>
        private void CloseJobLoadMessageForm()
        {
            if (JobLoadMessageForm != null)
            {
                if (this.JobLoadMessageForm.InvokeRequired)
                {
                    this.JobLoadMessageForm.Invoke(new Action(this.CloseJobLoadMessageForm));
                    return;
                }

                this.JobLoadMessageForm.Close();
                this.JobLoadMessageForm = null;
            }
        }

        /// <summary>
        /// Stops all system threads before any check, so a false return leaves them stopped and
        /// butLiveView disabled. Returns false when the simulation directory is missing, when any
        /// camera's stream file is missing, or when the license interface is not installed; returns
        /// true after starting the processing, roll map, snapshot and camera threads.
        /// </summary>
        private bool LoadSimulationJob(string aJobName)
        {
            string jobDirectory = Path.Combine(nqDirectory.pathInputSim, aJobName);
            string definitionPath = Path.Combine(jobDirectory, nqFile.DefinitionUserSettingsFileName);
            string referencePath = Path.Combine(jobDirectory, nqFile.ReferenceFileName); //!!
            string inputSimulationStreamFileNamePattern = Path.Combine(jobDirectory, nqFile.InputSimulationStreamFileNamePattern);

            butLiveView.Enabled = false;

            // Alle laeufenden Threads beenden
            this.TerminateSystemThreads();

            if (!Directory.Exists(jobDirectory)) return false;       // Existiert das Verzeichnis ? Wenn nicht raus hier
            // The definition file is optional: without it the current settings and lane buttons
            // stay as they are.
            if (File.Exists(definitionPath))
            {
                GD.ReInitFromDirectory(jobDirectory, false, true);
                Update_LengthUnit_butSetRepeatLength_Text();
                butSetNoOfLanes.Text = Convert.ToString(GD.Settings.NumberOfLanes);
                butImagesPerLane.Text = Convert.ToString(GD.Settings.ImagesPerLane);
                RefreshLaneDividers();
            }

            // Exist Simfiles for all camera
            bool allSimFilesExists = true;
            // The pattern is formatted with camera indices 0 to N-1. The loop stops at the first
            // missing file, so only one message is shown.
            for (int i = 0; i < GD.Settings.NumberOfStripeCamerasExpected && allSimFilesExists; i++)
            {
                string fileName = string.Format(inputSimulationStreamFileNamePattern, i);
                if (!File.Exists(fileName))
                {
                    nqMessageBox.Show(string.Format("Simulation file\r\n{0}\r\ndoes not exist.\r\nSimulation not loaded.", fileName));
                    allSimFilesExists = false;
                }
            }
            if (!allSimFilesExists) return false;

            GD.StartParams.InputSimulationStreamFileNamePattern = inputSimulationStreamFileNamePattern;
            // Each simulated frame is delayed by 20 ms.
            GD.StartParams.InputSimulationDelayMS = 20;

            // Threads nur mit Lizenz, wie in InitializeAfterGDLoad
            TubeScanProtection.LicenseInstallationCode code = TubeScanProtection.tsLicense.InstallInterface();
            // Only these two installation codes allow the threads to start; any other code returns
            // false with the threads still stopped.
            if (code != TubeScanProtection.LicenseInstallationCode.HardwareProtectionInterfaceInstalled && code != TubeScanProtection.LicenseInstallationCode.EmergencyOperationInstalled) return false;

            // als naechstes:
            // algorithmus-threads starten
            this.CreateAndStartDataProcessingThread();
            this.CreateAndStartDynamicRollMapProcessingThread(null);
            this.CreateAndStartSnapshotRecordingThread();
            // im detail auseinandergezogen führt das jetzt alles dazu, dass 
            // die threads hochkommen bevor die simulation anläuft
            this.CreateCameraThreadClassObject().StartCameraThread();

            return true;
        }

        #endregion LoadingJob and ReloadingJob

        #region Properties

        private nqUCDebug DebugOutput { get { return this.settingsWindow.UCDebug; } }

        /// <summary>
        /// Computed from the running totals held by the form, not from the event arguments used by
        /// the statistic handlers.
        /// </summary>
        public long LineLag
        {
            get { return this.totalAccumulatedLines - this.totalProcessedLines; }
        }

        /// <summary>
        /// Setting true also marks the reference image as absent; setting false leaves
        /// ReferenceImagePresent unchanged.
        /// </summary>
        private bool TakeNewReference
        {
            get { return this.takeNewReference; }
            set
            {
                this.takeNewReference = value;
                if (value == true)
                {
                    GD.Production.ReferenceImagePresent = false;
                }
            }
        }

        Color frmBackColor = Color.FromArgb(172, 177, 181);
        Color lanePenColor = Color.Red;

        object lockBlobFilter = new object();

        bool mUpdateDefectImage = true;

        int DefectCounters_Location_Y = 20;

        bool butLiveViewIsStartButton = true;

        object takeNewReferenceImageSequenceLockObject = new object();

        string SpeedStobeString = String.Empty;
        /// <summary>
        /// All four slots start at long.MinValue.
        /// </summary>
        long[] stripeCorrectionAreaStart = { long.MinValue, long.MinValue, long.MinValue, long.MinValue };
        long[] stripeCorrectionAreaEnd = { long.MinValue, long.MinValue, long.MinValue, long.MinValue };

        /// <summary>
        /// Stopwatch ticks in 15 seconds (60 / 4). At a frequency of 10,000,000 ticks per second
        /// this is 150,000,000.
        /// </summary>
        readonly long longSpeedMesurementIntervalInTicks = Stopwatch.Frequency * 60 / 4;

        #endregion //---------------

        /// <summary>
        /// Reads total CPU load over all processors, and is created together with the form.
        /// </summary>
        private PerformanceCounter performanceCounterCpuUsage = new PerformanceCounter("Processor", "% Processor Time", "_Total");

        #region Handlers

        /// <summary>
        /// Dialog keys such as Tab, Enter and the arrows reach ProcessDialogKey instead of the key
        /// events. Forwarding them to OnKeyDown and CheckKey before the default handling lets the
        /// form's key handlers see them too.
        /// </summary>
        [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
        protected override bool ProcessDialogKey(Keys keyData)
        {
            this.OnKeyDown(new KeyEventArgs(keyData));

            this.CheckKey(keyData);
            return base.ProcessDialogKey(keyData);
        }

        #endregion Handler


        #region Constructors

        /// <summary>
        /// Builds 19 hidden lane boundary buttons and 20 hidden defect count buttons in code, with
        /// drag and click handlers, for later positioning and display.
        /// </summary>
        public TubeScanMain()
        {
            this.InitializeComponent();

            this.pictureBox_ReferenceImageOverlay.Image = new Bitmap(pictureBox_ReferenceImageOverlay.Width, pictureBox_ReferenceImageOverlay.Height);

            // Create all lane buttons
            this.laneButtons = new Button[19];
            for (int button = 0; button < this.laneButtons.Length; button++)
            {
                this.laneButtons[button] = new Button();
                this.laneButtons[button].Image = global::TubeScan.Properties.Resources.butLaneBoundary;

                this.laneButtons[button].FlatAppearance.BorderSize = 0;
                this.laneButtons[button].FlatAppearance.BorderColor = this.frmBackColor;

                this.laneButtons[button].FlatStyle = FlatStyle.Flat;
                this.laneButtons[button].Size = new Size(44, 44);

                this.laneButtons[button].MouseDown += new MouseEventHandler(LaneButton_MouseDown);
                this.laneButtons[button].MouseMove += new MouseEventHandler(LaneButton_MouseMove);
                this.laneButtons[button].MouseUp += new MouseEventHandler(LaneButton_MouseUp);

                // Tags run from 2 to 20, two above the array index.
                this.laneButtons[button].Tag = button + 2;

                this.laneButtons[button].Visible = false;
            }
            this.panel_LaneButtons.Controls.AddRange(this.laneButtons);

            // Create defect count buttons
            this.defectCountButtons = new nqIntButton[20];
            for (int button = 0; button < this.defectCountButtons.Length; button++)
            {
                this.defectCountButtons[button] = new nqIntButton();
                this.defectCountButtons[button].Image = global::TubeScan.Properties.Resources.button_50x30;

                this.defectCountButtons[button].FlatAppearance.BorderSize = 0;

                this.defectCountButtons[button].FlatStyle = FlatStyle.Flat;
                this.defectCountButtons[button].Size = new Size(50, 30);

                this.defectCountButtons[button].Click += new EventHandler(this.DefectCountButton_Click);

                // Tags run from 0 to 19, matching the array index; each count starts at "0".
                this.defectCountButtons[button].Tag = button;
                this.defectCountButtons[button].Text = "0";
                // Keeps the button's font family but sets the size to 11.
                this.defectCountButtons[button].Font = new Font(this.defectCountButtons[button].Font.FontFamily, 11);


                this.defectCountButtons[button].Visible = false;
            }
            this.Controls.AddRange(this.defectCountButtons);

            // Adds the panels to the form's own control collection.
            this.Controls.Add(this.panel_RepeatZone);
            this.Controls.Add(this.panel_LaneButtonsExtended);

            this.mInspectionResults = new int[4, 32];
        }

        #endregion Constructors
        /// <summary>
        /// Brings the main form to the front, then the settings window above it if it is visible.
        /// </summary>
        public void AfterTraversingCameraControlWindowHide()
        {
            this.BringToFront();
            if (this.settingsWindow == null) return;
            if (this.settingsWindow.Visible) this.settingsWindow.BringToFront();
        }

        #region Form process

        private void TubeScanMain_Load(object sender, EventArgs e)
        {
            // Das Programm versucht im Verzeichnis ./RenlatixConfig nach allen relevanten Einstellungen in der Datei
            // "definition.xml" /"job_settings.ini" zu suchen. Findet es diese nicht, werden die globalen Variablen in 
            // GD.vb initial gesetzt statt vorher aus dem Verzeichnis geladen zu werden.
            GD.ReInitFromDirectory(nqDirectory.pathRenlatixConfig, true, false);

            // CreateDirectory does nothing when a directory already exists, so these calls are
            // safe on every start.
            Directory.CreateDirectory(nqDirectory.pathRenlatixConfig);
            Directory.CreateDirectory(nqDirectory.pathConfigArchive);
            Directory.CreateDirectory(nqDirectory.pathNoJobInJobs);
            Directory.CreateDirectory(nqDirectory.pathReports);
            Directory.CreateDirectory(nqDirectory.pathLog);
            Directory.CreateDirectory(nqDirectory.pathDebug);
            Directory.CreateDirectory(nqDirectory.pathSnapshot);

            DateTime now = DateTime.UtcNow;
            // Adds a UTC timestamp in the form "_yyyyMMdd_HHmmss" in front of ".txt"; Replace acts
            // on every ".txt" in the name.
            nqFile.ActivityLogFileName = nqFile.ActivityLogFileName.Replace(".txt", "_" + now.ToString("yyyyMMdd") + "_" + now.ToString("HHmmss") + ".txt");

            this.exitWindow.EventExitProgram += exitWindow_EventExitProgram;
            this.InitializeAfterGDLoad(true);

            // Lets these WPF windows receive keyboard input when shown modelessly from this
            // WinForms form.
            ElementHost.EnableModelessKeyboardInterop(this.liveAverageWindowWPF);
            ElementHost.EnableModelessKeyboardInterop(this.defectWindowWPF);

            this.label_CurrentlyLoadedJobName.Text = UserMessages.NO_JOB;

            if (GD.StartParams.UseSimulationMenu)
            {
                this.ShowSimulationMenu();
            }

            // Subscribed after InitializeAfterGDLoad; the raise on the next lines calls
            // SystemProvider_MeasurementZoneSettingsChangedEvent at once, so zones are built from
            // the settings just loaded.
            GD.SystemProvider.LoadNewJobEvent += this.OnLoadNewJob;
            GD.SystemProvider.LoadNewJobFinishedEvent += OnLoadNewJobFinished;
            GD.SystemProvider.MeasurementZoneSettingsChangedEvent += this.SystemProvider_MeasurementZoneSettingsChangedEvent;

            GD.Debug.EmergencySaveImages += this.Debug_EmergencySaveImages;
            GD.Debug.EmergencyGenerateDefects += this.Debug_EmergencyGenerateDefects;

            GD.SystemProvider.RaiseMeasurementZoneSettingsChangedEvent();

            if (GD.SystemSettings.TraversingCameraExpected || GD.StartParams.TcGuiSimulation)
            {
                var traversingCamera = this.mEyeThreadClassObject.TraversingCamera;
            }

            // Starts live view automatically with a simulated button click when a traversing
            // camera is expected or its GUI is simulated.
            if (GD.SystemSettings.TraversingCameraExpected || GD.StartParams.TcGuiSimulation)
            {
                this.butLiveView_Click(null, null);
            }
        }

        /// <summary>
        /// When no measurement settings are loaded, the existing zones stay as they are.
        /// </summary>
        private void SystemProvider_MeasurementZoneSettingsChangedEvent()
        {
            if (GD.Settings.mMeasurementSettings == null) return;
            this.distanceMonitoring.CreateZones(GD.Settings.mMeasurementSettings);
        }

        /// <summary>
        /// Hands the defect count to the eye thread object and records the request in the debug
        /// output.
        /// </summary>
        private void Debug_EmergencyGenerateDefects(int count)
        {
            this.mEyeThreadClassObject.SetEmergencyGenerateDefects(count);
            this.DebugOutput.tbxBestMatch.AppendText(string.Format("Activate emergency defect generation for {0} errors." + Environment.NewLine, count));
        }

        /// <summary>
        /// Stores the count for the processing code to read, and records the request in the debug
        /// output.
        /// </summary>
        private void Debug_EmergencySaveImages(int count)
        {
            this.mEmergencySaveImages = count;
            this.DebugOutput.tbxBestMatch.AppendText(string.Format("Activate emergency image save for {0} errors." + Environment.NewLine, count));
        }

        /// <summary>
        /// Re-queues itself on the UI thread without waiting, then unsubscribes, so it acts on one
        /// calibration completion per subscription.
        /// </summary>
        private void TraversingCamera_SyncLedsCalibrationCompleteEvent()
        {
            if (InvokeRequired) { this.BeginInvoke(new Action(() => TraversingCamera_SyncLedsCalibrationCompleteEvent())); return; }
            GD.SystemProvider.TraversingCamera.SyncLedsCalibrationCompleteEvent -= TraversingCamera_SyncLedsCalibrationCompleteEvent;
            if (this.LedStartupCalibrationWindow != null)
            {
                this.LedStartupCalibrationWindow.Close();
                this.LedStartupCalibrationWindow = null;
            }
        }

        // program is closed by clicking "X" or window closing event is catched after "Exit" button has been pressed
        private void TubeScanMain_FormClosing(object sender, FormClosingEventArgs e)
        {
            // On a normal close request, cancels the close and starts a thread that stops all
            // system threads; its continuation closes the form again.
            if (this.shouldOnlyClose == false)
            {
                e.Cancel = true;
                SynchronizationContext UI = SynchronizationContext.Current;
                nqSystemThreadsTerminationThreadFactory.Instance.CreateThread(UI,
                            this.TerminateSystemThreadsThreadBody, this.Continuaion_FormClosing).Start();
            }
        }

        /// <summary>
        /// Runs on the termination thread and queues _FormClosing on the UI thread.
        /// </summary>
        private void Continuaion_FormClosing(SynchronizationContext aUI, int aThreadId)
        {
            aUI.Post(state => this._FormClosing(), null);
        }

        /// <summary>
        /// shouldOnlyClose is set before Close, so the second FormClosing lets the window close
        /// instead of starting termination again.
        /// </summary>
        private void _FormClosing()
        {
            if (this.InvokeRequired) { this.Invoke(new Action(() => this._FormClosing())); return; }
            this.shouldOnlyClose = true;
            this.Close();
        }
        #endregion Form process

    }
}
