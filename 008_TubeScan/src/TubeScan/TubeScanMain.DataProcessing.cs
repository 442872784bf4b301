/*
 * Runs a worker loop that takes tasks from a shared queue and dispatches them to TubeScanMain. It
 * also provides a helper that runs async code synchronously and an adapter that exposes traversing
 * camera geometry. nqDataProcessingClass.DataProcessingThread creates one blob filter and keeps it
 * until it stops. Before each processing task it reapplies the HR defect settings to the filter,
 * then passes stripes, defect queue data or roll map requests on to TubeScanMain.
 * FinishDataProcessing stops it from another thread. AsyncHelpers.RunSync pumps a private
 * single-thread context until a task completes. TraversingCameraConfiguration reads GD on every
 * access, so it always reflects the current settings.
 */
using System.Drawing;
using System.Media;

// REFERENCES

using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Diagnostics.Eventing;
using System.Runtime.CompilerServices;

using Microsoft.Win32;


using System.Windows.Forms;
using System.ComponentModel;

using TubeBase;
using TubeSystem;
using TubeHardware;
using TubeLog;
using ImageUI;
using TubeForms;
using System.Reflection.Emit;
using TubeSpeedAlgorithms;
using TubeContracts.Configuration;






namespace TubeScan
{
    public partial class TubeScanMain
    {
        private class nqDataProcessingClass : IDisposable
        {
            private bool disposed = false;
            /// <summary>
            /// Volatile because FinishDataProcessing writes it from another thread while the worker
            /// loop reads it.
            /// </summary>
            private volatile bool finishDataProcessing = false;
            private volatile TubeScanMain mTubeScanMain;

            public nqDataProcessingClass(TubeScanMain aTubeScanMain)
            {
                mTubeScanMain = aTubeScanMain;
            }

            /// <summary>
            /// Setting the flag alone would not wake a worker that is waiting for the next task, so
            /// an End task is queued too. The End task breaks the inner loop, and the outer loop
            /// then sees the flag and exits.
            /// </summary>
            internal void FinishDataProcessing()
            {
                finishDataProcessing = true;
                var aunit = new nqTask(nqTaskType.End);
                nqTask.ConcurrentTasks.Add(aunit);
            }

            /// <summary>
            /// HandleProcessCorruptedStateExceptions lets the catch blocks below receive corrupted
            /// state exceptions such as access violations on .NET Framework, so those crashes are
            /// logged as well.
            /// </summary>
            [STAThread]
            [HandleProcessCorruptedStateExceptions]
            internal void DataProcessingThread(SynchronizationContext aUI, int aThreadId)
            {
                // aThreadId only labels log and error messages; aUI is the context that crash
                // reports are posted to.
                var threadID = aThreadId;
                nqLog.LogInfo("New data processing thread with sequency ID {0} is started.", threadID);

                // cc counts the tasks taken and dmy keeps the last one; both are used only in the
                // crash message.
                long cc = 0;
                nqTask dmy = nqTask.Default;

                try
                {
                    nqBlobFilter _blobFilter = CreateDefaultBlobFilter(); // nothing queues FilterAttach: the filter is attached at the start

                    bool shownFirstProcessedNewDataStatus = false;

                    while (!finishDataProcessing)
                    {
                        // Copies the requested pause into the acknowledged state on every pass;
                        // while paused, the loop polls every 250 ms instead of consuming.
                        GD.Production.NormalDataProcessingPaused = GD.Production.PauseNormalDataProcessing;
                        if (GD.Production.NormalDataProcessingPaused)
                            Thread.Sleep(250);
                        else
                        {
                            // The consuming enumeration removes each task from the shared queue as
                            // it is yielded. Breaking out does not put a task back, so a task read
                            // while a finish or pause is pending is not processed.
                            foreach (var Entire in nqTask.ConcurrentTasks.GetConsumingEnumerable())
                            {
                                ++cc;

                                dmy = Entire;

                                if (finishDataProcessing)
                                    break;

                                if (GD.Production.PauseNormalDataProcessing)
                                    break; // the outer loop acknowledges the pause

                                // Null entries are skipped but still counted in cc.
                                if (Entire == null)
                                    continue;

                                // A Default task type is treated as a programming error and ends
                                // the thread through the catch blocks.
                                if (Entire.TaskType == nqTaskType.Default)
                                {
                                    throw new InvalidOperationException("Task type can't be default.");
                                }

                                // End only leaves the inner loop; the outer loop exits because
                                // FinishDataProcessing set the flag before queuing End.
                                if (Entire.TaskType == nqTaskType.End)
                                {
                                    break;
                                }

                                // A new filter may not replace an existing one; this throws while
                                // a filter is attached.
                                if (Entire.TaskType == nqTaskType.FilterAttach)
                                {
                                    if (_blobFilter != null)
                                        throw new InvalidOperationException("Remove old filter before create a new one.");
                                    _blobFilter = CreateDefaultBlobFilter();
                                }
                                else if (Entire.TaskType == nqTaskType.LiveShow)
                                {
                                    // Live view requests do not use the filter, so they skip the
                                    // parameter refresh below.
                                    mTubeScanMain.specialShowLastDefaultLiveView();
                                }
                                else
                                {
                                    // Every other task type first copies the current HR defect
                                    // settings into the filter, so edits take effect on the next
                                    // task without recreating it. Blob and area minimums share
                                    // MinWidth and MinHeight, and the exclusion minimum is fixed
                                    // at 2 × 2.
                                    if (_blobFilter != null)
                                    {
                                        int width = GD.Settings.HRDefectInspectionSetting.MinWidth;
                                        int height = GD.Settings.HRDefectInspectionSetting.MinHeight;

                                        _blobFilter.MinBlobWidth = width;
                                        _blobFilter.MinBlobHeight = height;
                                        _blobFilter.CoupledSizeFiltering = GD.Settings.HRDefectInspectionSetting.CoupledFiltering;
                                        _blobFilter.AreaSubFilterEnabled = true;
                                        _blobFilter.MinAreaWidth = width;
                                        _blobFilter.MinAreaHeight = height;
                                        _blobFilter.MinAreaDensityInPercent = GD.Settings.HRDefectInspectionSetting.MinDensityInPercent;
                                        _blobFilter.MinBlobExclusionWidth = 2;
                                        _blobFilter.MinBlobExclusionHeight = 2;
                                        _blobFilter.MinBlobSplashWidth = GD.Settings.HRDefectInspectionSetting.SplashLengthX;
                                        _blobFilter.MinBlobSplashHeight = GD.Settings.HRDefectInspectionSetting.SplashLength;
                                    }
                                    else
                                        throw new InvalidProgramException("Blob filter is not created.");


                                    if (Entire.TaskType == nqTaskType.New || Entire.TaskType == nqTaskType.DefectQueueShow)
                                    {
                                        if (Entire.TaskType == nqTaskType.DefectQueueShow)
                                        {
                                            // The defect queue is shown only once until a new-data
                                            // task hides it, so a repeated request is ignored.
                                            if (shownFirstProcessedNewDataStatus)
                                            {
                                                // Leaves the consuming loop; the outer loop checks
                                                // the finish and pause flags and then starts
                                                // consuming again.
                                                break;
                                            }

                                            mTubeScanMain._inv_ShowDefectQueue(GD.Production.InspectionEnabled);
                                            shownFirstProcessedNewDataStatus = true;

                                            break;
                                        }
                                        else
                                        {
                                            // The first new-data task after the queue was shown
                                            // hides it again and clears the flag, so a later
                                            // DefectQueueShow works.
                                            if (shownFirstProcessedNewDataStatus)
                                            {
                                                mTubeScanMain._inv_HideDefectQueue();
                                                shownFirstProcessedNewDataStatus = false;

                                            }

                                            // The difference t1 − t0 is in Stopwatch ticks, not
                                            // milliseconds, and is passed to the statistics as it
                                            // is.
                                            long t0 = Stopwatch.GetTimestamp();
                                            // MaxCorrectionLines is passed doubled, so a value of
                                            // 8 arrives as 16.
                                            mTubeScanMain.processNewStripes(
                                                Entire.AcquiredLines,
                                                _blobFilter,
                                                Entire.AccumulatedLines,
                                                Entire.MaxCorrectionLines * 2,
                                                Entire.MasterCorrectionLines,
                                                Entire.EmergencyError);
                                            long t1 = Stopwatch.GetTimestamp();
                                            GD.Statistic.RegisterProcessNewStripesTime(t1 - t0);
                                        }
                                    }
                                    else if (Entire.TaskType == nqTaskType.SpecialProcessDefectQueueBuffer)
                                    {
                                        // Registration offsets and quality travel with the task
                                        // and are processed with the same configured filter.
                                        mTubeScanMain.specialProcessDefectQueueBuffer(
                                            Entire.DataLine,
                                            Entire.RegX,
                                            Entire.RegY,
                                            Entire.RegQuality,
                                            _blobFilter);
                                    }
                                    else if (Entire.TaskType == nqTaskType.SpecialProcessFromRollMapFreeze)
                                    {
                                        mTubeScanMain.specialProcessFromRollMapFreeze(Entire.RegQuality);
                                    }
                                    else if (Entire.TaskType == nqTaskType.SpecialProcessFromRollMapContinue)
                                    {
                                        mTubeScanMain.specialProcessFromRollMapContinue();
                                    }
                                }
                            }
                        }
                    }
                    // Reached only on a normal exit through the finish flag.
                    DestroyBlobFilter(_blobFilter);
                }
                catch (RuntimeWrappedException e)
                {
                    // RuntimeWrappedException carries exceptions that do not derive from
                    // Exception. Both handlers log the task count and the last task type, post the
                    // report to the UI context, and then let the thread end.
                    var customMessage = $"Crash during prosessing message with number {cc} and task type {dmy.ToString()}";
                    nqLog.LogExceptionWithCustomMessageWithID(e, customMessage, threadID);

                    // The thread name is read here because the posted callback runs on the UI
                    // thread, where Thread.CurrentThread is a different thread.
                    string threadName = Thread.CurrentThread.Name;
                    aUI.Post(
                        state => { nqExceptionHandler.HandleMessageWithExceptionWithID(threadName, customMessage, e, threadID); },
                        null
                        );
                }
                catch (Exception e)
                {
                    var customMessage = $"Crash during prosessing message with number {cc} and task type {dmy.ToString()}";
                    nqLog.LogExceptionWithCustomMessageWithID(e, customMessage, threadID);

                    string threadName = Thread.CurrentThread.Name;
                    aUI.Post(
                        state => { nqExceptionHandler.HandleMessageWithExceptionWithID(threadName, customMessage, e, threadID); },
                        null
                        );
                }

            }

            /// <summary>
            /// Disposes the filter when there is one; null is accepted.
            /// </summary>
            private void DestroyBlobFilter(nqBlobFilter aBlobFilter)
            {
                if (aBlobFilter != null)
                {
                    aBlobFilter.Dispose();
                    aBlobFilter = null;
                }
            }

            /// <summary>
            /// Standard dispose pattern; the disposed flag makes repeated calls do nothing more.
            /// </summary>
            public void Dispose()
            {
                this.Dispose(true);
                GC.SuppressFinalize(this);
            }

            protected virtual void Dispose(bool disposing)
            {
                if (!disposed)
                {
                    disposed = true;
                }
            }
        }

        public static class AsyncHelpers
        {
            /// <summary>
            /// Blocks the calling thread until the task completes. It installs an exclusive
            /// context, posts the task start to it, and pumps the context's queue on this thread,
            /// so await continuations captured on that context run here too. The previous context
            /// is restored after the loop ends.
            /// </summary>
            public static void RunSync(Func<Task> task)
            {
                var oldContext = SynchronizationContext.Current;
                var synch = new ExclusiveSynchronizationContext();
                SynchronizationContext.SetSynchronizationContext(synch);
                synch.Post(async _ =>
                {
                    try
                    {
                        await task();
                    }
                    catch (Exception e)
                    {
                        // Recorded so BeginMessageLoop can throw it, wrapped in an
                        // AggregateException, on the calling thread.
                        synch.InnerException = e;
                        throw;
                    }
                    finally
                    {
                        // Runs on success and on failure; EndMessageLoop queues the stop behind
                        // any callbacks already pending.
                        synch.EndMessageLoop();
                    }
                },
                null);
                synch.BeginMessageLoop();

                SynchronizationContext.SetSynchronizationContext(oldContext);
            }

            /// <summary>
            /// Uses the same pumping scheme as the void overload; the posted lambda stores the
            /// awaited result in ret, which is returned after the loop ends.
            /// </summary>
            public static T RunSync<T>(Func<Task<T>> task)
            {
                var oldContext = SynchronizationContext.Current;
                var synch = new ExclusiveSynchronizationContext();
                SynchronizationContext.SetSynchronizationContext(synch);
                T ret = default(T);
                synch.Post(async _ =>
                {
                    try
                    {
                        ret = await task();
                    }
                    catch (Exception e)
                    {
                        synch.InnerException = e;
                        throw;
                    }
                    finally
                    {
                        synch.EndMessageLoop();
                    }
                },
                null);
                synch.BeginMessageLoop();
                SynchronizationContext.SetSynchronizationContext(oldContext);
                return ret;
            }

            /// <summary>
            /// Single-threaded context: Post queues callbacks from any thread, and BeginMessageLoop
            /// runs them in FIFO order on the thread that calls it.
            /// </summary>
            private class ExclusiveSynchronizationContext : SynchronizationContext
            {
                private bool done;
                public Exception InnerException { get; set; }
                /// <summary>
                /// Set by every Post so the loop can sleep while the queue is empty.
                /// </summary>
                readonly AutoResetEvent workItemsWaiting = new AutoResetEvent(false);
                readonly Queue<Tuple<SendOrPostCallback, object>> items =
                    new Queue<Tuple<SendOrPostCallback, object>>();

                public override void Send(SendOrPostCallback d, object state)
                {
                    // Synchronous Send is refused; all work must go through Post.
                    throw new NotSupportedException("We cannot send to our same thread");
                }

                public override void Post(SendOrPostCallback d, object state)
                {
                    lock (items)
                    {
                        // Locked because continuations may Post from pool threads while the loop
                        // dequeues.
                        items.Enqueue(Tuple.Create(d, state));
                    }
                    workItemsWaiting.Set();
                }

                public void EndMessageLoop()
                {
                    // Stopping is itself a queued callback, so callbacks posted earlier still run
                    // before done is set.
                    Post(_ => done = true, null);
                }

                public void BeginMessageLoop()
                {
                    // Takes one item under the lock and runs it outside the lock, so callbacks can
                    // Post again. When the queue is empty it waits on the event; a Set that came
                    // before the wait lets it pass at once, because an AutoResetEvent stays
                    // signalled until it is consumed.
                    while (!done)
                    {

                        Tuple<SendOrPostCallback, object> task = null;
                        lock (items)
                        {
                            if (items.Count > 0)
                            {
                                task = items.Dequeue();
                            }
                        }
                        if (task != null)
                        {
                            task.Item1(task.Item2);
                            // Checked after each callback; a recorded failure ends the loop by
                            // throwing.
                            if (InnerException != null) // the method threw an exeption
                            {
                                throw new AggregateException("AsyncHelpers.Run method threw an exception.", InnerException);
                            }
                        }
                        else
                        {
                            workItemsWaiting.WaitOne();
                        }
                    }
                }

                /// <summary>
                /// Returns the same instance, so any copy taken by awaiting code still posts into
                /// this queue.
                /// </summary>
                public override SynchronizationContext CreateCopy()
                {
                    return this;
                }
            }
        }
    }
}
namespace TubeScan
{
    public partial class TubeScanMain : Form, nqIHardwareInfo
    {
        private static sRegistration zeroRegistration = sRegistration.Zero;
        private delegate void AttachBlobFilter(nqBlobFilter aBlobFilter);
        private delegate void DetachBlobFilter(nqBlobFilter aBlobFilter);
        private enum DefectCountButtonClickAction
        {
            Activate,
            Deactivate,
            Nothing,
        }

        /// <summary>
        /// Created when the type initialises, so it captures the synchronization context current at
        /// that moment; null is its user state.
        /// </summary>
        private static AsyncOperation asyncOp = AsyncOperationManager.CreateOperation(null);


        /// <summary>
        /// Semi-transparent colours: alpha 100 of 255 for the light cyan colour and 12 of 255 for
        /// the steel blue brush.
        /// </summary>
        private static Color innerColor = Color.FromArgb(100, Color.LightCyan);
        private static Brush innerBrush = new SolidBrush(Color.FromArgb(12, Color.SteelBlue));
    }
}
namespace TubeScan
{
    /// <summary>
    /// Exposes job and machine settings from GD through ITraversingCameraConfiguration; nothing is
    /// cached, so every property re-reads the current values.
    /// </summary>
    public class TraversingCameraConfiguration : ITraversingCameraConfiguration
    {
        private static TraversingCameraConfiguration instance;

        /// <summary>
        /// Created on first access and reused after that.
        /// </summary>
        public static TraversingCameraConfiguration Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new TraversingCameraConfiguration();
                }
                return instance;
            }
        }

        public double StripeCameraResolution
        {
            get { return TubeBase.GD.Settings.CameraResolution_mm; }
        }
        public double TraversingCameraResolution
        {
            get { return TubeBase.GD.SystemSettings.TraversingCameraConfiguration.CameraImage.Resolution_mm; }
        }

        /// <summary>
        /// The traversing image's stabilization columns over its full height: x from FirstColumn,
        /// width NumberOfColumns, y from 0.
        /// </summary>
        public Rectangle TraversingCameraRegistrationArea
        {
            get
            {
                return new Rectangle(TubeBase.GD.SystemSettings.TraversingCameraConfiguration.CameraImage.Stabilization.FirstColumn, 0,
                TubeBase.GD.SystemSettings.TraversingCameraConfiguration.CameraImage.Stabilization.NumberOfColumns, TraversingCameraImageHeight);
            }
        }


        /// <summary>
        /// Lines per label on the cylinder, e.g. 2033 for 6100 lines over 3 labels.
        /// </summary>
        public int StripeCameraRepeatHeightRounded
        {
            get { return TubeBase.GD.Settings.TraversingCamera_CorrectedLabelRepeatHeight_linesInt; }
        }


        /// <summary>
        /// Rounded line count between two traversing camera images, e.g. 6100 for a 610 mm cylinder
        /// at 0.1 mm.
        /// </summary>
        public int ReferenceImageSequenceHeight
        {
            get { return TubeBase.GD.Settings.TraversingCamera_CorrectedDistanceBetweenImages_StripeCameraLinesRounded; }
        }
        public int ReferenceImageWidth
        {
            get { return TubeBase.GD.Settings.StripeWidthTotalNumberOfUsedPixels; }
        }
        /// <summary>
        /// Used stripe width by the line count between images, e.g. 2048 × 6100.
        /// </summary>
        public Size ReferenceImageSize
        {
            get
            {
                return new Size(ReferenceImageWidth, ReferenceImageSequenceHeight);
            }
        }
        public int TraversingCameraImageWidth
        {
            get { return TubeBase.GD.Settings.mSystemSettings.TraversingCameraConfiguration.CameraImage.ImageWidth; }
        }
        public int TraversingCameraImageHeight
        {
            get { return TubeBase.GD.Settings.mSystemSettings.TraversingCameraConfiguration.CameraImage.ImageHeight; }
        }
        public Size TraversingCameraImageSize
        {
            get
            {
                return new Size(TraversingCameraImageWidth, TraversingCameraImageHeight);
            }
        }
        /// <summary>
        /// Converts the traversing image size with Transposer from the traversing camera resolution
        /// to the stripe camera resolution, so the image can be placed in reference image
        /// coordinates.
        /// </summary>
        public Size TraversingCameraImageSizeInReferenceImageCoordinates
        {
            get
            {
                var transposer = new Transposer(new Resolution(TraversingCameraResolution), new Resolution(StripeCameraResolution));
                var width = transposer.Convert(TraversingCameraImageWidth);
                var height = transposer.Convert(TraversingCameraImageHeight);

                return (new Size(width,height));
            }
        }
        public int TraversingCameraImageCenterX
        {
            get { return TubeBase.GD.Settings.TraversingCameraPositionCenterX; }
        }
        /// <summary>
        /// XOR of three flags: X is swapped when an odd number of them are set. Mirroring and
        /// rotation together cancel out unless the camera orientations are opposite.
        /// </summary>
        public bool SwapXPosition
        {
            get { return TubeBase.GD.Settings.bLeftRightMirror ^ TubeBase.GD.Settings.bRotateLiveImage ^ TubeBase.GD.SystemSettings.TraversingCameraConfiguration.CameraPosition.OppositeXOrientations; }
        }

        /// <summary>
        /// Only the rotation flag decides the Y swap.
        /// </summary>
        public bool SwapYPosition
        {
            get { return TubeBase.GD.Settings.bRotateLiveImage; }
        }
        public double StripeCameraRepeatHeightDouble
        {
            get { return TubeBase.GD.Settings.TraversingCamera_CorrectedLabelRepeatHeight_linesDouble; }
        }
        public int NumberOfRepeats
        {
            get { return TubeBase.GD.Settings.TraversingCamera_NumberOfLabelsOnCylinder; }
        }
        /// <summary>
        /// Turns a transparency percentage into an alpha byte; 0 percent gives 255, which is fully
        /// opaque.
        /// </summary>
        public byte ProcessingAreaAlpha
        {
            get
            {
                return (byte)((1 - TubeBase.GD.SystemSettings.TraversingCameraConfiguration.UserInterface.ProcessingAreaTransparencyPercentage/100) * 255);
            }
        }
        public double StepperMotorResolution { get { return TubeBase.GD.SystemSettings.TraversingCameraConfiguration.StepperMotor.TraverseResolution_mm; } }
        public bool IsContinuousReferenceImagesSequenceCreationEnabled { get { return true; } }

        public nqSystemSettingTraversingCamera.nqUserInterface UserInterface { get { return TubeBase.GD.SystemSettings.TraversingCameraConfiguration.UserInterface; } }
    }
}
