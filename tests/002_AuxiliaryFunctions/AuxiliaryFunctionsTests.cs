/*
 * Covers the helper library: clamping, interpolation, a trimmed mean, null-resetting disposal and
 * thread termination, array swap and integer parsing, array allocation, and length and tick-based
 * time conversion.
 */
using System;
using System.IO;
using System.Threading;
using AuxiliaryFunctions;
using Xunit;

namespace Tests
{
    public class AuxiliaryFunctionsTests
    {
        [Fact]
        public void AuxMath_LimitsInterpolatesAndTrimsOutliersEvenly()
        {
            Assert.Equal(0, AuxMath.LimitValue(-3, 0, 10));
            Assert.Equal(10, AuxMath.LimitValue(12, 0, 10));
            Assert.Equal(7, AuxMath.LimitValue(7, 0, 10));
            // Interpolating x = 5 between (0, 10) and (10, 20) gives 15. At the first point, x =
            // 0, the result is the first y value.
            Assert.Equal(15.0, AuxMath.PerformLinearInterpolation(5, 0, 10, 10, 20));
            Assert.Equal(10.0, AuxMath.PerformLinearInterpolation(0, 0, 10, 10, 20));
            var values = new double[] { 10, 1, 9, 2, 8, 3, 7, 4, 6, 5 };
            // The values 1 to 10 are shuffled. Trimming the same number of values from both ends
            // keeps the mean at 5.5, and values[0] staying 10 shows that the caller's array is not
            // reordered.
            Assert.Equal(5.5, AuxMath.AverageIgnoringOutliers(values, 0.15, false));
            Assert.Equal(10.0, values[0]);
        }

        [Fact]
        public void Termination_DisposesAndStopsThreads()
        {
            var stream = new MemoryStream();
            // SafeDispose with ref disposes the stream and clears the variable. The second call,
            // on null, must do nothing.
            Termination.SafeDispose(ref stream);
            Assert.Null(stream);
            Termination.SafeDispose(ref stream);

            var finished = new Thread(() => { });
            finished.Start();
            // A thread that has already finished gives false, and the reference is still cleared.
            Assert.False(Termination.TerminateThread(ref finished, 5000));
            Assert.Null(finished);

            var hanging = new Thread(() => Thread.Sleep(Timeout.Infinite)) { IsBackground = true };
            hanging.Start();
            // A thread still alive after the 50 ms wait gives true. It is a background thread, so
            // it cannot keep the test process alive.
            Assert.True(Termination.TerminateThread(ref hanging, 50));
            Assert.Null(hanging);
        }

        [Fact]
        public void ExtensionsAndMemory()
        {
            var ids = new[] { "3", "x", "1" };
            ids.SwapElements(0, 2);
            Assert.Equal(new[] { "1", "x", "3" }, ids);
            // The value is larger than an int can hold, so it checks the full 64-bit range. Text
            // that is not a number and a null string both give null rather than throwing.
            Assert.Equal(4012345678L, "4012345678".TryParseInt64());
            Assert.Null("12ab".TryParseInt64());
            Assert.Null(((string)null).TryParseInt64());

            // Returns an int[3, 4] typed as object: 12 elements, with 4 in dimension 1.
            var array = (int[,])Memory.CreateArrayAndForceMemoryAllocation(typeof(int), 3, 4);
            Assert.Equal(12, array.Length);
            Assert.Equal(4, array.GetLength(1));
        }

        [Fact]
        public void Convert_LengthAndTime()
        {
            Assert.Equal(25.4, AuxiliaryFunctions.Convert.Length.From_inch_To_mm(1), 6);
            Assert.Equal(2.0, AuxiliaryFunctions.Convert.Length.From_mm_To_inch(50.8), 6);
            Assert.Equal(12.0, AuxiliaryFunctions.Convert.Length.From_ft_To_inch(1), 6);
            Assert.Equal(1.0, AuxiliaryFunctions.Convert.Length.From_m_To_ft(AuxiliaryFunctions.Convert.Length.From_ft_To_m(1)), 6);
            double f = System.Diagnostics.Stopwatch.Frequency;
            // With the stopwatch frequency f, the ticks from f to 3f make (3f - f) / f = 2 s. 1.5f
            // ticks make 1500 ms, and f / 4000 ticks make 250 µs.
            Assert.Equal(2.0, AuxiliaryFunctions.Convert.Time.FromTicksToSeconds(f, 3 * f), 6);
            Assert.Equal(1500.0, AuxiliaryFunctions.Convert.Time.FromTicksToMilliseconds(1.5 * f), 6);
            Assert.Equal(250.0, AuxiliaryFunctions.Convert.Time.FromTicksToMicroseconds(0, f / 4000), 6);
        }
    }
}
