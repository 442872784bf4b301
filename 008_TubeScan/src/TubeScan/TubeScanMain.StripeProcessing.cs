/*
 * Turns newly acquired camera stripes into repeat-sized snapshots and handles the UI and system
 * events that depend on that data. processNewStripes adds the lines just acquired to a running
 * count. While enough lines are buffered, it cuts one repeat from the striped ring buffer at
 * nextUsedLine and inspects it. The results go to the defect file, the roll map, snapshot
 * recording, repeat-height estimation and the count-based stop triggers, and nextUsedLine then
 * moves on by the measured repeat height. The other handlers replay inspection for a defect-queue
 * position, freeze or resume the roll-map view, mirror the lane layout, set up controls by
 * license, react to debug key chords and re-run UI-bound events on the UI thread. State is shared
 * through GD and fields such as nextUsedLine, accumulatedLines, currentTopLineAfterRegistration
 * and the stripe-correction areas. The #define and #undef symbols apply only to this file, which
 * contains no #if directive that reads them.
 */
#undef CutImagesForCommissioning
#undef DebugCylinderPerformance

#define DebugImageErrorAdvanced

#define DebugTimeSpanblaa

#define NewRegistration
#define ImageProcessingControl_aber_nicht
#define ShowRegistrationParametersInPercent

#define HighSpeedProcessing

#define OldFilter0

#define OldFilterSpeedBad

#define DebugBoardMaster

#undef SimSensor_MC16

#undef DebugUsingStopWatch



using System;




using System.Collections.Concurrent;


using System.Diagnostics;

using System.Windows.Media;

using System.Windows.Forms;

using System.Drawing;

using system = System;


using TubeBase;

using TubeHardware;

using TubeUtilities;

using TubeLog;

using TubeSpeedAlgorithms;


using TubeContracts;

using TubeResources;

using TubeSystem;

using TubeSpeedBaseAlgorithms;

using Native;



using System.Windows.Markup;

using System.Windows;



using TubeControls;

using TubeWpfControls;


using TubeTraverse;


using AuxiliaryFunctions;



using TubeWpfControls.RollMap;

using WF = System.Windows.Forms;

using System.Windows.Input;












namespace TubeScan
{
    public partial class TubeScanMain : System.Windows.Forms.Form, nqIHardwareInfo
    {
        #region Event handler ProcessingControl: process new stripes and snapshot

        /// <summary>
        /// Receives per-camera arrays where index 0 and index 1 are the two cameras. Only camera
        /// 0's acquired count feeds the line totals. The while loop may process zero, one or
        /// several repeats per call, depending on how many lines have piled up. Each pass consumes
        /// the lines between the previous and the new nextUsedLine and subtracts them from
        /// accumulatedLines. That keeps the loop condition tied to what is still unprocessed in the
        /// ring buffer.
        /// </summary>
        private void processNewStripes(int[] aAcquiredLines, nqBlobFilter aBlobFilter, long[] aAccumulatedLines, int aMaxStripeCorrectionLines, int[] aStripeCorrection, bool aEmergencyError)
        {
            // Fetched once per call. Every repeat and label counter read or incremented in the
            // loop belongs to this history object.
            TubePDFHistory.PdfRollDefectHistory rollDefectHistory = GD.Production.ActiveRollDefectHistory;

            //Update strobe display of red areas according to search and compare result            
            if (aStripeCorrection[0] > 0)
            {
                //set new area
                stripeCorrectionAreaStart[0] = aAccumulatedLines[0] - aAcquiredLines[0] - aStripeCorrection[0];
                stripeCorrectionAreaEnd[0] = aAccumulatedLines[0] - aAcquiredLines[0] + aStripeCorrection[0];
                // One flag serves both cameras, so when both report a correction in the same call,
                // camera 1's value is the one kept.
                emergencyErrorDuringStripeCorrection = aEmergencyError;
                nqLog.LogInfo("Cam 0: Locked area for inspection: {0}...{1}. stripeCorrection={2}, emergencyError={3}", stripeCorrectionAreaStart[0], stripeCorrectionAreaEnd[0], aStripeCorrection[0], aEmergencyError);
            }
            // Same calculation for camera 1, using its own accumulated and acquired counts.
            if (aStripeCorrection[1] > 0 )
            {
                //set new area
                stripeCorrectionAreaStart[1] = aAccumulatedLines[1] - aAcquiredLines[1] - aStripeCorrection[1];
                stripeCorrectionAreaEnd[1] = aAccumulatedLines[1] - aAcquiredLines[1] + aStripeCorrection[1];
                emergencyErrorDuringStripeCorrection = aEmergencyError;
                nqLog.LogInfo("Cam 1: Locked area for inspection: {0}...{1}. stripeCorrection={2}, emergencyError={3}", stripeCorrectionAreaStart[1], stripeCorrectionAreaEnd[1], aStripeCorrection[1], aEmergencyError);


            }
            // Both totals advance by camera 0's count only, so the loop below is paced by camera
            // 0.
            accumulatedLines += aAcquiredLines[0];
            totalAccumulatedLines += aAcquiredLines[0];



            // Counts the repeats handled within this single call, for the debug display only.
            int repeatCounter = 0;
            // Snapshot height is the corrected repeat plus the visible extra lines above and below
            // it. Example: 2000 corrected lines with 50 extra lines gives 2100.
            int repeatHeight = GD.Settings.CameraRepeatHeightCorrected_lines + 2 * GD.Production.NumberOfVisibleExtraLinesBeforeAndAfterRepeat;




            // Processing waits until more than four repeat heights plus CameraRepeatY plus 25
            // lines are buffered. Example: repeatHeight 2100 and CameraRepeatY 300 need more than
            // 8725 lines. Pausing stops the loop but leaves accumulatedLines untouched, so
            // buffered lines are picked up once the pause ends.
            while ((!GD.Production.NormalDataProcessingPaused) && (accumulatedLines > 4 * repeatHeight + GD.Production.CameraRepeatY + 25))
            {
                // Captured before the counters are incremented at the end of the pass, so both
                // trace messages name the same repeat.
                int repeatTotal = rollDefectHistory.RepeatCounterTotal;

                nqLog.LogTraceInfo("TubeScanMain.processNewStripes: Processing repeat {0}.", repeatTotal);

                //take the registration result from start of the repeat horizontal registration
                //patch when no registrations found more features                                
                GD.Production.LastGoodRegistrationX = GD.Production.RegistrationXY.RegX;

                // Saved before this pass's snapshot is processed. The repeat-height check further
                // down therefore sees the precision from before processing next to the current
                // one.
                GD.Production.LastFineRegistrationPrecision = GD.Production.CurrentFineRegistrationPrecision;

                //duration to send the next snapshot
                long ticks = Stopwatch.GetTimestamp();
                // Interval between consecutive repeat events, including across calls, because
                // lastEventTime_ticks is overwritten right after.
                double duration = AuxiliaryFunctions.Convert.Time.FromTicksToMilliseconds(lastEventTime_ticks, ticks);

                DebugOutput.DebugEventTimeSpan((int)duration);
                lastEventTime_ticks = ticks;

                repeatCounter++;
                DebugOutput.DebugInspPerEvent(repeatCounter);


                //Start creating snapshot
                ExclusiveNativeSnapshootBuffer bitMap = GD.Memory.StripedBitmapRingBuffer.CreateCircularSnapShot(nextUsedLine, repeatHeight);

                // The snapshot is exactly one repeat high and uses its full width.
                bitMap.RowsInUse = repeatHeight;
                bitMap.ColumnsInUse = bitMap.Width;

                // Defekte im vollen Bereich finden, aktuellen Wiederholungs Bereich im Ringspeicher komplett angeben (Maximalbereich 5 Wiederholungen)
                bool updateStrobeDisplay;

                // Main inspection of the snapshot. It returns whether a new defect was found, and
                // the out flag tells the end of this pass to refresh the strobe display. The
                // locked stripe-correction areas are passed in so the inspection can take them
                // into account.
                bool newDefectInRoll = ProcessStripedBitmapRingBufferSnapshot(rollDefectHistory.RepeatCounterTotal, GD.Statistic.ProcessedLines, bitMap, indexOfCurrentRepeatInLiveView, GD.Production.NumberOfRepeatsToShowInLiveView, aBlobFilter, stripeCorrectionAreaStart, stripeCorrectionAreaEnd, out updateStrobeDisplay);

                // Defect-file and roll-map entries are only written for fine inspection with a
                // dynamic roll map, and only when this repeat produced a new defect.
                if (GD.Production.RunFineInspection && newDefectInRoll && IsDynamicRollMap)
                {
                    if (GD.Production.defectFileWrite != null)
                    {
                        // Lane areas come from the shadow or live tables according to a setting,
                        // just as the feature map below is chosen by UseShadowBufferMinMax.
                        int[] laneAreas = GD.Production.UseShadowBufferInspectionZones ? GD.Memory.mLaneAreasShadow : GD.Memory.mLaneAreas;

                        // Writes one entry per defective repeat, holding the processed line,
                        // repeat count, registration, reference-image origin, snapshot, feature
                        // map, blob filter, inspection results and lane areas.
                        GD.Production.defectFileWrite.DefectFileCreateInspectionEntry((ulong)GD.Statistic.ProcessedLines, (ulong)rollDefectHistory.RepeatCounterTotal,
                            GD.Production.RegistrationXY.RegX, GD.Production.RegistrationXY.RegY, GD.Production.CurrentFineRegistrationPrecisionReference, GD.Production.LastFineRegistrationPrecision,
                        GD.Memory.mReference, (ulong)GD.Production.RepeatNumberOfReferenceImage, (ulong)GD.Production.LineNumberOfReferenceImage, bitMap, GD.Production.UseShadowBufferMinMax ? GD.Memory.mFeatureMapByteShadow : GD.Memory.mFeatureMapByte,
                        aBlobFilter, mInspectionResults, laneAreas);
                    }

                    if (dynamicRollMapWindow != null)
                    {
                        // Walks the lanes to link each lane with a defect to the defect-file entry
                        // written above.
                        for (int lane = 0; lane < GD.Settings.NumberOfLanes; lane++)
                        {
                            bool defectInLane = false;

                            int tileIndex = lane + 1; // tile 0 is reserved for not used areas

                            // last image of repeat (2 tiles running over repeat border)
                            for (int image = 0; image < GD.Settings.ImagesPerLane; image++)
                            {
                                // The lane counts as defective if any of its images has a result
                                // above zero. The loop does not stop early, but the outcome is the
                                // same.
                                if (mInspectionResults[image, tileIndex] > 0)
                                {
                                    defectInLane = true;
                                }
                            }

                            if (defectInLane && GD.Production.defectFileWrite != null)
                            {
                                // The entry index is TotalNumberOfEntries - 1, which is the entry
                                // created above in this same pass, since both depend on
                                // defectFileWrite being set.
                                nqDefectsProvider.Instance.rmwAddCurrentDefect(tileIndex, (int)GD.Production.defectFileWrite.TotalNumberOfEntries - 1);
                            }
                        }
                    }
                }

                // The recorder decides for each processed line position whether it takes this
                // snapshot.
                if (IsSnapshotRecording && snapshotRecordingClassObject.CanAcceptSnapshot(GD.Statistic.CurrentLastProcessedLines))
                {
                    snapshotRecordingClassObject.AcceptSnaphsot(GD.Statistic.CurrentLastProcessedLines, bitMap, GD.Production.ActiveRollDefectHistory.RepeatCounterTotal);
                }


                //Prepare display of current results
                int lastTopLine = currentTopLineAfterRegistration;
                // The previous top line was kept in lastTopLine so the measured repeat height can
                // be derived below.
                currentTopLineAfterRegistration = bitMap.TopLine;


                // calculate used repeatHeight and pass it to next method instead DynRepeatHeight.Average
                int usedRepeatHeight = (int)System.Math.Round(GD.Production.DynRepeatHeight.LastAcceptedValue);
                // The old start line is kept so that the consumed line count can be taken as a
                // circular difference further down.
                lastNextUsedLine = nextUsedLine;
                // The next snapshot starts usedRepeatHeight lines after this snapshot's top line,
                // wrapping around the ring buffer. It follows the last accepted height rather than
                // the average, so tracking reacts to the newest measurement.
                nextUsedLine = bitMap.ApplyOffset(bitMap.TopLine, usedRepeatHeight);


                // When the sync LEDs are not read, stored trigger positions are cleared so that no
                // earlier positions remain.
                if (!GD.TCProduction.ReadSyncLedsState)
                {
                    GD.TCProduction.TriggerAbsolutePositions_lines.Clear();
                }
                else
                {
                    long tCtAbsolutePosition_lines;
                    // A result of int.MaxValue means no sequence was located. In that case the
                    // current trigger position and absolute position keep their previous values.
                    int gotPosition = nqTraversingCameraCode.Instance.LocateTraversingCameraSequence_lines(
                        GD.Settings.TraversingCamera_CorrectedLabelRepeatHeight_linesInt,
                        GD.TCProduction.TriggerAbsolutePositions_lines,
                        GD.Statistic.ProcessedLines, GD.Production.RegistrationXY.RegY,
                        out tCtAbsolutePosition_lines);

                    if (gotPosition != int.MaxValue)
                    {
                        GD.TCProduction.CurrentTriggerAbsolutePosition_lines = tCtAbsolutePosition_lines;
                        GD.TCProduction.TriggerPosition_lines = gotPosition;
                    }
                }


                //regested was bad -> dont regard this dataline diff for repeatheight calculation
                if (GD.Production.LastFineRegistrationPrecision > 0.8 && GD.Production.CurrentFineRegistrationPrecision > 0.8)
                {
                    // The distance between consecutive registered top lines is the measured repeat
                    // height. The weight is 1 minus the lower of the two precisions. Example: 0.95
                    // and 0.9 give 0.1.
                    int linesDiff = bitMap.GetLinesDiff(currentTopLineAfterRegistration, lastTopLine);
                    double stdDevWeight = 1 - Math.Min(GD.Production.LastFineRegistrationPrecision, GD.Production.CurrentFineRegistrationPrecision);
                    GD.Production.DynRepeatHeight.Push(linesDiff, stdDevWeight);
                }

                // The current label line selects the history entry checked next.
                int labelLineCounter = rollDefectHistory.LabelLineCounter;



                // A non-zero value in column 0 of that entry is taken to mean inspection ran on
                // the last repeat.
                GD.Production.InspectionHasRunOnLastRepeat = rollDefectHistory.Get(labelLineCounter, 0) != 0;

                // Circular distance from the previous to the new start line, measured so that
                // wrap-around in the ring buffer still yields the true number of lines consumed.
                int numOfProcessedLines = bitMap.GetCircularLinesDiff(nextUsedLine, lastNextUsedLine);
                // Subtracting the consumed lines is what eventually ends the while loop.
                accumulatedLines -= numOfProcessedLines;
                totalProcessedLines += numOfProcessedLines;
                totalRegistrationY += GD.Production.RegistrationXY.RegY;

                // Reports the consumed lines to the statistics. The call with zero lines near the
                // end of the loop only triggers a refresh.
                GD.Statistic.RepeatProcessed(numOfProcessedLines, 0);


                // Stays 0 unless a count stop is enabled.
                long iRepeatCounterForTreashold = 0;

                // Feature 493: Rewinder stop, cancel after n repeats (and labels)
                if (GD.Settings.TotalRepeatCountStopEnabled)
                {
                    // Total repeats or total labels, depending on the count mode.
                    iRepeatCounterForTreashold = GD.Settings.UseLabelCountInsteadOfRepeatCount ? rollDefectHistory.LabelCounterTotal : rollDefectHistory.RepeatCounterTotal;
                }
                if (GD.Settings.GoodCountStopEnabled)
                {
                    // Assigned after the total-count value, so when both stops are enabled the
                    // good count is the one compared.
                    iRepeatCounterForTreashold = GD.Settings.UseLabelCountInsteadOfRepeatCount ? rollDefectHistory.GoodLabelCounterTotal : rollDefectHistory.GoodRepeatCounterTotal;
                }
                // One-shot defect signal once the count reaches a positive TotalRepeatCountStop.
                // The already-triggered flag keeps later repeats from queuing it again.
                if (GD.Settings.UseDefectSignalControl && iRepeatCounterForTreashold >= GD.Settings.TotalRepeatCountStop && GD.Settings.TotalRepeatCountStop > 0 && !GD.Production.RepeatCounterForDefectAlreadyTrigged)
                {
                    GD.Production.RepeatCounterForDefectAlreadyTrigged = true;

                    // The signal is queued as a defect at the current position, carrying the
                    // present registration values.
                    InsertDefectInQueue(GD.Statistic.AccumulatedLines0, GD.Statistic.ProcessedLines, currentTopLineAfterRegistration, GD.Production.RegistrationXY.RegX, GD.Production.RegistrationXY.RegY, GD.Production.CurrentFineRegistrationPrecision);

                    if (!GD.Settings.UseRewinderControl)
                    {
                        // The total-count window is only opened here when the rewinder is not
                        // being controlled.
                        _inv_ShowTotalCountWindow();
                    }
                }

                // Rounded average of the dynamic repeat height, used to estimate how many repeats
                // lie between camera and target.
                int estimatedRepeatHeight = (int)Math.Round(GD.Production.DynRepeatHeight.AverageValue);
                // Integer division gives whole repeats between camera and target. Example: 1000
                // lines at height 300 gives 3.
                long estimatedRepeatCountToTarget = GD.Settings.CameraToTarget_lines / estimatedRepeatHeight;
                // The product is below the distance whenever it is not an exact multiple. In the
                // example 900 < 1000, so the count drops to 2; an exact 900-line distance keeps 3.
                if (estimatedRepeatCountToTarget * estimatedRepeatHeight < GD.Settings.CameraToTarget_lines)
                {
                    estimatedRepeatCountToTarget--;
                }
                // In label mode each repeat counts as ImagesPerLane labels. Example: 2 repeats
                // with 4 images per lane gives 8.
                long estimatedLabelCountToTarget = GD.Settings.UseLabelCountInsteadOfRepeatCount ? estimatedRepeatCountToTarget * GD.Settings.ImagesPerLane : estimatedRepeatCountToTarget;

                // Fires early, when the current count plus what is already between camera and
                // target reaches the stop value. The stop therefore lands at the target on time.
                // The flag makes it one-shot.
                if (iRepeatCounterForTreashold + estimatedLabelCountToTarget >= GD.Settings.TotalRepeatCountStop && GD.Settings.TotalRepeatCountStop > 0 && !GD.Production.RepeatCounterForFinalStopAlreadyTrigged)
                {
                    // DataLines until camera at rewinder for estimated count of repeats
                    long changeToStopDataline = estimatedRepeatCountToTarget * estimatedRepeatHeight;


                    GD.Production.RepeatCounterForFinalStopAlreadyTrigged = true;
                    // Queued at ProcessedLines plus estimated repeats times height, i.e. where
                    // those repeats will have reached the target. ShowTotalCountWindow is handed
                    // over to be run with the final stop.
                    InsertFinalStopInQueue(GD.Statistic.AccumulatedLines0, GD.Statistic.ProcessedLines + changeToStopDataline,
                        currentTopLineAfterRegistration, GD.Production.RegistrationXY.RegX, GD.Production.RegistrationXY.RegY, GD.Production.CurrentFineRegistrationPrecision, ShowTotalCountWindow);
                }


                // Repeats since the last program reset, incremented once per processed repeat.
                GD.Production.NumberOfRepeatsSinceLastProgramReset++;

                // With inspection off and this setting on, labels are counted as bad.
                bool countWithLabelCount = !GD.Production.InspectionEnabled && GD.Settings.CountLabelsAsBadWhenInspectionIsOff;

                // Counters are incremented only after the stop checks, so those checks compared
                // counts from before this repeat.
                rollDefectHistory.IncrementRepeatAndLabelCounters(GD.Settings.ImagesPerLane, GD.Settings.ActiveLanes, countWithLabelCount);

                // release new defects for display in sectors (inspection runs 1-3 repeats inactive because of filling the caches, so all new defects do not need to be added.)
                if (dynamicRollMapWindow != null)
                {
                    // Releases the defects collected for this repeat to the roll map and
                    // invalidates its visual.
                    nqDefectsProvider.Instance.rmwNextMax
                        (invalidateVisual: true);
                }

                // Live-view slot cycles through 0 to NumberOfRepeatsToShowInLiveView - 1. Example:
                // with 3 slots it runs 0, 1, 2, 0.
                indexOfCurrentRepeatInLiveView++;
                if (indexOfCurrentRepeatInLiveView >= GD.Production.NumberOfRepeatsToShowInLiveView)
                {
                    indexOfCurrentRepeatInLiveView = 0;
                }

                {
                    // Live Update after every repeat, configurable.

                    if (bitMap != null)
                    {
                        // Debug display of the top line against the ring buffer height and of the
                        // current line lag.
                        DebugOutput.DebugLineDiff(bitMap.TopLine, GD.Memory.StripedBitmapRingBuffer.Height);
                        DebugOutput.DebugAPDiff(GD.Statistic.LineLag);
                    }
                }

                // Update after blob filter (and update strobe display with corona)
                if (updateStrobeDisplay)
                {
                    // A call with zero lines updates the display without changing the line totals.
                    GD.Statistic.RepeatProcessed(0, 0);
                }

                // repeatTotal was read at the start of the pass, so this matches the start
                // message.
                nqLog.LogTraceInfo("TubeScanMain.processNewStripes: Processing repeat {0} done.", repeatTotal);
            }
        }

        #endregion


        #region specialProcessDefectQueueBuffer

        /// <summary>
        /// Re-inspects the one-repeat snapshot at a data line chosen in the defect queue, using the
        /// registration stored with it, and shows the result in the live view. Coarse inspection is
        /// checked first, so when both modes are on only coarse inspection runs.
        /// </summary>
        private void specialProcessDefectQueueBuffer(long aDataLine, int aRegX, int aRegY, double aRegQuality, nqBlobFilter aBlobFilter)
        {
            // Same repeat height as in processNewStripes, so the replayed snapshot matches the one
            // inspected live.
            int repeatHeight = GD.Settings.CameraRepeatHeightCorrected_lines + 2 * GD.Production.NumberOfVisibleExtraLinesBeforeAndAfterRepeat;


            ExclusiveNativeSnapshootBuffer bitMap = GD.Memory.StripedBitmapRingBuffer.CreateCircularSnapShot((int)aDataLine, repeatHeight);
            bitMap.RowsInUse = repeatHeight;
            bitMap.ColumnsInUse = bitMap.Width;

            // Stays false when neither inspection mode is active, so no defect is flagged.
            bool newDefect = false;
            if (GD.Production.RunCoarseInspection)
            {
                newDefect = CoarseInspection(-1, 0, bitMap, 0, aRegX, aRegY, aRegQuality, true, true);
            }
            else if (GD.Production.RunFineInspection)
            {
                newDefect = FineInspection(-1, 0, bitMap, aRegX, aRegY, aRegQuality, aBlobFilter, true, true, profileMM, profileDD);
            }


            int firstLineToShow, heightToShow;
            // Either the whole snapshot including the extra lines, or just the corrected repeat
            // starting below the upper extra lines.
            if (GD.Production.ShowLiveImagesInFullHeightDuringSpecialProcessBuffer)
            {
                firstLineToShow = 0;
                heightToShow = bitMap.RowsInUse;
            }
            else
            {
                firstLineToShow = GD.Production.NumberOfVisibleExtraLinesBeforeAndAfterRepeat;
                heightToShow = GD.Settings.CameraRepeatHeightCorrected_lines;
            }

            // Only fine-inspection results mark the image as defective. Coarse results never do.
            bool defectFound = GD.Production.RunFineInspection && newDefect;
            if (GD.Production.ShowInspectionForegroundMapInsteadOfDefectImageInLiveView)
            {
                // Shows the inspection foreground map instead of the defect result, using the same
                // shadow-or-live switch as the main loop.
                _inv_WPFShowLiveImage(bitMap, GD.Production.UseShadowBufferMinMax ? GD.Memory.mFeatureMapByteShadow : GD.Memory.mFeatureMapByte, true, aRegX, 0, 0, GD.Settings.StripeWidthTotalNumberOfUsedPixels, firstLineToShow, GD.Production.NumberOfVisibleExtraLinesBeforeAndAfterRepeat, heightToShow, PixelFormats.Bgr32);
            }
            else
            {
                // Shows the defect result overlay on the snapshot.
                _inv_WPFShowLiveImage(bitMap, GD.Memory.mDefectResult.R, defectFound, aRegX, 0, 0, GD.Settings.StripeWidthTotalNumberOfUsedPixels, firstLineToShow, firstLineToShow, heightToShow, PixelFormats.Bgr32);
            }
        }

        #endregion

        #region specialProcessFromRollMapFreeze

        /// <summary>
        /// Freezes the live view onto the roll-map defect image. The minimum quality setting is in
        /// percent: 80 becomes 0.8, so a registration quality of 0.75 shows the reference buffer
        /// instead of the captured image.
        /// </summary>
        private void specialProcessFromRollMapFreeze(double aRegQuality)
        {
            GD.Production.ReplaceLiveViewByRollMapDefectImage = true;

            double minQualityInPercent = GD.SystemSettings.RollmapConfiguration.MinimumRegistrationQualityForLivePixelsShow / 100.0;

            if (aRegQuality < minQualityInPercent)
            {
                _inv_WPFShowRollMapDefectImage(GD.Memory.mRollMapDefectReferenceBuffer, GD.Memory.mRollMapDefectMaskBuffer, true, 0, 0, 0, GD.Settings.StripeWidthTotalNumberOfUsedPixels, 0, 0,
                    GD.Memory.mRollMapDefectImageBuffer.RowsInUse, PixelFormats.Bgr32);
            }
            else
            {
                _inv_WPFShowRollMapDefectImage(GD.Memory.mRollMapDefectImageBuffer, GD.Memory.mRollMapDefectMaskBuffer, true, 0, 0, 0, GD.Settings.StripeWidthTotalNumberOfUsedPixels, 0, 0,
                    GD.Memory.mRollMapDefectImageBuffer.RowsInUse, PixelFormats.Bgr32);
            }
        }

        #endregion

        #region specialProcessFromRollMapContinue

        private void specialProcessFromRollMapContinue()
        {
            // Clearing the flag lets the normal live view take over again.
            GD.Production.ReplaceLiveViewByRollMapDefectImage = false;
        }

        #endregion

        #region specialShowLastDefaultLiveView - Continue live view after inspecting positions

        /// <summary>
        /// Returns to the normal live view and redraws the last stored default snapshot with the
        /// registration and display range stored with it.
        /// </summary>
        private void specialShowLastDefaultLiveView()
        {
            GD.Production.ReplaceLiveViewByRollMapDefectImage = false;
            if (strobeWindowWPF != null)
            {
                // Stops the afterglow timer before the stored image is shown again.
                strobeWindowWPF.StopAfterGlowStopwatch();

                // Show last (stored) image
                if (lastDefaultView_stripedBitmapRingBufferSnapshot != null)
                {
                    _inv_WPFShowLiveImage(lastDefaultView_stripedBitmapRingBufferSnapshot, null, false, lastDefaultView_GD_Production_RegistrationXY_RegX, 0, 0, GD.Settings.StripeWidthTotalNumberOfUsedPixels
                        , lastDefaultView_firstLineToShow, GD.Production.NumberOfVisibleExtraLinesBeforeAndAfterRepeat, lastDefaultView_heightToShow, PixelFormats.Bgr32);
                }
            }
        }

        #endregion

        #region MirrorLanes()

        /// <summary>
        /// Mirrors the lane layout across pixel range 0...1023 and reverses the lane order. The
        /// Lanes array has an entry after the last lane whose left_pos marks where the last lane
        /// ends. That entry's index equals NumberOfLanes, so the array must be longer than
        /// NumberOfLanes.
        /// </summary>
        private void MirrorLanes()
        {
            LANEstruc[] newLanes = new LANEstruc[GD.Settings.Lanes.Length];
            for (int i = 0; i < GD.Settings.NumberOfLanes; ++i)
            {
                // The mirrored left edge of new lane i is 1023 minus the right edge of old lane
                // N-1-i, and that right edge is stored as the next entry's left_pos. For i = 0
                // that next entry is the end entry.
                newLanes[i].left_pos = 1023 - GD.Settings.Lanes[GD.Settings.NumberOfLanes - i].left_pos;
                newLanes[i].width = GD.Settings.Lanes[GD.Settings.NumberOfLanes - 1 - i].width;
                newLanes[i].enabled = GD.Settings.Lanes[GD.Settings.NumberOfLanes - 1 - i].enabled;
                newLanes[i].defect_count = GD.Settings.Lanes[GD.Settings.NumberOfLanes - 1 - i].defect_count;
            }
            // Rebuilds the end entry from the new last lane's left position plus its width.
            newLanes[GD.Settings.NumberOfLanes].left_pos = newLanes[GD.Settings.NumberOfLanes - 1].left_pos + newLanes[GD.Settings.NumberOfLanes - 1].width;
            GD.Settings.Lanes = newLanes;

            // The boundaries swap sides. Example: left 100 and right 900 become left 123 and right
            // 923.
            int tmp = 1023 - GD.Settings.RightLaneBoundary;
            GD.Settings.RightLaneBoundary = 1023 - GD.Settings.LeftLaneBoundary;
            GD.Settings.LeftLaneBoundary = tmp;
            // Redraws the lane dividers for the new positions.
            RefreshLaneDividers();
        }

        #endregion

        #region Event handler GD.Setting (for mirror mode)

        private void GD_Settings_NeedReferenceImageViewRefresh()
        {
            RefreshReferenceImageInTubeScanMain();
        }

        private void GD_Settings_CountModeChanged()
        {
            UpdateCountersTexts();
        }

        #endregion

        #region Event handling GD.Settings (CustomerSettings)

        /// <summary>
        /// Keeps the roll map's lane count in step with the settings, if the roll map window
        /// exists.
        /// </summary>
        private void GD_Settings_NumberOfLanesChanged()
        {
            if (dynamicRollMapWindow != null)
            {
                dynamicRollMapWindow.ActiveLanes = GD.Settings.NumberOfLanes;
            }
        }

        #endregion

        #region Event handling SystemProvider

        /// <summary>
        /// These handlers only forward system-provider events to the matching methods of this form.
        /// </summary>
        private void SystemProvider_GrabNewReferenceImageSequenceEvent() { GrabNewReferenceImageSequence(); }
        private void SystemProvider_GrabNewReferenceImageEvent() { GrabNewReferenceImage(); }
        private void SystemProvider_DiscardReferenceImageEvent() { DiscardReferenceImage(); }
        private void SystemProvider_DiscardReferenceImageSequenceEvent() { DiscardReferenceImageSequence(); }
        private void SystemProvider_DeactivateInspectionEvent() { DeactivateInspection(false); }
        /// <summary>
        /// Makes an open settings window reload its data.
        /// </summary>
        private void SystemProvider_UpdateSettingsWindowEvent()
        {
            if (settingsWindow != null)
            {
                settingsWindow.ReloadData();
            }
        }
        private void SystemProvider_DeactivateInspectionAndDisableInspectionButtonEvent() { DeactivateInspection(false, disableInspectionButton: true); }
        /// <summary>
        /// Applies the roll-map configuration. Direction and lane arrangement are cast from the
        /// stored values to the roll-map enums. The live view's bookmark and displacement-indicator
        /// settings are updated only when the roll map window exists.
        /// </summary>
        private void SystemProvider_ChangeRollMapAppearanceEvent()
        {
            if (dynamicRollMapWindow != null)
            {
                dynamicRollMapWindow.RollDirection = (TubeWpfControls.RollMap.RollDirection)GD.SystemSettings.RollmapConfiguration.RollmapDirection;
                dynamicRollMapWindow.LaneArrangement = (TubeWpfControls.RollMap.LaneArrangement)GD.SystemSettings.RollmapConfiguration.LaneArrangement;
                dynamicRollMapWindow.MinDefectVisualWidth = GD.SystemSettings.RollmapConfiguration.MinimumVisualDefectSize;
                dynamicRollMapWindow.BookmarksVisibility = GD.SystemSettings.RollmapConfiguration.ShowBookmarksOnRollMapScrollbar;

                if (strobeWindowWPF != null)
                {
                    strobeWindowWPF.SetBookmarksVisibility(GD.SystemSettings.RollmapConfiguration.ShowBookmarksOnLiveViewScreen,
                        GD.SystemSettings.RollmapConfiguration.HideWebDisplacementIndicator);
                }
            }
        }

        #region SystemProvider_LicenseInterfaceInstalledEvent() - Resolve static setting dependencies

        /// <summary>
        /// Reroutes itself onto the UI thread with Invoke and returns, so the control changes below
        /// always run on the UI thread. It then shows controls and adjusts settings according to
        /// the licensed features.
        /// </summary>
        private void SystemProvider_LicenseInterfaceInstalledEvent()
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action(() =>
                {
                    SystemProvider_LicenseInterfaceInstalledEvent();
                }));
                return;
            }

            // Buttons and labels are installed in TubeScanMain.Designer.cs and are set to invisible there.
            // All visible are set here.

            if (tsProductionLicense.LicenseFeatureWebMonitoring)
            {
                label_TotalRepeats.Visible = true;
                button_TotalRepeats.Visible = true;
                button_SyncCorrection.Visible = true;
                butLiveView.Visible = true;
                butReference.Visible = true;
                button_VisualSettings.Visible =true;
                button_InspectionSettings.Visible =true;
                
               // The traversing camera button needs either an expected traversing camera or GUI
               // simulation.
               button_TraversingCamera.Visible =         GD.SystemSettings.TraversingCameraExpected || GD.StartParams.TcGuiSimulation;
            }
            if (tsProductionLicense.LicenseFeatureFineInspectionAndMaskEditor)
            {
                // lblControl is moved by several license checks in turn, and the report check runs
                // last, so its position wins when that license is present.
                lblControl.Left = 600;
            }

            if (!tsProductionLicense.LicenseFeaturePlacementQueueAndDefectQueueWindow)
            {
                // Without the placement and defect queue window license, defect-signal control is
                // forced on, rewinder control off, and the camera-to-defect distance set to 1000
                // mm.
                GD.Settings.UseDefectSignalControl = true;
                GD.Settings.UseRewinderControl = false;
                GD.Settings.CameraToDefect_mm = 1000;
            }

            if (tsProductionLicense.LicenseFeatureJobManagement)
            {
                lblControl.Left = 600;
                button_Jobs.Visible = true;
            }

            if (tsProductionLicense.LicenseFeatureReportManagement)
            {
                if (!button_Jobs.Visible)
                {
                    // When the jobs button is hidden, the reports button takes its place.
                    button_Reports.Left = button_Jobs.Left;
                }
                button_Reports.Visible = true;
                lblControl.Left = button_Reports.Left;
            }

            if (tsProductionLicense.LicenseFeatureDynamicRollMap)
            {
                button_DynamicRollMapWindow.Visible = false;
            }

            // With either inspection license, the lane, image, defect and inspection controls are
            // shown and the lane dividers redrawn.
            if (tsProductionLicense.LicenseFeatureCoarseInspection || tsProductionLicense.LicenseFeatureFineInspectionAndMaskEditor)
            {
                lblImagesPerLane.Visible = true;
                butImagesPerLane.Visible = true;
                lblSetNoOfLanes.Visible = true;
                butSetNoOfLanes.Visible = true;
                lblDefectsInQueue.Visible = true;
                button_Inspection.Visible = true;

                label_DefectiveRepeats.Visible = true;
                button_DefectiveRepeats.Visible = true;

                panel_LaneButtons.Visible = true;
                panel_LaneButtonsExtended.Visible = true;

                RefreshLaneDividers();
            }
            else
            {
                // If neither camera/inspection nor maskeditor are in the license,
                // reset camera/inspection values in case the were set by an magic key.

                GD.Settings.NumberOfLanes = 1;
                // Without an inspection license, the layout falls back to one lane spanning
                // 0...1023.
                GD.Settings.LeftLaneBoundary = 0;
                GD.Settings.RightLaneBoundary = 1023;

                // Resets the first 20 lanes and count buttons, so both Lanes and
                // defectCountButtons need at least 20 entries.
                for (int i = 0; i < 20; i++)
                {
                    GD.Settings.Lanes[i].enabled = false;
                    defectCountButtons[i].Image = TubeScan.Properties.Resources.button_50x30red;
                    GD.Settings.Lanes[i].defect_count = 0;
                    defectCountButtons[i].Text = "0";
                }
                // Re-initialises the dividers for the reset single-lane layout.
                InitLaneDividers();
                defectCountButtons[0].Visible = false;
            }
            
            // Each settings window is shown once and then closed or hidden again.
            settingsWindow.Show();
            settingsWindow.ExternalClose();
            inspectionSettingsWindow.Show();
            inspectionSettingsWindow.Hide();
        }
        #endregion

        /// <summary>
        /// Same UI-thread rerouting as above before UpdateInfos runs.
        /// </summary>
        private void SystemProvider_UpdateInfosEvent()
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action(() =>
                {
                    SystemProvider_UpdateInfosEvent();
                }));
                return;
            }

            UpdateInfos();
        }

        #endregion

        #region Event Handling TraversingCamera

        /// <summary>
        /// Reroutes to the UI thread before the repeat info is updated.
        /// </summary>
        private void TraversingCamera_CylinderSettingsChangedEvent()
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action(() =>
                {
                    TraversingCamera_CylinderSettingsChangedEvent();
                }));
                return;
            }
            UpdateRepeatInfo();
        }

        /// <summary>
        /// Sends the configured image distance in encoder pulses, together with the resolution mode
        /// and the reset control.
        /// </summary>
        private void TraversingCamera_SendDistanceBetweenImages(ResetTriggerOffsetControl resetTriggerOffsetControl)
        {
            mEyeThreadClassObject.SendDistanceBetweenImages_FullEncoderPulses(GD.Settings.TraversingCamera_DistanceBetweenImages_EncoderImpulses,
                GD.Settings.TraversingCamera_IsHardwareFullResolutionMode,
                resetTriggerOffsetControl);
        }

        /// <summary>
        /// Same send, but with a pulse count supplied by the caller instead of the settings.
        /// </summary>
        private void TraversingCamera_DebugSendDistanceBetweenImages(int pulses, ResetTriggerOffsetControl resetTriggerOffsetControl)
        {
            mEyeThreadClassObject.SendDistanceBetweenImages_FullEncoderPulses(pulses,
                GD.Settings.TraversingCamera_IsHardwareFullResolutionMode, resetTriggerOffsetControl);
        }

        /// <summary>
        /// Forwards the trigger offset and its conversion parameters unchanged to the eye thread
        /// object.
        /// </summary>
        private void TraversingCamera_SetTriggerOffsetInMm(double aTriggerOffset_mm, double aDistanceBetweenImages_mm, bool aIsHardwareFullResolutionMode, float aEncoderResolution_mm, double aCorrectionFactor)
        {
            mEyeThreadClassObject.SetTriggerOffset_mm(aTriggerOffset_mm, aDistanceBetweenImages_mm, aIsHardwareFullResolutionMode, aEncoderResolution_mm, aCorrectionFactor);
        }

        /// <summary>
        /// Forwards a relative offset change in mm together with the same conversion parameters.
        /// </summary>
        private void TraversingCamera_ChangeTriggerOffsetInMm(double aDelta_mm, double aDistanceBetweenImages_mm, bool aIsHardwareFullResolutionMode, float aEncoderResolution_mm)
        {
            mEyeThreadClassObject.ChangeTriggerOffset_mm(aDelta_mm, aDistanceBetweenImages_mm, aIsHardwareFullResolutionMode, aEncoderResolution_mm);
        }

        #endregion
        #region SettingsWindow Events

        /// <summary>
        /// After the lanes are mirrored, exclusion regions are cleared.
        /// </summary>
        private void settingsWindow_EventChangeLeftRightMirrorMode()
        {
            MirrorLanes();
            GD.Settings.ExclusionRegions = null;
        }

        /// <summary>
        /// Rotation also rotates the live image, flags the reference image for redisplay when one
        /// is present, mirrors the lanes and clears exclusion regions. The traversing camera view's
        /// reference is rebuilt only when that window exists.
        /// </summary>
        private void settingsWindow_EventChangeLiveRotationMode()
        {
            _inv_WPFRotateLiveImage();
            showNewReference = GD.Production.ReferenceImagePresent;
            MirrorLanes();
            GD.Settings.ExclusionRegions = null;
            if (traversingCameraControlWindow != null)
            {
                traversingCameraControlWindow.CreateReferenceImageAndRefreshView(false, GD.Memory.mReferenceImageSequence, null, 0, 0, 100, 100);
            }
        }

        private void settingsWindow_EventTerminateSystemThreads()
        {
            TerminateSystemThreads();
        }

        #endregion

        #region Handle Key Presses

        /// <summary>
        /// Compares the whole key value, so only the exact Ctrl+Shift+letter chord matches and an
        /// extra Alt makes no branch fire. Each matching branch logs the chord to the debug output.
        /// </summary>
        private void CheckKey(Keys keyData)
        {
            int keyCode = (int)keyData;

            if (keyCode == ((int)Keys.D | (int)Keys.Control | (int)Keys.Shift))
            {
                // Ctrl+Shift+D opens the settings window on its debug tab only if the window is
                // not already visible.
                if (!settingsWindow.Visible)
                {
                    settingsWindow.SelectDebugTab();
                    settingsWindow.Show();
                }

                DebugOutput.BringToFront();
                DebugOutput.tbxBestMatch.AppendText(String.Format("Pressed CTRL+SHIFT+D\r\n"));
            }

            if (keyCode == ((int)Keys.R | (int)Keys.Control | (int)Keys.Shift))
            {
                ResetCameraThread();
                DebugOutput.tbxBestMatch.AppendText(String.Format("Pressed CTRL+SHIFT+R\r\n"));
            }

            if (keyCode == ((int)Keys.A | (int)Keys.Control | (int)Keys.Shift))
            {
                DebugOutput.tbxBestMatch.AppendText(String.Format("Pressed CTRL+SHIFT+A\r\n"));
                // Ctrl+Shift+A raises the emergency save with argument 1, while Ctrl+Shift+S below
                // uses 10.
                GD.Debug.RaiseEmergencySaveImagesEvent(1);
            }

            if (keyCode == ((int)Keys.G | (int)Keys.Control | (int)Keys.Shift))
            {
                DebugOutput.tbxBestMatch.AppendText(String.Format("Pressed CTRL+SHIFT+G\r\n"));
                GD.Debug.RaiseEmergencyGenerateDefectsEvent(1);
            }

            if (keyCode == ((int)Keys.S | (int)Keys.Control | (int)Keys.Shift))
            {
                DebugOutput.tbxBestMatch.AppendText(String.Format("Pressed CTRL+SHIFT+S\r\n"));
                GD.Debug.RaiseEmergencySaveImagesEvent(10);
            }

            if (keyCode == ((int)Keys.E | (int)Keys.Control | (int)Keys.Shift))
            {
                // Ctrl+Shift+E toggles mUpdateDefectImage on each press.
                mUpdateDefectImage = !mUpdateDefectImage;
                DebugOutput.tbxBestMatch.AppendText(String.Format("Pressed CTRL+SHIFT+E\r\n"));
            }
        }

        #endregion


        #region system_info_1_DisplayNeedsUpdate

        /// <summary>
        /// Queues the selected position as a SpecialProcessDefectQueueBuffer task carrying its data
        /// line and registration, instead of processing it here.
        /// </summary>
        private void mDefectQueueWindow_EvtPositionSelected(long aValue, long aDataline, int aRegX, int aRegY, double aRegQuality)
        {
            var task = new nqTask(nqTaskType.SpecialProcessDefectQueueBuffer);
            task.RegX = aRegX;
            task.RegY = aRegY;
            task.RegQuality = aRegQuality;
            task.DataLine = aDataline;
            nqTask.ConcurrentTasks.Add(task);
        }

        private void defectQueueWindow_ClearDefectAndRewinderControlQueuesEvent(object sender, EventArgs e)
        {
            // Resets the live view before both queues are cleared.
            strobeWindowWPF.ResetLiveView();
            ClearDefectAndRewinderControlQueues();
        }

        #endregion

        #region qDefects_EvtInsertSignal
        private void qDefects_EvtInsertSignal(long aCurrentCameraPosition, long aPosition, long dataline, int RegX, int RegY, double RegQuality)
        {
            // Forwards the reached signal and its registration data to the defect queue window.
            defectQueueWindow.ReachedSignal(aCurrentCameraPosition, aPosition, dataline, RegX, RegY, RegQuality);
        }

        #endregion

        #region Event handling nqProduction

        private void Production_CurrentlyLoadedJobNameChangedEvent(string jobName)
        {
            // A null job name shows the NO_JOB message instead.
            label_CurrentlyLoadedJobName.Text = ((jobName == null) ? UserMessages.NO_JOB : jobName ); 
        }

        /// <summary>
        /// When called off the dispatcher thread, it re-enters through BeginInvoke without waiting.
        /// The flag is then read when the queued call runs, not when the event was raised.
        /// </summary>
        private void Production_ReplaceLiveViewByReferenceImageChanged()
        {
            if (strobeWindowWPF != null)
            {
                if (strobeWindowWPF.Dispatcher.CheckAccess())
                {
                    if (GD.Production.ReplaceLiveViewByReferenceImage)
                    {
                        strobeWindowWPF.ShowReferenceImageAsLiveImage();
                    }
                    else
                    {
                        strobeWindowWPF.HideReferenceImageOnLiveImage();
                    }
                }
                else
                {
                    strobeWindowWPF.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        Production_ReplaceLiveViewByReferenceImageChanged();
                    }));
                }
            }

        }
        #endregion
    }
}
