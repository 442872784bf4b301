using System;
using System.Drawing;
using System.IO;
using System.Threading;
using Native;
using TubeLog;
using TubeSystem;
using Xunit;

namespace Tests
{
    public class TubeSystemTests
    {
        static void DeleteIfEmpty(string aFolder)
        {
            if (Directory.GetFileSystemEntries(aFolder).Length == 0)
                Directory.Delete(aFolder);
        }

        static string NewFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ts010_" + Guid.NewGuid().ToString("N"))).FullName;
        }

        [Fact]
        public unsafe void SaveBufferAndLoadItBack()
        {
            string folder = NewFolder();
            using (var buffer = ExclusiveNativeBufferTests.Numbered(7, 5, false))
            using (var loaded = new ExclusiveNativeBuffer(0, 7, 5, false))
            {
                nqUtilities.SaveBuffer(buffer, folder, "b.bmp");
                using (var bitmap = new Bitmap(Path.Combine(folder, "b.bmp")))
                    loaded.FromBitmap(bitmap, 0);
                loaded.Lock();
                Assert.Equal(406, ((int*)loaded.MemoryPtr.ToPointer())[4 * 7 + 6] & 0xFFFFFF);
                loaded.Unlock();
            }
            Directory.Delete(folder, true);
        }

        [Fact]
        public void SaveMultichannelBuffersWritesOneImagePerChannel()
        {
            string folder = NewFolder();
            using (var rgb = new ExclusiveNativeBufferRGBTuple(0, 4, 4) { ColumnsInUse = 4, RowsInUse = 2 })
            using (var grRgb = new ExclusiveNativeBufferGrRGBTuple(0, 4, 4) { ColumnsInUse = 4, RowsInUse = 2 })
            {
                nqUtilities.SaveMultichannelColorBuffers(rgb, folder, "rgb_{0}.bmp");
                nqUtilities.SaveMultichannelColorBuffers(grRgb, folder, "gr_{0}.bmp");
            }
            string[] files = Array.ConvertAll(Directory.GetFiles(folder), Path.GetFileName);
            Array.Sort(files, StringComparer.Ordinal);
            Assert.Equal(new[] { "gr_Blue.bmp", "gr_Gray.bmp", "gr_Green.bmp", "gr_Red.bmp", "rgb_Blue.bmp", "rgb_Green.bmp", "rgb_Red.bmp" }, files);
            using (var bitmap = new Bitmap(Path.Combine(folder, "rgb_Red.bmp")))
                Assert.Equal(new Size(4, 2), bitmap.Size);
            Directory.Delete(folder, true);
        }

        [Fact]
        public void CopyBufferNTimesLengthFillsTheLinesAroundTheRepeats()
        {
            using (var ring = ExclusiveNativeBufferTests.Numbered(4, 8, true))
            using (var reference = new ExclusiveNativeBuffer(0, 4, 12, false))
            {
                ExclusiveNativeSnapshootBuffer snapshot = ring.CreateCircularSnapShot(5, 3);
                nqUtilities.CopyBufferNTimesLength(snapshot, reference, 2, 1, 2, 3);
                Assert.Equal(3, reference.RowsInUse);
                using (Bitmap bitmap = reference.ToBitmap(false, -2, 8))
                {
                    // line -2 is ring line 5 + 1 - 2 = 4; column 3 is not copied
                    int[] expected = { 402, 502, 602, 702, 2, 102, 202, 302, 402, 502 };
                    for (int y = 0; y < 10; y++)
                        Assert.Equal(expected[y], bitmap.GetPixel(2, y).ToArgb() & 0xFFFFFF);
                    Assert.Equal(0, bitmap.GetPixel(3, 0).ToArgb() & 0xFFFFFF);
                }
            }
        }

        [Fact]
        public unsafe void FromFileReadsRowsOfFloats()
        {
            string folder = NewFolder();
            string file = Path.Combine(folder, "rows.raw");
            var data = new byte[3 * 5 * 4];
            data[4 * (2 * 5 + 1)] = 9;
            File.WriteAllBytes(file, data);
            using (ExclusiveNativeBuffer buffer = nqUtilities.FromFile(file, 5))
            {
                Assert.Equal(3, buffer.RowsInUse);
                buffer.Lock();
                Assert.Equal(9, ((int*)buffer.MemoryPtr.ToPointer())[2 * 5 + 1]);
                buffer.Unlock();
            }
            Directory.Delete(folder, true);
        }

        [Fact]
        public void EmergencySaveImagesUsesTheNextFreeFolderNumber()
        {
            using (var reference = ExclusiveNativeBufferTests.Numbered(4, 4, false))
            using (var ring = ExclusiveNativeBufferTests.Numbered(4, 4, true))
            using (var rgb = new ExclusiveNativeBufferRGBTuple(0, 4, 4) { ColumnsInUse = 4, RowsInUse = 4 })
            {
                DateTime now = DateTime.UtcNow;
                var taken = new System.Collections.Generic.List<string>();
                for (int s = 0; s < 3; s++)
                {
                    string basePath = Path.Combine(nqDirectory.pathDebug, now.AddSeconds(s).ToString("yyyyMMdd-HHmmss"));
                    foreach (string path in new[] { basePath, basePath + "1" })
                        if (!Directory.Exists(path))
                            taken.Add(Directory.CreateDirectory(path).FullName);
                }
                string saved = nqUtilities.EmergencySaveImages(1, 2, false, 0, 0, 1, reference, reference, ring.CreateCircularSnapShot(0, 4),
                    rgb, rgb, rgb, reference, null, true, false);
                Assert.EndsWith("2", saved);
                Assert.True(File.Exists(Path.Combine(saved, nqFile.ReferenceFileName)));
                Assert.Contains("aLiveBuffer.NextLine=0", File.ReadAllText(Path.Combine(saved, "Info.txt")));
                Directory.Delete(saved, true);
                taken.ForEach(path => Directory.Delete(path));
                DeleteIfEmpty(nqDirectory.pathDebug);
            }
        }

        [Fact]
        public void FactoryThreadRunsBodyThenStopAndIsCounted()
        {
            var inBody = new ManualResetEventSlim();
            var release = new ManualResetEventSlim();
            var stopped = new ManualResetEventSlim();
            int bodyID = 0, stopID = 0;
            nqThread thread = nqDataProcessingThreadFactory.Instance.CreateThread(null,
                (ui, id) => { bodyID = id; inBody.Set(); release.Wait(); },
                (ui, id) => { stopID = id; stopped.Set(); });
            int id0 = thread.uniqueSequencyID;
            Assert.False(tsThreadWatchDog.IsDataProcessingThreadRunning);
            thread.Start();
            Assert.True(inBody.Wait(5000));
            Assert.True(tsThreadWatchDog.IsDataProcessingThreadRunning);
            Assert.False(tsThreadWatchDog.IsStripeCameraThreadRunning);
            release.Set();
            Assert.True(stopped.Wait(5000));
            Assert.False(nqThread.TerminateThread(ref thread, 5000));
            Assert.Null(thread);
            Assert.Equal(new[] { id0, id0 }, new[] { bodyID, stopID });
            Assert.False(tsThreadWatchDog.IsDataProcessingThreadRunning);
        }

        [Fact]
        public void TerminateThreadReportsAThreadThatDidNotEnd()
        {
            var started = new ManualResetEventSlim();
            nqThread thread = nqStripeCameraThreadFactory.Instance.CreateThread(null, (ui, id, p) => { started.Set(); Thread.Sleep(Timeout.Infinite); }, null, null);
            thread.Start();
            Assert.True(started.Wait(5000));
            Assert.True(nqThread.TerminateThread(ref thread, 100));
            SpinWait.SpinUntil(() => !tsThreadWatchDog.IsStripeCameraThreadRunning, 5000);
            Assert.False(tsThreadWatchDog.IsStripeCameraThreadRunning);
        }

        [Fact]
        public void LogWritesItsLinesAndTracesOnlyWhenAsked()
        {
            nqFile.ActivityLogFileName = "Test_" + Guid.NewGuid().ToString("N") + ".txt";
            nqLog.LogInfo("camera {0} ready", 3);
            nqLog.LogError("plain {text}");
            nqLog.LogTraceInfo("hidden trace");
            nqLog.LogTraceDebugs = true;
            nqLog.LogTraceWarning("shown trace {0}", "x");
            nqLog.LogTraceDebugs = false;
            string file = Path.Combine(nqDirectory.pathLog, nqFile.ActivityLogFileName);
            string[] lines = File.ReadAllLines(file);
            File.Delete(file);
            DeleteIfEmpty(nqDirectory.pathLog);
            Assert.Equal(3, lines.Length);
            Assert.EndsWith("[INFO] (" + Thread.CurrentThread.ManagedThreadId + ") camera 3 ready", lines[0]);
            Assert.EndsWith("plain {text}", lines[1]);
            Assert.EndsWith("shown trace x", lines[2]);
        }
    }
}
