using System;
using Native;
using TubeBase;

namespace nqEdgeDetect
{
    /// <summary> Working buffers of nqEdgeMath for one image size </summary>
    public class nqEdgeMathTemplate
    {
        public static readonly nqEdgeMathTemplate Instance = new nqEdgeMathTemplate();

        /// <summary> log gray of each pixel </summary>
        public double[] ChannelBuffers;
        /// <summary> the log image shrunk by 2 x 2 </summary>
        public double[] MorphBuffers;
        /// <summary> contrast (difference of logs to the right and lower neighbour) of the shrunk image </summary>
        public double[] TempBuffer;
        public double[] Xsums, Ysums, Lookup, Weight_x, Weight_y;

        private nqEdgeMathTemplate()
        {
        }

        /// <summary>
        /// Buffers for aXSize x aYSize images, a log table of aLookupSize gray values; the weights are 1 inside the margins and between
        /// aWeightFrom and aWeightTo of the size, 0.5 elsewhere inside the margins, 0 in the margins.
        /// </summary>
        public void SetParams(int aXSize, int aYSize, int aLookupSize, int aMarginLeft, int aMarginRight, int aMarginTop, int aMarginBottom, double aWeightFrom, double aWeightTo)
        {
            // ChannelBuffers is tested first, so the sums are never read while still null;
            // comparing the sums' lengths also catches a swapped size of equal area, such as 100 x
            // 200 after 200 x 100.
            if (ChannelBuffers == null || ChannelBuffers.Length != aXSize * aYSize || Xsums.Length != aXSize || Ysums.Length != aYSize)
            {
                ChannelBuffers = new double[aXSize * aYSize];
                // Odd sizes lose their last column or row: 101 x 51 shrinks to 50 x 25.
                MorphBuffers = new double[(aXSize / 2) * (aYSize / 2)];
                TempBuffer = new double[(aXSize / 2) * (aYSize / 2)];
                Xsums = new double[aXSize];
                Ysums = new double[aYSize];
            }
            Lookup = new double[aLookupSize];
            // Log(1 + i) maps gray 0 to 0 instead of minus infinity.
            for (int i = 0; i < aLookupSize; i++) Lookup[i] = Math.Log(1 + i);
            Weight_x = Weights(aXSize, aMarginLeft, aMarginRight, aWeightFrom, aWeightTo);
            Weight_y = Weights(aYSize, aMarginTop, aMarginBottom, aWeightFrom, aWeightTo);
        }

        private static double[] Weights(int aSize, int aMarginLow, int aMarginHigh, double aFrom, double aTo)
        {
            var weights = new double[aSize];
            // Margins keep the array default of 0. With size 100, from 0.25 and to 0.75, indices
            // 25 to 74 weigh 1 and the rest weigh 0.5.
            for (int i = aMarginLow; i < aSize - aMarginHigh; i++) weights[i] = i >= aFrom * aSize && i < aTo * aSize ? 1 : 0.5;
            return weights;
        }
    }

    /// <summary> Edge measures on gray images </summary>
    public static class nqEdgeMath
    {
        /// <summary>
        /// Log gray image (lookup) shrunk by 2 x 2; the contrast of a shrunk pixel is the sum of the absolute log differences to its right
        /// and lower neighbour. The contrast, weighted, summed per column (aXsums) and line (aYsums) inside the margins gives the column
        /// (aOutSizeX) and line (aOutSizeY) of most structure, the mean contrast aDiffOfLogValues.
        /// </summary>
        public static unsafe void MakeLogFromGrayscale2SSE2_DiffOfLogOfShrink_double(ExclusiveNativeBuffer aImage, double[] aMorphBuffers, double[] aChannelBuffers, double[] aTempBuffer,
            int aLookupSize, int aMarginLeft, int aMarginRight, int aMarginTop, int aMarginBottom, out double aDiffOfLogValues, double[] aYsums, double[] aXsums,
            double[] aLookup, double[] aWeight_x, double[] aWeight_y, out int aOutSizeX, out int aOutSizeY)
        {
            // Sizes come from the sums arrays, not from the image, which must have at least that
            // many lines and columns.
            int xSize = aXsums.Length, ySize = aYsums.Length, sx = xSize / 2, sy = ySize / 2;
            aImage.Lock();
            try
            {
                for (int y = 0; y < ySize; y++)
                {
                    uint* line = nqCalc.LinePtr(aImage, y);
                    // Gray values past the table are clamped to its last entry.
                    for (int x = 0; x < xSize; x++) aChannelBuffers[y * xSize + x] = aLookup[Math.Min(nqCalc.Gray(line[x]), aLookupSize - 1)];
                }
            }
            finally { aImage.Unlock(); }
            for (int y = 0; y < sy; y++)
                for (int x = 0; x < sx; x++)
                    aMorphBuffers[y * sx + x] = (aChannelBuffers[2 * y * xSize + 2 * x] + aChannelBuffers[2 * y * xSize + 2 * x + 1]
                        + aChannelBuffers[(2 * y + 1) * xSize + 2 * x] + aChannelBuffers[(2 * y + 1) * xSize + 2 * x + 1]) / 4;
            Array.Clear(aXsums, 0, xSize);
            Array.Clear(aYsums, 0, ySize);
            double sum = 0;
            int n = 0;
            // Stops one short of the shrunk edge, because each contrast reads the right and the
            // lower neighbour; the margins are given in full-size pixels, hence halved.
            for (int y = aMarginTop / 2; y < sy - 1 - aMarginBottom / 2; y++)
            {
                for (int x = aMarginLeft / 2; x < sx - 1 - aMarginRight / 2; x++, n++)
                {
                    double m = aMorphBuffers[y * sx + x];
                    double contrast = aTempBuffer[y * sx + x] = Math.Abs(aMorphBuffers[y * sx + x + 1] - m) + Math.Abs(aMorphBuffers[(y + 1) * sx + x] - m);
                    sum += contrast;
                    // Sums stay at full resolution but are filled only at even indices, so odd
                    // entries remain 0.
                    aXsums[2 * x] += contrast * aWeight_y[2 * y];
                    aYsums[2 * y] += contrast * aWeight_x[2 * x];
                }
            }
            // n is 0 when the margins cover the whole shrunk image; the mean is then 0 rather than
            // NaN.
            aDiffOfLogValues = n == 0 ? 0 : sum / n;
            aOutSizeX = ArgMax(aXsums, aWeight_x);
            aOutSizeY = ArgMax(aYsums, aWeight_y);
        }

        private static int ArgMax(double[] aSums, double[] aWeights)
        {
            int best = 0;
            // Each sum already carries the other axis' weight, and its own weight is applied here;
            // ties keep the lower index, so all-zero sums give 0.
            for (int i = 1; i < aSums.Length; i++) if (aSums[i] * aWeights[i] > aSums[best] * aWeights[best]) best = i;
            return best;
        }
    }
}
