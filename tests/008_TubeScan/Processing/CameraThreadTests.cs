/*
 * Runs the internal camera thread class in simulation mode against a raw stream file and checks
 * what lands in the striped ring buffer and the shared task queue. The constructor points the
 * static GD state at a fresh temp folder, so settings, memory and production state must be set
 * before the camera is built and initialised. The test then takes a ring buffer snapshot, drains
 * old tasks, starts the thread and polls until it has queued enough stripe tasks. Only after the
 * thread is stopped does it lock the ring buffer and read one byte per line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using TubeBase;
using TubeHardware;
using TubeSystem;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Every class in the "GD" collection changes the static GD state, and xunit runs classes of
    /// one collection one after another.
    /// </summary>
    [Collection("GD")]
    public class CameraThreadTests : IDisposable
    {
        /// <summary>
        /// A line is Width pixels of 4 bytes, so 32 bytes. Stripes are StripeLines high, which
        /// means 3 stripes fill 12 ring lines.
        /// </summary>
        const int Width = 8, StripeLines = 4;
        /// <summary>
        /// xunit builds a new instance for each test, so each test gets its own folder.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "ts11_camera_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Only ini files this test created are listed here, so Dispose never deletes files that
        /// existed before.
        /// </summary>
        readonly List<string> configFiles = new List<string>();

        public CameraThreadTests()
        {
            Directory.CreateDirectory(dir);
            // The folder must exist before GD is re-initialised from it.
            GD.ReInitFromDirectory(dir, true, false);
        }

        public void Dispose()
        {
            configFiles.ForEach(File.Delete);
            // A failing folder delete is ignored so cleanup cannot fail the test.
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }

        [Fact]
        public unsafe void SimulatedStripeCameraFillsTheRingBufferAndQueuesStripeTasks()
        {
            // stream of 8 lines, line l filled with l + 1; the camera's ini files in the config folder
            File.WriteAllBytes(Path.Combine(dir, "stream0.raw"), Enumerable.Range(0, 8).SelectMany(l => Enumerable.Repeat((byte)(l + 1), Width * 4)).ToArray());
            Directory.CreateDirectory(nqDirectory.pathRenlatixConfig);
            string ini = Path.Combine(nqDirectory.pathRenlatixConfig, nqFile.DefaultCameraIniFilenamePrefix + "_UI124xLE-C_Stripe");
            // Both ini files need to exist for the stripe camera. Only the missing ones are
            // written and recorded for deletion.
            foreach (string file in new[] { ini + ".ini", ini + "_SC00000001.ini" }.Where(f => !File.Exists(f))) { File.WriteAllText(file, "[Camera]"); configFiles.Add(file); }
            GD.Settings.NumberOfStripeCamerasExpected = 1;
            GD.Settings.StripeWidthPerCamera = Width;
            GD.Settings.CameraStripeHeight_lines = StripeLines;
            GD.Memory = new tsMemory(Width, 16, 1, Width, 1024, 0, 0, 0, 0);
            GD.Production.InitAfterCameraInitializiation();

            // TubeScan's camera thread class is internal
            Type type = Type.GetType("TubeScan.uEyeScanThreadClass, TubeScan", true);
            SynchronizationContext context = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(null); // its AsyncOperation would keep xunit's context waiting
            var camera = (uEyeThreadClass)Activator.CreateInstance(type, 1, false, true, false);
            SynchronizationContext.SetSynchronizationContext(context);
            int stripeWidth, sensorHeight, tcWidth, tcHeight;
            uint pixelClock;
            string tcSerial = null;
            // The last argument is the stream name pattern. Index 0 resolves to the stream0.raw
            // file written above.
            camera.InitCameras(false, 0, 100, 2u, nqEye.nqEyeColorConverter.IS_CONV_MODE_NONE, nqEye.nqEyeColorConverter.IS_CONV_MODE_NONE, 100, 2, false, false, false,
                1, 1, out stripeWidth, StripeLines, 0, new[] { 0 }, 0, StripeLines, out pixelClock, true, false, false, false, "", ref tcSerial,
                new[] { "SC00000001" }, new[] { 0 }, new[] { false }, 100, 0, 100, out sensorHeight, 2, out tcWidth, out tcHeight, Width, 100, 2, 0, 0, false, false, false, 0, 0, 0,
                0.5, 200, 1, 1, 1, 1, 0, 0, 10, StripeLines, Width, Path.Combine(dir, "stream{0}.raw"));
            camera.stripedBitmapRingBufferSnapshot = GD.Memory.StripedBitmapRingBuffer.CreateCircularSnapShot(0, GD.Memory.StripedBitmapRingBuffer.Height);
            nqTask task;
            // ConcurrentTasks is static and shared. Left-over tasks from other tests are drained
            // so only this camera's tasks are counted.
            while (nqTask.ConcurrentTasks.TryTake(out task)) { }

            camera.StartCameraThread();
            var tasks = new List<nqTask>();
            // Polls for up to 10 s. Each poll asks for the Running state again and moves any
            // queued tasks into the list. It stops at 3 tasks, one per stripe, which makes 12 ring
            // lines.
            Assert.True(SpinWait.SpinUntil(() =>
            {
                camera.ChangeStripeCameraStateSync(uEyeThreadClass.State.Running);
                while (nqTask.ConcurrentTasks.TryTake(out task)) tasks.Add(task);
                return tasks.Count >= 3;
            }, 10000));
            bool tcStopped, scStopped;
            // The thread is stopped before the ring buffer is read, so no stripe is written during
            // the check.
            camera.StopCameraThread(out tcStopped, out scStopped, true);

            Assert.All(tasks, t => Assert.Equal(nqTaskType.New, t.TaskType));
            GD.Memory.StripedBitmapRingBuffer.Lock();
            byte* ring = (byte*)GD.Memory.StripedBitmapRingBuffer.MemoryPtr;
            Assert.Equal(new byte[] { 1, 2, 4, 5, 8, 1, 4 }, new[] { 0, 1, 3, 4, 7, 8, 11 }.Select(line => ring[line * Width * 4]).ToArray());
            GD.Memory.StripedBitmapRingBuffer.Unlock();
        }
    }
}
