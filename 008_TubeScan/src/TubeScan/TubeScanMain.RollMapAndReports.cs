/*
 * Handles repeat-length entry, the total and defect count windows, and the counter reset that
 * swaps roll defect histories and rebuilds the dynamic roll map. It also runs the chain of report
 * and operator dialogs that ends in a PDF viewer, and the mouse dragging of the registration
 * sample zone and reference image. Repeat length is always stored in millimetres in
 * GD.Settings.PhysicalRepeatHeight_mm, and every accepted change goes through
 * HandleChangeOfRepeatLength. The report dialogs share the createReportWindow,
 * selectOperatorWindow and incrementRollNumberAfterCreatePdf fields, so the OK handler of one
 * dialog opens the next. The drag handlers share mouseDown and the last mouse position, and each
 * mouse-up turns the final panel position back into settings values.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Interop;

using AuxiliaryFunctions;

using TubeBase;

using TubeRecorder.DefectFile;

using TubeControls;

using TubeForms;


using TubeRecorder;

using TubePDF;
using TubePDFHistory;

using TubeResources;


using TubeTraverse;

using TubeUtilities;

using TubeWpfControls;
using TubeWpfControls.RollMap;

namespace TubeScan
{
	public partial class TubeScanMain : Form
	{
		/// <summary>
		/// With a cylinder setting, the button shows how many repeats fit on the cylinder, for
		/// example "3" for a 600 mm cylinder with a 200 mm repeat, and the unit button is hidden
		/// because a count has no unit. Without a cylinder setting, the stored millimetre value is
		/// shown either in mm or converted to inch.
		/// </summary>
		private void UpdateRepeatInfo()
		{
			if (GD.Settings.CurrentCylinderSetting != null)
			{
				// Math.Round rounds halves to even, so 2.5 repeats shows as 2 and 3.5 shows as 4.
				this.butSetRepeatLength.Text = System.Convert.ToString(
							(int)Math.Round(GD.Settings.CurrentCylinderSetting.RealLength_mm / GD.Settings.PhysicalRepeatHeight_mm));
				this.lblRepeatLength.Text = UserMessages.REPEATS_ON_CYLINDER;
				this.butRepeatLengthUnitSelect.Visible = false;
			}
			else
			{
				this.lblRepeatLength.Text = UserMessages.REPEAT_LENGTH;
				this.butRepeatLengthUnitSelect.Visible = true;
				if (GD.SystemSettings.bMetric)
				{
					this.butSetRepeatLength.Text = System.Convert.ToString(Math.Round(GD.Settings.PhysicalRepeatHeight_mm, 1));
				}
				else
				{
					// The conversion is for display only; the stored setting stays in mm.
					double lRepeatLength_in = AuxiliaryFunctions.Convert.Length.From_mm_To_inch(GD.Settings.PhysicalRepeatHeight_mm);
					this.butSetRepeatLength.Text = System.Convert.ToString(Math.Round(lRepeatLength_in, 2));
				}
			}
		}

		/// <summary>
		/// The input mode follows the same cylinder test as UpdateRepeatInfo, so the keyboard asks
		/// for whatever the button currently shows.
		/// </summary>
		private void butSetRepeatLength_Click(object sender, EventArgs e)
		{
			if (GD.Settings.CurrentCylinderSetting == null)
			{
				this.ChangeRepeatLengthByEnteringMillimeters();
			}
			else
			{
				this.ChangeRepeatLengthByEnteringNumberOfRepeats();
			}
		}

		private void ChangeRepeatLengthByEnteringMillimeters()
		{
			// A null result from the keyboard returns early and leaves the settings untouched.
			double? newRepeatLength_mm_or_inch = nqNumKeyboard.GetDoubleFromNumericalKeyboard();
			if (newRepeatLength_mm_or_inch == null)
			{
				return;
			}

			// The limits are in camera lines: the length in mm divided by CameraResolution_mm
			// gives lines. For example, 200 mm at 0.1 mm per line is 2000 lines, accepted only if
			// it lies between 1 and MaxCameraRepeatHeight_lines; input outside that range is
			// dropped without a message.
			int minRepeatLength_pixel = 1;
			int maxRepeatLength_pixel = GD.Settings.MaxCameraRepeatHeight_lines;
			// In inch mode the entry is converted to mm first, so the range check and the stored
			// value are always in mm.
			double repeatLength_mm = (GD.SystemSettings.bMetric) ? (double)newRepeatLength_mm_or_inch
							                                      : AuxiliaryFunctions.Convert.Length.From_inch_To_mm(newRepeatLength_mm_or_inch.Value);
			double repeatLength_pixel = repeatLength_mm / GD.Settings.CameraResolution_mm;
			if (repeatLength_pixel < minRepeatLength_pixel || repeatLength_pixel > maxRepeatLength_pixel)
			{
				return;
			}

			GD.Settings.PhysicalRepeatHeight_mm = repeatLength_mm;
			this.HandleChangeOfRepeatLength();
		}

		private void ChangeRepeatLengthByEnteringNumberOfRepeats()
		{
			int? newNumberOfRepeats = nqNumKeyboard.GetIntFromNumericalKeyboard();
			if (newNumberOfRepeats == null)
			{
				return;
			}

			int minNumberOfRepeats = 1;
			// The upper bound is the cylinder length divided by the stripe height, truncated. For
			// example, 600 mm / 45 mm = 13.33 gives at most 13 repeats, so each repeat is at least
			// one stripe high.
			int maxNumberOfRepeats = (int)(GD.Settings.CurrentCylinderSetting.RealLength_mm / GD.Settings.ScanModeInspectionSetting.PhysicalStripeHeight_mm);
			int numberOfRepeats = (int)newNumberOfRepeats;
			if (numberOfRepeats < minNumberOfRepeats || numberOfRepeats > maxNumberOfRepeats)
			{
				return;
			}

			// The length is derived from the count, for example 600 mm / 4 = 150 mm; the result
			// may be a fractional millimetre value.
			GD.Settings.PhysicalRepeatHeight_mm = GD.Settings.CurrentCylinderSetting.RealLength_mm / numberOfRepeats;
			this.HandleChangeOfRepeatLength();
		}

		/// <summary>
		/// Any new repeat length discards the reference image, raises the change event, drops all
		/// exclusion regions and refreshes the button text. Both input paths share this sequence,
		/// so settings and display stay in step.
		/// </summary>
		private void HandleChangeOfRepeatLength()
		{
			GD.SystemProvider.RaiseDiscardReferenceImageEvent();
			GD.SystemProvider.RaiseRepeatLengthChangedEvent();
			GD.Settings.ExclusionRegions = null;
			this.UpdateRepeatInfo();
		}

		/// <summary>
		/// Sets the unit button and speed label for the current unit system, then refreshes the
		/// repeat display so the number matches the unit.
		/// </summary>
		private void Update_LengthUnit_butSetRepeatLength_Text()
		{
			if (GD.SystemSettings.bMetric)
			{
				this.butRepeatLengthUnitSelect.Text = "mm";
				this.lblSpeedText.Text = UserMessages.SPEED_M_MIN;
			}
			else
			{
				this.butRepeatLengthUnitSelect.Text = "Inch";
				this.lblSpeedText.Text = UserMessages.SPEED_FT_MIN;
			}
			this.UpdateRepeatInfo();
		}

		private void butRepeatLengthUnitSelect_Click(object sender, EventArgs e)
		{
			// Toggling changes only how the length is shown and entered; the stored millimetre
			// value is not converted or changed.
			GD.SystemSettings.bMetric = !GD.SystemSettings.bMetric;
			this.Update_LengthUnit_butSetRepeatLength_Text();
		}

		private void button_TotalRepeats_Click(object sender, EventArgs e)
		{
			this.ShowTotalCountWindow();
		}

		/// <summary>
		/// The window is created and wired only once; its FormClosed handler sets the field back to
		/// null, so the next call builds a new one. Any open report dialog is closed and the total
		/// count window is re-enabled before the window is brought to the front.
		/// </summary>
		private void ShowTotalCountWindow()
		{
			if (this.totalCountWindow == null)
			{
				this.totalCountWindow = new nqTotalCountWindow();
				this.totalCountWindow.ResetEvent += new Func<bool>(this.totalCountWindow_ResetEventHandler);
				this.totalCountWindow.CreateAndShowPdfReportEvent += new Action(this.totalCountWindow_CreateAndShowPdfReportEventHandler);
				this.totalCountWindow.FormClosed += new FormClosedEventHandler(this.totalCountWindow_FormClosed);
				this.totalCountWindow.Show();
			}

			if (this.createReportWindow != null)
			{
				this.createReportWindow.Close();
				this.createReportWindow = null;
				this.totalCountWindow.Enabled = true;
			}

			this.totalCountWindow.BringToFront();
		}

		/// <summary>
		/// The position argument is not read; the call goes to _inv_ShowTotalCountWindow and the
		/// method always returns true.
		/// </summary>
		private bool ShowTotalCountWindow(long aPos)
		{
			this._inv_ShowTotalCountWindow();

			return true;
		}

		/// <summary>
		/// Calls from another thread are marshalled to the UI thread with Invoke, and the result of
		/// that run is returned. The return value is true only when the report dialog was opened
		/// during this reset.
		/// </summary>
		private bool totalCountWindow_ResetEventHandler()
		{
			if (this.InvokeRequired)
			{
				return (bool)this.Invoke(new Func<bool>(() => this.totalCountWindow_ResetEventHandler()));
			}

			GD.Production.PauseNormalDataProcessing = true;
			// After the pause flag is set and the task is queued, the following loop pumps
			// messages until processing reports itself paused or no processing thread is running.
			// The counters below change only after that point.
			nqTask.ConcurrentTasks.Add(new nqTask(nqTaskType.CORRECT_CAPTURE_AREA_EXPANSION_START));
			while (!GD.Production.NormalDataProcessingPaused && TubeSystem.nqDataProcessingThreadFactory.Instance.RunningThreadsCount > 0) Application.DoEvents();
			// The current total repeat count is handed over before the per-lane counts are
			// cleared.
			GD.TCProduction.RevertRepeatCounterRelativeOfSequenceStart(GD.Production.RepeatCounterTotal);

			// Each lane's defect count is zeroed, and both already-triggered flags are cleared so
			// the defect and final-stop triggers start fresh for the new count.
			for (int i = 0; i < GD.Settings.NumberOfLanes; i++)
			{
				GD.Settings.Lanes[i].defect_count = 0;
			}
			GD.Production.RepeatCounterForDefectAlreadyTrigged = false;
			GD.Production.RepeatCounterForFinalStopAlreadyTrigged = false;

			PdfRollDefectHistory historyUsedForReport = GD.Production.ActiveRollDefectHistory;
			// Flipping the shadow flag switches which history object ActiveRollDefectHistory
			// returns. The history read on the next line is the one cleared below to collect the
			// next roll.
			GD.Production.UseRollDefectHistoryShadow = !GD.Production.UseRollDefectHistoryShadow;

			PdfRollDefectHistory defectStorageOfRollAfterReset = GD.Production.ActiveRollDefectHistory;

			bool inhibitDynamicPillerStart = false;
			// The report is offered only when both the license feature and the setting allow it.
			if (tsProductionLicense.LicenseFeatureReportManagement && GD.Settings.AskToCreateAndShowPdfReport)
			{
				inhibitDynamicPillerStart = true; //If queue dialog would be starte after dynamic pillar start!

				// The report is built from InactiveRollDefectHistory with version rdvInactive, not
				// from a copy. The total count window is the owner, and the increment flag is
				// true, so confirming the operator later sets RollCounter to the entered roll
				// number plus one.
				this.AskToCreateAndShowPdfReport(GD.Production.RollCounter, 
												 totalCountWindow, 
												 GD.Production.InactiveRollDefectHistory, 
												 true,
												 PdfRollDefectVersion.rdvInactive);
			}
			// The counter is incremented at once, and the report flow can overwrite it later. For
			// example, with a counter of 7 the dialog shows 7 and the counter becomes 8; if the
			// operator confirms roll 10, the counter becomes 11.
			GD.Production.RollCounter++;

			// The report window is shown non-modally, so this clear runs straight away, while the
			// dialog is still open.
			defectStorageOfRollAfterReset.Clear();
			this.ResetDynamicRollMapWindowAndData();

			// Processing resumes only after the roll map and snapshot threads have been rebuilt.
			GD.Production.PauseNormalDataProcessing = false;

			return inhibitDynamicPillerStart;
		}

		/// <summary>
		/// Order matters here: the roll map thread is stopped before the defect storage file it was
		/// started with is disposed. The snapshot thread is stopped and both providers are cleared
		/// before any new file, thread or window is created.
		/// </summary>
		private void ResetDynamicRollMapWindowAndData()
		{
			this.StopDynamicRollMapProcessingThread();
			GD.Production.DisposeDefectStorageFileWrite();
			this.StopSnapshotRecordingThread();

			if (GD.Statistic != null)
			{
				GD.Statistic.ResetCurrentLastProcessedLinesCounters();
			}

			nqDefectBookmarksProvider.Instance.Clear();
			nqDefectsProvider.Instance.Clear();


			// Each reset creates a fresh defect storage file. CreateDynamicRollMapWindow reuses an
			// existing window, so only the data is renewed.
			if (GD.Production.RunDynamicRollMap)
			{
				nqDefectFile lDynamicRollMapFile = GD.Production.CreateDefectStorageFileWrite();

				this.CreateAndStartDynamicRollMapProcessingThread(lDynamicRollMapFile);
				this.CreateDynamicRollMapWindow();
			}
			else
			{
				this.DestroyDynamicRollMapWindow();
			}


			if (GD.Production.RunSnapshotRecording)
			{
				this.CreateAndStartSnapshotRecordingThread();
			}
		}

		/// <summary>
		/// Lighter variant: disposes the defect file and clears both providers, but leaves threads
		/// and windows as they are.
		/// </summary>
		private void ResetDynamicRollMapDataOnly()
		{
			Termination.SafeDispose(ref GD.Production.defectFileWrite);
			nqDefectBookmarksProvider.Instance.Clear();
			nqDefectsProvider.Instance.Clear();
		}

		/// <summary>
		/// ReallyClose makes the closing handler let the close go through. The loop then pumps
		/// messages until the background callback posted by that handler sets the field to null, so
		/// this call blocks its caller until that has run.
		/// </summary>
		private void DestroyDynamicRollMapWindow()
		{
			if (this.dynamicRollMapWindow != null)
			{
				this.dynamicRollMapWindow.CloseAction = CloseAction.ReallyClose;
				this.dynamicRollMapWindow.Close();
				while (this.dynamicRollMapWindow != null)
				{
					Application.DoEvents();
					Thread.Sleep(1);
				}
			}
		}

		/// <summary>
		/// The window is created and its events wired only once; later calls just reapply the
		/// configuration and show it. The minimized icon size and position set here (128 by 64 at
		/// 128, 704) match the values used in the Deactivated handler.
		/// </summary>
		private void CreateDynamicRollMapWindow()
		{
			if (GD.Production.RunDynamicRollMap)
			{
				if (this.dynamicRollMapWindow == null)
				{
					//Main window:
					dynamicRollMapWindow = new nqWPFRollMapWindow()
					{
						Title = "Dynamic Roll Map",
						WindowStyle = System.Windows.WindowStyle.ToolWindow,
						Minimum = 0,
						Maximum = 5,
						Position = 0
					};

					this.dynamicRollMapWindow.Topmost = true;
					this.dynamicRollMapWindow.Left = 0;
					this.dynamicRollMapWindow.Top = 54;
					this.dynamicRollMapWindow.Width = 1024;
					this.dynamicRollMapWindow.Activated += new EventHandler(dynamicRollMapWindow_Activated);
					this.dynamicRollMapWindow.Deactivated += new EventHandler(dynamicRollMapWindow_Deactivated);
					this.dynamicRollMapWindow.Closing += new System.ComponentModel.CancelEventHandler(this.dynamicRollMapWindow_CollapsingOrClosing);
					this.dynamicRollMapWindow.SelectDefect += new DefectSelectionEventHandler(this.dynamicRollMap_SelectDefect);
					this.dynamicRollMapWindow.FreezeClicked += new FreezeEventHandler(this.dynamicRollMap_FreezeClicked);
					this.dynamicRollMapWindow.EvtRelease += new ReleaseEventHandler(this.dynamicRollMap_EvtRelease);
					// A null reset clicked in the roll map runs the same reset handler as the
					// total count window.
					this.dynamicRollMapWindow.NullResetClicked += new Func<bool>(this.totalCountWindow_ResetEventHandler);
					this.dynamicRollMapWindow.MinimizedWindowIconWidth = 128;
					this.dynamicRollMapWindow.MinimizedWindowIconHeight = 64;
					this.dynamicRollMapWindow.MinimizedWPFRollMapWindowIconLeft = 128;
					this.dynamicRollMapWindow.MinimizedWindowIconTop = 704;
				}

				// The configured strings are converted into the window's direction and
				// arrangement, and the window's values are converted back and stored. This way the
				// configuration holds whatever values the window ended up with.
				this.dynamicRollMapWindow.RollDirection = (RollDirection)GD.SystemSettings.RollmapConfiguration.RollmapDirection;
				this.dynamicRollMapWindow.LaneArrangement = (LaneArrangement)GD.SystemSettings.RollmapConfiguration.LaneArrangement;
				GD.SystemSettings.RollmapConfiguration.RollmapDirection = (string)this.dynamicRollMapWindow.RollDirection;
				GD.SystemSettings.RollmapConfiguration.LaneArrangement = (string)this.dynamicRollMapWindow.LaneArrangement;

				this.dynamicRollMapWindow.MinDefectVisualWidth = GD.SystemSettings.RollmapConfiguration.MinimumVisualDefectSize;
				this.dynamicRollMapWindow.BookmarksVisibility = GD.SystemSettings.RollmapConfiguration.ShowBookmarksOnRollMapScrollbar;
				this.dynamicRollMapWindow.ActiveLanes = GD.Settings.NumberOfLanes;
				this.dynamicRollMapWindow.Show(); //Show the window
				this.button_DynamicRollMapWindow.Image = Properties.Resources.butShowRollMap;
				this.button_DynamicRollMapWindow.Enabled = true;

				//Live view window:
				if (this.strobeWindowWPF != null)
				{
					// The live view shows bookmarks according to the configuration only while the
					// roll map runs; otherwise both indicators are turned off.
					this.strobeWindowWPF.SetBookmarksVisibility(GD.SystemSettings.RollmapConfiguration.ShowBookmarksOnLiveViewScreen, GD.SystemSettings.RollmapConfiguration.HideWebDisplacementIndicator);
				}
			}
			else
			{
				if (this.strobeWindowWPF != null)
				{
					this.strobeWindowWPF.SetBookmarksVisibility(false, false);
				}
			}
		}

		private void dynamicRollMapWindow_Activated(object sender, EventArgs e)
		{
			this.dynamicRollMapWindow.VisualRestore();
		}

		/// <summary>
		/// The scale is the smaller of the two ratios, so the whole window fits the 128 by 64 icon.
		/// For example, a 1024 by 300 window gives 0.125 and 0.213, so 0.125 is used.
		/// </summary>
		private void dynamicRollMapWindow_Deactivated(object sender, EventArgs e)
		{
			double widthReductionFactor = 128 / this.dynamicRollMapWindow.ActualWidth;
			double heightReductionFactor = 64 / this.dynamicRollMapWindow.ActualHeight;
			double reductionFactor = Math.Min(widthReductionFactor, heightReductionFactor);
			this.dynamicRollMapWindow.VisualMinimize(reductionFactor);
			this.dynamicRollMapWindow.Left = 128;
			this.dynamicRollMapWindow.Top = 704;
		}

		/// <summary>
		/// OnlyHide and DrawIconized cancel the close and then hide or shrink the window;
		/// ReallyClose lets the close proceed. The updates are posted at Background priority on the
		/// window's dispatcher, so they run after this event returns. The ReallyClose callback
		/// nulls the field, which ends the wait loop in DestroyDynamicRollMapWindow.
		/// </summary>
		private void dynamicRollMapWindow_CollapsingOrClosing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			switch (this.dynamicRollMapWindow.CloseAction)
			{
				case CloseAction.OnlyHide:
				{
					e.Cancel = true;
					this.dynamicRollMapWindow.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new System.Windows.Threading.DispatcherOperationCallback(arg =>
					{
						this.dynamicRollMapWindow.Visibility = System.Windows.Visibility.Hidden;
						this.button_DynamicRollMapWindow.Image = Properties.Resources.butHideRollMap;
						return null;
					}), null);
					break;
				}
				case CloseAction.DrawIconized:
				{
					e.Cancel = true;
					this.dynamicRollMapWindow.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new System.Windows.Threading.DispatcherOperationCallback(arg =>
					{
						this.dynamicRollMapWindow_Deactivated(null, null);
						this.button_DynamicRollMapWindow.Image = Properties.Resources.butHideRollMap;
						return null;
					}), null);
					break;
				}
				case CloseAction.ReallyClose:
				{
					this.dynamicRollMapWindow.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new System.Windows.Threading.DispatcherOperationCallback(arg =>
					{
						this.dynamicRollMapWindow.Visibility = System.Windows.Visibility.Hidden;
						this.button_DynamicRollMapWindow.Image = Properties.Resources.butHideRollMap;
						this.button_DynamicRollMapWindow.Enabled = false;
						this.dynamicRollMapWindow = null;
						return null;
					}), null);
					break;
				}
			}
		}

		/// <summary>
		/// Acts as a toggle: a hidden or collapsed window is made visible and activated. A visible
		/// one goes through Close, where CloseAction decides whether it hides, iconizes or really
		/// closes.
		/// </summary>
		private void button_DynamicRollMapWindow_Click(object sender, EventArgs e)
		{
			if (this.dynamicRollMapWindow != null)
			{
				this.dynamicRollMapWindow.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new System.Windows.Threading.DispatcherOperationCallback(arg =>
				{
					if (this.dynamicRollMapWindow.Visibility != System.Windows.Visibility.Visible)
					{
						this.button_DynamicRollMapWindow.Image = Properties.Resources.butShowRollMap;
						this.dynamicRollMapWindow.Visibility = System.Windows.Visibility.Visible;
						this.dynamicRollMapWindow.Activate();
					}
					else
					{
						this.dynamicRollMapWindow.Close();
					}
					return null;
				}), null);
			}
		}

		/// <summary>
		/// Only freezing queues the brightness-mode and reference tasks; unfreezing does nothing
		/// here.
		/// </summary>
		private void dynamicRollMap_FreezeClicked(bool isFrozen)
		{
			if (isFrozen)
			{
				nqTask.ConcurrentTasks.Add(new nqTask(nqTaskType.BRIGHTNESS_MODE));
				nqTask.ConcurrentTasks.Add(new nqTask(nqTaskType.REFERENCE));
			}
		}

		private void dynamicRollMap_EvtRelease()
		{
			nqTask.ConcurrentTasks.Add(new nqTask(nqTaskType.BRIGHTNESS_MODE));
		}

		/// <summary>
		/// The storage index is forwarded only while a processing object exists; otherwise the
		/// selection has no effect.
		/// </summary>
		private void dynamicRollMap_SelectDefect(int lane, double defectPosition, int defectStorageIndex)
		{
			if (this.dynamicRollMapProcessingClassObject != null)
			{
				this.dynamicRollMapProcessingClassObject.SelectDefectStorage(defectStorageIndex);
			}
		}

		/// <summary>
		/// Passes the active history with rdvCopy, so the report is built from a snapshot in
		/// CopyRollDefectHistory rather than the history still in use. There is no owner window and
		/// no roll number increment.
		/// </summary>
		private void totalCountWindow_CreateAndShowPdfReportEventHandler()
		{
			PdfRollDefectHistory defectHistoryToCreateReportFrom = GD.Production.ActiveRollDefectHistory;
			this.AskToCreateAndShowPdfReport(GD.Production.RollCounter, null, defectHistoryToCreateReportFrom, false, PdfRollDefectVersion.rdvCopy);
		}

		/// <summary>
		/// Any pending operator or report dialog is closed first. The copy into
		/// CopyRollDefectHistory is made only when no report window was open, so replacing an open
		/// dialog does not refresh the snapshot.
		/// </summary>
		private void AskToCreateAndShowPdfReport(int aRollCounter, Form aOwner, PdfRollDefectHistory rollDefectHistoryToCreateReportFrom, bool aIncrementRollNumberAfterCreatePdf, PdfRollDefectVersion aHistoryVersion)
		{
			if (this.selectOperatorWindow != null)
			{
				this.selectOperatorWindow.Close();
				this.selectOperatorWindow = null;
			}

			if (this.createReportWindow != null)
			{
				this.createReportWindow.Close();
				this.createReportWindow = null;
			}
			else if (PdfRollDefectVersion.rdvCopy == aHistoryVersion)
			{
				GD.Production.CopyRollDefectHistory.CopyFrom(rollDefectHistoryToCreateReportFrom);
			}

			// Stored as 0 or 1 so that selectOperatorWindowOk can add it directly to the entered
			// roll number.
			incrementRollNumberAfterCreatePdf = aIncrementRollNumberAfterCreatePdf ? 1 : 0;
			// The version is passed as an int and read back later through HistoryVersion to choose
			// the history for the PDF.
			this.createReportWindow = new nqCreateReportWindow(aRollCounter, GD.Production.CurrentlyLoadedJobNameOrNoName, (int)aHistoryVersion);
			this.createReportWindow.Owner = aOwner;
			this.createReportWindow.OK += new FormAction(this.createReportWindowOK);
			this.createReportWindow.Cancel += new FormAction(this.createReportWindowCancel);
			this.createReportWindow.Show();
		}

		/// <summary>
		/// The report window stays open and becomes the owner of the operator dialog; both close
		/// only when the operator step ends.
		/// </summary>
		private void createReportWindowOK(Form Owner, Form Self)
		{
			if (Owner != null) Owner.Enabled = true;
			if (Self != null)
			{
				this.selectOperatorWindow = new nqSelectOperatorWindow();
				this.selectOperatorWindow.Owner = this.createReportWindow;
				this.selectOperatorWindow.OK += new FormAction2(this.selectOperatorWindowOk);
				this.selectOperatorWindow.Cancel += new FormAction(this.selectOperatorWindowCancel);
				this.selectOperatorWindow.Show();
			}
		}

		private void createReportWindowCancel(Form Owner, Form Self)
		{
			if (Owner != null) Owner.Enabled = true;
			if (Self != null) Self.Close();
			this.createReportWindow = null;
		}

		/// <summary>
		/// Sets RollCounter to the entered roll number plus the stored increment, for example 12 +
		/// 1 = 13. It then closes both dialogs, builds the PDF from the history chosen by the
		/// report window's version, and shows it in a modal viewer. The closed report window is
		/// still read afterwards for HistoryVersion.
		/// </summary>
		private void selectOperatorWindowOk(nqCreateReportWindow Owner, Form Self)
		{
			if (Owner != null && Owner.Owner != null) Owner.Owner.Enabled = true;
			if (Self != null)
			{
				var lReportWindow = Owner;
				string lJobName = lReportWindow.JobNameForReport;
				int lRollNumber = lReportWindow.RollNumber;
				
				GD.Production.RollCounter = lRollNumber + incrementRollNumberAfterCreatePdf;

				Self.Close();
				this.selectOperatorWindow = null;
				Owner.Close();
				this.createReportWindow = null;

				var pdfReport = nqPdfReportCreator.CreatePdfReport(GD.Production.GetHistory((PdfRollDefectVersion)Owner.HistoryVersion), lJobName, lRollNumber.ToString());
				nqPdfViewerControlWindow pdfViewer = new nqPdfViewerControlWindow(pdfReport);
				pdfViewer.ShowDialog();
			}
		}

		/// <summary>
		/// Cancelling closes both dialogs and clears both fields; RollCounter is left unchanged.
		/// </summary>
		private void selectOperatorWindowCancel(Form Owner, Form Self)
		{
			if (Owner != null && Owner.Owner != null) Owner.Owner.Enabled = true;
			if (Self != null) Self.Close();
			if (Owner != null) Owner.Close();
			this.createReportWindow = null;
			this.selectOperatorWindow = null;
		}

		/// <summary>
		/// Unsubscribes all three handlers and clears the field, so ShowTotalCountWindow creates a
		/// new window next time.
		/// </summary>
		private void totalCountWindow_FormClosed(object sender, FormClosedEventArgs e)
		{
			this.totalCountWindow.ResetEvent -= new Func<bool>(this.totalCountWindow_ResetEventHandler);
			this.totalCountWindow.CreateAndShowPdfReportEvent -= new Action(this.totalCountWindow_CreateAndShowPdfReportEventHandler);
			this.totalCountWindow.FormClosed -= new FormClosedEventHandler(this.totalCountWindow_FormClosed);
			this.totalCountWindow = null;
		}

		/// <summary>
		/// Uses the same single-instance pattern as the total count window: create once, clear on
		/// close, otherwise just bring to front.
		/// </summary>
		private void button_DefectiveRepeats_Click(object sender, EventArgs e)
		{
			if (this.defectCountWindow == null)
			{
				this.defectCountWindow = new nqDefectCountWindow();
				this.defectCountWindow.FormClosed += new FormClosedEventHandler(this.defectCountWindow_FormClosed);
				this.defectCountWindow.Show();
			}
			this.defectCountWindow.BringToFront();
		}

		private void defectCountWindow_FormClosed(object sender, FormClosedEventArgs e)
		{
			this.defectCountWindow.FormClosed -= new FormClosedEventHandler(this.defectCountWindow_FormClosed);
			this.defectCountWindow = null;
		}

		/// <summary>
		/// Each paint first resizes both panels from the scaled settings, then fills the background
		/// and draws a cyan outline. Two red rectangles, the second inset by one pixel and two
		/// pixels smaller, form a two-pixel frame at the border offset.
		/// </summary>
		private void panel_RegistrationSampleZone_Paint(Object sender, PaintEventArgs e)
		{
			panel_RegistrationSampleZone.Width = (int)GD.Settings.RegistrationSampleZoneOnScreenWidthUIScaled;
			panel_HistogramZone.Width = (int)(GD.Settings.HistogramW * GD.Settings.UserControlWindowScaleWidth);
			panel_RegistrationSampleZone.Height = (int)GD.Settings.RegistrationSampleZoneOnScreenHeightUIScaled;
			float lBorderWidth_store = GD.Settings.RegistrationSampleZoneBorderWidthUIScaled;
			float lBorderHeight_store = GD.Settings.RegistrationSampleZoneBorderHeightUIScaled;
			float lRegistrationSampleZoneWidthUIScaled_store = GD.Settings.RegistrationSampleZoneWidthUIScaled;
			float lRegistrationSampleZoneHeightUIScaled_store = GD.Settings.RegistrationSampleZoneHeightUIScaled;

			e.Graphics.FillRectangle(innerBrush, 0, 0, panel_RegistrationSampleZone.Width, panel_RegistrationSampleZone.Height);
			e.Graphics.DrawRectangle(Pens.DarkCyan, 0, 0, panel_RegistrationSampleZone.Width - 1, panel_RegistrationSampleZone.Height - 1);
			e.Graphics.DrawRectangle(Pens.Red, lBorderWidth_store, lBorderHeight_store, (lRegistrationSampleZoneWidthUIScaled_store - 1), (lRegistrationSampleZoneHeightUIScaled_store - 1));
			e.Graphics.DrawRectangle(Pens.Red, lBorderWidth_store + 1, lBorderHeight_store + 1, (lRegistrationSampleZoneWidthUIScaled_store - 3), (lRegistrationSampleZoneHeightUIScaled_store - 3));
		}

		/// <summary>
		/// Screen coordinates from Control.MousePosition are stored rather than e.X and e.Y,
		/// because the panel itself moves during the drag.
		/// </summary>
		private void panel_RegistrationSampleZone_MouseDown(Object sender, MouseEventArgs e)
		{
			mouseDown = true;
			mouseDownPositionX = Control.MousePosition.X;
			mouseDownPositionY = Control.MousePosition.Y;

			DeactivateInspection(false, false);
		}

		private void panel_RegistrationSampleZone_MouseMove(Object sender, MouseEventArgs e)
		{
			if (mouseDown)
			{
				int lMousePositionX = Control.MousePosition.X;
				int lMousePositionY = Control.MousePosition.Y;

				// The panel moves by the mouse delta since the last event; for example, Left 40
				// with the mouse going from 300 to 310 gives 50 before clamping. The position is
				// then stored, so each delta is incremental.
				int lResultingLocationX = panel_RegistrationSampleZone.Left + lMousePositionX - mouseDownPositionX;
				int lResultingLocationY = panel_RegistrationSampleZone.Top + lMousePositionY - mouseDownPositionY;

				this.panel_RegistrationSampleZone_SetLocation(lResultingLocationX, lResultingLocationY);

				mouseDownPositionX = lMousePositionX;
				mouseDownPositionY = lMousePositionY;
			}
		}

		private void panel_RegistrationSampleZone_MouseUp(Object sender, MouseEventArgs e)
		{
			mouseDown = false;

			this.RecomputeRegistrationSampleZoneXAndRegistrationSampleZoneYAfter_panel_RegistrationSampleZone_LocationHasChanged();
		}

		/// <summary>
		/// Left may run past each side of the reference image by the border width. The top range
		/// comes from the repeat zone, widened by two thirds of the panel height above the zone
		/// when rotated and below it otherwise, then by the border height at both ends. For
		/// example, image Top -100, zone 400, panel 90, border 5, not rotated: the range is 95 to
		/// 475.
		/// </summary>
		private void panel_RegistrationSampleZone_SetLocation(int left, int top)
		{
			int lBorderWidth_pixel = (int)(Math.Round(GD.Settings.RegistrationSampleZoneBorderWidthUIScaled));
			int lBorderHeight_pixel = (int)(Math.Round(GD.Settings.RegistrationSampleZoneBorderHeightUIScaled));

			int lMinLeft = -lBorderWidth_pixel;
			int lMaxLeft = this.pictureBox_ReferenceImage.Width -
								this.panel_RegistrationSampleZone.Width + lBorderWidth_pixel;

			panel_RegistrationSampleZone.Left = AuxMath.LimitValue(left, lMinLeft, lMaxLeft);

			int lMinTop = -this.pictureBox_ReferenceImage.Top;
			int lMaxTop = -this.pictureBox_ReferenceImage.Top + this.panel_RepeatZone.Height - this.panel_RegistrationSampleZone.Height;

			if (GD.Settings.bRotateLiveImage)
			{
				lMinTop -= (int)((0.66666666666666666666666666666667) * this.panel_RegistrationSampleZone.Height);
			}
			else
			{
				lMaxTop += (int)((0.66666666666666666666666666666667) * this.panel_RegistrationSampleZone.Height);
			}

			lMinTop -= lBorderHeight_pixel;
			lMaxTop += lBorderHeight_pixel;

			panel_RegistrationSampleZone.Top = AuxMath.LimitValue(top, lMinTop, lMaxTop);
		}

		/// <summary>
		/// After the dynamic registration and best-match data are rebuilt, the panel position is
		/// converted to unscaled sample zone coordinates. The position is measured from the
		/// left/top, or from the right/bottom edge when rotated, divided by the UI scale, with the
		/// border added and rounded. For example, Left 30 at scale 0.5 with border 10 gives 70. New
		/// reference templates are then requested.
		/// </summary>
		private void RecomputeRegistrationSampleZoneXAndRegistrationSampleZoneYAfter_panel_RegistrationSampleZone_LocationHasChanged()
		{
			GD.Production.CreateDynRegistrationY(GD.Settings.CameraRepeatHeightCorrected_lines);
			GD.Production.CreateDynBestMatchX();

			double lDiff_x = (float)(GD.Settings.bRotateLiveImage ? this.pictureBox_ReferenceImage.Width - panel_RegistrationSampleZone.Right : panel_RegistrationSampleZone.Left);
			double lDiff_y = (float)(GD.Settings.bRotateLiveImage ? this.pictureBox_ReferenceImage.Height - panel_RegistrationSampleZone.Bottom : panel_RegistrationSampleZone.Top);

			lDiff_x = lDiff_x / GD.Settings.UserControlWindowScaleWidth;
			lDiff_y = lDiff_y / GD.Settings.UserControlWindowScaleHeight;

			lDiff_x = lDiff_x + GD.Settings.RegistrationSampleZoneBorderWidth;
			lDiff_y = lDiff_y + GD.Settings.RegistrationSampleZoneBorderHeight;

			GD.Settings.RegistrationSampleZoneX = (int)Math.Round(lDiff_x);
			GD.Settings.RegistrationSampleZoneY = (int)Math.Round(lDiff_y);

			this.createNewReferenceTemplateImages = true;
		}

		/// <summary>
		/// This drag is vertical only, and it passes true as the second DeactivateInspection
		/// argument, unlike the sample zone drag.
		/// </summary>
		private void pictureBox_ReferenceImageOverlay_MouseDown(Object sender, MouseEventArgs e)
		{
			mouseDown = true;
			mouseDownPositionY = Control.MousePosition.Y;
			DeactivateInspection(false, true);
		}

		private void pictureBox_ReferenceImageOverlay_MouseMove(Object sender, MouseEventArgs e)
		{
			if (mouseDown)
			{
				int lMousePositionY = Control.MousePosition.Y;

				int lResultingTop = this.pictureBox_ReferenceImage.Top + lMousePositionY - mouseDownPositionY;
				 
				// Top is clamped between minus the image height plus the zone height and 0. When
				// the image is taller than the repeat zone, this keeps the zone covered.
				int lMaxTop = -this.pictureBox_ReferenceImage.Height + this.panel_RepeatZone.Height;
				int lLimitedTop = AuxMath.LimitValue(lResultingTop, lMaxTop, 0);

				this.pictureBox_ReferenceImage.Top = lLimitedTop;

				// The sample zone limits depend on the image Top, so the zone is clamped again
				// after every image move.
				this.panel_RegistrationSampleZone_SetLocation(this.panel_RegistrationSampleZone.Left, this.panel_RegistrationSampleZone.Top);

				mouseDownPositionY = lMousePositionY;
			}
		}

		private void pictureBox_ReferenceImageOverlay_MouseUp(Object sender, MouseEventArgs e)
		{
			mouseDown = false;

			if (GD.Settings.bRotateLiveImage)
			{
				// Both branches turn the scroll offset into unscaled lines, counted from the
				// bottom edge when rotated; for example, Top -150 at scale 0.75 gives 200.
				GD.Production.CameraRepeatY = (int)((this.pictureBox_ReferenceImage.Bottom - panel_RepeatZone.Height) / GD.Settings.UserControlWindowScaleHeight); //Unlimited width
			}
			else
			{
				GD.Production.CameraRepeatY = (int)(-this.pictureBox_ReferenceImage.Top / GD.Settings.UserControlWindowScaleHeight); //Unlimited width
			}


			this.RecomputeRegistrationSampleZoneXAndRegistrationSampleZoneYAfter_panel_RegistrationSampleZone_LocationHasChanged();

			// The traversing camera window, if open, is told to redraw its sequence image for the
			// new repeat offset.
			if (this.traversingCameraControlWindow != null)
			{
				this.traversingCameraControlWindow.ForceSequenceImageUpdate();
			}
		}

		private void butLeftLaneBoundary_MouseDown(Object sender, MouseEventArgs e)
		{
			mouseDown = true;
			// Here mouseDownPositionX holds an offset from LeftLaneBoundary, not a plain screen
			// position as in the other drag handlers. The left button is brought forward last so
			// it ends up on top.
			mouseDownPositionX = Control.MousePosition.X - GD.Settings.LeftLaneBoundary;
			this.butRightLaneBoundary.BringToFront();
			this.butLeftLaneBoundary.BringToFront();
			DeactivateInspection(false, false);
			this.refreshTimer.Start();
		}
	}
}
