/*
 * Processes one repeat-sized snapshot of the striped bitmap ring buffer. It first measures
 * registration against the stored reference: a coarse histogram step, then an optional NCC fine
 * step, shifting the snapshot in place to match. Those shifts and the registration are undone when
 * the snapshot lies in a stripe correction area. It may then store the snapshot as the new
 * reference or append it to a traversing-camera reference image sequence. It can also start a
 * background rebuild of min/max images and inspection zones, and it runs coarse or fine inspection
 * plus distance monitoring. Finally it stages defect results in the zoom buffer and shows the live
 * image on the last repeat of each live-view group; state carried between calls lives in GD and
 * instance fields.
 */
using TubeControls;
using TubeSystem;
using TubeWpfControls;
using TubeBase;
using TBase = TubeBase;
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using TubeAlgorithms;
using TubeTraverse;
using TubeHardware;
using System.Diagnostics;
using System.Windows.Media;
using AuxiliaryFunctions;
using Native;
using TubeSpeedAlgorithms;

namespace TubeScan
{
    partial class TubeScanMain
    {
        /// <summary>
        /// Returns true only when an inspection ran and reported a defect.
        /// aStripeCorrectionAreaStart and aStripeCorrectionAreaEnd are read at indices 0 and 1, so
        /// each needs at least two entries. aIsInStripeCorrectionArea is true if either check hits:
        /// the one before registration or the one after it.
        /// </summary>
        bool ProcessStripedBitmapRingBufferSnapshot(int repeatCounterTotal, long processedLines, ExclusiveNativeSnapshootBuffer stripedBitmapRingBufferSnapshot, int indexOfCurrentRepeatInLiveView, int numberOfRepeatsToShowInLiveView, TubeSpeedAlgorithms.nqBlobFilter blobFilter, long[] aStripeCorrectionAreaStart, long[] aStripeCorrectionAreaEnd, out bool aIsInStripeCorrectionArea)
        {
            // GUI frame time is the timestamp gap between consecutive calls of this method.
            long currentTime = Stopwatch.GetTimestamp();

            // The first call only records a timestamp, because lastGuiFrameTime is still 0 and
            // there is no earlier frame to measure against.
            if (lastGuiFrameTime > 0)
                TubeBase.GD.Statistic.RegisterGuiFrameTime(currentTime - lastGuiFrameTime);
            // Stored for the next call's frame-time measurement.
            lastGuiFrameTime = currentTime;

            // Every processed snapshot marks the machine as running again.
            TubeBase.GD.Production.MachineStopped = false;
            
            // The request flag is cleared before the rebuild, so one request triggers exactly one
            // rebuild.
            if (createNewReferenceTemplateImages == true)
            {
                // Clearing first means a request set again during the rebuild is kept for the next
                // call.
                createNewReferenceTemplateImages = false;
                // Rebuilds registration helpers, histograms and the NCC template from the current
                // mReference.
                CreateNewReferenceTemplateImages();
            }
            
            // This check uses the RegY left in GD by the previous call, because registration for
            // this snapshot has not run yet.
            bool isInStripeCorrectionArea1 = IsInStripeCorrectionArea(processedLines, stripedBitmapRingBufferSnapshot, aStripeCorrectionAreaStart[0], aStripeCorrectionAreaEnd[0], TubeBase.GD.Production.RegistrationXY.RegY)
                                          || IsInStripeCorrectionArea(processedLines, stripedBitmapRingBufferSnapshot, aStripeCorrectionAreaStart[1], aStripeCorrectionAreaEnd[1], TubeBase.GD.Production.RegistrationXY.RegY);
            // Stays false when the first check already hit, because registration and the second
            // check are then skipped.
            bool isInStripeCorrectionArea2 = false;

            // Fine offsets stay zero unless fine tuning runs, and are only passed on for the
            // registration text display.
            TubeBase.sRegistration registrationXYFine = TubeBase.sRegistration.Zero;

            // 20180322, backup because is about to be changed
            int backupRegX = TubeBase.GD.Production.RegistrationXY.RegX;
            // The registration values from before this call are kept so they can be restored if
            // the snapshot turns out to be in a stripe correction area.
            int backupRegY = TubeBase.GD.Production.RegistrationXY.RegY;
            // Sums every Shift applied to the snapshot below, so a single Shift(-backupShift)
            // later returns it to its original alignment.
            int backupShift = 0;

            // Inside a stripe correction area, registration is skipped entirely and RegistrationXY
            // keeps its previous value.
            if (!isInStripeCorrectionArea1)
            {
                // Registration runs when sync correction is enabled, or when a new reference is
                // pending and a first reference already exists to compare against; otherwise the
                // registration is zeroed.
                if (TubeBase.GD.Production.SyncCorrectionEnabled || (veryFirstReferenceImageHasBeenTaken && TakeNewReference))
                {
                    // 20171206, start measurement
                    long currentTickHistogram = Stopwatch.GetTimestamp();

                    // The first argument tells the histogram step whether the last fine match had
                    // a precision above 0.85; its result is the coarse, whole-pixel X/Y offset.
                    TubeBase.sRegistration registrationXYFullPixel = TubeBase.nqCalc.CalculateHistogramForSnapshootLong4(
                                                                        TubeBase.GD.Production.LastFineRegistrationPrecision > 0.85,
                                                                        stripedBitmapRingBufferSnapshot,
                                                                        TubeBase.GD.Settings.HistogramX,
                                                                        TubeBase.GD.Settings.HistogramW,
                                                                        TubeBase.GD.Settings.CameraRepeatHeightCorrected_lines,
                                                                        255,
                                                                        TubeBase.GD.Settings.WebMovementXMax,
                                                                        speedAboveZeroSpeedThreshold,
                                                                        TubeBase.GD.Production.HistogramActXData,
                                                                        TubeBase.GD.Production.HistogramRefXData,
                                                                        TubeBase.GD.Production.HistogramActYData,
                                                                        TubeBase.GD.Production.HistogramRefYData,
                                                                        TubeBase.GD.Production.HistogramDif2XData,
                                                                        TubeBase.GD.Production.HistogramDif2YData,
                                                                        TubeBase.GD.Production.NumberOfVisibleExtraLinesBeforeAndAfterRepeat);
                    // 20171206, stop measurement
                    if (TubeBase.GD.Settings.DisableXSynchronisation)
                        registrationXYFullPixel.RegX = 0;
                    // A disabled axis has its coarse component forced to zero before the result is
                    // stored.
                    if (TubeBase.GD.Settings.DisableYSynchronisation)
                        registrationXYFullPixel.RegY = 0;

                    long currentTickHistogram2 = Stopwatch.GetTimestamp();
                    // Records how long the histogram registration took, in Stopwatch ticks.
                    TubeBase.GD.Statistic.RegisterRegistrationHistogramMethodTime(currentTickHistogram2 - currentTickHistogram);

                    // GD now holds the coarse result; the fine step below adds to it.
                    TubeBase.GD.Production.RegistrationXY = registrationXYFullPixel;

                    // The last accepted dynamic repeat height bounds a plausible Y jump.
                    double repeatHeight = TubeBase.GD.Production.DynRepeatHeight.LastAcceptedValue;
                    // After a good fine match, a coarse Y larger than 90% of a repeat is rejected.
                    // For example, with a repeat height of 1000 lines, RegY = 950 exceeds 900 and
                    // is set to 0.
                    if (TubeBase.GD.Production.LastFineRegistrationPrecision > 0.85 &&
                        Math.Abs(registrationXYFullPixel.RegY) > 0.9 * repeatHeight)
                    {
                        // Only Y is rejected here; the coarse X stays.
                        TubeBase.GD.Production.RegistrationXY.RegY = 0;
                    }

                    // Aligns the snapshot by the coarse Y so the fine NCC step compares the right
                    // lines with its template.
                    stripedBitmapRingBufferSnapshot.Shift(TubeBase.GD.Production.RegistrationXY.RegY); // never remove this, is needed to get the right template for NCC
                    // backupShift now equals the coarse Y shift.
                    backupShift += TubeBase.GD.Production.RegistrationXY.RegY;

                    // The fine NCC step writes its precision to CurrentFineRegistrationPrecision
                    // and its offsets to registrationXYFine.
                    if (TubeBase.GD.Settings.EnableRegistrationFineTuning)
                    {
                        // 20180502, start measurement
                        long currentTickRegistration = Stopwatch.GetTimestamp();

                        // 20160510, use some neighbours to reduce possibility of gaps on metal surface
                        TubeBase.GD.Production.CurrentFineRegistrationPrecision = fastNCCRegistration(stripedBitmapRingBufferSnapshot, TubeBase.GD.Settings.DisableXSynchronisation, TubeBase.GD.Settings.DisableYSynchronisation, TubeBase.GD.Production.RegistrationXY.RegX, out registrationXYFine.RegX, out registrationXYFine.RegY);

                        // 20180502, stop measurement
                        long currentTickRegistration2 = Stopwatch.GetTimestamp();
                        // Records how long the NCC fine registration took, in Stopwatch ticks.
                        TubeBase.GD.Statistic.RegisterRegistrationNCCMethodTime(currentTickRegistration2 - currentTickRegistration);

                        // The fine X offset is added before the precision test; the low-precision
                        // branch then overwrites X with the last good value.
                        TubeBase.GD.Production.RegistrationXY.RegX += registrationXYFine.RegX;
                        // 0.85 is the same precision threshold used above for the coarse step.
                        if (TubeBase.GD.Production.CurrentFineRegistrationPrecision > 0.85)
                        {
                            // With a good match, the snapshot is shifted further by the fine Y
                            // offset.
                            stripedBitmapRingBufferSnapshot.Shift(registrationXYFine.RegY); // never remove this, is needed to get the right template for NCC
                            // backupShift now holds coarse plus fine Y. For example, coarse 5 and
                            // fine 2 give 7.
                            backupShift += registrationXYFine.RegY;

                            // The stored Y becomes the total of the coarse and fine offsets.
                            TubeBase.GD.Production.RegistrationXY.RegY += registrationXYFine.RegY;
                        }
                        else
                        {
                            // With a poor match, the coarse shift is undone so the snapshot
                            // returns to its unshifted alignment.
                            stripedBitmapRingBufferSnapshot.Shift(-TubeBase.GD.Production.RegistrationXY.RegY); // shift back to where we were
                            // This brings backupShift back to 0, matching the unshifted snapshot.
                            backupShift -= TubeBase.GD.Production.RegistrationXY.RegY;

                            // A poor match falls back to no Y offset.
                            TubeBase.GD.Production.RegistrationXY.RegY = 0;
                            // X falls back to the last good registration.
                            TubeBase.GD.Production.RegistrationXY.RegX = TubeBase.GD.Production.LastGoodRegistrationX;
                        }
                    }
                }
                else
                {
                    // Without sync correction or a pending reference, no offset is applied.
                    TubeBase.GD.Production.RegistrationXY = TubeBase.sRegistration.Zero;
                }

                // This second check uses the freshly measured RegY, so a snapshot moved into an
                // area by registration is caught too.
                isInStripeCorrectionArea2 = IsInStripeCorrectionArea(processedLines, stripedBitmapRingBufferSnapshot, aStripeCorrectionAreaStart[0], aStripeCorrectionAreaEnd[0], TubeBase.GD.Production.RegistrationXY.RegY)
                                            || IsInStripeCorrectionArea(processedLines, stripedBitmapRingBufferSnapshot, aStripeCorrectionAreaStart[1], aStripeCorrectionAreaEnd[1], TubeBase.GD.Production.RegistrationXY.RegY);
            }

            // Either check counts: the one before registration or the one after it.
            aIsInStripeCorrectionArea = (isInStripeCorrectionArea1 || isInStripeCorrectionArea2);

            // 20180323, check if sync out of range during stripe correction
            if (aIsInStripeCorrectionArea && emergencyErrorDuringStripeCorrection)
                emergencyErrorCounter = 3;
            else if (!aIsInStripeCorrectionArea && emergencyErrorCounter > 0)
            {
                // Outside a stripe correction area the counter falls by one per call. Starting at
                // 3, the next call gives 2, which counts as sync loss below; the call after gives
                // 1, which counts only when MayBeWrong is set; then 0, which no longer counts.
                --emergencyErrorCounter;
            }

            // 20180323, always restore backup if is in stripe correction area
            if (aIsInStripeCorrectionArea)
            {
                // Inside an area, all registration done in this call is discarded in favour of the
                // previous call's values.
                TubeBase.GD.Production.RegistrationXY.RegX = backupRegX;
                // Y is restored together with X.
                TubeBase.GD.Production.RegistrationXY.RegY = backupRegY;
                // Undoes every shift applied above. For example, after coarse 5 and fine 2, this
                // is Shift(-7).
                stripedBitmapRingBufferSnapshot.Shift(-backupShift);
                // Zeroing the fine Y keeps the registration display from showing a discarded
                // offset.
                registrationXYFine.RegY = 0;
            }

            // Only logged here; the flag also feeds the sync-loss decision below.
            if (TubeBase.GD.Production.RegistrationXY.MayBeWrong)
                TubeLog.nqLog.LogTraceWarning("MAY BE WRONG Y-SYNC.");

            // Sync loss blocks reference capture, starting the zone rebuild, inspection and
            // distance monitoring for this snapshot.
            bool syncLossDuringStripeCorrection = aIsInStripeCorrectionArea || emergencyErrorCounter >= 2 || (emergencyErrorCounter == 1 && TubeBase.GD.Production.RegistrationXY.MayBeWrong);
            // When set below, this stops the same snapshot from also being appended to the
            // reference image sequence.
            bool isNewReference = false;

            // 20150512, overwrite and restart program
            if (TakeNewReference && !syncLossDuringStripeCorrection)
            {
                // A pending reference request is consumed only when there is no sync loss;
                // otherwise it stays pending for a later call.
                TakeNewReference = false;

                // Marks this snapshot as the new reference for the sequence logic further down.
                isNewReference = true;

                // 20150529, is needed to calculate correct values
                if (veryFirstReferenceImageHasBeenTaken)
                    lastRepeatNumberOfReferenceImageSinceLastProgramReset = TubeBase.GD.Production.RepeatNumberOfReferenceImageSinceLastProgramReset;

                // Records at which repeat since program reset the reference was taken.
                TubeBase.GD.Production.RepeatNumberOfReferenceImageSinceLastProgramReset = TubeBase.GD.Production.NumberOfRepeatsSinceLastProgramReset;

                // Records the reference's repeat number from the active roll defect history.
                TubeBase.GD.Production.RepeatNumberOfReferenceImage = TubeBase.GD.Production.ActiveRollDefectHistory.RepeatCounterTotal;
                // The reference's absolute line is the processed line count plus the camera repeat
                // offset plus the registration Y.
                TubeBase.GD.Production.LineNumberOfReferenceImage = TubeBase.GD.Statistic.ProcessedLines + TubeBase.GD.Production.CameraRepeatY + TubeBase.GD.Production.RegistrationXY.RegY;

                // Copies the aligned snapshot into mReference, using the camera repeat position,
                // the invisible extra lines around the repeat and the used stripe width.
                TubeSystem.nqUtilities.CopyBufferNTimesLength(stripedBitmapRingBufferSnapshot,
                                                              TubeBase.GD.Memory.mReference,
                                                              4,
                                                              TubeBase.GD.Production.CameraRepeatY,
                                                              TubeBase.GD.Production.NumberOfInvisibleExtraLinesBeforeAndAfterRepeat,
                                                              TubeBase.GD.Settings.StripeWidthTotalNumberOfUsedPixels);

                // Debug images are written only when enabled in the settings.
                if (TubeBase.GD.Settings.GenerateDebugImages)
                    TubeSystem.nqUtilities.SaveBuffer(TubeBase.GD.Memory.mReference, TubeSystem.nqDirectory.pathDebug, TubeSystem.nqFile.ReferenceFileName, -TubeBase.GD.Production.NumberOfInvisibleExtraLinesBeforeAndAfterRepeat, 4 * TubeBase.GD.Memory.mReference.RowsInUse + TubeBase.GD.Production.NumberOfInvisibleExtraLinesBeforeAndAfterRepeat);

                // Called before the sample zone settings are adjusted and the templates rebuilt.
                _inv_ResetRepeatZoneLocation();

                // make zone in image visible relativ to image size on cylinder
                TubeBase.GD.Settings.RegistrationSampleZoneX = AuxMath.LimitValue(TubeBase.GD.Settings.RegistrationSampleZoneX, 0, TubeBase.GD.Settings.StripeWidthTotalNumberOfUsedPixels - 64);
                // Bounds the registration sample zone start to 0 through width minus 64 columns
                // and 0 through repeat height minus 21 lines. This is done before
                // CreateNewReferenceTemplateImages reads these settings.
                TubeBase.GD.Settings.RegistrationSampleZoneY = AuxMath.LimitValue(TubeBase.GD.Settings.RegistrationSampleZoneY, 0, TubeBase.GD.Settings.CameraRepeatHeightCorrected_lines - 21);

                // The new mReference requires the histograms, NCC template and distance profiles
                // to be rebuilt.
                CreateNewReferenceTemplateImages();

                // From now on, a pending reference request also enables registration on later
                // calls.
                veryFirstReferenceImageHasBeenTaken = true;
                // Consumed by the display step further down in this same call.
                showNewReference = true;
                // Marks in GD that a reference image is available.
                TubeBase.GD.Production.ReferenceImagePresent = true;
            }

            // 20170623, make picture of code + images

            int ledCode = -1;
            // 20170623, this tell us if a LED code is within traversing range
            if (!IsLedCodeWithinLinesRecentlyFound && TubeBase.GD.TCProduction.TakeNewReferenceImageSequence && !isNewReference)
            {
                // The absolute line where the camera stripe ends is used to test whether a trigger
                // position falls within this snapshot.
                long absoluteLineEndCameraStripe = TubeBase.GD.Statistic.ProcessedLines + TubeBase.GD.Production.CameraRepeatY + TubeBase.GD.Production.RegistrationXY.RegY;
                // The last accepted dynamic repeat height, rounded to whole lines.
                int actualRepeatHeight = (int)Math.Round(TubeBase.GD.Production.DynRepeatHeight.LastAcceptedValue);
                // ledCode is set only here and otherwise stays -1. The search is skipped while a
                // previous find is still active, so one find covers the whole sequence until the
                // flag is reset.
                IsLedCodeWithinLinesRecentlyFound = nqTraversingCameraCode.Instance.IsLedCodeWithinLines(TubeBase.GD.TCProduction.TriggerAbsolutePositions_lines, absoluteLineEndCameraStripe, actualRepeatHeight, TubeBase.GD.Settings.CameraStripeHeight_lines, out ledCode);
            }

            // 20170624, this only append a single stripe
            if (TubeBase.GD.TCProduction.TakeNewReferenceImageSequence && !isNewReference && IsLedCodeWithinLinesRecentlyFound)
            {
                // Lines before and after the repeat that are appended along with it.
                int repeatOffset = TubeBase.GD.Production.NumberOfVisibleExtraLinesBeforeAndAfterRepeat;

                // 20170627, decision point
                bool isFirstImageInSequence = TubeBase.GD.TCProduction.CurrentReferenceImageSequenceLength == 0;
                // The sequence ends when its length reaches the label count minus one. For
                // example, with 4 labels, length 0 is the first image and length 3 is the last.
                bool isLastImageInSequence = TubeBase.GD.TCProduction.CurrentReferenceImageSequenceLength >= TubeBase.GD.Settings.TraversingCamera_NumberOfLabelsOnCylinder - 1;

                // The last image uses the corrected distance between images as its height; all
                // other images use the full corrected repeat height.
                int stripeHeightToUse = isLastImageInSequence ? TubeBase.GD.Settings.TraversingCamera_CorrectedDistanceBetweenImages_StripeCameraLinesRounded : TubeBase.GD.Settings.CameraRepeatHeightCorrected_lines;

                // The first image starts a new sequence.
                if (isFirstImageInSequence)
                {
                    // Remembers where the sequence started in the ring buffer; this value is
                    // passed with every ready event.
                    sequence_StripedBitmapRingBufferSnapshot_TopLine_Repeat = stripedBitmapRingBufferSnapshot.TopLine;
                    // The LED code found for the first image is kept for the ready events.
                    sequence_StripedBitmapRingBufferSnapshot_TopLine_LedCode = ledCode;

                    // With useSequence set, stripes are copied into mReferenceImageSequence. Each
                    // append returns the top line where the next append continues.
                    if (useSequence)
                        mCurrentTopLineOfSequence = nqUtilities.AppendBufferContinuous(isFirstImageInSequence, isLastImageInSequence, stripedBitmapRingBufferSnapshot, sequence_StripedBitmapRingBufferSnapshot_TopLine_Repeat, TubeBase.GD.Memory.mReferenceImageSequence, repeatOffset, stripeHeightToUse, TubeBase.GD.Settings.StripeWidthTotalNumberOfUsedPixels);
                    else
                        nqUtilities.AppendBufferContinuousSkip(isFirstImageInSequence, isLastImageInSequence, stripeHeightToUse, ref sequence_RowsInUse);
                }
                else
                {
                    // Later images continue at the top line returned by the previous append.
                    if (useSequence)
                        mCurrentTopLineOfSequence = nqUtilities.AppendBufferContinuous(isFirstImageInSequence, isLastImageInSequence, stripedBitmapRingBufferSnapshot, mCurrentTopLineOfSequence, TubeBase.GD.Memory.mReferenceImageSequence, repeatOffset, stripeHeightToUse, TubeBase.GD.Settings.StripeWidthTotalNumberOfUsedPixels);
                    else
                        nqUtilities.AppendBufferContinuousSkip(isFirstImageInSequence, isLastImageInSequence, stripeHeightToUse, ref sequence_RowsInUse);
                }

                // Counts this image in the sequence.
                TubeBase.GD.TCProduction.IncrementReferenceImageSequenceLength();
                // The sequence is complete once its length reaches the number of labels on the
                // cylinder.
                if (TubeBase.GD.TCProduction.CurrentReferenceImageSequenceLength >= TubeBase.GD.Settings.TraversingCamera_NumberOfLabelsOnCylinder)
                {
                    // 20170530, reset traversing camera queue
                    if (!TubeBase.GD.TCProduction.IsContinuousTakeNewReferenceImageSequence)
                        TubeBase.GD.TCProduction.TriggerAbsolutePositions_lines.Clear();

                    // Re-enables the LED code search for the next sequence.
                    IsLedCodeWithinLinesRecentlyFound = false;

                    if (useSequence)
                    {
                        // Debug images are written only when enabled in the settings.
                        if (TubeBase.GD.Settings.GenerateDebugImages)
                            TubeSystem.nqUtilities.SaveBuffer(TubeBase.GD.Memory.mReferenceImageSequence, TubeSystem.nqDirectory.pathDebug, TubeSystem.nqFile.ReferenceImageSequenceFileName);

                        // Reports the completed sequence; here the sequence image comes from
                        // mReferenceImageSequence and its rows in use.
                        TubeBase.GD.SystemProvider.TraversingCamera.RaiseImageSequenceReadyEvent(useSequence, TubeBase.GD.Memory.mReferenceImageSequence,
                                                    TubeBase.GD.TCProduction.CurrentReferenceImageSequenceLength, TubeBase.GD.Settings.TraversingCamera_NumberOfLabelsOnCylinder,
                                                    true,
                                                    TubeBase.GD.Memory.StripedBitmapRingBuffer, sequence_StripedBitmapRingBufferSnapshot_TopLine_Repeat, sequence_StripedBitmapRingBufferSnapshot_TopLine_LedCode, TubeBase.GD.Memory.mReferenceImageSequence.RowsInUse, TubeBase.GD.Settings.StripeWidthTotalNumberOfUsedPixels);
                    }
                    else
                    {
                        // Without useSequence, only the row count in sequence_RowsInUse was
                        // accumulated, so a debug image has to be cut from the ring buffer itself.
                        if (TubeBase.GD.Settings.GenerateDebugImages)
                        {
                            // The row count accumulated by the skipping appends.
                            int rows = sequence_RowsInUse;
                            // The used stripe width gives the debug image's column count.
                            int columns = TubeBase.GD.Settings.StripeWidthTotalNumberOfUsedPixels;
                            // An empty row or column count skips the debug image.
                            if (rows > 0 && columns > 0)
                            {
                                // Takes a circular snapshot of the ring buffer with the
                                // accumulated number of rows.
                                ExclusiveNativeBuffer snapshot = TubeBase.GD.Memory.StripedBitmapRingBuffer.CreateCircularSnapShot(sequence_StripedBitmapRingBufferSnapshot_TopLine_LedCode, rows);
                                // Converts the snapshot into referenceBitmap.
                                snapshot.ToBitmap2(ref referenceBitmap, false, 0, rows, 0, columns);
                                // The file name gets a timestamp prefix, so each completed
                                // sequence writes a new debug file.
                                referenceBitmap.Save(System.IO.Path.Combine(TubeSystem.nqDirectory.pathDebug, "New_" + (DateTime.Now.ToString("yyyyMMdd_hhmmss@fff")) + "_" + TubeSystem.nqFile.ReferenceImageSequenceFileName), System.Drawing.Imaging.ImageFormat.Bmp);
                            }
                        }

                        // Reports the completed sequence with the accumulated row count instead of
                        // the sequence buffer's rows.
                        TubeBase.GD.SystemProvider.TraversingCamera.RaiseImageSequenceReadyEvent(useSequence, TubeBase.GD.Memory.mReferenceImageSequence,
                            TubeBase.GD.TCProduction.CurrentReferenceImageSequenceLength, TubeBase.GD.Settings.TraversingCamera_NumberOfLabelsOnCylinder,
                            true, TubeBase.GD.Memory.StripedBitmapRingBuffer, sequence_StripedBitmapRingBufferSnapshot_TopLine_Repeat, sequence_StripedBitmapRingBufferSnapshot_TopLine_LedCode, sequence_RowsInUse, TubeBase.GD.Settings.StripeWidthTotalNumberOfUsedPixels);
                    }

                    // In continuous mode the request stays active, so the next sequence starts
                    // automatically.
                    if (!TubeBase.GD.TCProduction.IsContinuousTakeNewReferenceImageSequence)  // 20170530, always take new reference image within limits
                        TubeBase.GD.TCProduction.TakeNewReferenceImageSequence = false;
                    // Resets the sequence length for both continuous and one-shot modes.
                    TubeBase.GD.TCProduction.ResetReferenceImageSequenceLength();
                }
                else
                {
                    // An unfinished sequence is reported with false, carrying the current length.
                    if (useSequence)
                        TubeBase.GD.SystemProvider.TraversingCamera.RaiseImageSequenceReadyEvent(useSequence, TubeBase.GD.Memory.mReferenceImageSequence,
                                                    TubeBase.GD.TCProduction.CurrentReferenceImageSequenceLength, TubeBase.GD.Settings.TraversingCamera_NumberOfLabelsOnCylinder,
                                                    false,
                                                    TubeBase.GD.Memory.StripedBitmapRingBuffer, sequence_StripedBitmapRingBufferSnapshot_TopLine_Repeat, sequence_StripedBitmapRingBufferSnapshot_TopLine_LedCode,
                                                    TubeBase.GD.Memory.mReferenceImageSequence.RowsInUse, TubeBase.GD.Settings.StripeWidthTotalNumberOfUsedPixels);
                    else
                        TubeBase.GD.SystemProvider.TraversingCamera.RaiseImageSequenceReadyEvent(useSequence, TubeBase.GD.Memory.mReferenceImageSequence,
                                                    TubeBase.GD.TCProduction.CurrentReferenceImageSequenceLength, TubeBase.GD.Settings.TraversingCamera_NumberOfLabelsOnCylinder,
                                                    false, TubeBase.GD.Memory.StripedBitmapRingBuffer, sequence_StripedBitmapRingBufferSnapshot_TopLine_Repeat, sequence_StripedBitmapRingBufferSnapshot_TopLine_LedCode, sequence_RowsInUse, TubeBase.GD.Settings.StripeWidthTotalNumberOfUsedPixels);
                }
            }

            if (showNewReference)
            {
                // Cleared before the display call, so the new reference is shown only once.
                showNewReference = false;
                _inv_ShowNewReference();
            }

            // Shows the coarse-plus-fine registration and the fine result of this call; after a
            // stripe-area restore, the fine Y has been zeroed.
            _inv_UpdateRegistrationText(TubeBase.GD.Production.RegistrationXY, registrationXYFine, TubeBase.GD.Production.CurrentFineRegistrationPrecision);

            // Clears all defect result channels and the zoom buffer once per request.
            if (clearDefectBuffers)
            {
                // The defect result's channels are cleared one by one.
                TubeBase.GD.Memory.mDefectResult.R.Clear();
                TubeBase.GD.Memory.mDefectResult.G.Clear();
                TubeBase.GD.Memory.mDefectResult.B.Clear();
                TubeBase.GD.Memory.mDefectResult.Gray.Clear();
                TubeBase.GD.Memory.mDefectResult.Green.Clear();
                TubeBase.GD.Memory.mDefectResult.mGray.Clear();

                // The zoom buffer is cleared along with the defect result channels.
                TubeBase.GD.Memory.mDefectResultZoom.Clear();
                clearDefectBuffers = false;
            }

            // 20150528, Coarse inspection and fine inspection
            if ((TubeBase.GD.Production.RunCoarseInspection || TubeBase.GD.Production.RunFineInspection) && !syncLossDuringStripeCorrection)
            {
                // 20170209, calculate new inspection zones if something has changed
                if (generateMinMaxImages || generateInspectionZones)
                {
                    // The flag values are captured before they are cleared, so the thread receives
                    // the values that requested the work.
                    object[] aParameters = { generateMinMaxImages, generateInspectionZones };

                    // Cleared so the rebuild is started only once per request.
                    generateMinMaxImages = false;
                    generateInspectionZones = false;

                    // Disables the inspection button until the thread's stop callback enables it
                    // again.
                    this._GenerateMinMaxImagesAndInspectionZonesThreadStart();
                    // Copies mReference into mReferenceClone before the rebuild thread starts.
                    ExclusiveNativeBuffer.CloneData(TubeBase.GD.Memory.mReference, TubeBase.GD.Memory.mReferenceClone);

                    // The current synchronization context is handed to the thread so its stop
                    // callback can post back through it.
                    System.Threading.SynchronizationContext syncContext = System.Threading.SynchronizationContext.Current;
                    // The coarse factory is used when coarse inspection is active; otherwise the
                    // fine factory is used.
                    nqBaseThread thread = TubeBase.GD.Production.RunCoarseInspection
                                                        ? nqCoarseInspectionGenerateMinMaxImagesAndInspectionZonesThreadFactory.Instance.CreateThread(syncContext, Thread_CoarseMainGenerateMinMaxImagesAndInspectionZones, aParameters, GenerateMinMaxImagesAndInspectionZonesThreadStop)
                                                        : nqFineInspectionGenerateMinMaxImagesAndInspectionZonesThreadFactory.Instance.CreateThread(syncContext, Thread_FineMainGenerateMinMaxImagesAndInspectionZones, aParameters, GenerateMinMaxImagesAndInspectionZonesThreadStop);
                    // The thread is started here and is not awaited; this method continues
                    // straight on.
                    thread.Start();
                }
                else
                    canDoCalculationMinMaxImagesOrInspectionZones = true;
            }

            // Stays false when inspection is skipped because of sync loss.
            bool isDefect = false;

            if (!syncLossDuringStripeCorrection)
            {
                // 20180422, start measurement
                long currTicks = Stopwatch.GetTimestamp();

                // Coarse inspection takes precedence when both modes are enabled.
                if (TubeBase.GD.Production.RunCoarseInspection)
                {
                    isDefect = CoarseInspection(repeatCounterTotal, processedLines, stripedBitmapRingBufferSnapshot, indexOfCurrentRepeatInLiveView, TubeBase.GD.Production.RegistrationXY.RegX, TubeBase.GD.Production.RegistrationXY.RegY, TubeBase.GD.Production.CurrentFineRegistrationPrecision, false, false);
                }
                else if (TubeBase.GD.Production.RunFineInspection)
                {
                    // The profilers are reset before each fine inspection, so the times they
                    // report cover this snapshot only.
                    profileMM.Reset();
                    profileDD.Reset();
                    // The fine inspection also fills the profilers with the timings registered
                    // below.
                    isDefect = FineInspection(repeatCounterTotal, processedLines, stripedBitmapRingBufferSnapshot, TubeBase.GD.Production.RegistrationXY.RegX, TubeBase.GD.Production.RegistrationXY.RegY, TubeBase.GD.Production.CurrentFineRegistrationPrecision, blobFilter, false, false, profileMM, profileDD);

                    // Fine-inspection timings are registered only while the settings window allows
                    // timing updates.
                    if (settingsWindow.FITimingUpdateable)
                    {
                        TubeBase.GD.StatisticFI.RegisterTimeTicks(TubeBase.fiStatisticEntry.MinMax_Ticks, profileMM.TicksSum);
                        TubeBase.GD.StatisticFI.RegisterTimeTicks(TubeBase.fiStatisticEntry.MinMax_Split_Ticks, profileMM.TicksSplit);
                        TubeBase.GD.StatisticFI.RegisterTimeTicks(TubeBase.fiStatisticEntry.MinMax_Normal_Ticks, profileMM.TicksMinMax);
                        TubeBase.GD.StatisticFI.RegisterTimeTicks(TubeBase.fiStatisticEntry.MinMax_Erode_Ticks, profileMM.TicksErode);
                        TubeBase.GD.StatisticFI.RegisterTimeTicks(TubeBase.fiStatisticEntry.MinMax_Dilate_Ticks, profileMM.TicksDilate);
                        TubeBase.GD.StatisticFI.RegisterTimeTicks(TubeBase.fiStatisticEntry.DD_Ticks, profileDD.TicksSum);
                        TubeBase.GD.StatisticFI.RegisterTimeTicks(TubeBase.fiStatisticEntry.DD_Comparision_Ticks, profileDD.TicksComparision);
                        TubeBase.GD.StatisticFI.RegisterTimeTicks(TubeBase.fiStatisticEntry.DD_LaneMask_Native_Ticks, profileDD.TicksLaneMask);
                        TubeBase.GD.StatisticFI.RegisterTimeTicks(TubeBase.fiStatisticEntry.DD_Morphology_Native_Ticks, profileDD.TicksMorphology);
                        TubeBase.GD.StatisticFI.RegisterTimeTicks(TubeBase.fiStatisticEntry.DD_BlobFilter_Native_Ticks, profileDD.TicksBlobFilter);
                        TubeBase.GD.StatisticFI.RegisterTimeTicks(TubeBase.fiStatisticEntry.DD_RegisterErrors_Ticks, profileDD.TicksErrorAssign);

                        // Called after all timings have been registered.
                        TubeBase.GD.StatisticFI.SyncCount();
                    }
                }

                // 20150910, distance monitoring
                distanceMonitoring.DoMeasure(stripedBitmapRingBufferSnapshot, repeatCounterTotal, TubeBase.GD.Production.RegistrationXY.RegX, TubeBase.GD.Production.RegistrationXY.RegY);

                // 20180422, stop measurement
                long currTicks2 = Stopwatch.GetTimestamp();
                // The recorded inspection time also includes the distance monitoring step.
                TubeBase.GD.Statistic.RegisterInspectionTime(currTicks2 - currTicks);
            }

            // Logs the sync-loss inputs and the inspection result for each snapshot.
            TubeLog.nqLog.LogTraceInfo("aIsInStripeCorrectionArea={0}, emergencyErrorCounter={1}, GD.Production.RegistrationXY.MayBeWrong={2}, isDefect={3}", aIsInStripeCorrectionArea, emergencyErrorCounter, TubeBase.GD.Production.RegistrationXY.MayBeWrong, isDefect);

            // The first repeat of a live-view group fixes the display origin and resets the sticky
            // defect flag.
            if (indexOfCurrentRepeatInLiveView == 0)
            {
                // Later repeats in the group are placed relative to this top line.
                topLineToDisplayFrom = stripedBitmapRingBufferSnapshot.TopLine;
                showDefectBuffer = false;
            }

            // The number of lines between this snapshot's top line and the group's origin; for the
            // first repeat it is measured against its own top line.
            int diff = stripedBitmapRingBufferSnapshot.GetLinesDiff(stripedBitmapRingBufferSnapshot.TopLine, topLineToDisplayFrom);
            // Copies the R-channel defect result into the zoom buffer, placed diff lines down,
            // with RegX passed as the horizontal offset.
            TubeBase.GD.Memory.mDefectResultZoom.CopyLines(TubeBase.GD.Memory.mDefectResult.R, TubeBase.GD.Production.RegistrationXY.RegX, 0, diff, TubeBase.GD.Memory.mDefectResult.R.RowsInUse);

            // Once a fine-inspection defect is seen, the defect overlay stays on for the rest of
            // the group.
            showDefectBuffer = showDefectBuffer || ((TubeBase.GD.Production.RunFineInspection && isDefect));

            // The live image is drawn only on the last repeat of a group.
            if (indexOfCurrentRepeatInLiveView == numberOfRepeatsToShowInLiveView - 1)
            {
                // Rounds half values away from zero, so an average of 1000.5 lines becomes 1001.
                int repeatHeight = (int)Math.Round(TubeBase.GD.Production.DynRepeatHeight.AverageValue, MidpointRounding.AwayFromZero);
                int firstLineToShow;
                int heightToShow;
                if (TubeBase.GD.Production.ShowLiveImagesInFullHeightDuringProcessStripedImage)
                {
                    // Full height starts at the buffer top and includes the visible extra lines at
                    // both ends.
                    firstLineToShow = 0;
                    // For example, diff 2000, repeat 1000 and 50 extra lines give 2000 + 1000 +
                    // 100 = 3100 lines.
                    heightToShow = diff + repeatHeight + 2 * TubeBase.GD.Production.NumberOfVisibleExtraLinesBeforeAndAfterRepeat;
                }
                else
                {
                    // Without full height, the extra lines above the repeat are skipped.
                    firstLineToShow = TubeBase.GD.Production.NumberOfVisibleExtraLinesBeforeAndAfterRepeat;
                    // Without the extra lines, the height is the group's line span plus one
                    // repeat.
                    heightToShow = diff + repeatHeight;
                }

                // Moves the start back to the group's first repeat and onto the camera repeat
                // position. For example, 50 extra lines, diff 2000 and CameraRepeatY 300 give 50 −
                // 2000 + 300 = −1650.
                firstLineToShow -= diff;
                firstLineToShow += TubeBase.GD.Production.CameraRepeatY;
                // The zoom buffer's rows in use are set to the height being shown.
                TubeBase.GD.Memory.mDefectResultZoom.RowsInUse = heightToShow;
                // Matches the zoom buffer's width to the defect result's width.
                TubeBase.GD.Memory.mDefectResultZoom.ColumnsInUse = TubeBase.GD.Memory.mDefectResult.R.ColumnsInUse;

                    // Shows the inspection foreground map instead of the defect overlay; with the
                    // shadow buffer enabled, the shadow map is used.
                    if (TubeBase.GD.Production.ShowInspectionForegroundMapInsteadOfDefectImageInLiveView)
                    {
                        _inv_WPFShowLiveImage(stripedBitmapRingBufferSnapshot, TubeBase.GD.Production.UseShadowBufferMinMax ? TubeBase.GD.Memory.mFeatureMapByteShadow : TubeBase.GD.Memory.mFeatureMapByte, true, TubeBase.GD.Production.RegistrationXY.RegX, 0, 0, TubeBase.GD.Settings.StripeWidthTotalNumberOfUsedPixels, firstLineToShow, TubeBase.GD.Production.NumberOfVisibleExtraLinesBeforeAndAfterRepeat, heightToShow, PixelFormats.Bgr32);
                    }
                    else
                    {
                        // 20160624, wait for manual defect confirmation
                        if (TubeBase.GD.Settings.ManualDefectConfirmation && showDefectBuffer)
                        {
                            // With manual confirmation enabled, a defect in this group sets the
                            // wait flag before the image is shown.
                            TubeBase.GD.Production.WaitForManualDefectConfirmation = true;
                            // Updates the live view for the manual defect confirmation wait.
                            _inv_butLiveViewWaitForManualDefectConfirmation();
                        }

                        // The arguments of this default view are kept in fields.
                        lastDefaultView_stripedBitmapRingBufferSnapshot = stripedBitmapRingBufferSnapshot;
                        lastDefaultView_GD_Production_RegistrationXY_RegX = TubeBase.GD.Production.RegistrationXY.RegX;
                        lastDefaultView_firstLineToShow = firstLineToShow;
                        lastDefaultView_heightToShow = heightToShow;
                        // Draws the snapshot with the zoom buffer as the defect overlay, shown
                        // only when the sticky defect flag is set.
                        _inv_WPFShowLiveImage(stripedBitmapRingBufferSnapshot, TubeBase.GD.Memory.mDefectResultZoom, showDefectBuffer, TubeBase.GD.Production.RegistrationXY.RegX, 0, 0, TubeBase.GD.Settings.StripeWidthTotalNumberOfUsedPixels, firstLineToShow, TubeBase.GD.Production.NumberOfVisibleExtraLinesBeforeAndAfterRepeat, heightToShow, PixelFormats.Bgr32);
                    }

                // The zoom buffer's used lines are cleared once drawn, so the next group starts
                // from an empty buffer.
                TubeBase.GD.Memory.mDefectResultZoom.ClearUsedLines();
            }

            // Counts repeats since machine start; the count is capped at ResumeAfterStart_repeats.
            TubeBase.GD.Production.NumberOfRepeatsSinceLastMachineStart++;
            if (TubeBase.GD.Production.NumberOfRepeatsSinceLastMachineStart > TubeBase.GD.Settings.ResumeAfterStart_repeats)
                TubeBase.GD.Production.NumberOfRepeatsSinceLastMachineStart = (int)(TubeBase.GD.Settings.ResumeAfterStart_repeats);            
                
            // Returns the defect result of this call's inspection.
            return isDefect;
        }
    }
}
