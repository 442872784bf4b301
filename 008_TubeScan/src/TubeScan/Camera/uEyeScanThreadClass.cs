/*
 * Takes frames from the stripe cameras and the traversing camera on a camera thread and turns them
 * into stored stripes, statistics, processing tasks and trigger-offset corrections. For each
 * stripe frame, doEventCameraFrame shifts the top lines by any missed triggers. It can then draw
 * simulated LED codes and mirror the image, and hands the frame to ProcessCameraStripes, which
 * copies it into the ring buffer, reads the sync LEDs on the master stripe, queues a task and
 * drives the output queues. Traversing camera frames go to doEventTraversingCameraFrame, which
 * copies each into a rotating locked buffer and either takes a reference image or registers the
 * live image against it to adjust the trigger offset. Stepper-motor events from another thread
 * reach that path only through volatile flags, and sync LED calibration runs as an off-image phase
 * followed by an on-image phase across many frames.
 */
using System;
using System.Threading;
using TubeBase;
using System.ComponentModel;
using System.Drawing;
using TubeHardware;
using TubeLog;
using TubeSystem;
using TubeTraverse;
using nqEdgeDetect;
using System.Collections.Concurrent;
using TubeInterop;
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace TubeScan
{
    /// <summary> is the camera thread </summary>
    class uEyeScanThreadClass : uEyeThreadClass
    {
        /// <summary>
        /// Code drawn into the first stripe when LED simulation is on. The frame draws the value
        /// left by the previous frame before recomputing it, so each drawn code lags one frame; 0
        /// means no code for that frame.
        /// </summary>
        protected int generatedLEDCode;
        /// <summary>
        /// Repeat counter seen at the last nonzero drawn code; used only for the console trace of
        /// the difference between draws.
        /// </summary>
        int lastDrawLEDCode = 0;
        /// <summary>
        /// Baseline line count subtracted in DistanceFromLastLEDPosition.
        /// </summary>
        private long lastSimulatedLEDPosition;
        /// <summary>
        /// Simulated LEDs sit 50 pixels in from the left edge, or at StripeWidthPerCamera - 50 when
        /// simulating on the right.
        /// </summary>
        private const int simulatedLedCodePadding = 50;
        private const int simulatedLedCodeDistance = 15;
        /// <summary>
        /// Registration failures counted since the last reference image; reset only when a new
        /// reference image is taken. When it reaches the configured limit, a new reference image is
        /// requested.
        /// </summary>
        private int numberOfRegistrationQualityFails = 0;
        /// <summary>
        /// Cleared at the start of every stripe frame and set when a nonzero sync LED state is read
        /// from the master stripe.
        /// </summary>
        private bool isSynLedCodeFound;
        /// <summary>
        /// Last decoded sync LED value and its range-error flag. ProcessSingleStripeOnEagleView
        /// resets them for each processed frame, and the stream recorder writes them with the
        /// stripes. When stripes are only captured, the previous frame's values are recorded.
        /// </summary>
        private int syncLedsState;
        private bool syncLedsStateError;
        /// <summary>
        /// Two-phase calibration requests. StartLedSynchronistaionCalibration sets the off phase.
        /// When the off phase finishes, it sets the on phase, and that phase raises the
        /// calibration-complete event.
        /// </summary>
        public bool TakeSyncLedsOffImage;
        public bool TakeSyncLedsOnImage;
        /// <summary>
        /// Created at field initialisation, so it captures the SynchronizationContext of the thread
        /// that constructs this object. Posts then run on that context, for example the UI thread,
        /// rather than on the camera thread.
        /// </summary>
        private AsyncOperation asyncOp = AsyncOperationManager.CreateOperation(null);
        /// <summary>
        /// Passed to GD.Statistic.NewStripeArrived for each stripe. Entries 0 and c1 are copied
        /// into every new task.
        /// </summary>
        private int[] acquiredLines = new int[4];

        /// <summary>
        /// Hidden so the thread can only be built with the camera configuration below.
        /// </summary>
        private uEyeScanThreadClass()
        {
        }

        /// <summary>
        /// All camera counts and simulation switches are kept by the base class.
        /// </summary>
        public uEyeScanThreadClass(int aNumberOfStripeCamerasExpected, bool aTraversingCameraExpected, bool aUseSimulation, bool aEnableMissingTriggerDetection)
            : base(aNumberOfStripeCamerasExpected, aTraversingCameraExpected, aUseSimulation, aEnableMissingTriggerDetection)
        {
        }

        /// <summary>
        /// On a camera timeout, both the defect queue and the final-stop queue are given a line
        /// position HoldBeforeStop_lines ahead of the processed lines, so old entries are cleared
        /// even when no frames arrive.
        /// </summary>
        protected override void doEventTimeOut()
        {
            GD.Production.qDefects.ClearOldEntries(GD.Statistic.ProcessedLines + GD.Settings.HoldBeforeStop_lines);
            GD.Production.qFinalStop.ClearOldEntries(GD.Statistic.ProcessedLines + GD.Settings.HoldBeforeStop_lines);
        }

        /// <summary> raises the UpdateInfos event asynchronously </summary>
        protected override void doEventUpdateInfos()
        {
            // The update is marshalled to the captured context instead of being raised on the
            // camera thread.
            asyncOp.Post(delegate
            {
                GD.SystemProvider.RaiseUpdateInfosEvent();
            }, null);
            Thread.Sleep(2);
        }

        /// <summary>
        /// Fires the real traversing camera only when simulation forces it, once per stretch of
        /// ratio triggers. With a ratio of 2.5, a counter of 5 gives 2.0, whose fraction 0 is below
        /// 0.4, so it fires. A counter of 6 gives 2.4, whose fraction 0.4 is not below 0.4, so it
        /// does not fire.
        /// </summary>
        protected override void triggerTraversingCamera()
        {
            double interval = TriggersSinceLastMachineStopCounter / GD.Settings.CameraRepeatHeightCorrectedVsCameraStripeHeightRatio;
            if(ForceUseRealTraversingCameraDuringSimulation && (interval - Math.Floor(interval) < ((double)1.0) / GD.Settings.CameraRepeatHeightCorrectedVsCameraStripeHeightRatio))
            {
                TraversingCameraForceTrigger.Set();
            }
        }

        /// <summary>
        /// Lines of camera 0 accumulated since lastSimulatedLEDPosition.
        /// </summary>
        private long DistanceFromLastLEDPosition
        {
            get
            {
                return GD.Statistic.AccumulatedLines0 - lastSimulatedLEDPosition;
            }
        }

        /// <summary>
        /// Steps for one set of stripes, in order: missed-trigger shift, optional emergency fill,
        /// simulated LED drawing, simulated mirroring, then either release or full processing, and
        /// finally optional recording.
        /// </summary>
        protected override void doEventCameraFrame(IntPtr[] aLastStripes, int[] aTopLines, int[] aMissedTriggers, UInt64 aHardwareTimestamp, bool aEmergencyError)
        {
            // Each camera's top line is pushed forward by its own missed triggers times the stripe
            // height, while maxStripeCorrectionLines keeps the largest count across cameras.
            // Example: a stripe height of 64 and missed triggers [0, 2] move camera 1 by 128 lines
            // and give a maximum of 2 × 64 = 128 lines.
            int maxStripeCorrectionLines = 0;
            for (int i = 0; i < NumberOfStripeCamerasExpected; i++)
            {
                if (maxStripeCorrectionLines < aMissedTriggers[i])
                { maxStripeCorrectionLines = aMissedTriggers[i]; }
                aTopLines[i] = (int)stripedBitmapRingBufferSnapshot.ApplyOffset((long)aTopLines[i], (long)(GD.Settings.CameraStripeHeight_lines * aMissedTriggers[i]));
            }
            maxStripeCorrectionLines *= GD.Settings.CameraStripeHeight_lines;

            // Reset before any sync LED reading for this frame.
            isSynLedCodeFound = false;

            // Every stripe of the frame is filled, and the counter drops once per stripe, so the
            // counter is consumed in stripes, not frames.
            if (mEmergencyGenerateDefects > 0)
            {
                foreach (IntPtr bitmapFrame in aLastStripes)
                {
                    nqImaging.FillStripe(bitmapFrame, GD.Settings.StripeWidthPerCamera, 1, GD.Settings.CameraStripeHeight_lines + 1);
                    mEmergencyGenerateDefects--;
                }
            }

            // Add simulated LEDs while using simulation
            if (GD.StartParams.TcLedSimulationLeft || GD.StartParams.TcLedSimulationRight )
            {
                // Simulation
                int xPosition = GD.StartParams.TcLedSimulationLeft ? simulatedLedCodePadding : GD.Settings.StripeWidthPerCamera - simulatedLedCodePadding;
                // The left setting wins when both sides are enabled, giving x = 50 and offset -15.
                // The right side gives x = width - 50 and offset +15.
                int xOffset = GD.StartParams.TcLedSimulationLeft ? -15 : 15;
                // Only the first (master) stripe gets LEDs, which is the stripe
                // ProcessSingleStripeOnEagleView reads the sync LED state from.
                IntPtr tcDataPtr = aLastStripes[0];


                // In calibration mode all four LEDs are drawn on, matching the on-image phase that
                // sets LocateLedsInCalibrationMode.
                if (LocateLedsInCalibrationMode)
                {
                    nqFastMemoryDraw.Draw4LEDOnOff(tcDataPtr, GD.Settings.StripeWidthPerCamera, GD.Settings.CameraStripeHeight_lines,
                        xPosition, xOffset,
                        true, true,
                        true, true
                    );

                }
                else
                {
                    // Draws the code computed on the previous frame; the block below computes the
                    // code for the next one.
                    nqFastMemoryDraw.DrawLEDCode(tcDataPtr,
                        GD.Settings.StripeWidthPerCamera,
                        GD.Settings.CameraStripeHeight_lines,
                        xPosition, xOffset,
                        generatedLEDCode
                        );


                    // Console trace of how many repeats passed between nonzero codes.
                    if (generatedLEDCode > 0)
                    {
                        int currentDrawLEDCode = GD.Production.RepeatCounterTotal;
                        Console.WriteLine(String.Format("currentDrawLEDCode={0}, lastDrawLEDCode={1}, Difference={2}", currentDrawLEDCode, lastDrawLEDCode, lastDrawLEDCode - currentDrawLEDCode));

                        lastDrawLEDCode = currentDrawLEDCode;
                    }


                    // Position of the LED in the real image is automatically converted in the correct stripe.
                    // We must calculate in wich order stripes are displayed in the realTubeAndTheySyncLed image.
                    // Calculate here to which TC stripe the sync led should be drawn.
                    double TubeCameraLinesPerImage = GD.Settings.TraversingCamera_CorrectedDistanceBetweenImages_StripeCameraLinesDouble;
                    // Trigger offset converted from mm to stripe lines. Example: 10 mm at 0.1 mm
                    // per line with factor 1.0 gives 100 lines.
                    int TcOffsetlines = (int)Math.Round(GetTriggerOffset_mm() / GD.Settings.CameraResolution_mm * GD.Settings.StaticStripeCorrectionFactor);

                    // testSync_mm modul TubeCameraLinesPerImage
                    long sTestSync_mm = (int)(GD.Statistic.AccumulatedLines0 / TubeCameraLinesPerImage);
                    // sTestSync_mm counts whole traversing-camera images covered so far, and
                    // remainingLines is the position inside the current image period. Example:
                    // 1000.5 lines per image and 5203 accumulated lines give 5 images and 5203 -
                    // 5002.5 = 200.5, truncated to 200.
                    int remainingLines = (int)(GD.Statistic.AccumulatedLines0 - sTestSync_mm * TubeCameraLinesPerImage);
                    int stripeHeight_Lines = GD.Settings.CameraStripeHeight_lines;
                    // Whole stripes into the current image period, e.g. 200 / 64 = 3.
                    int offsetInTcStripes = remainingLines / stripeHeight_Lines;
                    // End of the current stripe inside the image period, wrapped past one image
                    // length. For 200 lines and height 64 this is 264 with no wrap. For 980 lines,
                    // (1044 / 1000.5) gives 1 image, and 1044 - 1000.5 leaves 43.
                    int imagesInOffset = (int)((remainingLines + stripeHeight_Lines) / TubeCameraLinesPerImage);
                    int offsetInStripeHeightTImage1 = (int)(remainingLines + stripeHeight_Lines - imagesInOffset * TubeCameraLinesPerImage);
                    // Get Sync Led Parameters
                    bool hyper1 = remainingLines < offsetInStripeHeightTImage1 &&
                                 TcOffsetlines >= remainingLines && TcOffsetlines < (offsetInStripeHeightTImage1);
                    // hyper1 covers a stripe that does not wrap, with the trigger offset inside
                    // [remainingLines, end). hyper2 covers a stripe that wraps into the next
                    // image, with the offset either at or after remainingLines or before the
                    // wrapped end. When remainingLines equals the end, neither holds and no code
                    // is generated.
                    bool hyper2 = remainingLines > offsetInStripeHeightTImage1 &&
                                 (TcOffsetlines < (offsetInStripeHeightTImage1) || !(TcOffsetlines < remainingLines));

                    // cylinderLineInStripe is the row of the current stripe where the trigger
                    // offset falls.
                    if (hyper1 || hyper2)
                    {
                        int cylinderLineInStripe;
                        // hyper1 is the case remainingLines < offsetInStripeHeightTImage1
                        if (hyper1)
                        {
                            cylinderLineInStripe = TcOffsetlines - remainingLines;
                        }
                        else
                        {
                            if (TcOffsetlines >= remainingLines)
                            {
                                cylinderLineInStripe = TcOffsetlines - remainingLines;
                            }
                            else
                            {
                                // Wrapped case where the offset lies in the next image. Example:
                                // offset 20, remainingLines 980 and 1000.5 lines per image give 20
                                // + (1000.5 - 1 - 980) = 39.5, truncated to 39.
                                cylinderLineInStripe = (int)((TcOffsetlines + (TubeCameraLinesPerImage - 1 - (int)remainingLines)));
                            }
                        }
                        // A row at or beyond the stripe height would not fit in this stripe; the
                        // exception leaves doEventCameraFrame.
                        if (cylinderLineInStripe >= stripeHeight_Lines)
                        {
                            throw new InvalidOperationException(string.Format("cylinderLineInStripe = {0}, cylinderLineInStripe>={1}", cylinderLineInStripe, stripeHeight_Lines));
                        }

                        // Console trace of the absolute line: whole images times the rounded image
                        // length, plus whole stripes, plus the row in the stripe.
                        Console.WriteLine((sTestSync_mm * GD.Settings.TraversingCamera_CorrectedDistanceBetweenImages_StripeCameraLinesRounded + offsetInTcStripes * stripeHeight_Lines + cylinderLineInStripe).ToString());
                        {
                            // The row is converted to mm, then to LED resolution steps, and
                            // divided by the correction factor; adding 1 keeps 0 free for no code.
                            // Example: row 39 at 0.1 mm is 3.9 mm; at 0.5 mm per step this is 7.8,
                            // truncated to 7, then 8. Decoding subtracts the 1 again, giving 3.5
                            // mm.
                            double sync_Loop = cylinderLineInStripe * GD.Settings.CameraResolution_mm;
                            this.generatedLEDCode = (int)(((double)sync_Loop / (double)GD.SystemSettings.TraversingCameraSyncLedsResolution_mm) / GD.Settings.StaticStripeCorrectionFactor);
                            this.generatedLEDCode++; //Add Sync_left_Track length after offset automatic calculation.
                        }
                    }
                    else
                    {
                        // No LED code for the next frame when the offset is outside this stripe.
                        this.generatedLEDCode = 0;
                    }
                }
            }

            // Mirroring is only simulated, and only when at least one mirror setting is on, which
            // SimulateMirror requires.
            if (GD.StartParams.UseSimulation)
            {
                if (GD.Settings.bLeftRightMirror || GD.Settings.bUpDownMirror)
                    SimulateMirror(aLastStripes, GD.Settings.bLeftRightMirror, GD.Settings.bUpDownMirror, GD.Settings.StripeWidthPerCamera, GD.Settings.CameraStripeHeight_lines);
            }

            // In capture-only mode the buffers are released without storing, sync LED reading,
            // statistics or queue processing.
            if (GD.Production.CaptureOnlyWithoutDisplay)
            {
                UnlockAllBuffers(aLastStripes);
            }
            else
            {
                ProcessCameraStripes(aLastStripes, aTopLines, aMissedTriggers, aHardwareTimestamp, maxStripeCorrectionLines, aEmergencyError);
            }

            // Recording receives the sync LED state left by ProcessSingleStripeOnEagleView for
            // this frame, or the earlier one if processing was skipped.
            if (GD.CameraStreamWriter.IsRecordingOn)
              GD.CameraStreamWriter.Record(aLastStripes, GD.Settings.CameraStripeHeight_lines, GD.Production.NumberOfLinesToSkipFromTopDuringCopyStripe, GD.Statistic.AccumulatedLines0, syncLedsState, syncLedsStateError);
        }

        /// <summary>
        /// Synchronises the statistic counters for the expected number of stripe cameras.
        /// </summary>
        public override void doSynchroniseStatisticCounters()
        {
            GD.Statistic.SynchroniseStatisticCounters(NumberOfStripeCamerasExpected);
        }

        /// <summary>
        /// Mirrors every stripe of the frame in place with the same settings.
        /// </summary>
        private static void SimulateMirror(IntPtr[] aLastStripes, bool aHMirror, bool aVMirror, int aWidth, int aHeight)
        {
            foreach (IntPtr stripe in aLastStripes)
            {
                SimulateMirror(stripe, aHMirror, aVMirror, aWidth, aHeight);
            }
        }

        /// <summary>
        /// Mirrors one stripe of 32-bit pixels in place by swapping pairs through two pointers.
        /// Horizontal only: half of each row is swapped with its reversed other half; ptr2 restarts
        /// at the end of the next row via +3 × halfWidth, e.g. width 8 goes from 7 to 3, then 15.
        /// Vertical only: the top half rows are swapped with the bottom rows, ptr2 stepping back
        /// two rows after each row. Both: pixel i is swapped with pixel N - 1 - i over the top
        /// half, giving a 180-degree turn. Neither setting throws ArgumentException.
        /// </summary>
        private unsafe static void SimulateMirror(IntPtr aStripe, bool aHMirror, bool aVMirror, int aWidth, int aHeight)
        {
            void* aStripePtr = aStripe.ToPointer();
            uint* ptr1 = (uint*)aStripePtr;
            uint* ptr2 = (uint*)aStripePtr;
            int halfWidth = aWidth / 2;
            int halfHeight = aHeight / 2;
            int aHorizontalTimesScale1 = 0;
            int aVerticalTimesScale1 = 0;
            // ptr1 always walks forward one pixel; only ptr2's direction and row jump depend on
            // the mode.
            int inc1 = 1;
            int diff = aWidth / 2;
            int inc2 = 0;
            int diffPtr2Next = 0;

            if (aHMirror && !aVMirror)
            {
                aHorizontalTimesScale1 = halfWidth;
                aVerticalTimesScale1 = aHeight;
                diff = halfWidth;
                inc2 = -1;
                diffPtr2Next = 3 * halfWidth;
                ptr2 += aWidth - 1;
            }
            else if (!aHMirror && aVMirror)
            {
                aHorizontalTimesScale1 = aWidth;
                aVerticalTimesScale1 = halfHeight;
                diff = 0;
                inc2 = 1;
                diffPtr2Next = -2 * aWidth;
                ptr2 += (aHeight - 1) * aWidth;
            }
            else if (aHMirror && aVMirror)
            {
                aHorizontalTimesScale1 = aWidth;
                aVerticalTimesScale1 = halfHeight;
                diff = 0;
                inc2 = -1;
                diffPtr2Next = 0;
                ptr2 += (aHeight - 1) * aWidth + (aWidth - 1);
            }
            else throw new ArgumentException("Either aVMirror or aHMirror must be true!");

            for (int y = 0; y < aVerticalTimesScale1; y++)
            {
                for (int x = 0; x < aHorizontalTimesScale1; x++)
                {
                    uint tmp1 = *ptr1;
                    uint tmp2 = *ptr2;
                    *ptr2 = tmp1;
                    *ptr1 = tmp2;
                    ptr1 += inc1;
                    ptr2 += inc2;
                }
                ptr1 += diff;
                ptr2 += diffPtr2Next;
            }
        }

        /// <summary> return the current machine speed in m/sec - this value is shown during scan on the screen </summary>
        protected override double GetCurrentSpeed_m_per_sec()
        {
        
            // Speed shown on screen is the hardware-based short average from the statistics.
            return GD.Statistic.HardwareBasedShortAverageMachineSpeed_m_per_sec;
        }

        /// <summary> return the minimal speed in m/sec for the missed trigger detection </summary>
        protected override double GetMinSpeedMissedTriggerDetect_m_per_sec()
        {
            // Simulation returns 0; otherwise 50 m/min, which is 50/60 ≈ 0.833 m/s.
            if (GD.StartParams.UseSimulation)
            { return 0; }
            else { return 50d / 60d; } // 50 m/min

        }

        #region Traversing camera

        /// <summary>
        /// Handlers attach when the traversing camera thread starts and detach in
        /// doEventTraversingCameraThreadFinished, so the subscriptions must stay paired.
        /// </summary>
        protected override void doEventTraversingCameraThreadInitialized()
        {
            GD.SystemProvider.TraversingCamera.StepperMotorStarted += TraversingCamera_StepperMotorStarted;
            GD.SystemProvider.TraversingCamera.StepperMotorStopped += TraversingCamera_StepperMotorStopped;
            GD.SystemProvider.TraversingCamera.ForceTakeNewReferenceImage += TraversingCamera_ForceTakeNewReferenceImage;
        }

        protected override void doEventTraversingCameraThreadFinished()
        {
            GD.SystemProvider.TraversingCamera.StepperMotorStarted -= TraversingCamera_StepperMotorStarted;
            GD.SystemProvider.TraversingCamera.StepperMotorStopped -= TraversingCamera_StepperMotorStopped;
            GD.SystemProvider.TraversingCamera.ForceTakeNewReferenceImage -= TraversingCamera_ForceTakeNewReferenceImage;
        }

        /// <summary>
        /// Runs on the thread that raises the event and only sets a flag;
        /// doEventTraversingCameraFrame acts on it on the next frame.
        /// </summary>
        private void TraversingCamera_StepperMotorStopped(double currentPositionInMm)
        {
            stepperMotorStopped = true;
        }

        private void TraversingCamera_StepperMotorStarted(double targetPositionInMm)
        {
            stepperMotorStarted = true;
        }

        private void TraversingCamera_ForceTakeNewReferenceImage()
        {
            forceTakeNewReferenceImage = true;
        }

        /// <summary>
        /// Volatile because the event thread writes these flags while the traversing camera thread
        /// reads and clears them.
        /// </summary>
        private volatile bool stepperMotorStarted = false;
        private volatile bool stepperMotorStopped = false;
        private volatile bool forceTakeNewReferenceImage = false;

        /// <summary>
        /// Stores one traversing camera frame and, depending on the motor state, takes a reference
        /// image or registers the frame against the reference and corrects the trigger offset.
        /// </summary>
        protected override void doEventTraversingCameraFrame(IntPtr lastImage)
        {
            // Motor flags are read once so the whole frame uses one consistent snapshot.
            bool StepperMotorHasStopped = stepperMotorStopped;
            bool StepperMotorHasStarted = stepperMotorStarted;

            // Copy full camera Image to buffer
            GD.TCProduction.IncrementNumberOfImages();

            // Copy the image to an empty buffer
            int NumberOfFreeBufferFail = 0;
            bool imageBufferWriteLockSuccess = false;
            // Search starts at the slot after the last one used. Example: with 4 buffers and last
            // index 3, the search starts at 0.
            int freeImageStorageIndex = (lastTraversingCameraImageIndex + 1) % GD.Settings.NumberOfTubeScanImageBuffersForTraversingCamera;
            // Each slot is tried at most once, and TryEnterWriteLock(0) never waits; a slot held
            // by a reader is skipped.
            while (!imageBufferWriteLockSuccess && (NumberOfFreeBufferFail < GD.Settings.NumberOfTubeScanImageBuffersForTraversingCamera))
            {
                imageBufferWriteLockSuccess = GD.Memory.TraversingCameraImageReaderWriterLockSlims[freeImageStorageIndex].TryEnterWriteLock(0);

                if (imageBufferWriteLockSuccess)
                {
                    try
                    {
                        // The copy is done under the write lock, which is released right away;
                        // later analysis only takes a read lock.
                        GD.Memory.TraversingCameraImages[freeImageStorageIndex].FromIntPtr(lastImage);
                    }
                    finally
                    {
                        GD.Memory.TraversingCameraImageReaderWriterLockSlims[freeImageStorageIndex].ExitWriteLock();
                    }
                    int XSize = GD.SystemSettings.TraversingCameraConfiguration.CameraImage.ImageWidth;
                    int YSize = GD.SystemSettings.TraversingCameraConfiguration.CameraImage.ImageHeight;

                    // A reference image is due after a forced request while the motor has not
                    // started, or after a move has both started and stopped. While the motor is
                    // moving, neither a reference image nor stabilisation is done for this frame.
                    bool StopCurrentImageRegistrationAtMotorStop = (forceTakeNewReferenceImage && !StepperMotorHasStarted) || (StepperMotorHasStarted && StepperMotorHasStopped);
                    bool waitForNextImageAfterMotorStart = StepperMotorHasStarted && !StepperMotorHasStopped;

                    // A forced request is consumed by the first stored frame, even one that
                    // arrives during motor movement.
                    forceTakeNewReferenceImage = false;

                    bool bTakeReferenceImage = (GD.TCProduction.TakeReferenceImage || StopCurrentImageRegistrationAtMotorStop) && !waitForNextImageAfterMotorStart;
                    bool bImageStabilizationEnabled = GD.TCProduction.ImageStabilizationEnabled && !waitForNextImageAfterMotorStart;

                    double minRegistrationQuality = GD.SystemSettings.TraversingCameraConfiguration.CameraImage.Stabilization.MinRegistrationQuality;

                    // Automatic registration zone detection
                    ReaderWriterLockSlim aReaderWriterLockSlim = GD.Memory.TraversingCameraImageReaderWriterLockSlims[freeImageStorageIndex];
                    Native.ExclusiveNativeBuffer cameraImage = GD.Memory.TraversingCameraImages[freeImageStorageIndex];
                    // The Y registration zone is recalculated only for reference frames, and only
                    // if a read lock is free immediately; otherwise this step is skipped.
                    if (GD.SystemSettings.TraversingCameraConfiguration.CameraImage.Stabilization.AllowDynamicCalculationOfYRegistrationZone & bTakeReferenceImage)
                    {
                        if (aReaderWriterLockSlim.TryEnterReadLock(0))
                        {
                            try
                            {
                                // Marks the full image as in use before the edge analysis.
                                cameraImage.ColumnsInUse = cameraImage.Width;
                                cameraImage.RowsInUse = cameraImage.Height;

                                Native.ExclusiveNativeBuffer image = cameraImage;

                                nqEdgeDetect.nqEdgeMathTemplate.Instance.SetParams(XSize, YSize, 256, 50, 50, 50, 50, 0.25d, 0.75d);
                                int outSizeX, outSizeY;
                                double diffOfLogValues3;
                                nqEdgeMath.MakeLogFromGrayscale2SSE2_DiffOfLogOfShrink_double(image,
                                    nqEdgeDetect.nqEdgeMathTemplate.Instance.MorphBuffers,
                                    nqEdgeDetect.nqEdgeMathTemplate.Instance.ChannelBuffers,
                                    nqEdgeDetect.nqEdgeMathTemplate.Instance.TempBuffer, 256, 50, 50, 50, 50,
                                    out diffOfLogValues3,
                                    nqEdgeDetect.nqEdgeMathTemplate.Instance.Ysums, nqEdgeDetect.nqEdgeMathTemplate.Instance.Xsums, nqEdgeDetect.nqEdgeMathTemplate.Instance.Lookup, nqEdgeDetect.nqEdgeMathTemplate.Instance.Weight_x, nqEdgeDetect.nqEdgeMathTemplate.Instance.Weight_y, out outSizeX, out outSizeY);

                                // The detected width becomes the first dynamic column in the
                                // shared settings, and listeners are told about the new
                                // registration area.
                                GD.SystemSettings.TraversingCameraConfiguration.CameraImage.Stabilization.FirstDynamicColumn = outSizeX;
                                GD.SystemProvider.TraversingCamera.RaiseRegistrationAreaChangedEvent(GD.SystemSettings.TraversingCameraConfiguration.CameraImage.Stabilization.RegistrationArea);
                            }
                            finally
                            {
                                aReaderWriterLockSlim.ExitReadLock();
                            }
                        }
                    }

                    // --------------------------------------------------------------
                    int firstColumn = GD.SystemSettings.TraversingCameraConfiguration.CameraImage.Stabilization.FirstColumn;
                    int numberOfColumns = GD.SystemSettings.TraversingCameraConfiguration.CameraImage.Stabilization.NumberOfColumns;
                    // Builds the partial line averages for the live image and, for a reference
                    // frame, the reference averages, using the configured column band.
                    bool processingSuccess = nqTraversingCameraCode.Instance.ComputeTraversingCameraImages(aReaderWriterLockSlim, cameraImage, XSize, YSize,
                        ref GD.TCProduction.ReferenceImagePartialLineAverage_Length,
                        firstColumn, numberOfColumns,

                        ref GD.TCProduction.LiveImagePartialLineAverage,
                        bImageStabilizationEnabled, bTakeReferenceImage,


                        ref GD.TCProduction.ReferenceImagePartialLineAverage,

                        GD.SystemSettings.TraversingCameraConfiguration.CameraImage.Stabilization.FirstColumn,
                        GD.SystemSettings.TraversingCameraConfiguration.CameraImage.Stabilization.NumberOfColumns,

                        ref GD.TCProduction.LiveImagePartialLineAverage_Length,
                        out int movement,
                        out int liveImageLinesCount);

                    // Int32.MinValue tells listeners of the new-image event that no valid
                    // registration was applied to this frame.
                    int registrationYValue = Int32.MinValue;

                    if (processingSuccess)
                    {
                        // Motor flags are cleared only after successful processing, so a failed
                        // frame leaves the pending stop for the next frame.
                        if (StepperMotorHasStopped)
                        {
                            // Stepper motor has stopped -> reset the stepper motor flags
                            stepperMotorStopped = false;
                            stepperMotorStarted = false;
                        }
                        // A new reference frame resets the image statistics and the failure count,
                        // clears the request and increments the count of references taken.
                        if (bTakeReferenceImage)
                        {
                            if (nqLog.LogTraceDebugs)
                            {
                                string s;
                                if (GD.Settings.GenerateDebugImages && nqLog.LogTraceDebugs)
                                {
                                    // Save ReferenceImage
                                    s = nqFile.TraverseCameraReferenceImageFileName;
                                    nqUtilities.SaveBufferCR(cameraImage, nqDirectory.pathDebug, s, cameraImage.Width, cameraImage.Height);
                                }

                                // Save ReferenceImageValue  pixel per line for debug
                                s = nqFile.TraverseCameraReferenceComputationFileName;
                                nqUtilities.SaveInt32Array(GD.TCProduction.ReferenceImagePartialLineAverage, nqDirectory.pathDebug, s, movement, liveImageLinesCount);
                            }

                            // Copied under the shared lock so readers of the reference image never
                            // see a partial copy.
                            lock (GD.Memory.TraversingCameraReferenceImageLock)
                            {
                                GD.Memory.TraversingCameraReferenceImage.CopyContent(cameraImage);
                            }
                            GD.TCProduction.ResetImageStatistic();
                            // In case of reference image new reset the number of Fails
                            numberOfRegistrationQualityFails = 0;
                            GD.TCProduction.TakeReferenceImage = false;
                            GD.TCProduction.NumberOfReferenceImagesTakenSinceLastProgramReset += 1;
                        }

                        // Registration also runs on the frame that has just become the reference.
                        if (GD.TCProduction.ImageStabilizationEnabled && !waitForNextImageAfterMotorStart)
                        {
                            if (GD.Settings.GenerateDebugImages && nqLog.LogTraceDebugs)
                            {
                                // Live computation image
                                string s = nqFile.TraverseCameraLiveImageFileName;
                                cameraImage.ColumnsInUse = cameraImage.Width;
                                cameraImage.RowsInUse = cameraImage.Height;
                                nqUtilities.SaveBuffer(cameraImage, nqDirectory.pathDebug, s);
                            }

                            // The quality returned is compared with the configured minimum below;
                            // the Y shift is stored either way.
                            double rQ = nqTraversingCameraCode.Instance.ComputeTraversingCameraRegistration(GD.TCProduction.ReferenceImagePartialLineAverage, GD.TCProduction.LiveImagePartialLineAverage, YSize, out int registrationY);

                            GD.TCProduction.ImageStabilizationRegistrationY = registrationY;
                            GD.TCProduction.ImageStabilizationRegistrationQuality = rQ;

                            nqLog.LogTraceInfo("TraversingCamera: registration Y = {0}", registrationY);
                            nqLog.LogTraceInfo("TraversingCamera: registration quality = {0}", rQ);

                            // Below the minimum, the failure count rises and a new reference is
                            // requested once it reaches the configured limit.
                            if (rQ >= minRegistrationQuality)
                            {
                                // The sign is +1 when exactly one of the opposite-orientation and
                                // up-down-mirror settings is on, otherwise -1. Example: a shift of
                                // 3 pixels at 0.2 mm gives a trigger offset change of ±0.6 mm.
                                int multiplyWitOrientationSignToGetCorrectResultingOffsetCorrection =
                                    (GD.SystemSettings.TraversingCameraConfiguration.CameraPosition.OppositeYOrientations ^ GD.Settings.TraversingCameraUpDownMirror) ? 1 : -1; 
                                ChangeTriggerOffset_mm(multiplyWitOrientationSignToGetCorrectResultingOffsetCorrection * registrationY * GD.SystemSettings.TraversingCameraConfiguration.CameraImage.Resolution_mm, GD.Settings.TraversingCamera_DistanceBetweenImages_mm, GD.Settings.TraversingCamera_IsHardwareFullResolutionMode, GD.SystemSettings.EncoderResolution_mm);
                                // The live averages are then copied into the reference, starting
                                // (movement + registrationY) elements in, for liveImageLinesCount
                                // 4-byte values; the ×4 converts counts to bytes. The next frame
                                // is therefore compared with this aligned image.
                                registrationYValue = registrationY;
                                // Calculate the corrected pixel average wich will be use for the next image
                                TubeInterop.MSVCRT.MemCpy(GD.TCProduction.ReferenceImagePartialLineAverage, GD.TCProduction.LiveImagePartialLineAverage + (movement + registrationY) * 4, (UInt64)(liveImageLinesCount * 4)); // * 4 for memoryCopy
                            }
                            else
                            {
                                // Increment NumberOfImageRegistrationQualityFails
                                numberOfRegistrationQualityFails += 1;

                                // Check if we have to take a new ReferenceImage.
                                // The last results of the registration does not have good quality, so take a new reference image.
                                if (numberOfRegistrationQualityFails >= GD.SystemSettings.TraversingCameraConfiguration.CameraImage.Stabilization.NumberOfRegistrationQualityFailsBeforeTakingANewReferenceImage)
                                    GD.TCProduction.TakeReferenceImage = true;
                            }
                        }
                    }
                    else
                    {
                        // Reached when the averaging step reports failure, for example when the
                        // buffer cannot be locked.
                        TubeLog.nqLog.LogTraceWarning("Traversing camera image with index {0} can't belocked and processed inside TraversingCameraWindowWPF.RegisterTraversingCameraImage", freeImageStorageIndex);
                    }

                    // Remembered so the next search starts after this slot. The new-image event
                    // then gets the slot index and the applied shift.
                    lastTraversingCameraImageIndex = freeImageStorageIndex;

                    // Raise event
                    if (GD.Production.RaiseNewTraversingCameraImageEvent && _TraversingCameraNewImageEvent != null)
                        _TraversingCameraNewImageEvent(freeImageStorageIndex, registrationYValue);
                }
                else
                {
                    // Slot busy, so the next slot is tried.
                    NumberOfFreeBufferFail++;
                    freeImageStorageIndex = (freeImageStorageIndex + 1) % GD.Settings.NumberOfTubeScanImageBuffersForTraversingCamera;
                }
            }

            // Every slot was busy, so the frame is dropped.
            if (NumberOfFreeBufferFail == GD.Settings.NumberOfTubeScanImageBuffersForTraversingCamera)
            {
                nqLog.LogWarning("uEyeThread.TraversingCameraThreadMain: Could not find a free buffer in GD.Memory.TraversingCameraImages.");
            }
        }

        #endregion


        /// <summary>
        /// Order matters: the stripes are stored and the master stripe is read for sync LEDs before
        /// the camera buffers are unlocked. Statistics, the task and the queues follow, unless
        /// CaptureOnly is set.
        /// </summary>
        private void ProcessCameraStripes(IntPtr[] aLastStripes, int[] aTopLines, int[] aMissedTriggers, UInt64 aHardwareTimestamp, int aMaxStripeCorrectionLines, bool aEmergencyError)
        {
            StoreStripes(stripedBitmapRingBufferSnapshot, aTopLines, aLastStripes);
            if (TraversingCameraExpected || GD.StartParams.TcGuiSimulation)
            {
                ProcessSingleStripeOnEagleView(aLastStripes, aTopLines);
            }
            UnlockAllBuffers(aLastStripes);

            if (GD.Production.CaptureOnly == false)
            {
                // acquiredLines is passed to the statistics before its entries are copied into the
                // task.
                GD.Statistic.NewStripeArrived(aMissedTriggers, aHardwareTimestamp, acquiredLines, NumberOfStripeCamerasExpected);

                // Warns when missed triggers forced a correction, with the area size in lines.
                if (aMaxStripeCorrectionLines > 0) { nqLog.LogWarning("Lock area at AccumulatedLines {0} for missing trigger for {1} lines.", GD.Statistic.AccumulatedLines, aMaxStripeCorrectionLines); }
                BlockingCollection<nqTask> tasks = nqTask.ConcurrentTasks;
                nqTask cameraStripeTask = new nqTask(nqTaskType.New);
                // Index of the second camera, or 0 with a single camera. Example: 1 camera gives
                // 0, and 3 cameras give 1.
                int c1 = Math.Min(1, NumberOfStripeCamerasExpected - 1); // the second camera, the first when there is only one
                cameraStripeTask.AcquiredLines = new int[2] { acquiredLines[0], acquiredLines[c1] };
                cameraStripeTask.AccumulatedLines = new long[2] { GD.Statistic.AccumulatedLines[0], GD.Statistic.AccumulatedLines[c1] };
                cameraStripeTask.MaxCorrectionLines = aMaxStripeCorrectionLines;
                cameraStripeTask.MasterCorrectionLines = new int[2] { aMissedTriggers[0] * GD.Settings.CameraStripeHeight_lines, aMissedTriggers[c1] * GD.Settings.CameraStripeHeight_lines };
                cameraStripeTask.EmergencyError = aEmergencyError;
                tasks.Add(cameraStripeTask);
                
                // All three queues are processed on every stripe; the I/O is refreshed once if any
                // of them reports a change.
                bool qDefectsProcess = ProcessDefectsQueue();
                bool slowDownProcess = ProcessSlowDownQueue();
                bool finalStopProcess = ProcessFinalStopQueue();
                if (qDefectsProcess || slowDownProcess || finalStopProcess)
                {
                    MasterCamera.I2C.RefreshIO(false);
                }
            }

            // The caller's top-line array is moved forward by one stripe height per camera, on top
            // of the missed-trigger shift at the start of the frame.
            for (int i = 0; i < NumberOfStripeCamerasExpected; i++) { aTopLines[i] = (int)stripedBitmapRingBufferSnapshot.ApplyOffset((long)aTopLines[i], (long)GD.Settings.CameraStripeHeight_lines); }
        }

        /// <summary>
        /// Shows the master stripe, drives the sync LED calibration phases, and decodes the sync
        /// LED state into a queued absolute trigger position.
        /// </summary>
        private void ProcessSingleStripeOnEagleView(IntPtr[] lastStripes, int[] topLines)
        {
            // Four bytes per pixel. Example: a width of 2048 gives 8192 bytes per line, so
            // skipping 3 lines moves the pointer 24576 bytes.
            int ColorCount = GD.Settings.StripeWidthPerCamera * 4;
            int stripeOffset = GD.Production.NumberOfLinesToSkipFromTopDuringCopyStripe[0] * ColorCount;

            IntPtr curPtr = lastStripes[0] + stripeOffset;

            GD.Production.RaiseNewMasterCameraStripeOnEagleViewEvent(curPtr);

            // <--> SYNKRO-LEDS
            if (TakeSyncLedsOffImage == true)
            {
                // Disable Leds movement and sensor, and updating interface
                if (takeTraversingCameraSyncLedsImageStartTime == null)
                {
                    // The first frame of the off phase switches the LEDs out of calibration and
                    // live locating, sends the modes and starts the timer. Later frames wait for
                    // the configured delay before capturing.
                    LocateLedsInCalibrationMode = false;
                    LocateLedsLive = false;
                    SendSpecialModes(GD.Settings.TraversingCamera_IsHardwareFullResolutionMode);
                    takeTraversingCameraSyncLedsImageStartTime = DateTime.UtcNow;
                }
                if (DateTime.UtcNow - takeTraversingCameraSyncLedsImageStartTime >= uEyeThreadClass.WaitBeforeTakingTraversingCameraSyncLedsImage)
                {
                    // After the wait, the off image is captured from the master stripe and the on
                    // phase is started with a fresh timer.
                    nqTraversingCameraCode.Instance.TakeTraversingCameraSyncLedsImage(GD.Memory.TraversingCameraMasterStripeSyncLedsOffImage, curPtr, GD.Settings.CameraStripeHeight_lines, GD.Settings.StripeWidthPerCamera);

                    // ---- DEBUG Save
                    if (GD.Settings.GenerateDebugImages)
                        nqUtilities.SaveBuffer(GD.Memory.TraversingCameraMasterStripeSyncLedsOffImage, nqDirectory.pathDebug, nqFile.TraversingCameraSyncLedsOffImageFileName);
                    // ---- DEBUG Save

                    TakeSyncLedsOffImage = false;
                    takeTraversingCameraSyncLedsImageStartTime = null;
                    TakeSyncLedsOnImage = true;
                }
            }

            if (TakeSyncLedsOnImage == true)
            {
                // Disable Leds movement and sensor, and updating interface
                if (takeTraversingCameraSyncLedsImageStartTime == null)
                {
                    // The on phase does the same with calibration mode on, then captures the on
                    // image and raises the calibration-complete event.
                    LocateLedsInCalibrationMode = true;
                    LocateLedsLive = false;
                    SendSpecialModes(GD.Settings.TraversingCamera_IsHardwareFullResolutionMode);
                    takeTraversingCameraSyncLedsImageStartTime = DateTime.UtcNow;
                }
                if (DateTime.UtcNow - takeTraversingCameraSyncLedsImageStartTime >= uEyeThreadClass.WaitBeforeTakingTraversingCameraSyncLedsImage)
                {
                    nqTraversingCameraCode.Instance.TakeTraversingCameraSyncLedsImage(GD.Memory.TraversingCameraMasterStripeSyncLedsOnImage, curPtr, GD.Settings.CameraStripeHeight_lines, GD.Settings.StripeWidthPerCamera);

                    // ---- DEBUG Save
                    if (GD.Settings.GenerateDebugImages)
                        nqUtilities.SaveBuffer(GD.Memory.TraversingCameraMasterStripeSyncLedsOnImage, nqDirectory.pathDebug, nqFile.TraversingCameraSyncLedsOnImageFileName);
                    // ---- DEBUG Save

                    TakeSyncLedsOnImage = false;


                    // Notify that the calibration is complete
                    GD.SystemProvider.TraversingCamera.RaiseSyncLedsCalibrationCompleteEvent();


                    takeTraversingCameraSyncLedsImageStartTime = null;
                }
            }

            // Read LedsState
            syncLedsState = 0;
            // Reset on every processed frame so stale values are not recorded.
            syncLedsStateError = false;
            if (GD.TCProduction.ReadSyncLedsState)
            {
                // The state is decoded at the configured LED position and brightness threshold on
                // the visible part of the master stripe.
                syncLedsState = nqTraversingCameraCode.Instance.ReadTraversingCameraSyncLedsState(GD.Settings.StripeWidthPerCamera, GD.Settings.bLeftRightMirror, GD.Settings.bUpDownMirror, curPtr,
                    GD.SystemSettings.TraversingCameraConfiguration.SyncLeds.LedX,
                    GD.SystemSettings.TraversingCameraConfiguration.SyncLeds.LedY,
                    GD.SystemSettings.TraversingCameraConfiguration.SyncLeds.BrightnessThreshold,
                    GD.Settings.CameraStripeHeight_lines);

                GD.TCProduction.CameraSyncLedsState = syncLedsState;

                // Verify readed state
                int maxState = GD.Settings.EncoderStripeHeightWithOffset_pulses;
                // Encoder count left and right sensors
                maxState = (maxState >> 3) + 1;
                // The limit is a stripe's encoder pulses divided by 8, plus 1. Example: 800 pulses
                // give 101. Any value above the limit or below 0 sets the error flag. A message is
                // logged only for negative values or values above the limit plus 1.
                if (syncLedsState > maxState || syncLedsState < 0)
                {
                    string s = null;
                    syncLedsStateError = true;

                    if (syncLedsState < 0)
                    {
                        s = String.Format("LED code = {0}. Something is wrong", syncLedsState);
                    }
                    else if (syncLedsState > maxState + 1)
                    {
                        // Converts the code back to mm, with code 1 standing for zero distance.
                        double aSyncLedsState_mm = ((double)(syncLedsState - 1)) * GD.SystemSettings.TraversingCameraSyncLedsResolution_mm;
                        double aMaxPossibleSyncLeds_mm = GD.Settings.EncoderStripeHeightWithOffset_mm_per_stripe;

                        s = String.Format("LED code is wrong! Detected value is {0} [{1} mm], max possible value is {2} [{3} mm]!", syncLedsState, aSyncLedsState_mm, maxState, aMaxPossibleSyncLeds_mm);
                    }

                    if (s != null)
                    {
                        nqLog.LogError(s);
                    }
                }
                else
                {
                    nqLog.LogTraceInfo("uEyeThread.ReadTraversingCameraSyncLedsState: syncLedsState = {0}.", syncLedsState);
                }

                // /!\ Do not forget the track offset /!\
                if (syncLedsState != 0)
                {
                    // A nonzero code gives an absolute LED line. Example: code 8 at 0.5 mm is 3.5
                    // mm, which at 0.1 mm per line is 35 lines. These 35 lines are added to
                    // AccumulatedLines0 and to camera 0's top line in the ring buffer, and both
                    // are queued together.
                    isSynLedCodeFound = true;
                    long triggerPosition_lines = GD.Statistic.AccumulatedLines0;
                    // state 1 = track on machine
                    double syncicDistance_mm = ((double)(syncLedsState - 1)) * GD.SystemSettings.TraversingCameraSyncLedsResolution_mm;
                    double syncicDistance_lines = syncicDistance_mm / GD.Settings.CameraResolution_mm * GD.Settings.StaticStripeCorrectionFactor;
                    int syncicDistance_lines_Rounded = (int)Math.Round(syncicDistance_lines);
                    long absoluteLedPosition_lines = (long)Math.Round(triggerPosition_lines + syncicDistance_lines);
                    int topline = stripedBitmapRingBufferSnapshot.ApplyOffset(topLines[0], syncicDistance_lines_Rounded);
                    GD.TCProduction.TriggerAbsolutePositions_lines.Enqueue(new AbsLine_TopLine() { AbsLine = absoluteLedPosition_lines, TopLine = topline });
                }
            }
            
        }

        /// <summary>
        /// Picks the stripe copy by the white-balance setting; with de-skew enabled it throws
        /// instead of copying. The copy time in Stopwatch ticks goes to the statistics.
        /// </summary>
        private void StoreStripes(Native.ExclusiveNativeSnapshootBuffer aBuffer, int[] aTopLines, IntPtr[] aInputDatas)
        {
            long start = Stopwatch.GetTimestamp();
            if (!GD.Settings.bWhiteBalance && !GD.Settings.bDeSkew)
            {
                nqImaging.CopyStripes(aBuffer, aTopLines, aInputDatas);
            }
            else if (GD.Settings.bWhiteBalance && !GD.Settings.bDeSkew)
            {
                nqImaging.CopyStripesWithWhiteBalance(aBuffer, aTopLines, aInputDatas);
            }
            else if (!GD.Settings.bWhiteBalance && GD.Settings.bDeSkew)
            {
                throw new Exception("This conditional code is blocked during development stage!");
            }
            else
            {
                throw new Exception("This conditional code is blocked during development stage!");
            }
            
            long end = Stopwatch.GetTimestamp();
            GD.Statistic.RegisterStoreStripeTime(end - start);
        }

        private bool ProcessDefectsQueue_OLD()
        {
            return GD.Production.qDefects.Process_OLD(GD.Statistic.AccumulatedLines0, GD.Settings.DefectSignalDuration_stripes, -1);
        }

        /// <summary>
        /// Processes the defect queue at camera 0's line count with the signal duration and -1 as
        /// the distance; the final-stop queue uses the dynamic stop distance instead.
        /// </summary>
        private bool ProcessDefectsQueue()
        {
            return GD.Production.qDefects.Process(GD.Statistic.AccumulatedLines0, GD.Settings.DefectSignalDuration_stripes, -1);
        }

        private bool ProcessSlowDownQueue()
        {
            return false;
        }

        private bool ProcessFinalStopQueue()
        {
            long stopDistance = GD.DynStopDistance_Lines;
            return GD.Production.qFinalStop.Process(GD.Statistic.AccumulatedLines0, GD.Settings.DefectSignalDuration_stripes, stopDistance);
        }
                 
        /// <summary>
        /// Start calibrating
        /// </summary>
        public override void StartLedSynchronistaionCalibration()
        {
            // Starts the off-image phase. It only advances on frames that reach
            // ProcessSingleStripeOnEagleView, which requires a traversing camera or GUI simulation
            // and excludes capture-only mode.
            TakeSyncLedsOffImage = true;
        }

    }
}
