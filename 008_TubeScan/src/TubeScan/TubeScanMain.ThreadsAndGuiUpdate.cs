using System;
using System.Linq;
using System.Drawing;
using System.Diagnostics;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using AuxiliaryFunctions;
using AuxiliaryFunctions.Convert;
using DomainObjects;
using ImageUI;
using TubeBase;
using TubeHardware;
using TubePDF;
using TubePDFHistory;
using TubeRecorder.DefectFile;
using TubeSpeedBaseAlgorithms;
using TubeSystem;
using TubeUtilities;
using TubeWpfControls.RollMap;
using TubeResources;
using TubeControls;
using TubeWpfControls;

namespace TubeScan
{
	/// <summary>
	/// Class TubeScanMain
	/// </summary>
	public partial class TubeScanMain : Form, nqIHardwareInfo
	{
		#region shortcuts to the global data
		/// <summary>
		/// Each access reads GD again, so a replaced settings object is picked up immediately.
		/// </summary>
		private static nqSettings Settings { get { return GD.Settings; } }
		private static nqProduction Production { get { return GD.Production; } }
		private static nqSystemSettings SystemSettings { get { return GD.SystemSettings; } }
		private static nqStartParams StartParams { get { return GD.StartParams; } }
		private static tsTCProductionData TCProduction { get { return GD.TCProduction; } }
		private static tsMemory Memory { get { return GD.Memory; } }
		#endregion

		#region Production threads call the following functions
		/// <summary>
		/// Sets the number of skip stripes.
		/// </summary>
		/// <param name="aNumberOfStripes">a number of stripes.</param>
		void Production_EvtSetSkipStripe(int[] aNumberOfStripes)
		{
			// This assumes the camera object exists when Production raises the event.
			mEyeThreadClassObject.SetSkipStripes(aNumberOfStripes);
		}

		/// <summary>
		/// Sets the number of missed trigger as emergency error.
		/// </summary>
		/// <param name="aNumberOfMissedTriggerAsEmergencyError">a number of missed trigger as emergency error.</param>
		private void Production_EvtSetMissedTriggerAsEmergencyError(int aNumberOfMissedTriggerAsEmergencyError)
		{
			mEyeThreadClassObject.SetMissedTriggerAsEmergencyError(aNumberOfMissedTriggerAsEmergencyError);
		}

		/// <summary>
		/// Handles the EvtAverageValue event.
		/// </summary>
		/// <param name="aOldValue">The a old value.</param>
		/// <param name="aNewValue">The a new value.</param>
		void Production_EvtAverageValue(double aOldValue, double aNewValue)
		{
			if (dynamicRollMapWindow != null)
			{ 
				const double markerWidthInPixels = 6.0;

				// With a zero average value the double division gives infinity rather than
				// throwing. For example, 12000 lines divided by 400 gives a distance of 30.
				var time = TubeBase.GD.Settings.CameraToTarget_lines / aNewValue;
		
				var newMarker = new nqRollMapMarker
				                	{
										Distance = time,
				                		Color = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#203040E0"),
										Width = markerWidthInPixels
				                	};

				// Once the list holds more than one marker, index 1 is overwritten on each update
				// so the list does not grow. Otherwise the marker is appended.
				if (dynamicRollMapWindow.Markers.Count > 1)
				{
					dynamicRollMapWindow.Markers[1] = newMarker;
				}
				else
				{
					dynamicRollMapWindow.Markers.Add(newMarker);
				}
			}
		}		

		/// <summary>
		/// Production_s the reference image changed.
		/// </summary>
		/// <param name="referenceImagePresent">if set to <c>true</c> [reference image present].</param>
		/// <param name="repeatNumber">The repeat number.</param>
        /// <param name="registrationQuality">The registration quality.</param>
		void Production_ReferenceImageChanged(bool referenceImagePresent, UInt64 repeatNumber, double registrationQuality)
		{
			if (referenceImagePresent)
			{
				// The quality is stored only when a reference image exists.
				GD.Production.CurrentFineRegistrationPrecisionReference = registrationQuality;

				// Bookmarks are recorded only with the dynamic roll map.
				if (IsDynamicRollMap)
				{
					nqDefectBookmarksProvider.Instance.AddNewReferenceBookmark(repeatNumber);
				}
			}
		}

		/// <summary>
		/// Production_s the inspection has run on last repeat changed.
		/// </summary>
		/// <param name="inspectionHasRunOnLastRepeat">if set to <c>true</c> [inspection has run on last repeat].</param>
		/// <param name="repeatNumber">The repeat number.</param>
		void Production_InspectionHasRunOnLastRepeatChanged(bool inspectionHasRunOnLastRepeat, UInt64 repeatNumber)
		{
			// Inspection on and off bookmarks are kept only for the dynamic roll map.
			if (IsDynamicRollMap)
			{
				if (inspectionHasRunOnLastRepeat)
				{
					nqDefectBookmarksProvider.Instance.AddNewInspectionOnBookmark(repeatNumber);
				}
				else
				{
					nqDefectBookmarksProvider.Instance.AddNewInspectionOffBookmark(repeatNumber);
				}
			}
		}
		#endregion

		#region GUI update
		/// <summary>
		/// Gets a value indicating whether the speed strobe option must really be monitored.
		/// </summary>
		private bool ReallyMonitorSpeedStrobeOption
		{
			get
			{
				// The speed strobe check is skipped entirely when a traversing camera is expected.
				return monitorSpeedStrobeOption && !SystemSettings.TraversingCameraExpected;
			}
		}

		/// <summary>
		/// Resets the speed strobe statistic.
		/// </summary>
		private void ResetSpeedStrobeStatistic()
		{
			// A zero snapshot marks "no previous sample", so the next fast tick only takes a
			// timestamp.
			accumulatedSpeedMesurementIntervalInTicks = 0;
			lastLongSpeedMesurementSnapshotTicks = 0;
			measurementsBelowSpeedStrobeThreshold = 0;
			measurementsAboveSpeedStrobeThreshold = 0;
		}

		/// <summary>
		/// Deactivates the inspection and tells the operator that the speed strobe option must be licensed.
		/// </summary>
		private void ShowSpeedStrobeRequired()
		{
			// This is set before the modal box opens, because the GUI timer keeps ticking
			// underneath it, and cleared only after the operator closes it.
			isInShowShowSpeedStrobeRequired = true;
			DeactivateInspection(false, false);
			nqMessageBox.Show("Licensing of Speed Strobe option is required!", nqMessageBox.nqMessageBoxButtons.OK);
			isInShowShowSpeedStrobeRequired = false;
		}

		/// <summary>
		/// Handles the Tick event of the GuiUpdateTimer control.
		/// </summary>
		private void GuiUpdateTimer_Tick(object sender, EventArgs e)
		{
			// If neither control mode is set, the queue label keeps its last text.
			if (Settings.UseRewinderControl)
			{
				lblDefectsInQueue.Text = Production.qFinalStop.Count().ToString();
			}
			else if (Settings.UseDefectSignalControl)
			{
				lblDefectsInQueue.Text = Production.qDefects.Count().ToString();
			}

			// Counters
			PdfRollDefectHistory rollDefectHistory = Production.ActiveRollDefectHistory;
			if (Settings.UseLabelCountInsteadOfRepeatCount)
			{
				// The good or defective counter is chosen by the same setting that
				// UpdateCountersTexts uses for the captions.
				button_TotalRepeats.Text = rollDefectHistory.LabelCounterTotal.ToString();
				button_DefectiveRepeats.Text = (Settings.ShowGoodCounterInsteadOfDefectiveCounter
					                                ? rollDefectHistory.GoodLabelCounterTotal
					                                : rollDefectHistory.DefectiveLabelCounterTotal).ToString();
			}
			else
			{
				button_TotalRepeats.Text = rollDefectHistory.RepeatCounterTotal.ToString();
				button_DefectiveRepeats.Text = (Settings.ShowGoodCounterInsteadOfDefectiveCounter
					                                ? rollDefectHistory.GoodRepeatCounterTotal
					                                : rollDefectHistory.DefectiveRepeatCounterTotal).ToString();
			}

			// Machine speed
			double speed_m_per_min = GD.Statistic.AverageMachineSpeed_m_per_sec * 60.0;
			// Only the length unit changes, and the value stays per minute. For example, 2 m/s
			// gives 120 m/min, or about 393.7 ft/min.
			double displayedSpeed = SystemSettings.bMetric ? speed_m_per_min : AuxiliaryFunctions.Convert.Length.From_m_To_ft(speed_m_per_min);
			lblSpeedValue.Text = displayedSpeed.ToString("0.0");

			// Speed strobe licensing
			if (ReallyMonitorSpeedStrobeOption)
			{
				if (speed_m_per_min > speedAboveZeroSpeedThreshold)
				{
					long nowTicks = Stopwatch.GetTimestamp();
					// The first fast tick after start, or after the speed dropped to zero, only
					// records a timestamp. Counting starts on the following tick.
					if (lastLongSpeedMesurementSnapshotTicks > 0)
					{
						if (speed_m_per_min > speedBelowSpeedStrobeThreshold)
						{
							measurementsAboveSpeedStrobeThreshold++;
						}
						else
						{
							measurementsBelowSpeedStrobeThreshold++;
						}

						// Stopwatch timestamps are in Stopwatch.Frequency units, not DateTime
						// ticks, so longSpeedMesurementIntervalInTicks must be expressed in the
						// same units.
						long intervalTicks = nowTicks - lastLongSpeedMesurementSnapshotTicks;
						accumulatedSpeedMesurementIntervalInTicks += intervalTicks;

						if (accumulatedSpeedMesurementIntervalInTicks > longSpeedMesurementIntervalInTicks)
						{
							// The counter for this tick was incremented above, so the total is at
							// least 1 here and the division cannot be by zero.
							double totalMeasurements = measurementsAboveSpeedStrobeThreshold + measurementsBelowSpeedStrobeThreshold;
							double fractionAbove = measurementsAboveSpeedStrobeThreshold / totalMeasurements;
							// The comparison is strict. For example, with 90 ticks above and 10
							// below, fractionAbove is 0.9; a limit of 0.8 requires the option, and
							// a limit of 0.9 does not.
							bool speedStrobeRequired = fractionMeasurementsAboveSpeedStrobeThreshold < fractionAbove;

							// The statistic is reset before any warning, so each measurement
							// window is judged only once.
							ResetSpeedStrobeStatistic();

							if (speedStrobeRequired && !isInShowShowSpeedStrobeRequired)
							{
								// Posting defers the modal message box until after this tick
								// returns. While it is open, the isInShowShowSpeedStrobeRequired
								// flag keeps later ticks from posting a second box.
								SynchronizationContext.Current.Post(state => ShowSpeedStrobeRequired(), null);
							}
						}
					}
					// This runs after the statistic reset, so a finished window still leaves a
					// valid snapshot and the next tick keeps counting without a warm-up tick.
					lastLongSpeedMesurementSnapshotTicks = nowTicks;
				}
				else
				{
					// Time spent at or below the zero-speed threshold never enters the accumulated
					// interval.
					lastLongSpeedMesurementSnapshotTicks = 0;
				}
			}

			// Machine status
			string machineStatusText = Production.MachineStopped
				                           ? TubeResources.UserMessages.SYSTEM_STOPPED
				                           : Production.SyncCorrectionEnabled
					                             ? TubeResources.UserMessages.SYSTEM_RUNNING_SYNC_OK
					                             : TubeResources.UserMessages.SYSTEM_RUNNING_NO_SYNC;
			// The status is logged and the label is written only when the text changes, not on
			// every tick.
			if (lastMachineStatusText != machineStatusText)
			{
				TubeLog.nqLog.LogInfo("Machine status changed to: " + machineStatusText);
				lblMachineStatus.Text = machineStatusText;
				lastMachineStatusText = machineStatusText;
			}

			// Defect counters per lane
			for (int lane = 0; lane < Settings.NumberOfLanes; lane++)
			{
				// defectCountButtons must have at least NumberOfLanes entries.
				defectCountButtons[lane].Value = Settings.Lanes[lane].defect_count;
			}

			// Camera state and errors
			if (mEyeThreadClassObject != null)
			{
				label_TriggersSinceLastMachineStopCounter.Text = mEyeThreadClassObject.TriggersSinceLastMachineStopCounter.ToString();
				// The counter stays visible only while at most 5 triggers have arrived since the
				// last machine stop.
				label_TriggersSinceLastMachineStopCounter.Visible = mEyeThreadClassObject.TriggersSinceLastMachineStopCounter <= 5;
				label_AllStripeBuffersLocked.Visible = mEyeThreadClassObject.AllStripeBuffersLocked;
				label_AllTraversingBuffersLocked.Visible = mEyeThreadClassObject.AllTraversingBuffersLocked;

				var stripeErrors = mEyeThreadClassObject.CameraErrors.StripeCameras;
				string stripeErrorsText;
				bool masterI2CErrorOccured;
				if (mEyeThreadClassObject.MasterCamera != null)
				{
					masterI2CErrorOccured = mEyeThreadClassObject.MasterCamera.I2CErrors.Errors > 0;
					stripeErrorsText = string.Format("SC: {0} / {1} / {2} / {3} / {4}",
					                                 stripeErrors.IS_CAP_STATUS_Errors.IS_CAP_STATUS_USB_TRANSFER_FAILED_Errors,
					                                 stripeErrors.IS_CAP_STATUS_Errors.IS_CAP_STATUS_DEV_TIMEOUT_Errors,
					                                 stripeErrors.IS_CAP_STATUS_Errors.IS_CAP_STATUS_API_NO_DEST_MEM_Errors,
					                                 stripeErrors.OtherErrors,
					                                 mEyeThreadClassObject.MasterCamera.I2CErrors.Errors);
				}
				else
				{
					masterI2CErrorOccured = false;
					// A dash replaces the I2C count when no master camera exists.
					stripeErrorsText = string.Format("SC: {0} / {1} / {2} / {3} / -",
					                                 stripeErrors.IS_CAP_STATUS_Errors.IS_CAP_STATUS_USB_TRANSFER_FAILED_Errors,
					                                 stripeErrors.IS_CAP_STATUS_Errors.IS_CAP_STATUS_DEV_TIMEOUT_Errors,
					                                 stripeErrors.IS_CAP_STATUS_Errors.IS_CAP_STATUS_API_NO_DEST_MEM_Errors,
					                                 stripeErrors.OtherErrors);
				}
				label_StripeCamerasErrors.Text = stripeErrorsText;
				// Only red is ever set here. This method does not restore the color when the
				// errors clear.
				if (stripeErrors.ErrorOccured | masterI2CErrorOccured)
				{
					label_StripeCamerasErrors.ForeColor = System.Drawing.Color.Red;
				}

				var traversingErrors = mEyeThreadClassObject.CameraErrors.TraversingCamera;
				string traversingErrorsText;
				bool traversingI2CErrorOccured;
				if (mEyeThreadClassObject.TraversingCamera != null)
				{
					traversingI2CErrorOccured = mEyeThreadClassObject.TraversingCamera.I2CErrors.Errors > 0;
					traversingErrorsText = string.Format("TC: {0} / {1} / {2} / {3} / {4}",
					                                     traversingErrors.IS_CAP_STATUS_Errors.IS_CAP_STATUS_USB_TRANSFER_FAILED_Errors,
					                                     traversingErrors.IS_CAP_STATUS_Errors.IS_CAP_STATUS_DEV_TIMEOUT_Errors,
					                                     traversingErrors.IS_CAP_STATUS_Errors.IS_CAP_STATUS_API_NO_DEST_MEM_Errors,
					                                     traversingErrors.OtherErrors,
					                                     mEyeThreadClassObject.TraversingCamera.I2CErrors.Errors);
				}
				else
				{
					traversingI2CErrorOccured = false;
					traversingErrorsText = string.Format("TC: {0} / {1} / {2} / {3} / -",
					                                     traversingErrors.IS_CAP_STATUS_Errors.IS_CAP_STATUS_USB_TRANSFER_FAILED_Errors,
					                                     traversingErrors.IS_CAP_STATUS_Errors.IS_CAP_STATUS_DEV_TIMEOUT_Errors,
					                                     traversingErrors.IS_CAP_STATUS_Errors.IS_CAP_STATUS_API_NO_DEST_MEM_Errors,
					                                     traversingErrors.OtherErrors);
				}
				label_TraversingCameraErrors.Text = traversingErrorsText;
				if (traversingErrors.ErrorOccured | traversingI2CErrorOccured)
				{
					label_TraversingCameraErrors.ForeColor = System.Drawing.Color.Red;
				}
			}

			// Ring buffer fill level and CPU usage
			double ringBufferFillLevel = Math.Min(1.0, GD.Statistic.LineLag / 131072.0);
			gfl_StripedRingBuffer.FillLevel = ringBufferFillLevel;
			// For rate counters, the first NextValue call returns 0, so the first tick shows 0.
			label_CpuUsage.Text = performanceCounterCpuUsage.NextValue().ToString("0");
		}

		/// <summary>
		/// Updates the infos.
		/// </summary>
		private void UpdateInfos()
		{
			ShowCameraStatusTextAndSetbutLiveViewEnabledProperty();
			settingsWindow.UpdateInfos();
		}

		/// <summary>
		/// Shows the camera status text and enables the live view button if the camera is initialized.
		/// </summary>
		private void ShowCameraStatusTextAndSetbutLiveViewEnabledProperty()
		{
			lblCameraStatus.Text = Production.CameraInitializedOK
				                       ? TubeResources.UserMessages.CAMERA_READY
				                       : TubeResources.UserMessages.CAMERA_NOT_INITIALIZED_SHORT;
			butLiveView.Enabled = Production.CameraInitializedOK;
		}

		/// <summary>
		/// Toggles the live average image window.
		/// </summary>
		private void settingsWindow_EventLiveAverageImage()
		{
			if (!ShowLiveAverageImage)
			{
				liveAverageWindowWPF.Show();
				ShowLiveAverageImage = true;
				settingsWindow.butLiveAverageImage.Text = "Hide Average Image";
			}
			else
			{
				liveAverageWindowWPF.Hide();
				ShowLiveAverageImage = false;
				settingsWindow.butLiveAverageImage.Text = "Show Average Image";
			}
		}

		/// <summary>
		/// Requests catching the next live average image.
		/// </summary>
		private void settingsWindow_EventCatchLiveAverageImage()
		{
			bCatchNextLiveAverageImage = true;
		}

		/// <summary>
		/// Updates the number of feeds used by the algorithms.
		/// </summary>
		private void Update_nqAlgorithms_NumberOfFeeds()
		{
			TubeSpeedAlgorithms.nqAlgorithms.NumberOfFeeds = Settings.NumberOfParallelFeedsInAlgorithms;
		}

		/// <summary>
		/// Handles the EventRefreshLanes event of the lane control.
		/// </summary>
		private void mLaneControl_EventRefreshLanes()
		{
			// Inspection is stopped before the lane dividers are rebuilt.
			DeactivateInspection(false, false);
			RefreshLaneDividers();
		}

		/// <summary>
		/// Updates the texts of the counter labels.
		/// </summary>
		private void UpdateCountersTexts()
		{
			if (Settings.UseLabelCountInsteadOfRepeatCount)
			{
				label_TotalRepeats.Text = TubeResources.UserMessages.TOTAL_LABELS;
				label_DefectiveRepeats.Text = Settings.ShowGoodCounterInsteadOfDefectiveCounter
					                              ? TubeResources.UserMessages.GOOD_LABELS
					                              : TubeResources.UserMessages.DEFECTIVE_LABELS;
			}
			else
			{
				label_TotalRepeats.Text = TubeResources.UserMessages.TOTAL_REPEATS;
				label_DefectiveRepeats.Text = Settings.ShowGoodCounterInsteadOfDefectiveCounter
					                              ? TubeResources.UserMessages.GOOD_REPEATS
					                              : TubeResources.UserMessages.DEFECTIVE_REPEATS;
			}
		}

		/// <summary>
		/// Handles the EventExitProgram event of the exit window.
		/// </summary>
		private void exitWindow_EventExitProgram()
		{
			// This is set before Close so that the closing logic sees whether to shut down or
			// return to the OS.
			ShouldShutdownSystem = !Production.GotoOSOnExit;
			Close();
		}
		#endregion

		#region Thread Management
		/// <summary>
		/// Creates and starts data processing thread.
		/// </summary>
		void CreateAndStartDataProcessingThread()
		{
			if (dataProcessingThread == null)
			{
				StopDataProcessingThread();
                dataProcessingClassObject = new nqDataProcessingClass(this);
			    // This captures the context of the calling thread, so this method must run on the
			    // UI thread for the new thread to post back to the GUI.
			    var uiSynchronizationContext = SynchronizationContext.Current;
                dataProcessingThread = nqDataProcessingThreadFactory.Instance.CreateThread(uiSynchronizationContext, dataProcessingClassObject.DataProcessingThread);
				TubeLog.nqLog.LogInfo("New data processing thread with sequency ID {0} is created.", dataProcessingThread.uniqueSequencyID);
				dataProcessingThread.Start();
                
                // Give the dataprocessingthread a head start with execution before we proceed with further initialization.
				Thread.Sleep(1000);
			}
			else
			{
				// A second start without a stop is rejected instead of replacing the running
				// thread.
				throw new InvalidOperationException("Data processing thread already running (dataProcessingThread != null).");
			}
		}

		/// <summary>
		/// Stops data processing thread.
		/// </summary>
		void StopDataProcessingThread()
		{
			if (dataProcessingThread != null)
			{
				// Stop inspection before stopping the dataprocessing thread, otherwise the DP could 
				// return and the ActiveDefectFile ( /tmp/Defect/temp.bin ) would be incompletely moved to the rolldefect file  
				DeactivateInspection(false, true);

				// This is read up front so the log lines below do not depend on
				// dataProcessingThread after it has been passed by ref.
				int theSequencyIDOfDataProcessingThread = dataProcessingThread.uniqueSequencyID;
				// If the watchdog reports the thread already gone, FinishDataProcessing is skipped
				// and only a warning is logged.
				if (tsThreadWatchDog.IsDataProcessingThreadRunning)
				{					
					TubeLog.nqLog.LogInfo("Try to set finished state for data processing with sequency ID {0} to Stopped.", theSequencyIDOfDataProcessingThread);
					dataProcessingClassObject.FinishDataProcessing();
                    TubeLog.nqLog.LogInfo("Finished state is set for data processing with sequency ID {0} to Stopped.", theSequencyIDOfDataProcessingThread);

					// Wait for data processing thread to end normally.
					bool unterminated = nqThread.TerminateThread(ref dataProcessingThread, 5000);
                    if (unterminated)
                    {
                        TubeLog.nqLog.LogError("Data processing thread with sequency ID {0} is aborted after {1} milliseconds.", theSequencyIDOfDataProcessingThread, 5000);
                    }
                    else
                    {
                        TubeLog.nqLog.LogInfo("Data processing thread with sequency ID {0} is terminated normally.", theSequencyIDOfDataProcessingThread);
					}  
				}
				else
				{
					TubeLog.nqLog.LogWarning("Data processing thread with sequency ID {0} is already unexpected terminated.", theSequencyIDOfDataProcessingThread);
				}
			}
		}

		/// <summary>
		/// Stops Dynamic Roll Map UI handling thread.
		/// </summary>
		void StopDynamicRollMapProcessingThread()
		{         
			if (dynamicRollMapProcessingClassObject != null)
			{                      
				// SafeDispose takes the field by ref, so a later create call finds it empty.
				Termination.SafeDispose(ref dynamicRollMapProcessingClassObject);
			}			
		}

		/// <summary>
		/// Creates and starts Dynamic Rollmap thread.
		/// </summary>
		/// <param name="aDefectFile">a defectfile to feed the dynamic rollmap producer.</param>
		void CreateAndStartDynamicRollMapProcessingThread(nqDefectFile aDefectFile)
		{
			if (dynamicRollMapProcessingClassObject == null)
			{
				dynamicRollMapProcessingClassObject = new nqDynamicRollMapProcessingClass(aDefectFile, false);					
			}
			else
			{
				throw new InvalidOperationException("Dynamic Roll Map UI handling thread is already running (dynamicRollMapProcessingClassObject != null).");
			}
		}

		/// <summary>
		/// Stops Snapshot Image Recording thread.
		/// </summary>
		void StopSnapshotRecordingThread()
		{
			if (snapshotRecordingClassObject != null)
			{
				Termination.SafeDispose(ref snapshotRecordingClassObject);

                // The recording indicator is switched off only when a recorder existed.
                AdvertisementSnapshotRecordingOff();
			}
		}

		/// <summary>
		/// Creates and starts Snapshot Image Recording thread.
		/// </summary>
		void CreateAndStartSnapshotRecordingThread()
		{
			if (snapshotRecordingClassObject == null)
			{

				ImageFileFormat imageFileFormat = (ImageFileFormat)SystemSettings.SnapshotRecordingConfiguration.SnapshotImageFileFormat;

				SystemSettings.SnapshotRecordingConfiguration.SnapshotImageFileFormat = (string)imageFileFormat; // NOTE We do not have the right name in the image file format combo box, if not set this value!

				snapshotRecordingClassObject = 
						     new nqSnapshotRecordingClass(
										 Memory.mSnapshot,
										 SystemSettings.bMetric,
										 Production.CurrentlyLoadedJobNameOrNoName,                         
									     (long)(SystemSettings.SnapshotRecordingConfiguration.SnapshotMinimumDistance / Settings.CameraResolution_mm),
									     Settings.CameraResolution_mm,
									     SystemSettings.SnapshotRecordingConfiguration.SnapshotDestination,
										 imageFileFormat
						     );

				// ThreadStop is raised with the UI context, and the handler posts back to it, so
				// the indicator is switched off on the GUI thread.
				snapshotRecordingClassObject.ThreadStop += snapshotRecordingClassObject_ThreadStop;

				AdvertisementSnapshotRecordingOn();
			}
			else
			{
				throw new InvalidOperationException("Snapshot Recording thread is already running (snapshotRecordingClassObject != null).");
			}
		}

		/// <summary>
		/// Handles the ThreadStop event of the snapshotRecordingClassObject control.
		/// </summary>
		/// <param name="aUI">The a UI.</param>
		/// <param name="aThreadID">The a thread ID.</param>
		void snapshotRecordingClassObject_ThreadStop(SynchronizationContext aUI, int aThreadID)
		{
			// The handler runs on the recorder's thread, so the indicator update is posted to the
			// GUI context.
			aUI.Post(state 
				     => AdvertisementSnapshotRecordingOff(), 
					 null
			        );
		}

		/// <summary>
		/// Creates the camera thread class object.
		/// </summary>
		/// <returns></returns>
		uEyeThreadClass CreateCameraThreadClassObject()
		{
            var uEyeScanThreadClassObject = new uEyeScanThreadClass(Settings.NumberOfStripeCamerasExpected, 
																SystemSettings.TraversingCameraExpected,
			                                                          StartParams.UseSimulation,
                                                                    SystemSettings.EnableStripeCamerasMissingTriggerDetection );

			TubeLog.nqLog.LogInfo("New camera class object is created");
			return uEyeScanThreadClassObject;
		}

		/// <summary>
		/// Gets the flash duration index; zero while the UV light is on.
		/// </summary>
		/// <returns>The flash duration index.</returns>
		int GetFlashDurationIndex()
		{
			if (mEyeThreadClassObject.UVLightOn)
			{
				return 0;
			}

			return Settings.FlashDurationIndex;
		}

		/// <summary>
		/// Starts the camera thread class object.
		/// </summary>
		/// <param name="aEyeThreadClassObject">The eye thread class object.</param>
		void StartCameraThreadClassObject(uEyeThreadClass aEyeThreadClassObject)
		{
			// One time initialization of the controller board for every new uEyeThreadClass (after uEye-driver.dll-crash)
            
			if (aEyeThreadClassObject != null)
			{
                TubeLog.nqLog.LogInfo("TubeScanMain.StartCameraThreadClassObject: Initializing controller board. (Sending initial I2C instructions.)");

				// Send initial I2C instructions
				int lFlashDurationIndex = GetFlashDurationIndex();	         // depends on the UV light state
                // MasterCamera must be non-null here. The board receives its I2C setup before any
                // handler is attached or the camera thread is started.
                aEyeThreadClassObject.MasterCamera.I2C.SendMasterInitialI2CInstructions( lFlashDurationIndex, Settings.bInvertEncoderDirection );

				aEyeThreadClassObject.NotifyMachineZeroSpeed += NotifyMachineZeroSpeed;
				aEyeThreadClassObject.NotifyUpdateSpecialModes += NotifyUpdateSpecialModes;
				aEyeThreadClassObject.NotifyUpdateDistanceBetweenImages += NotifyUpdateDistanceBetweenImages;
				aEyeThreadClassObject.NotifyUpdateTriggerOffset += NotifyUpdateTriggerOffset;
				// The object is registered globally before the traversing camera settings are sent
				// and before the thread starts.
				GD.SetThreadClassObject( aEyeThreadClassObject );
                
				if (SystemSettings.TraversingCameraExpected || StartParams.TcGuiSimulation)
				{
					// This calls the mEyeThreadClassObject field, not the parameter, so the caller
					// must assign the field before calling this method, as ResetCameraThread does.
					// Otherwise it hits the previous object or a null.
					mEyeThreadClassObject.SendDistanceBetweenImages_FullEncoderPulses
                        ( Settings.TraversingCamera_DistanceBetweenImages_EncoderImpulses, 
                          Settings.TraversingCamera_IsHardwareFullResolutionMode, 
                          ResetTriggerOffsetControl.tocSetToMaxValue 
                        );
				}
				TubeLog.nqLog.LogInfo("TubeScanMain.StartCameraThreadClassObject: Controller board initialized.");
                
				GD.SystemProvider.RaiseUpdateInfosEvent();
                
				// The thread starts only after the board setup and the event wiring are complete.
				aEyeThreadClassObject.StartCameraThread();
                                			
				// If a traversing camera is present, connect the aslso existing other GUI elements with its event!
				// This must be done here, because the thread inside post initialization events to the main GUI thread to create the windows.
				if (SystemSettings.TraversingCameraExpected || StartParams.TcGuiSimulation)
				{
					// Update Traversing Camera GUI
					if (traversingCameraWindowWPF != null)
					{
						traversingCameraWindowWPF.AttachToTraversingCameraImageEvent();
					}
					if (traversingCameraControlWindow != null)
					{
						traversingCameraControlWindow.AttachToTraversingCameraImageEvent();
					}
				}
            }
			else
			{
				throw new ArgumentNullException("aEyeThreadClassObject", "aEyeThreadClassObject can't be null value");
			}
		}

        void NotifyUpdateTriggerOffset(bool fullResolution, int encoderPulses)
        {
            GD.SystemProvider.TraversingCamera.RaiseNotifyUpdateTriggerOffsetEvent(fullResolution, encoderPulses);
        }

        void NotifyUpdateDistanceBetweenImages(bool fullResolution, int encoderPulses, ResetTriggerOffsetControl resetTriggerOffsetControl)
        {
            GD.SystemProvider.TraversingCamera.RaiseNotifyUpdateDistanceBetweenImagesEvent(fullResolution, encoderPulses, resetTriggerOffsetControl);
        }

        void NotifyUpdateSpecialModes(bool fullResolution, ushort currentDistanceBetweenImages_EncoderPulses)
        {
            GD.SystemProvider.TraversingCamera.RaiseNotifyUpdateSpecialModesEvent(fullResolution, currentDistanceBetweenImages_EncoderPulses);
        }

		/// <summary>
		/// Resets the camera thread.
		/// </summary>
		void ResetCameraThread()
		{
			// The old camera object is stopped and unhooked before its replacement is created and
			// assigned to the field that StartCameraThreadClassObject relies on.
			StopCameraThread(false);

			mEyeThreadClassObject = CreateCameraThreadClassObject();

			StartCameraThreadClassObject(mEyeThreadClassObject);
		}

		/// <summary>
		/// Stops the camera thread.
		/// </summary>
        /// <param name="aResetAllActiveSingnals">Should all active signals (main eye, companion eye and so on) be terminated</param>
        void StopCameraThread(bool aResetAllActiveSingnals)
		{
			if (mEyeThreadClassObject != null)
			{
			    bool cameraInitializedOK;
			    bool referenceImageDiscarded;
				// Displays are stopped below only when the camera object reports that the
				// reference image was discarded.
				mEyeThreadClassObject.StopCameraThread(out cameraInitializedOK, out referenceImageDiscarded, aResetAllActiveSingnals);

                // Only stop displays, etc., if there is something actually wrong!
			    if (referenceImageDiscarded)
			    {
			        DiscardReferenceImage();
			        StopLiveView();
			    }

				// The handlers are unsubscribed before the reference is dropped, so the old camera
				// object no longer calls back into this form.
				mEyeThreadClassObject.NotifyMachineZeroSpeed -= NotifyMachineZeroSpeed;
				mEyeThreadClassObject.NotifyUpdateSpecialModes -= NotifyUpdateSpecialModes;
				mEyeThreadClassObject.NotifyUpdateDistanceBetweenImages -= NotifyUpdateDistanceBetweenImages;
				mEyeThreadClassObject.NotifyUpdateTriggerOffset -= NotifyUpdateTriggerOffset;
				mEyeThreadClassObject = null;

                // The traversing camera windows are detached only when the camera had initialized
                // OK.
                if (cameraInitializedOK)
			    {
                    // Update Traversing Camera GUI
                    if (traversingCameraWindowWPF != null)
                    {
                        traversingCameraWindowWPF.DetachFromTraversingCameraImageEvent();
                    }

                    if (traversingCameraControlWindow != null)
                    {
                        traversingCameraControlWindow.DetachFromTraversingCameraImageEvent();
                    }
                }
			}
		}
		#endregion

		#region GUI controls
		/// <summary>
		/// Starts blinking the live view button while waiting for a manual defect confirmation.
		/// </summary>
		private void butLiveViewWaitForManualDefectConfirmation()
		{
			butLiveViewBlinkingTimer.Start();
		}

		/// <summary>
		/// Handles the Click event of the butLiveView control (start / stop button).
		/// </summary>
		private void butLiveView_Click(object sender, EventArgs e)
		{
			// While a manual defect confirmation is pending, a click only ends the confirmation
			// and leaves the live view running.
			if (Production.WaitForManualDefectConfirmation)
			{
				// Stop manual defect blinking
				butLiveViewBlinkingTimer.Stop();

				// Mark the Confirmation Process as terminated => jump out of endless loop of DP-thread
				Production.WaitForManualDefectConfirmation = false;

				// Show live view button like at time when the operator drops it
				butLiveView.Image = Properties.Resources.button_Stop; 
				butLiveView.Refresh();
				return;
			}

			// Every start or stop click restarts the repeat count.
			Production.NumberOfRepeatsSinceLastMachineStart = 0;

			if (butLiveViewIsStartButton)
			{
				StartLiveView();
			}
			else
			{
                _inv_ShowDefectQueue( Production.InspectionEnabled );
				StopLiveView();
			}
		}

		/// <summary>
		/// Starts the live view.
		/// </summary>
		private void StartLiveView()
		{		 
			_inv_HideDefectQueue();

			// Show STOP button in MainScan.
			butLiveViewIsStartButton = false;
			butLiveView.Image = Properties.Resources.button_Stop;
			butLiveView.Refresh();
			// mEyeThreadClassObject must exist before the live view is started.
			mEyeThreadClassObject.ChangeStripeCameraStateSync(uEyeThreadClass.State.Running);

			if (tsProductionLicense.LicenseFeatureWebMonitoring)
			{
				// Only one strobe window exists at a time. The Closed handler clears the field so
				// the next start creates a new window.
				if (strobeWindowWPF == null)
				{
					strobeWindowWPF = new StrobeWindowWPF();
					// This lets the WPF window receive keyboard input while it is shown modeless
					// from WinForms.
					ElementHost.EnableModelessKeyboardInterop(strobeWindowWPF);
					strobeWindowWPF.Closed += strobeWindowWPF_Closed;

					this._inv_WPFRotateLiveImage();

					strobeWindowWPF.Show();

					// In developer mode, a window at x = 0 is moved to x = 1024 instead of being
					// maximized.
					if (Production.DeveloperMode && strobeWindowWPF.Left == 0)
					{
						strobeWindowWPF.Left = 1024;
					}
					else
					{
						strobeWindowWPF.WindowState = System.Windows.WindowState.Maximized;
					}
				}
			}

			// start of dynamic rollmap window to show in seperate window
			CreateDynamicRollMapWindow();
		}

		/// <summary>
		/// Stops the live view.
		/// </summary>
		private void StopLiveView()
		{
			// This can be reached from a non-UI thread, for example via StopCameraThread. Invoke
			// runs it synchronously on the GUI thread.
			if (InvokeRequired)
			{
                Invoke(new Action(() => StopLiveView()));
			    return;
			}

			butLiveViewIsStartButton = true;
			butLiveViewBlinkingTimer.Stop();
			Production.WaitForManualDefectConfirmation = false;

			butLiveView.Image = Properties.Resources.button_Start;
			butLiveView.Refresh();

			// Stop monitoring presence of stripe camera images
			if (tsThreadWatchDog.IsStripeCameraThreadRunning)
			{
				mEyeThreadClassObject.ChangeStripeCameraStateSync(uEyeThreadClass.State.Paused);
			}

			GD.Statistic.ResetAverageMachineSpeedStatistic();
		}        

		/// <summary>
		/// Called when strobeWindowWPF has been closed.
		/// </summary>
		void strobeWindowWPF_Closed(object sender, EventArgs e)
		{
			strobeWindowWPF.Closed -= strobeWindowWPF_Closed;
			// The handler is unsubscribed before the field is cleared, so the closed window no
			// longer holds a reference to this form.
			strobeWindowWPF = null;
		}

		/// <summary>
		/// Handles the Click event of the butTurnOff control. When use presses 'Exit button' !
		/// </summary>
		private void butTurnOff_Click(object sender, EventArgs e)
		{
			// Make sure that the window stays on top of the parent MainScreen window.
			exitWindow.TopMost = true;
			// Show the window.
			exitWindow.Show();
		}
        
		/// <summary>
		/// Handles the Click event of the button_Inspection control.
		/// </summary>
		private void button_Inspection_Click(object sender, EventArgs e)
		{
			// Inspection cannot be switched on without sync correction, so a click in that state
			// deactivates instead.
			if (Production.InspectionEnabled || !Production.SyncCorrectionEnabled)
			{
				DeactivateInspection(true, false);
			}
			else
			{
				ActivateInspection( false );
			}
		}

        /// <summary>
        /// Handles the Click event of the butSetup control.
        /// </summary>
		private void butSetup_Click(object sender, EventArgs e)
		{
		    // No code is asked for when none is configured or the settings window is already on
		    // the desktop.
		    bool allowShowSettingsDialog = string.IsNullOrWhiteSpace(Settings.SettingsDlgCode) ||
		                                   (settingsWindow != null && settingsWindow.OnDesktop);

            if (!allowShowSettingsDialog)
            {
                var stringFromTextKeyboard = nqTextKeyboard.GetStringFromTextKeyboard(null, "Code");
                if (stringFromTextKeyboard != null)
                {
                    // The code is compared case-insensitively. A cancelled keyboard (null) gives
                    // neither access nor an error message.
                    if (stringFromTextKeyboard.ToUpper() == Settings.SettingsDlgCode.ToUpper())
                    {
                        allowShowSettingsDialog = true;
                    }
                    else
                    {
                        nqMessageBox.Show(TubeResources.UserMessages.INCORRECT_CODE_ACCESS_DENIED, nqMessageBox.nqMessageBoxButtons.OK);
                    }
                }
            }

            if (allowShowSettingsDialog)
            {
                settingsWindow.Show();
                settingsWindow.BringToFront();
            }
		}

		/// <summary>
		/// Sets the state of the sync correction.
		/// </summary>
        /// <param name="enableSyncCorrection">if set to <c>true</c> [sync correction enabled].</param>
        /// <param name="enableButton">if set to <c>true</c> the sync correction button is enabled.</param>
		void SetSyncCorrection(bool enableSyncCorrection, bool enableButton)
		{
			// The call is marshalled to the GUI thread before any control is touched.
			if (InvokeRequired)
			{
                Invoke(new Action(() => SetSyncCorrection(enableSyncCorrection, enableButton)));
			    return;
			}
            
            button_SyncCorrection.Enabled = enableButton;
			button_SyncCorrection.Image = enableSyncCorrection ? Properties.Resources.butSyncOn : Properties.Resources.butSyncOff;
			Production.SyncCorrectionEnabled = enableSyncCorrection;
			// Turning sync correction off discards the accumulated correction values.
			if (!enableSyncCorrection)
			{
				Production.ResetAccumulatedValues();
			}
		}

		/// <summary>
		/// Grabs the new reference image.
		/// </summary>
		private void GrabNewReferenceImage()
		{
			DiscardReferenceImage();
			// A new reference is requested only when the camera initialized OK. The sequence flag
			// also needs a traversing camera or its GUI simulation.
			TakeNewReference = Production.CameraInitializedOK;

			TCProduction.TakeNewReferenceImageSequence = TakeNewReference && (SystemSettings.TraversingCameraExpected || StartParams.TcGuiSimulation);

			if (traversingCameraControlWindow != null)
			{
				traversingCameraControlWindow.ForceSequenceImageUpdate();
			}
		}

        /// <summary>
        /// Handles the Click event of the butReference control.
        /// </summary>
        private void butReference_Click(object sender, EventArgs e)
        {
            GrabNewReferenceImage();
        }

		/// <summary>
		/// Grabs a new reference image sequence.
		/// </summary>
		public void GrabNewReferenceImageSequence()
		{
			DiscardReferenceImageSequence();
			bool bTakeSequenceImages = Production.CameraInitializedOK;
			TCProduction.TakeNewReferenceImageSequence = bTakeSequenceImages && (SystemSettings.TraversingCameraExpected || StartParams.TcGuiSimulation);
		}

		/// <summary>
		/// Handles the Click event of the button_SyncCorrection control.
		/// </summary>
		private void button_SyncCorrection_Click(object sender, EventArgs e)
		{			
            // Inspection is stopped before sync correction is toggled.
            DeactivateInspection(false, false);
            SetSyncCorrection(!Production.SyncCorrectionEnabled, true);
		}

		/// <summary>
		/// Handles the Click event of the butSetNoOfLanes control.
		/// </summary>
		private void butSetNoOfLanes_Click(object sender, EventArgs e)
		{
		    DeactivateInspection(false, false);

			int? aValue = nqNumKeyboard.GetIntFromNumericalKeyboard(null, false, null);
			// Cancel (null) or any value outside 1 to 20 leaves the lane setup unchanged, although
			// inspection has already been deactivated.
			if (aValue.HasValue && aValue >= 1 && aValue <= 20)
			{
				Settings.NumberOfLanes = aValue.Value;
				butSetNoOfLanes.Text = Convert.ToString(Settings.NumberOfLanes);

				// This loop runs from 0 to 20 inclusive, so Settings.Lanes must hold at least 21
				// entries. Lanes at or beyond the new count are disabled.
				for (int lLoop = 0; lLoop <= 20; lLoop++)
				{
					Settings.Lanes[lLoop].enabled = lLoop < Settings.NumberOfLanes;
				}

				InitLaneDividers();
			}
		}
		#endregion
	}
}
