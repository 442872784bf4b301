/*
 * Core of the camera worker: two threads built from factories, one for the stripe cameras and one
 * for the traversing camera. Callers write a desired state and each thread reports its current
 * state, both held in volatile fields. The stripe thread waits for a master image, collects slave
 * images and maps driver return codes to error counters. It estimates missed triggers from
 * timestamp intervals and hands each complete frame to the abstract doEventCameraFrame. The
 * traversing thread delivers single images to doEventTraversingCameraFrame. StopCameraThread ends
 * the traversing thread, then the stripe thread, then closes all cameras.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

using TubeLog;
using TubeSystem;

namespace TubeHardware
{
    #region Class uEyeThreadClass

    public abstract partial class uEyeThreadClass
    {
        #region Delegate

        public delegate void DelegateMachineZeroSpeed();

        /// <summary>
        /// Raised through the synchronized TraversingCameraNewImageEvent accessor, which stores
        /// handlers in _TraversingCameraNewImageEvent.
        /// </summary>
        public delegate void NewTraversingCameraImageEventHandler(Int32 newTraversingCameraImageIndex, Int32 registrationY);

        public delegate void ShowMessageEventHandler(String message);

        #endregion //Delegate

        #region Constants

        /// <summary>
        /// Return codes compared against WaitForNextImage and other camera calls. Each thread's
        /// switch maps every one of them to its own error counter, and any other value counts as
        /// unknown.
        /// </summary>
        private const Int32 StatusSuccess = 0;
        private const Int32 StatusNoSuccess = -1;
        private const Int32 StatusIoRequestFailed = 2;
        private const Int32 StatusCaptureStatus = 3;
        private const Int32 StatusCantCommunicateWithDriver = 17;
        private const Int32 StatusInvalidMemoryPointer = 49;
        private const Int32 StatusTimedOut = 122;
        private const Int32 StatusInvalidParameter = 125;
        private const Int32 StatusTraversingCameraMissing = 133;

        /// <summary>
        /// Passed for the gain channels that should keep their current value when only the master
        /// gain is set.
        /// </summary>
        private const Int32 IgnoreParameter = -1;
        /// <summary>
        /// Trigger mode values chosen by the software trigger flags and passed to
        /// SetExternalTrigger. SetTriggerForStripeCameras also resets the trigger delay to 0 when
        /// the hardware value is chosen.
        /// </summary>
        private const Int32 ExternalTriggerHardware = 4097;
        private const Int32 ExternalTriggerSoftware = 4104;
        /// <summary>
        /// Stop modes for StopLiveVideo. Pause paths use the plain stop, while ExitAllCameras uses
        /// the waiting variant before freeing memory.
        /// </summary>
        private const Int32 ForceVideoStop = 16384;
        private const Int32 ForceVideoStopAndWait = 16385;
        private const UInt32 TriggerTimeout = 429496729u;

        /// <summary>
        /// Instruction selectors sent with a 16-bit value through
        /// SendIOExpanderOfCamera4InstructionWithClockSignal, for image distance, trigger offset
        /// and special modes.
        /// </summary>
        private const Int32 Camera4DistanceBetweenImagesInstruction = 0;
        private const Int32 Camera4TriggerOffsetInstruction = 8192;
        private const Int32 Camera4SpecialModesInstruction = 16384;

        /// <summary>
        /// Mutable statics shared by every instance. MissedTriggerAsEmergencyError is changed at
        /// run time by SetMissedTriggerAsEmergencyError.
        /// </summary>
        private static class Const
        {
            /// <summary>
            /// Minimum missed triggers of one camera in one frame that raise an emergency. With the
            /// default 1, any single missed trigger causes a pause and resume.
            /// </summary>
            public static Int32 MissedTriggerAsEmergencyError = 1;
            /// <summary>
            /// Wait timeouts in milliseconds. A master timeout is treated as a machine stop. Slaves
            /// get a short 64 ms, since they are only polled after the master delivered its image.
            /// </summary>
            public static UInt32 WaitForNextImageMasterCameraTimeout = 1000u;
            public static UInt32 WaitForNextImageTraversingCameraTimeout = 1000u;
            public static UInt32 WaitForNextImageSlaveCamerasTimeout = 64u;
        }

        #endregion //Constants

        #region Fields

        /// <summary>
        /// Backing delegate for TraversingCameraNewImageEvent. It is protected so subclasses can
        /// raise it.
        /// </summary>
        protected NewTraversingCameraImageEventHandler _TraversingCameraNewImageEvent;
        protected Boolean ForceUseRealTraversingCameraDuringSimulation;
        /// <summary>
        /// Per-camera top lines handed to doEventCameraFrame. They are allocated when the stripe
        /// thread starts and realigned to camera 0's value after a resume or an emergency.
        /// </summary>
        private Int32[] topLines;
        /// <summary>
        /// Stripes to discard. SetSkipStripes fills SkipStripes and TotalSkipStripes, and that
        /// array exists only once the stripe thread has allocated it. In simulation the counts go
        /// to the simulator instead.
        /// </summary>
        protected Int32 TotalSkipStripes;
        protected Int32[] SkipStripes;
        protected Int32 SimulationSkipStripes;
        protected Int32 mEmergencyGenerateDefects;
        /// <summary>
        /// Driver buffer counts remembered from initialization. The stripe value is the modulus for
        /// image ID wrap-around, and both appear in the still-locked log messages.
        /// </summary>
        private Int32 numberOfDriverImageBuggersPerStripeCamera;
        private Int32 numberOfDriverImageBuggersForTraversingCamera;
        private Boolean cameraInitializedOK;
        /// <summary>
        /// Stripe cameras by camera ID minus 1, with slot 0 as master. Every stripe loop indexes it
        /// in this order.
        /// </summary>
        private nqEye[] m_uEyes;
        /// <summary>
        /// Desired states are written by callers and current states only by the worker threads.
        /// Both are volatile so that the polling loops on each side see the other's writes.
        /// </summary>
        private volatile State CurrentStripeCameraState;
        private volatile State desiredStripeCameraState;
        private volatile State CurrentTraversingCameraState;
        private volatile State desiredTraversingCameraState;
        /// <summary>
        /// Thread objects. StartCameraThread refuses to create a second stripe thread while this
        /// field is not null.
        /// </summary>
        private nqThread stripeCameraThread;
        private nqThread traversingCameraThread;
        public readonly Int32 NumberOfStripeCamerasExpected;
        public readonly Boolean TraversingCameraExpected;
        protected readonly Boolean UseSimulation;
        protected Boolean _enableMissingTriggerDetection;
        /// <summary>
        /// One info struct reused for every GetImageInfo call on the stripe thread, so its contents
        /// are valid only until the next call.
        /// </summary>
        private uEye.UEYEIMAGEINFO imageInfo;
        /// <summary>
        /// Master device timestamp of the previous frame. It is used for fps and passed to
        /// doEventCameraFrame.
        /// </summary>
        private UInt64 lastTimeStamp0;
        private Double fps;
        private Form CalibrationMessageForm;
        /// <summary>
        /// Set when a capture status reports no destination memory and cleared by
        /// PauseStripeCameras. They are exposed through AllStripeBuffersLocked and
        /// AllTraversingBuffersLocked.
        /// </summary>
        private Boolean allStripeBuffersLocked;
        private Boolean allTraversingBuffersLocked;
        /// <summary>
        /// Counted per delivered master image and reset to 0 on a timeout only once it exceeds 5.
        /// </summary>
        public Int64 TriggersSinceLastMachineStopCounter;
        /// <summary>
        /// Set in the traversing thread's finally block and awaited by ExitAllCameras, so the
        /// camera is not closed under a running wait.
        /// </summary>
        protected AutoResetEvent TraversingCameraMayBeClosed = new AutoResetEvent(false);
        /// <summary>
        /// Signalled to request one forced trigger on the real traversing camera when it runs
        /// during simulation.
        /// </summary>
        protected AutoResetEvent TraversingCameraForceTrigger = new AutoResetEvent(false);
        private Boolean showTraversingCameraSyncLedOutOfFieldOfViewMessage = true;
        /// <summary>
        /// Struct size computed once for every GetImageInfo call.
        /// </summary>
        private Int32 imageInfoSize = Marshal.SizeOf(typeof(uEye.UEYEIMAGEINFO));
        private Double fpga_mm = 1d;
        private Int32 iCameraStatusCycles = 1;
        /// <summary>
        /// Frames left before missed-trigger measurement starts. 3 means three frames at speed must
        /// first prime the timestamp history. It is volatile because the
        /// EnableMissingTriggerDetection setter can reset it from another thread.
        /// </summary>
        private volatile Int32 skipIdsTimingMeasure = 3;
        /// <summary>
        /// Error counters updated by both threads without locking.
        /// </summary>
        public tsCameraErrors CameraErrors = new tsCameraErrors();

        #endregion //Fields

        #region Events

        public event ShowMessageEventHandler ShowMessageEvent;

        public event DelegateMachineZeroSpeed NotifyMachineZeroSpeed;

        /// <summary>
        /// Add and remove are synchronized on the instance, so subscribers can change from any
        /// thread.
        /// </summary>
        public event NewTraversingCameraImageEventHandler TraversingCameraNewImageEvent
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                _TraversingCameraNewImageEvent += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                _TraversingCameraNewImageEvent -= value;
            }
        }

        public event NotifyUpdateSpecialModesHandler NotifyUpdateSpecialModes;

        public event NotifyUpdateDistanceBetweenImagesHandler NotifyUpdateDistanceBetweenImages;

        public event NotifyUpdateTriggerOffsetHandler NotifyUpdateTriggerOffset;

        #endregion //Events

        #region Properties

        /// <summary>
        /// Null while the slot array is null, and also while slot 0 is unassigned. Pause, resume,
        /// stripe height and stop paths dereference it without a check.
        /// </summary>
        public nqEye MasterCamera
        {
            get
            {
                if (this.m_uEyes == null)
                {
                    return null;
                }
                return this.m_uEyes[0];
            }
        }

        /// <summary>
        /// Returns the internal array itself, not a copy.
        /// </summary>
        public nqEye[] StripeCameras { get { return this.m_uEyes; } }

        public nqEye TraversingCamera { get; private set; }

        public nqIStepperMotor TraversingCameraStepperMotor { get; private set; }

        public Boolean IsSCRunning { get { return this.CurrentStripeCameraState == State.Running; } }

        public Boolean IsTCRunning { get { return this.CurrentTraversingCameraState == State.Running; } }

        /// <summary>
        /// True only after InitCameras completed, and cleared first thing in ExitAllCameras.
        /// </summary>
        public Boolean CameraInitializedOK { get { return this.cameraInitializedOK; } }

        public State DesiredStripeCameraState { get { return this.desiredStripeCameraState; } }

        public Int32 NumberOfMissingTriggerAsEmergencyError { get { return Const.MissedTriggerAsEmergencyError; } }

        /// <summary>
        /// Switching on re-primes the measurement, so three frames at speed must pass before
        /// counting starts. Switching off takes effect at once, and repeating the current value
        /// changes nothing.
        /// </summary>
        public Boolean EnableMissingTriggerDetection
        {
            get
            {
                return this._enableMissingTriggerDetection;
            }
            set
            {
                if (value != this._enableMissingTriggerDetection)
                {
                    if (!value)
                    {
                        this._enableMissingTriggerDetection = false;
                        return;
                    }
                    this.skipIdsTimingMeasure = 3;
                    this._enableMissingTriggerDetection = true;
                }
            }
        }

        #endregion //Properties

        #region Construction

        /// <summary>
        /// Leaves the read-only counts at their defaults: no stripe cameras, no traversing camera,
        /// no simulation.
        /// </summary>
        protected uEyeThreadClass()
        {
        }

        protected uEyeThreadClass(
            Int32 aNumberOfStripeCamerasExpected, Boolean aTraversingCameraExpected, Boolean aUseSimulation, Boolean aEnableMissingTriggerDetection)
        {
            CurrentStripeCameraState = State.NotYetStarted;
            CurrentTraversingCameraState = State.NotYetStarted;
            NumberOfStripeCamerasExpected = aNumberOfStripeCamerasExpected;
            TraversingCameraExpected = aTraversingCameraExpected;
            // The field starts false, so passing true goes through the setter's enable branch and
            // resets the priming counter.
            EnableMissingTriggerDetection = aEnableMissingTriggerDetection;
            UseSimulation = aUseSimulation;
        }

        ~uEyeThreadClass()
        {
        }

        #endregion //Construction

        #region Methods

        /// <summary>
        /// Copies length bytes from pSrc to pDest with the C runtime memcpy. Both regions must be
        /// valid and must not overlap.
        /// </summary>
        [DllImport("msvcrt.dll", EntryPoint = "memcpy")]
        public static extern void CopyMemory(IntPtr pDest, IntPtr pSrc, Int32 length);

        #region Methods called from outside

        /// <summary>
        /// Create and initialize the tube scan and camera threads.
        /// </summary>
        /// <remarks>
        /// You must only call this method after <see cref="InitCameras"/>.
        /// </remarks>

        public void StartCameraThread()
        {
            // Captured on the calling thread and given to both threads, which Post their
            // exceptions back to it. Calling from the UI thread makes exception handling run
            // there.
            SynchronizationContext ui = SynchronizationContext.Current;

            if (this.stripeCameraThread == null)
            {
                this.stripeCameraThread = nqStripeCameraThreadFactory.Instance.CreateThread(ui, ThreadSignalFunction);
                TubeLog.nqLog.LogInfo("New stripe camera thread with sequency ID {0} is created.", this.stripeCameraThread.uniqueSequencyID);
                this.stripeCameraThread.Start();
            }
            else
            {
                throw new InvalidOperationException("An attempt to start second instance of camera thread is detected!");
            }

            // The traversing thread is created only when one is expected, and never while the
            // factory reports another one still running.
            if (this.traversingCameraThread == null && this.TraversingCameraExpected)
            {
                if (nqTraverseCameraThreadFactory.Instance.RunningThreadsCount > 0)
                {
                    throw new Exception("nqTraverseCameraThreadFactory.Instance.RunningThreadsCount > 0 !");
                }
                this.traversingCameraThread = nqTraverseCameraThreadFactory.Instance.CreateThread(ui, TraversingCameraThreadMain);
                TubeLog.nqLog.LogInfo("New traversing camera thread with sequency ID {0} is created.", this.traversingCameraThread.uniqueSequencyID);
                this.traversingCameraThread.Start();
            }
        }

        /// <summary>
        /// Stops the traversing thread, then the stripe thread, then closes all cameras. An out
        /// flag is true whenever the thread object existed, even if it had already ended on its
        /// own.
        /// </summary>
        public void StopCameraThread(out Boolean isTraversingCameraStopped, out Boolean isStripeCameraStopped, Boolean aResetAllActiveSingnals)
        {
            int timeout = 5000; //5000ms = 5 Seconds

            isTraversingCameraStopped = isStripeCameraStopped = false;

            //traversingCameraThread must be stopped before stripeCameraThread!
            if (this.traversingCameraThread != null)
            {
                Int32 threadId = this.traversingCameraThread.uniqueSequencyID;
                // The state handshake is tried only while the watchdog reports the thread alive. A
                // dead thread would never answer, and the synchronous change would spin.
                if (tsThreadWatchDog.IsTraverseCameraThreadRunning)
                {
                    TubeLog.nqLog.LogInfo("Try to change traversing camera state for thread with sequency ID {0} to {1}.", threadId, State.Stopped);
                    this.ChangeTraversingCameraStateSync(uEyeThreadClass.State.Stopped);
                    TubeLog.nqLog.LogInfo("Traversing camera state for thread with sequency ID {0} is changed to {1}.", threadId, State.Stopped);
                    // A true result is logged as an abort after the timeout, false as a normal
                    // end.
                    if (nqThread.TerminateThread(ref this.traversingCameraThread, timeout))
                    {
                        TubeLog.nqLog.LogError("Traversing camera thread with sequency ID {0} is aborted after {1} milliseconds.", threadId, timeout);
                    }
                    else
                    {
                        TubeLog.nqLog.LogInfo("Traversing camera thread with sequency ID {0} is terminated normally.", threadId);
                    }
                }
                else
                {
                    TubeLog.nqLog.LogWarning("Traversing camera thread with sequency ID {0} is already unexpected terminated.", threadId);
                }
                isTraversingCameraStopped = true;
            }

            if (this.stripeCameraThread != null)
            {
                // Skipped when no master camera is assigned.
                if (aResetAllActiveSingnals && this.MasterCamera != null)
                {
                    //do this BEFORE thread is stopped!
                    this.MasterCamera.I2C.ResetInspectionActiveIO(false);
                    this.MasterCamera.I2C.ResetDefectIO(false);
                    this.MasterCamera.I2C.ResetFinalStopIO(false);
                    this.MasterCamera.I2C.ResetSlowDownIO(false);
                    this.MasterCamera.I2C.RefreshIO(false);
                }

                Int32 threadId = this.stripeCameraThread.uniqueSequencyID;
                if (tsThreadWatchDog.IsStripeCameraThreadRunning)
                {
                    TubeLog.nqLog.LogInfo("Try to change stripe camera state for thread with sequency ID {0} to {1}.", threadId, State.Stopped);
                    this.ChangeStripeCameraStateSync(uEyeThreadClass.State.Stopped);
                    TubeLog.nqLog.LogInfo("Stripe camera state for thread with sequency ID {0} is changed to {1}.", threadId, State.Stopped);
                    if (nqThread.TerminateThread(ref this.stripeCameraThread, timeout))
                    {
                        TubeLog.nqLog.LogError("Stripe camera thread with sequency ID {0} is aborted after {1} milliseconds.", threadId, timeout);
                    }
                    else
                    {
                        TubeLog.nqLog.LogInfo("Stripe camera thread with sequency ID {0} is terminated normally.", threadId);
                    }
                }
                else
                {
                    TubeLog.nqLog.LogWarning("Stripe camera thread with sequency ID {0} is already unexpected terminated.", threadId);
                }
                isStripeCameraStopped = true;
            }

            // Runs even when neither thread existed, so calling Stop after a failed start still
            // releases the cameras.
            this.ExitAllCameras();
        }

        /// <summary>
        /// With checkIfAlreadySet true, an existing motor, real or simulated, is kept. Otherwise a
        /// simulator without an I2C camera replaces it.
        /// </summary>
        public void SetStepperMotorSimulation(Boolean checkIfAlreadySet, Double GD_SystemSettings_TraversingCameraConfiguration_StepperMotor_TraverseResolution_mm, Int16 GD_SystemSettings_TraversingCameraConfiguration_StepperMotor_MaxPositionX)
        {
            if (checkIfAlreadySet && TraversingCameraStepperMotor != null)
            {
                return;
            }
            this.TraversingCameraStepperMotor = new nqStepperMotorSimulator()
            {
                CameraProvidingI2C = null,
                ResolutionInMM = GD_SystemSettings_TraversingCameraConfiguration_StepperMotor_TraverseResolution_mm,
                FullDistanceInSteps = GD_SystemSettings_TraversingCameraConfiguration_StepperMotor_MaxPositionX
            };
        }

        #endregion //Methods called from outside

        #region Methods called from inisde

        /// <summary>
        /// Called on the stripe thread for each complete frame. The stripe pointers are still
        /// locked buffers, the missed counts are per camera, and the emergency flag tells that
        /// pause and resume will follow.
        /// </summary>
        protected abstract void doEventCameraFrame(IntPtr[] aLastStripes, Int32[] aTopLines, Int32[] aMissedTriggers, UInt64 aHardwareTimestamp, Boolean aEmergencyError);

        /// <summary>
        /// Read once per master frame to decide whether timing measurement may run.
        /// </summary>
        protected abstract Double GetCurrentSpeed_m_per_sec();

        /// <summary>
        /// Read once when the stripe thread starts, so a changed threshold applies only to a new
        /// thread.
        /// </summary>
        protected abstract Double GetMinSpeedMissedTriggerDetect_m_per_sec();

        #region Methods for group "events traversing camera"

        /// <summary>
        /// Both run on the traversing thread. Initialized fires even without a camera, and finished
        /// always fires from the finally block.
        /// </summary>
        protected abstract void doEventTraversingCameraThreadInitialized();

        protected abstract void doEventTraversingCameraThreadFinished();

        /// <summary>
        /// The image buffer is unlocked right after this returns, so an override must be done with
        /// the data before returning.
        /// </summary>
        protected abstract void doEventTraversingCameraFrame(IntPtr lastImage);

        /// <summary>
        /// For traversing camera sync led synchronisation all image buffers between one active leds sync image and the next are discarded (default is four image buffers).
        /// The next leds sync check may start after leds syncronisation was proven ok (several trigger after the led sync image) or after a browsing camera image changed.
        /// </summary>
        protected Int32 lastTraversingCameraImageIndex;
        /// <summary>
        /// Used for timeouts while upper left leds sync check is running.
        /// </summary>
        protected DateTime? takeTraversingCameraSyncLedsImageStartTime;
        /// <summary>
        /// Used for traversing camera thread - for led testing - means traversing camera leds
        /// are all on if there is measureStripe == null (not set).
        /// </summary>
        public Native.ExclusiveNativeSnapshootBuffer stripedBitmapRingBufferSnapshot;
        /// <summary>
        /// Shows the frequently used timeout between leds sync image and process the traversing image that was taken with that leds sync.
        /// </summary>
        protected static readonly TimeSpan WaitBeforeTakingTraversingCameraSyncLedsImage = new TimeSpan(0, 0, 2);
        /// <summary>
        /// Warning messag format for upper left leds sync.
        /// </summary>
        private const String traversingCameraSyncLedOutOfFieldOfViewMessageFormat = "uEyeThread.ReadTraversingCameraSyncLedsState: At least one traversing camera sync LED is out of field of view. syncLed3YAbsolute = {0}; syncLed2YAbsolute = {1}; syncLed1YAbsolute = {2}; syncLed0YAbsolute = {3}; cameraStripeHeight = {4}.";

        #region Test sending locate leds commands for channel 4

        public virtual void StartLedSynchronistaionCalibration()
        {
        }

        #endregion //Test sending locate leds commands for channel 4

        /// <summary>
        /// Called on every master wait timeout before doEventMachineStopped.
        /// </summary>
        protected virtual void doEventTimeOut()
        {
        }

        /// <summary>
        /// Called each time the master camera delivered a stripe image after a trigger.
        /// </summary>
        protected virtual void triggerTraversingCamera()
        {
        }
        #endregion //Methods for group "events traversing camera"

        /// <summary>
        /// Raised on the stripe thread after every master timeout. The handler is copied first, so
        /// a concurrent unsubscribe cannot leave null between the check and the call.
        /// </summary>
        protected virtual void doEventMachineStopped()
        {
            var notifyMachineZeroSpeedHandler = this.NotifyMachineZeroSpeed;

            if (notifyMachineZeroSpeedHandler != null)
            {
                notifyMachineZeroSpeedHandler();
            }
        }

        /// <summary>
        /// Synchronises the statistic counters (does nothing by default).
        /// </summary>
        public virtual void doSynchroniseStatisticCounters()
        {
        }

        /// <summary>
        /// Called during initialization and teardown to refresh displayed state.
        /// </summary>
        protected virtual void doEventUpdateInfos()
        {
        }

        /// <summary>
        /// Unlock all buffers of all stripe cameras.
        /// </summary>
        /// <param name="lastStripes">List of the addresses of the last added stripe images for all stripe cameras.</param>
        protected virtual void UnlockAllBuffers(IntPtr[] lastStripes)
        {
            // Returns each camera's last buffer to the driver. Used when a frame is dropped,
            // because only doEventCameraFrame takes over the buffers otherwise.
            for (Int32 cam = 0; cam < this.m_uEyes.Length; cam++)
            {
                TubeLog.nqLog.LogTraceInfo("Camera {0}: Unlocking buffer at address: {1}.", cam, lastStripes[cam]);
                this.m_uEyes[cam].UnlockSeqBuf(IgnoreParameter, lastStripes[cam]);
            }
        }

        #endregion //Methods called from inisde

        #region Thread functions

        /// <summary>
        /// Lets the catch block receive corrupted-state exceptions such as access violations from
        /// native driver calls, so the thread can still report Exception.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private void ThreadSignalFunction(SynchronizationContext aUI, Int32 aThreadId)
        {
            Int32 threadID = aThreadId;
            TubeLog.nqLog.LogInfo("New stripe camera thread with sequency ID {0} is started.", threadID);
            try
            {
                // Per-camera arrays are sized by the expected count, while the loops below use
                // m_uEyes.Length. The two must be equal.
                Int32[] imageIDs = new Int32[NumberOfStripeCamerasExpected];
                Int32[] previousImageIDs = new Int32[NumberOfStripeCamerasExpected];
                IntPtr[] lastStripes = new IntPtr[NumberOfStripeCamerasExpected];
                Int32[] waitResults = new Int32[NumberOfStripeCamerasExpected];
                UInt64[] lastTimestamps = new UInt64[NumberOfStripeCamerasExpected];
                UInt64[] currentTimestamps = new UInt64[NumberOfStripeCamerasExpected];
                UInt64[] lastTimestampDifferences = new UInt64[NumberOfStripeCamerasExpected];
                UInt64[] currentTimestampDifferences = new UInt64[NumberOfStripeCamerasExpected];
                // Fixed at four entries but indexed by camera, so it holds at most four stripe
                // cameras.
                Int32[] missedTriggers = new Int32[4];
                this.topLines = new Int32[NumberOfStripeCamerasExpected];
                this.SkipStripes = new Int32[NumberOfStripeCamerasExpected];
                // Starting at 3 makes the thread prime the timestamp history with three frames at
                // speed before counting.
                this.skipIdsTimingMeasure = 3;
                Double minSpeedMissedTriggerDetect = GetMinSpeedMissedTriggerDetect_m_per_sec();
                // The thread starts paused, and a caller must request Running. Until the first
                // pause completes the current state is still NotYetStarted, and
                // ChangeStripeCameraStateSync does nothing then.
                this.desiredStripeCameraState = State.Paused;
                Boolean emergencyError = false;

                while (this.desiredStripeCameraState != State.Stopped)
                {
                    // The emergency flag set by the previous frame is handled before the next
                    // wait. Acquisition is paused, counts and top lines are realigned, statistics
                    // synced, and cameras resumed, all without changing the reported state.
                    if (emergencyError)
                    {
                        TubeLog.nqLog.LogWarning("Camera thread with sequency ID {0} starts to handle an emergency error.", threadID);
                        this.PauseStripeCameras(previousImageIDs, lastStripes);
                        this.skipIdsTimingMeasure = 3;
                        for (Int32 cam = 0; cam < NumberOfStripeCamerasExpected; cam++)
                        {
                            this.topLines[cam] = this.topLines[0];
                            missedTriggers[cam] = 0;
                        }
                        doSynchroniseStatisticCounters();
                        this.ResumeStripeCameras();
                        this.allStripeBuffersLocked = false;
                        emergencyError = false;
                        TubeLog.nqLog.LogWarning("Camera thread with sequency ID {0} is finished handling an emergency error.", threadID);
                    }

                    // Pause handling blocks here, polling every 250 ms. Only Running restarts
                    // acquisition, and Stopped falls through so that the outer loop ends.
                    if (this.desiredStripeCameraState == State.Paused)
                    {
                        this.PauseStripeCameras(previousImageIDs, lastStripes);
                        this.CurrentStripeCameraState = State.Paused;
                        while (this.desiredStripeCameraState == State.Paused)
                        {
                            Thread.Sleep(250);
                        }
                        if (this.desiredStripeCameraState == State.Running)
                        {
                            this.ResumeStripeCameras();
                            this.CurrentStripeCameraState = State.Running;
                            this.skipIdsTimingMeasure = 3;
                            // Starts at camera 1 so that every camera's top line is aligned to
                            // camera 0's before frames flow again.
                            for (Int32 cam = 1; cam < NumberOfStripeCamerasExpected; cam++)
                            {
                                this.topLines[cam] = this.topLines[0];
                            }
                            doSynchroniseStatisticCounters();
                        }
                    }

                    if (this.desiredStripeCameraState == State.Running)
                    {
                        Boolean firstTimeout = true;
                        Boolean allImagesReceived = true;
                        Boolean timeoutOccurred = false;

                        // In simulation the pending skip counts go to each simulator once as
                        // missing triggers, then they are cleared.
                        if (this.UseSimulation && this.TotalSkipStripes > 0)
                        {
                            for (Int32 cam = 0; cam < this.m_uEyes.Length; cam++)
                            {
                                this.m_uEyes[cam].mEyeSim.SimulateMissingTriggers(this.SkipStripes[cam]);
                                this.SkipStripes[cam] = 0;
                            }
                            this.TotalSkipStripes = 0;
                        }

                        // Retries the master wait while it times out and Running is still wanted.
                        // Each timeout counts an error and reports a machine stop. With several
                        // cameras the first timeout restarts them once, later ones are only
                        // traced. A single camera gets its buffer unlocked instead.
                        do
                        {
                            waitResults[0] = this.m_uEyes[0].WaitForNextImage(Const.WaitForNextImageMasterCameraTimeout, ref lastStripes[0], ref imageIDs[0]);
                            if (waitResults[0] == StatusTimedOut)
                            {
                                timeoutOccurred = true;
                                this.CameraErrors.StripeCameras.IS_TIMED_OUT_Errors++;
                                doEventTimeOut();
                                if (this.TriggersSinceLastMachineStopCounter > 5)
                                {
                                    this.TriggersSinceLastMachineStopCounter = 0;
                                }
                                doEventMachineStopped();

                                if (this.m_uEyes.Length > 1)
                                {
                                    if (firstTimeout)
                                    {
                                        TubeLog.nqLog.LogInfo("Camera 0: WaitForNextImage timed out for the first time since the last start.");
                                        this.RestartStripeCameras(previousImageIDs, lastStripes);
                                        firstTimeout = false;
                                    }
                                    else
                                    {
                                        TubeLog.nqLog.LogTraceInfo("Camera 0: WaitForNextImage timed out again.");
                                    }
                                }
                                else
                                {
                                    TubeLog.nqLog.LogError("Camera 0: WaitForNextImage timed out although a trigger took place.");
                                    TubeLog.nqLog.LogTraceInfo("Camera 0: Unlocking buffer at address: {0}.", lastStripes[0]);
                                    this.m_uEyes[0].UnlockSeqBuf(IgnoreParameter, lastStripes[0]);
                                }
                            }
                        } while (waitResults[0] == StatusTimedOut && this.desiredStripeCameraState == State.Running);

                        Double currentSpeed = GetCurrentSpeed_m_per_sec();

                        // Fps from device ticks of 0.1 µs. Example: a difference of 200000 is 0.02
                        // s, which gives 50 fps. The first frame after start subtracts 0, so its
                        // fps is meaningless.
                        if (waitResults[0] == StatusSuccess)
                        {
                            this.m_uEyes[0].GetImageInfo(imageIDs[0], ref this.imageInfo, this.imageInfoSize);
                            UInt64 timestampDifference = this.imageInfo.u64TimestampDevice - this.lastTimeStamp0;
                            this.lastTimeStamp0 = this.imageInfo.u64TimestampDevice;
                            Double seconds = timestampDifference / 1e+07;
                            this.fps = 1d / seconds * this.iCameraStatusCycles;

                            // The master timestamp is recorded only when no stripes are being
                            // skipped or during simulation. A skipped frame therefore does not
                            // distort the interval history.
                            if (this.UseSimulation || this.SkipStripes[0] <= 0)
                            {
                                currentTimestamps[0] = this.imageInfo.u64TimestampDevice;
                            }
                        }

                        // A timeout here means the state changed while waiting, and the frame is
                        // dropped. Any other code, success or error, counts a trigger and polls
                        // the slaves.
                        if (waitResults[0] != StatusTimedOut)
                        {
                            this.TriggersSinceLastMachineStopCounter++;
                            triggerTraversingCamera();

                            for (Int32 cam = 1; cam < this.m_uEyes.Length; cam++)
                            {
                                waitResults[cam] = this.m_uEyes[cam].WaitForNextImage(Const.WaitForNextImageSlaveCamerasTimeout, ref lastStripes[cam], ref imageIDs[cam]);
                            }

                            for (Int32 cam = 0; cam < this.m_uEyes.Length; cam++)
                            {
                                switch (waitResults[cam])
                                {
                                    case StatusSuccess:
                                        {
                                            TubeLog.nqLog.LogTraceInfo("Camera {0}: WaitForNextImage: imageID = {1}; buffer address: {2}.", cam, imageIDs[cam], lastStripes[cam]);
                                            // An ID gap only logs a warning. The loss itself is
                                            // detected from timestamps.
                                            Int32 imageIDDifference = imageIDs[cam] - previousImageIDs[cam];
                                            if (imageIDDifference != 1)
                                            {
                                                TubeLog.nqLog.LogWarning("Camera {0}: WaitForNextImage: imageIDDifference = {1}.", cam, imageIDDifference);
                                            }
                                            // The ID is stored modulo the buffer count so that the
                                            // wrap-around still gives a difference of 1. Example:
                                            // with 8 buffers, ID 8 is stored as 0 and the next ID
                                            // 1 gives 1.
                                            previousImageIDs[cam] = imageIDs[cam] % this.numberOfDriverImageBuggersPerStripeCamera;
                                            if (this.UseSimulation || this.SkipStripes[cam] <= 0)
                                            {
                                                this.m_uEyes[cam].GetImageInfo(imageIDs[cam], ref this.imageInfo, this.imageInfoSize);
                                                currentTimestamps[cam] = this.imageInfo.u64TimestampDevice;
                                            }
                                        }
                                        break;

                                    // A capture status error always sets the emergency flag, so
                                    // the next loop pass pauses and resumes all cameras. The flags
                                    // decide which counters rise and whether buffers are unlocked.
                                    case StatusCaptureStatus:
                                        {
                                            emergencyError = true;
                                            this.CameraErrors.StripeCameras.IS_CAP_STATUS_Errors.Total++;
                                            TubeLog.nqLog.LogError("Camera {0}: WaitForNextImage returned CAPTURE_STATUS; imageID = {1}; buffer address: {2}.", cam, imageIDs[cam], lastStripes[cam]);
                                            nqEyeStatus.nqEyeStatusFlags captureStatus = nqEyeStatus.CaptureStatusAndLogErrors(this.m_uEyes, cam, true);
                                            if (captureStatus == 0)
                                            {
                                                this.CameraErrors.StripeCameras.IS_CAP_STATUS_Errors.NONE_Errors++;
                                            }
                                            if (captureStatus.HasFlag(nqEyeStatus.nqEyeStatusFlags.IS_CAP_STATUS_API_NO_DEST_MEM))
                                            {
                                                this.CameraErrors.StripeCameras.IS_CAP_STATUS_Errors.IS_CAP_STATUS_API_NO_DEST_MEM_Errors++;
                                                this.allStripeBuffersLocked = true;
                                                TubeLog.nqLog.LogInfo("Camera {0}: Trying to unlock all buffers.", cam);
                                                // Returns how many buffers are still locked, so 0
                                                // means full recovery.
                                                Int32 stillLocked = this.m_uEyes[cam].UnlockAllImageBuffers();
                                                if (stillLocked == 0)
                                                {
                                                    TubeLog.nqLog.LogInfo("Camera {0}: All buffers were unlocked.", cam);
                                                }
                                                else
                                                {
                                                    TubeLog.nqLog.LogError("Camera {0}: {1} of {2} buffers are still locked.", cam, stillLocked, this.numberOfDriverImageBuggersPerStripeCamera);
                                                }
                                            }
                                            if (captureStatus.HasFlag(nqEyeStatus.nqEyeStatusFlags.IS_CAP_STATUS_API_IMAGE_LOCKED))
                                            {
                                                this.CameraErrors.StripeCameras.IS_CAP_STATUS_Errors.IS_CAP_STATUS_API_IMAGE_LOCKED_Errors++;
                                            }
                                            if (captureStatus.HasFlag(nqEyeStatus.nqEyeStatusFlags.IS_CAP_STATUS_DRV_OUT_OF_BUFFERS))
                                            {
                                                this.CameraErrors.StripeCameras.IS_CAP_STATUS_Errors.IS_CAP_STATUS_DRV_OUT_OF_BUFFERS_Errors++;
                                            }
                                            if (captureStatus.HasFlag(nqEyeStatus.nqEyeStatusFlags.IS_CAP_STATUS_DRV_DEVICE_NOT_READY))
                                            {
                                                this.CameraErrors.StripeCameras.IS_CAP_STATUS_Errors.IS_CAP_STATUS_DRV_DEVICE_NOT_READY_Errors++;
                                            }
                                            if (captureStatus.HasFlag(nqEyeStatus.nqEyeStatusFlags.IS_CAP_STATUS_USB_TRANSFER_FAILED))
                                            {
                                                this.CameraErrors.StripeCameras.IS_CAP_STATUS_Errors.IS_CAP_STATUS_USB_TRANSFER_FAILED_Errors++;
                                            }
                                            if (captureStatus.HasFlag(nqEyeStatus.nqEyeStatusFlags.IS_CAP_STATUS_DEV_TIMEOUT))
                                            {
                                                this.CameraErrors.StripeCameras.IS_CAP_STATUS_Errors.IS_CAP_STATUS_DEV_TIMEOUT_Errors++;
                                            }
                                            if (captureStatus.HasFlag(nqEyeStatus.nqEyeStatusFlags.IS_CAP_STATUS_ETH_BUFFER_OVERRUN))
                                            {
                                                this.CameraErrors.StripeCameras.IS_CAP_STATUS_Errors.IS_CAP_STATUS_ETH_BUFFER_OVERRUN_Errors++;
                                            }
                                            if (captureStatus.HasFlag(nqEyeStatus.nqEyeStatusFlags.IS_CAP_STATUS_ETH_MISSED_IMAGES))
                                            {
                                                this.CameraErrors.StripeCameras.IS_CAP_STATUS_Errors.IS_CAP_STATUS_ETH_MISSED_IMAGES_Errors++;
                                            }
                                        }
                                        break;

                                    case StatusNoSuccess:
                                        TubeLog.nqLog.LogError("Camera {0}: WaitForNextImage returned NO_SUCCESS. (General error message.)", cam);
                                        this.CameraErrors.StripeCameras.IS_NO_SUCCESS_Errors++;
                                        break;

                                    case StatusIoRequestFailed:
                                        TubeLog.nqLog.LogError("Camera {0}: WaitForNextImage returned IO_REQUEST_FAILED. (An IO request from the uEye driver failed.)", cam);
                                        this.CameraErrors.StripeCameras.IS_IO_REQUEST_FAILED_Errors++;
                                        break;

                                    case StatusCantCommunicateWithDriver:
                                        TubeLog.nqLog.LogError("Camera {0}: WaitForNextImage returned CANT_COMMUNICATE_WITH_DRIVER. (Communication with the driver failed because no driver has been loaded.)", cam);
                                        this.CameraErrors.StripeCameras.IS_CANT_COMMUNICATE_WITH_DRIVER_Errors++;
                                        break;

                                    case StatusTimedOut:
                                        TubeLog.nqLog.LogError("Camera {0}: WaitForNextImage timed out although a trigger took place.", cam);
                                        this.CameraErrors.StripeCameras.IS_TIMED_OUT_Errors++;
                                        timeoutOccurred = true;
                                        break;

                                    case StatusInvalidParameter:
                                        TubeLog.nqLog.LogError("Camera {0}: WaitForNextImage returned INVALID_PARAMETER. (One of the submitted parameters is outside the valid range or is not supported for this sensor or is not available in this mode.)", cam);
                                        this.CameraErrors.StripeCameras.IS_INVALID_PARAMETER_Errors++;
                                        break;

                                    case StatusInvalidMemoryPointer:
                                        TubeLog.nqLog.LogError("Camera {0}: WaitForNextImage returned INVALID_MEMORY_POINTER. (Invalid pointer or invalid memory ID.)", cam);
                                        this.CameraErrors.StripeCameras.IS_INVALID_MEMORY_POINTER_Errors++;
                                        break;

                                    default:
                                        TubeLog.nqLog.LogError("Camera {0}: WaitForNextImage returned error code: {1}.", cam, waitResults[cam]);
                                        this.CameraErrors.StripeCameras.UNKNOWN_Errors++;
                                        break;
                                }

                                // One failed camera makes the frame incomplete, and it is then
                                // dropped with its buffers unlocked.
                                allImagesReceived &= waitResults[cam] == StatusSuccess;
                            }

                            // After any timeout the interval history is untrustworthy, so counts
                            // are cleared and the measurement re-primed.
                            if (timeoutOccurred)
                            {
                                for (Int32 cam = 0; cam < NumberOfStripeCamerasExpected; cam++)
                                {
                                    missedTriggers[cam] = 0;
                                }
                                this.skipIdsTimingMeasure = 3;
                            }

                            // Frames are delivered only when nothing is to be skipped, or always
                            // in simulation. Otherwise they are discarded, and only camera 0's
                            // skip count goes down.
                            if (this.TotalSkipStripes <= 0 || this.UseSimulation)
                            {
                                if (allImagesReceived)
                                {
                                    // Measures only after priming and at or above the minimum
                                    // speed. Example: last interval 100000 ticks and current
                                    // 300000 give a ratio of 2, so two missed triggers. Math.Round
                                    // rounds halves to even, so 0.5 counts as 0 and 1.5 as 2.
                                    if (this.skipIdsTimingMeasure <= 0 && currentSpeed >= minSpeedMissedTriggerDetect)
                                    {
                                        for (Int32 cam = 0; cam < NumberOfStripeCamerasExpected; cam++)
                                        {
                                            currentTimestampDifferences[cam] = currentTimestamps[cam] - lastTimestamps[cam];
                                            Double ratio = currentTimestampDifferences[cam] / (Double)lastTimestampDifferences[cam] - 1d;
                                            // Counts stay 0 without a hardware camera timer
                                            // outside simulation, or with detection off. The
                                            // history is still updated either way.
                                            missedTriggers[cam] = (nqTubeScanVersion.HasHardwareCameraTimer || this.UseSimulation) && this._enableMissingTriggerDetection
                                                ? (Int32)Math.Round(ratio)
                                                : 0;
                                            // A shorter interval, as when speeding up, gives a
                                            // negative count that is clamped to 0.
                                            if (missedTriggers[cam] < 0)
                                            {
                                                missedTriggers[cam] = 0;
                                            }
                                            this.CameraErrors.StripeCameras.TIMING_Errors += missedTriggers[cam];
                                            if (missedTriggers[cam] >= Const.MissedTriggerAsEmergencyError)
                                            {
                                                emergencyError = true;
                                            }
                                            if (missedTriggers[cam] > 0)
                                            {
                                                TubeLog.nqLog.LogWarning("Missed trigger detected. Count {0}, cam. index {1}, curr. timestamp diff. {2}, last. timestamp diff. {3}, curr. timestamp {4}, last. timestamp {5}, dVal {6}, speed m/min {7}", missedTriggers[cam], cam, currentTimestampDifferences[cam], lastTimestampDifferences[cam], currentTimestamps[cam], lastTimestamps[cam], ratio, currentSpeed * 60d);
                                            }
                                            lastTimestampDifferences[cam] = currentTimestampDifferences[cam];
                                            lastTimestamps[cam] = currentTimestamps[cam];
                                        }
                                    }
                                    else
                                    {
                                        // Priming branch: the history is updated without counting.
                                        // Each frame at speed moves closer to measuring, and a
                                        // slow frame restarts priming at 3.
                                        for (Int32 cam = 0; cam < NumberOfStripeCamerasExpected; cam++)
                                        {
                                            currentTimestampDifferences[cam] = currentTimestamps[cam] - lastTimestamps[cam];
                                            lastTimestampDifferences[cam] = currentTimestampDifferences[cam];
                                            lastTimestamps[cam] = currentTimestamps[cam];
                                            missedTriggers[cam] = 0;
                                        }
                                        if (currentSpeed >= minSpeedMissedTriggerDetect)
                                        {
                                            this.skipIdsTimingMeasure--;
                                        }
                                        else
                                        {
                                            this.skipIdsTimingMeasure = 3;
                                        }
                                    }

                                    // The buffers are handed over still locked, and no unlock
                                    // follows on this path.
                                    doEventCameraFrame(lastStripes, this.topLines, missedTriggers, this.lastTimeStamp0, emergencyError);

                                    // Counts are cleared so that the next frame starts from zero.
                                    for (Int32 cam = 0; cam < NumberOfStripeCamerasExpected; cam++)
                                    {
                                        missedTriggers[cam] = 0;
                                    }
                                }
                                else
                                {
                                    UnlockAllBuffers(lastStripes);
                                }
                            }
                            else
                            {
                                UnlockAllBuffers(lastStripes);
                                if (!this.UseSimulation)
                                {
                                    this.SkipStripes[0]--;
                                }
                            }
                        }
                    }
                }

                // Waits one second before reporting Stopped, and
                // ChangeStripeCameraStateSync(Stopped) keeps spinning until then.
                Thread.Sleep(1000);
                this.CurrentStripeCameraState = State.Stopped;
            }
            catch (Exception ex)
            {
                // Reports Exception and posts the exception to the UI context captured at start.
                this.CurrentStripeCameraState = State.Exception;
                TubeLog.nqLog.LogException(ex);
                String threadName = Thread.CurrentThread.Name;
                aUI.Post(state => nqExceptionHandler.HandleExceptionWithID(threadName, ex, threadID), null);
            }
        }

        [HandleProcessCorruptedStateExceptions]
        private void TraversingCameraThreadMain(SynchronizationContext aUI, Int32 aThreadId)
        {
            Int32 threadID = aThreadId;
            TubeLog.nqLog.LogInfo("New traversing camera thread with sequency ID {0} is started.", threadID);
            try
            {
                doEventTraversingCameraThreadInitialized();
                // Without a traversing camera the thread only fires its hooks and reports Stopped.
                if (this.TraversingCamera != null)
                {
                    this.desiredTraversingCameraState = State.Paused;
                    while (this.desiredTraversingCameraState != State.Stopped)
                    {
                        if (this.desiredTraversingCameraState == State.Paused)
                        {
                            this.TraversingCamera.StopLiveVideo(ForceVideoStop);
                            this.TraversingCamera.UnlockAllImageBuffers();
                            this.TraversingCamera.ExitImageQueue();
                            // On the first pause the thread switches itself to Running.
                            // ChangeTraversingCameraStateSync ignores NotYetStarted, so this is
                            // how the thread leaves that state.
                            if (this.CurrentTraversingCameraState == State.NotYetStarted)
                            {
                                this.desiredTraversingCameraState = State.Running;
                            }
                            this.CurrentTraversingCameraState = State.Paused;
                            while (this.desiredTraversingCameraState == State.Paused)
                            {
                                Thread.Sleep(250);
                            }
                            if (this.desiredTraversingCameraState == State.Running)
                            {
                                this.TraversingCamera.InitImageQueue(0);
                                this.TraversingCamera.CaptureVideo(0);
                                this.CurrentTraversingCameraState = State.Running;
                            }
                        }

                        // One image per pass, with the desired state checked again each pass so
                        // that pause and stop apply between images.
                        while (this.desiredTraversingCameraState == State.Running)
                        {
                            Boolean waitForImage = true;
                            // When the real traversing camera runs in simulation, each image needs
                            // a signal on TraversingCameraForceTrigger within the timeout. Without
                            // one the pass skips waiting.
                            if (this.ForceUseRealTraversingCameraDuringSimulation)
                            {
                                if (this.TraversingCameraForceTrigger.WaitOne((Int32)Const.WaitForNextImageTraversingCameraTimeout, false))
                                {
                                    this.TraversingCamera.ForceTrigger();
                                }
                                else
                                {
                                    waitForImage = false;
                                }
                            }

                            if (waitForImage)
                            {
                                Int32 imageID = 0;
                                IntPtr image = IntPtr.Zero;
                                Int32 waitResult = this.TraversingCamera.WaitForNextImage(Const.WaitForNextImageTraversingCameraTimeout, ref image, ref imageID);
                                switch (waitResult)
                                {
                                    case StatusSuccess:
                                        doEventTraversingCameraFrame(image);
                                        break;

                                    case StatusCaptureStatus:
                                        {
                                            this.CameraErrors.TraversingCamera.IS_CAP_STATUS_Errors.Total++;
                                            TubeLog.nqLog.LogError("uEyeThread.TraversingCameraThreadMain: WaitForNextImage returned CAPTURE_STATUS; imageID = {1}; buffer address: {2}.", 0, imageID, image);
                                            nqEyeStatus.nqEyeStatusFlags captureStatus = nqEyeStatus.CaptureStatusAndLogErrors(this.TraversingCamera, -1, true);
                                            if (captureStatus == 0)
                                            {
                                                this.CameraErrors.TraversingCamera.IS_CAP_STATUS_Errors.NONE_Errors++;
                                            }
                                            if (captureStatus.HasFlag(nqEyeStatus.nqEyeStatusFlags.IS_CAP_STATUS_API_NO_DEST_MEM))
                                            {
                                                this.CameraErrors.TraversingCamera.IS_CAP_STATUS_Errors.IS_CAP_STATUS_API_NO_DEST_MEM_Errors++;
                                                this.allTraversingBuffersLocked = true;
                                                TubeLog.nqLog.LogInfo("Traversing Camera: Trying to unlock all buffers.");
                                                Int32 stillLocked = this.TraversingCamera.UnlockAllImageBuffers();
                                                if (stillLocked == 0)
                                                {
                                                    TubeLog.nqLog.LogInfo("Traversing Camera: All buffers were unlocked.");
                                                }
                                                else
                                                {
                                                    TubeLog.nqLog.LogError("Traversing Camera: {1} of {2} buffers are still locked.", 0, stillLocked, this.numberOfDriverImageBuggersForTraversingCamera);
                                                }
                                            }
                                            if (captureStatus.HasFlag(nqEyeStatus.nqEyeStatusFlags.IS_CAP_STATUS_API_IMAGE_LOCKED))
                                            {
                                                this.CameraErrors.TraversingCamera.IS_CAP_STATUS_Errors.IS_CAP_STATUS_API_IMAGE_LOCKED_Errors++;
                                            }
                                            if (captureStatus.HasFlag(nqEyeStatus.nqEyeStatusFlags.IS_CAP_STATUS_DRV_OUT_OF_BUFFERS))
                                            {
                                                this.CameraErrors.TraversingCamera.IS_CAP_STATUS_Errors.IS_CAP_STATUS_DRV_OUT_OF_BUFFERS_Errors++;
                                            }
                                            if (captureStatus.HasFlag(nqEyeStatus.nqEyeStatusFlags.IS_CAP_STATUS_DRV_DEVICE_NOT_READY))
                                            {
                                                this.CameraErrors.TraversingCamera.IS_CAP_STATUS_Errors.IS_CAP_STATUS_DRV_DEVICE_NOT_READY_Errors++;
                                            }
                                            if (captureStatus.HasFlag(nqEyeStatus.nqEyeStatusFlags.IS_CAP_STATUS_USB_TRANSFER_FAILED))
                                            {
                                                this.CameraErrors.TraversingCamera.IS_CAP_STATUS_Errors.IS_CAP_STATUS_USB_TRANSFER_FAILED_Errors++;
                                            }
                                            if (captureStatus.HasFlag(nqEyeStatus.nqEyeStatusFlags.IS_CAP_STATUS_DEV_TIMEOUT))
                                            {
                                                this.CameraErrors.TraversingCamera.IS_CAP_STATUS_Errors.IS_CAP_STATUS_DEV_TIMEOUT_Errors++;
                                            }
                                            if (captureStatus.HasFlag(nqEyeStatus.nqEyeStatusFlags.IS_CAP_STATUS_ETH_BUFFER_OVERRUN))
                                            {
                                                this.CameraErrors.TraversingCamera.IS_CAP_STATUS_Errors.IS_CAP_STATUS_ETH_BUFFER_OVERRUN_Errors++;
                                            }
                                            if (captureStatus.HasFlag(nqEyeStatus.nqEyeStatusFlags.IS_CAP_STATUS_ETH_MISSED_IMAGES))
                                            {
                                                this.CameraErrors.TraversingCamera.IS_CAP_STATUS_Errors.IS_CAP_STATUS_ETH_MISSED_IMAGES_Errors++;
                                            }
                                        }
                                        break;

                                    case StatusNoSuccess:
                                        TubeLog.nqLog.LogError("Traversing Camera: WaitForNextImage returned NO_SUCCESS. (General error message.)");
                                        this.CameraErrors.TraversingCamera.IS_NO_SUCCESS_Errors++;
                                        break;

                                    case StatusIoRequestFailed:
                                        TubeLog.nqLog.LogError("Traversing Camera: WaitForNextImage returned IO_REQUEST_FAILED. (An IO request from the uEye driver failed.)");
                                        this.CameraErrors.TraversingCamera.IS_IO_REQUEST_FAILED_Errors++;
                                        break;

                                    case StatusCantCommunicateWithDriver:
                                        TubeLog.nqLog.LogError("Traversing Camera: WaitForNextImage returned CANT_COMMUNICATE_WITH_DRIVER. (Communication with the driver failed because no driver has been loaded.)");
                                        this.CameraErrors.TraversingCamera.IS_CANT_COMMUNICATE_WITH_DRIVER_Errors++;
                                        break;

                                    case StatusTimedOut:
                                        TubeLog.nqLog.LogTraceWarning("uEyeThread.TraversingCameraThreadMain: WaitForNextImage timed out although a trigger took place.");
                                        this.CameraErrors.TraversingCamera.IS_TIMED_OUT_Errors++;
                                        break;

                                    case StatusInvalidParameter:
                                        TubeLog.nqLog.LogError("Traversing Camera: WaitForNextImage returned INVALID_PARAMETER. (One of the submitted parameters is outside the valid range or is not supported for this sensor or is not available in this mode.)");
                                        this.CameraErrors.TraversingCamera.IS_INVALID_PARAMETER_Errors++;
                                        break;

                                    case StatusInvalidMemoryPointer:
                                        TubeLog.nqLog.LogError("Traversing Camera: WaitForNextImage returned INVALID_MEMORY_POINTER. (Invalid pointer or invalid memory ID.)");
                                        this.CameraErrors.TraversingCamera.IS_INVALID_MEMORY_POINTER_Errors++;
                                        break;

                                    default:
                                        TubeLog.nqLog.LogError("uEyeThread.TraversingCameraThreadMain: WaitForNextImage returned error code: {1}.", 0, waitResult);
                                        this.CameraErrors.TraversingCamera.UNKNOWN_Errors++;
                                        break;
                                }

                                // The buffer is unlocked after every wait, whatever the result,
                                // including when image is still IntPtr.Zero.
                                this.TraversingCamera.UnlockSeqBuf(IgnoreParameter, image);
                            }
                        }
                    }
                }
                this.CurrentTraversingCameraState = State.Stopped;
            }
            catch (Exception ex)
            {
                this.CurrentTraversingCameraState = State.Exception;
                TubeLog.nqLog.LogException(ex);
                String threadName = Thread.CurrentThread.Name;
                aUI.Post(state => nqExceptionHandler.HandleExceptionWithID(threadName, ex, threadID), null);
            }
            finally
            {
                // Always runs, so ExitAllCameras is released even after an exception.
                doEventTraversingCameraThreadFinished();
                this.TraversingCameraMayBeClosed.Set();
            }
        }

        #endregion //Thread functions

        #endregion //Methods

    }

    #endregion //Class uEyeThreadClass
}
