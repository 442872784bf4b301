/*
 * Exercises the native image algorithms on small synthetic buffers: histogram and NCC
 * registration, erode, dilate and average, coarse cell-based inspection, the traversing camera LED
 * code and line-average registration, the signal output queue and the camera stream writer. Most
 * tests build a reference or live image from TestImages, run one routine and compare its output
 * with values worked out from the drawn pattern. Nothing here touches the static GD state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Native;
using TubeAlgorithms;
using TubeBase;
using TubeSystem;
using TubeTraverse;
using Xunit;

namespace Tests
{
    public class AlgorithmTests
    {
        const int W = TestImages.W, H = TestImages.H, E = TestImages.Extra;

        [Fact]
        public void HistogramRegistrationFindsTheShiftWithinTheExtraLinesOrHalfARepeat()
        {
            // The Y profiles are H + 2 × E long to include the E extra lines above and below the
            // repeat.
            long[] refX = new long[W], refY = new long[H + 2 * E], actX = new long[W], actY = new long[H + 2 * E], difX = new long[W], difY = new long[H + 2 * E];
            nqCalc.CalculateHistogramOnReference(TestImages.Reference(), 20, 64, H, 255, refX, refY, E);
            // With precise set, a shift of (3, 5) lies within the extra lines and is found
            // exactly.
            sRegistration precise = nqCalc.CalculateHistogramForSnapshootLong4(true, TestImages.Live(3, 5), 20, 64, H, 255, 10, 10, actX, refX, actY, refY, difX, difY, E);
            Assert.Equal(new[] { 3, 5 }, new[] { precise.RegX, precise.RegY });
            Assert.False(precise.MayBeWrong);
            // a shift beyond the extra lines is found only by the wide search (last registration not precise)
            sRegistration wide = nqCalc.CalculateHistogramForSnapshootLong4(false, TestImages.Live(-2, 40), 20, 64, H, 255, 10, 10, actX, refX, actY, refY, difX, difY, E);
            Assert.Equal(new[] { -2, 40 }, new[] { wide.RegX, wide.RegY });
            // The same 40-line shift is not found when the precise search is requested.
            Assert.NotEqual(40, nqCalc.CalculateHistogramForSnapshootLong4(true, TestImages.Live(-2, 40), 20, 64, H, 255, 10, 10, actX, refX, actY, refY, difX, difY, E).RegY);
        }

        [Fact]
        public void NccRegistrationFindsTheShiftOfTheTemplateAndKeepsADisabledDirection()
        {
            var ncc = new nqFastNcc64x64();
            // Template and live image are both taken at (100, 40). The live copy is shifted by (2,
            // −3).
            ncc.SetupTemplateImage(TestImages.Reference(), 100, 40);
            ncc.SetupLiveImage(TestImages.Live(2, -3), 100, 40);
            int x, y;
            // A score above 0.99 means a near-perfect match at the shift found.
            Assert.True(ncc.Registration(false, false, 0, out x, out y) > 0.99);
            Assert.Equal(new[] { 2, -3 }, new[] { x, y });
            // The first flag turns off the X search. X stays 0 while Y is still found.
            ncc.Registration(true, false, 0, out x, out y);
            Assert.Equal(new[] { 0, -3 }, new[] { x, y });
        }

        static unsafe int[] Cells(ExclusiveNativeBuffer b, int n)
        {
            var v = new int[n * n];
            b.Lock();
            // Cell i is row i / n, column i % n. For example, with n = 5 cell 7 is row 1, column
            // 2.
            for (int i = 0; i < v.Length; i++) v[i] = ((int*)nqCalc.LinePtr(b, i / n))[i % n];
            b.Unlock();
            return v;
        }

        [Fact]
        public unsafe void ErodeDilateAndAverageOfASinglePeak()
        {
            // A 5×5 buffer. Only the R channel holds a single value of 9 at the centre (2, 2).
            var src = new ExclusiveNativeBufferGrRGBTuple(0, 5, 5) { ColumnsInUse = 5, RowsInUse = 5 };
            var dst = new ExclusiveNativeBufferGrRGBTuple(0, 5, 5);
            src.Lock();
            ((int*)nqCalc.LinePtr(src.R, 2))[2] = 9;
            src.Unlock();
            nqMorph.ErodeRawRGBChannels(src, dst);
            // Erosion removes the isolated peak entirely.
            Assert.All(Cells(dst.R, 5), v => Assert.Equal(0, v));
            nqMorph.DilateRawRGBChannels(src, dst);
            int[] dilated = Cells(dst.R, 5);
            // Dilation spreads 9 to the 3×3 block around the centre, which is rows and columns
            // 1..3.
            for (int i = 0; i < 25; i++) Assert.Equal(Math.Abs(i / 5 - 2) <= 1 && Math.Abs(i % 5 - 2) <= 1 ? 9 : 0, dilated[i]);
            nqMorph.AverageRawChannel(src, dst);
            // This matches a 3×3 mean of 9 / 9 = 1 at the centre and at cell 6 (1, 1), whose
            // window includes the peak. Corner cell 0 stays 0.
            Assert.Equal(new[] { 1, 1, 2 }, new[] { Cells(dst.R, 5)[12], Cells(dst.R, 5)[6], Cells(dst.R, 5)[0] + 2 });
        }

        [Fact]
        public void CoarseInspectionFindsASpotInItsLaneOnly()
        {
            var reference = TestImages.Reference();
            Func<ExclusiveNativeBufferGrRGBTuple> tuple = () => new ExclusiveNativeBufferGrRGBTuple(0, W, H);
            ExclusiveNativeBufferGrRGBTuple min = tuple(), max = tuple(), minE = tuple(), maxD = tuple(), liveCells = tuple(), avg = tuple();
            // Minimum and maximum are taken over 4×4 cells of the reference.
            nqCalc.CalculateMinMaxOnCurrentBufferChannels(reference, min, max, 4, 4, 20, 20, 20, true, 20, 20, 20);
            nqMorph.ErodeRawRGBChannels(min, minE);
            nqMorph.DilateRawRGBChannels(max, maxD);
            var zones = new ExclusiveNativeBuffer(0, W, H, false);
            var areas = new int[32];
            var lanes = new[] { new LANEstruc { left_pos = 0, width = 128, enabled = true }, new LANEstruc { left_pos = 128, width = 128, enabled = true } };
            // The zones are H / 4 by W / 4 cells. Each 128-pixel lane is 32 cells wide and the
            // expected area is 32 × 32. Index 0 stays 0, and lane i is stored at i + 1.
            nqCalc.CalculateInspectionZones(zones, areas, H / 4, W / 4, 1, 2, 4, 1f, lanes);
            Assert.Equal(new[] { 0, 32 * 32, 32 * 32 }, new[] { areas[0], areas[1], areas[2] });
            var defectImage = new ExclusiveNativeBuffer(0, W, H, false);
            Func<ExclusiveNativeSnapshootBuffer, int[,]> inspect = live =>
            {
                var results = new int[4, 32];
                // Averages the live image in 4×4 cells at registration (2, 3), matching the shift
                // of the live images.
                nqCalc.CalculateLiveAverageChannels(2, 3, live, liveCells, 4, 4);
                nqMorph.AverageRawChannel(liveCells, avg);
                nqCalc.CalculateDefectImageChannels(results, defectImage, avg, zones, minE, maxD, 4, 4, 1, 2, 1);
                return results;
            };
            Assert.Equal(0, inspect(TestImages.Live(2, 3))[0, 1] + inspect(TestImages.Live(2, 3))[0, 2]);
            // The spot at x = 160 lies in lane 1, so only result column 2 counts it.
            int[,] spot = inspect(TestImages.Live(2, 3, 160, 60, 12));
            Assert.Equal(0, spot[0, 1]);
            Assert.True(spot[0, 2] > 0);
        }

        [Fact]
        public void SyncLedCodeIsReadBackAndTriggersLocateTheSequence()
        {
            // Holds 8 lines of W 32-bit pixels. It is freed after the LED checks.
            IntPtr stripe = Marshal.AllocHGlobal(W * 8 * 4);
            nqFastMemoryDraw.DrawLEDCode(stripe, W, 8, 50, -nqTraversingCameraCode.LedDistance, 5);
            // The code drawn at x = 50 reads back as 5. Reading at x = 10 finds no code and gives
            // −1.
            Assert.Equal(5, nqTraversingCameraCode.Instance.ReadTraversingCameraSyncLedsState(W, false, false, stripe, 50, 3, 128, 8));
            Assert.Equal(-1, nqTraversingCameraCode.Instance.ReadTraversingCameraSyncLedsState(W, false, false, stripe, 10, 3, 128, 8));
            nqFastMemoryDraw.Draw4LEDOnOff(stripe, W, 8, W - 50, nqTraversingCameraCode.LedDistance, false, true, true, false);
            // The pattern drawn from the right edge is off, on, on, off, read with the mirrored
            // flags set. That is binary 0110, or 6.
            Assert.Equal(6, nqTraversingCameraCode.Instance.ReadTraversingCameraSyncLedsState(W, true, true, stripe, 49, 4, 128, 8));
            Marshal.FreeHGlobal(stripe);

            var triggers = new Queue<AbsLine_TopLine>(new[] { new AbsLine_TopLine { AbsLine = 90 }, new AbsLine_TopLine { AbsLine = 250, TopLine = 7 } });
            int topLine;
            Assert.True(nqTraversingCameraCode.Instance.IsLedCodeWithinLines(triggers, 300, 100, 8, out topLine));
            Assert.Equal(7, topLine);
            long absolute;
            // The trigger at 250 lies 250 − 200 = 50 lines past 200. The call consumes it, so
            // repeating the same call finds nothing and returns int.MaxValue.
            Assert.Equal(50, nqTraversingCameraCode.Instance.LocateTraversingCameraSequence_lines(100, triggers, 200, 0, out absolute));
            Assert.Equal(250, absolute);
            Assert.Equal(int.MaxValue, nqTraversingCameraCode.Instance.LocateTraversingCameraSequence_lines(100, triggers, 200, 0, out absolute));
        }

        [Fact]
        public void TraversingCameraImageIsRegisteredOnItsLineAverages()
        {
            var image = new ExclusiveNativeBuffer(0, 64, 64, false);
            var rwLock = new System.Threading.ReaderWriterLockSlim();
            IntPtr live = IntPtr.Zero, reference = IntPtr.Zero;
            int referenceLength = 0, liveLength = 0, movement, lines, registration;
            // Each image line repeats pattern row y × 8, so shifting by whole lines changes the
            // line averages.
            TestImages.Fill(image, 0, 64, (x, y) => TestImages.Print(x, y * 8));
            // This first call, with the flags (false, true), is expected to fill the reference
            // line averages. The second call, with (true, false), fills the live ones.
            Assert.True(nqTraversingCameraCode.Instance.ComputeTraversingCameraImages(rwLock, image, 64, 64, ref referenceLength, 0, 32, ref live, false, true, ref reference, 0, 32, ref liveLength, out movement, out lines));
            // The same pattern moved down 4 lines, so the expected registration is 4.
            TestImages.Fill(image, 0, 64, (x, y) => TestImages.Print(x, (y - 4) * 8));
            nqTraversingCameraCode.Instance.ComputeTraversingCameraImages(rwLock, image, 64, 64, ref referenceLength, 0, 32, ref live, true, false, ref reference, 0, 32, ref liveLength, out movement, out lines);
            double q = nqTraversingCameraCode.Instance.ComputeTraversingCameraRegistration(reference, live, 64, out registration); Assert.True(q > 0.8, q + " " + registration);
            Assert.Equal(4, registration);
            // The thread exits without releasing, so the write lock stays held by another thread.
            var writer = new System.Threading.Thread(() => rwLock.EnterWriteLock()); writer.Start(); writer.Join(); // an image being written is skipped
            Assert.False(nqTraversingCameraCode.Instance.ComputeTraversingCameraImages(rwLock, image, 64, 64, ref referenceLength, 0, 32, ref live, true, false, ref reference, 0, 32, ref liveLength, out movement, out lines));
        }

        [Fact]
        public void SignalQueueSwitchesTheOutputAtTheSignalForItsDuration()
        {
            var outputs = new List<bool>();
            var queue = new nqSignalQueue(outputs.Add);
            // Signals at 100, 300 and 200 arrive out of order. The one at 300 has a functor that
            // declines output.
            queue.InsertSignal(0, 100, 0, 0, 0, 1);
            queue.InsertSignal(0, 300, 0, 0, 0, 1, position => false);
            queue.InsertSignal(0, 200, 0, 0, 0, 1);
            var changed = new List<bool>();
            // The output switches 10 lines early and stays on for 2 lines. That gives on at 90,
            // off at 92, and on again at 190 for the signal at 200.
            foreach (long position in new long[] { 89, 90, 91, 92, 189, 190 }) changed.Add(queue.Process(position, 2, 10));
            Assert.Equal(new[] { false, true, false, true, false, true }, changed);
            Assert.Equal(new[] { true, false, true }, outputs);
            Assert.Equal(1, queue.Count());
            Assert.False(queue.Process(300, 2, -1)); // the functor declines: no output
            queue.InsertSignal(0, 400, 0, 0, 0, 1);
            queue.InsertSignal(0, 500, 0, 0, 0, 1);
            // Of the entries left, only the one at 500 remains after clearing everything before
            // 450.
            queue.ClearOldEntries(450);
            Assert.Equal(1, queue.Count());
        }

        [Fact]
        public void StreamWriterRecordsTheLinesBelowTheSkippedOnesWhenTheOptionsAskForIt()
        {
            string pattern = Path.Combine(Path.GetTempPath(), "ts11_stream_{0}.raw");
            // A stripe of 3 lines, 4 ints each, where int i holds i.
            var stripe = new[] { Marshal.AllocHGlobal(4 * 3 * 4) };
            for (int i = 0; i < 12; i++) Marshal.WriteInt32(stripe[0], 4 * i, i);
            using (var writer = new nqCameraStreamWriter(pattern, 4, nqCameraWriterOptions.cwoRecordWithBadLedCode))
            {
                // Without the bad-LED flag, this call is not expected in the output: the checks
                // find a single index line, for position 20.
                writer.Record(stripe, 3, new[] { 1 }, 10, 3, false);
                writer.Record(stripe, 3, new[] { 1 }, 20, 3, true);
            }
            byte[] data = File.ReadAllBytes(string.Format(pattern, 0));
            Assert.Equal(32, data.Length);
            Assert.Equal(4, BitConverter.ToInt32(data, 0));
            // The index file records position, line count and flag for the one recorded stripe.
            Assert.Equal(new[] { "20;3;True" }, File.ReadAllLines(Path.ChangeExtension(string.Format(pattern, "index"), ".txt")));
            Marshal.FreeHGlobal(stripe[0]);
            File.Delete(string.Format(pattern, 0));
            File.Delete(Path.ChangeExtension(string.Format(pattern, "index"), ".txt"));
        }
    }
}
