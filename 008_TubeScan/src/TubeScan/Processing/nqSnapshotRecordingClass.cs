/*
 * Records repeats as image files on a background thread. The processing side first asks
 * CanAcceptSnapshot, which requires that no write is pending and that at least the minimum line
 * distance has passed. AcceptSnaphsot then copies the repeat into the single snapshot buffer, sets
 * pending and signals the thread. Record builds the file name from the job name, the repeat number
 * and the web position, saves the bitmap and clears pending. Dispose sets finish and signals the
 * thread so that it leaves its loop.
 */
using System;
using System.IO;
using System.Threading;
using Native;
using TubeBase;
using TubeLog;
using TubeSystem;

namespace TubeScan
{
    /// <summary>
    /// Snapshot recording: a repeat is accepted at the earliest aMinimumDistance_lines after the last one and written by the recording's own
    /// thread as an image file "job_repeat_position" (web position in m or ft) into the job's folder under the snapshot destination.
    /// </summary>
    public class nqSnapshotRecordingClass : IDisposable
    {
        private readonly ExclusiveNativeBuffer snapshot;
        private readonly bool metric;
        private readonly string jobName, directory;
        private readonly long minimumDistance_lines;
        private readonly double resolution_mm;
        private readonly ImageFileFormat imageFileFormat;
        private readonly AutoResetEvent snapshotAccepted = new AutoResetEvent(false);
        /// <summary>
        /// This is the context passed to ThreadStop; a plain context is used when the constructing
        /// thread has none.
        /// </summary>
        private readonly SynchronizationContext ui = SynchronizationContext.Current ?? new SynchronizationContext();
        private readonly Thread thread;
        private volatile bool pending, finish;
        private long lastAcceptedLines, acceptedLines;
        private int acceptedRepeat;

        public event nqThreadStop ThreadStop;

        public nqSnapshotRecordingClass(ExclusiveNativeBuffer aSnapshot, bool aMetric, string aJobName, long aMinimumDistance_lines, double aResolution_mm, string aDestination, ImageFileFormat aImageFileFormat)
        {
            snapshot = aSnapshot;
            metric = aMetric;
            jobName = aJobName;
            minimumDistance_lines = aMinimumDistance_lines;
            lastAcceptedLines = -aMinimumDistance_lines;
            resolution_mm = aResolution_mm;
            directory = Path.Combine(string.IsNullOrWhiteSpace(aDestination) ? nqDirectory.pathSnapshot : aDestination, aJobName);
            imageFileFormat = aImageFileFormat;
            thread = new Thread(Record) { Name = "Snapshot recording", IsBackground = true };
            thread.Start();
        }

        public bool CanAcceptSnapshot(long aLastProcessedLines)
        {
            // Only one snapshot buffer exists, so nothing is accepted while the previous one has
            // not been written.
            return !pending && aLastProcessedLines - lastAcceptedLines >= minimumDistance_lines;
        }

        /// <summary> copies the repeat; the recording thread writes it </summary>
        public void AcceptSnaphsot(long aLastProcessedLines, ExclusiveNativeSnapshootBuffer aRepeat, int aRepeatCounter)
        {
            snapshot.CopyLines(aRepeat, 0, 0, 0, Math.Min(aRepeat.RowsInUse, snapshot.Height));
            // A ColumnsInUse of 0 or less falls back to the repeat's full width, and both sizes
            // are clamped to the snapshot buffer.
            snapshot.ColumnsInUse = Math.Min(aRepeat.ColumnsInUse > 0 ? aRepeat.ColumnsInUse : aRepeat.Width, snapshot.Width);
            snapshot.RowsInUse = Math.Min(aRepeat.RowsInUse, snapshot.Height);
            lastAcceptedLines = acceptedLines = aLastProcessedLines;
            acceptedRepeat = aRepeatCounter;
            pending = true;
            // The auto-reset event wakes the recording thread once for each accepted repeat.
            snapshotAccepted.Set();
        }

        private void Record()
        {
            try
            {
                // The folder is created when the thread starts; if this fails, the exception is
                // logged and the thread ends.
                Directory.CreateDirectory(directory);
                while (true)
                {
                    snapshotAccepted.WaitOne();
                    // Dispose sets finish before signalling, so a wake-up caused by Dispose exits
                    // instead of writing.
                    if (finish) break;
                    // The mm position is divided by 1000 for metres or by 304.8 for feet: 200000
                    // lines at 0.1 mm give 20000 mm, which is 20.00 m.
                    double position = acceptedLines * resolution_mm / (metric ? 1000.0 : 304.8);
                    // The repeat number is padded to six digits, so repeat 42 at 20 m gives
                    // job_000042_20.00m followed by the format's extension.
                    string fileName = string.Format("{0}_{1:D6}_{2:0.00}{3}{4}", jobName, acceptedRepeat, position, metric ? "m" : "ft", imageFileFormat.Extension);
                    using (var bitmap = snapshot.ToBitmap())
                    {
                        bitmap.Save(Path.Combine(directory, fileName), imageFileFormat.Format);
                    }
                    // Pending is cleared only after the file is saved, so the buffer is not
                    // overwritten while it is being written.
                    pending = false;
                }
            }
            catch (Exception e)
            {
                nqLog.LogException(e);
            }
            // This is raised on the recording thread when the loop ends or after a logged
            // exception.
            ThreadStop?.Invoke(ui, thread.ManagedThreadId);
        }

        public void Dispose()
        {
            finish = true;
            snapshotAccepted.Set();
            thread.Join();
            snapshotAccepted.Dispose();
        }
    }
}
