using System;
using Native;
using TubeSpeedAlgorithms;

namespace TubeBase
{
    /// <summary>
    /// Registration by histograms and the coarse inspection on a grid.
    /// Images are 32 bit BGRA pixels; channel buffers (R, G, B of a tuple) hold one int per grid cell.
    /// Inspection zones hold per cell: lane tile (lane + 1, 0 = not inspected) | image of the lane &lt;&lt; 8.
    /// Live pixel (x + regX, y + regY) lies on reference pixel (x, y).
    /// </summary>
    public static class nqCalc
    {
        #region Pixels
        /// <summary> first pixel of a line (relative to TopLine, wrapped in rings); the buffer must be locked </summary>
        public static unsafe uint* LinePtr(ExclusiveNativeBuffer aBuffer, int aLine)
        {
            return (uint*)((byte*)aBuffer.MemoryPtr + ((aLine + aBuffer.TopLine) & (long)aBuffer.CircularRowsMask) * aBuffer.Stride);
        }

        public static int Gray(uint aPixel)
        {
            return (int)(((aPixel >> 16) & 0xFF) + ((aPixel >> 7) & 0x1FE) + (aPixel & 0xFF)) >> 2;
        }

        /// <summary> channel 0 = red, 1 = green, 2 = blue </summary>
        public static int Channel(uint aPixel, int aChannel)
        {
            return (int)(aPixel >> (16 - 8 * aChannel)) & 0xFF;
        }

        public static ExclusiveNativeBuffer[] Channels(ExclusiveNativeBufferRGBTuple aTuple)
        {
            return new[] { aTuple.R, aTuple.G, aTuple.B };
        }
        #endregion

        #region Registration
        /// <summary> histograms of the reference: Y = ink (aMaxGray - gray) of the columns aHistogramX..+aHistogramW per line -aExtraLines.., X = ink of the repeat lines per column </summary>
        public static void CalculateHistogramOnReference(ExclusiveNativeBuffer aReference, int aHistogramX, int aHistogramW, int aRepeatHeight, int aMaxGray,
            long[] aRefX, long[] aRefY, int aExtraLines)
        {
            aReference.Lock();
            try
            {
                HistogramY(aReference, aHistogramX, aHistogramW, -aExtraLines, aRefY.Length, aMaxGray, aRefY);
                HistogramX(aReference, 0, aRepeatHeight, aMaxGray, aRefX);
            }
            finally { aReference.Unlock(); }
        }

        /// <summary>
        /// Registration of a repeat of the ring buffer against the reference histograms: the Y shift is searched within the extra lines
        /// when the last fine registration was precise, else within half a repeat; the X shift within the web movement.
        /// The curves (aAct*, aDif2* indexed by shift + search range) are left for display. MayBeWrong: the minimum of a
        /// difference curve is less than aMinContrastPercent below its mean.
        /// </summary>
        public static sRegistration CalculateHistogramForSnapshootLong4(bool aLastRegistrationPrecise, ExclusiveNativeSnapshootBuffer aLive, int aHistogramX, int aHistogramW,
            int aRepeatHeight, int aMaxGray, int aWebMovementXMax, double aMinContrastPercent, long[] aActX, long[] aRefX, long[] aActY, long[] aRefY,
            long[] aDif2X, long[] aDif2Y, int aExtraLines)
        {
            var result = new sRegistration();
            int rangeY = aLastRegistrationPrecise ? aExtraLines : aRepeatHeight / 2;
            var act = new long[aRepeatHeight + 2 * rangeY];
            aLive.Lock();
            try
            {
                HistogramY(aLive, aHistogramX, aHistogramW, -rangeY, act.Length, aMaxGray, act);
                for (int i = 0; i < aActY.Length && i - aExtraLines + rangeY < act.Length; i++)
                {
                    aActY[i] = i - aExtraLines + rangeY >= 0 ? act[i - aExtraLines + rangeY] : 0;
                }
                bool wrongY;
                result.RegY = BestShift(act, rangeY, aRefY, aExtraLines, aRepeatHeight, rangeY, aDif2Y, aExtraLines, aMinContrastPercent, out wrongY);

                HistogramX(aLive, result.RegY, aRepeatHeight, aMaxGray, aActX);
                int columns = Math.Min(aActX.Length, aRefX.Length);
                int rangeX = Math.Max(0, Math.Min(aWebMovementXMax, columns / 4));
                bool wrongX;
                result.RegX = BestShift(aActX, 0, aRefX, 0, columns, rangeX, aDif2X, rangeX, aMinContrastPercent, out wrongX);
                result.MayBeWrong = wrongX || wrongY;
            }
            finally { aLive.Unlock(); }
            return result;
        }

        /// <summary> shift s (-aRange..aRange) with the least mean square difference between aAct[aActZero + s + i] and aRef[aRefZero + i] </summary>
        private static int BestShift(long[] aAct, int aActZero, long[] aRef, int aRefZero, int aCount, int aRange, long[] aDif2, int aDif2Zero, double aMinContrastPercent, out bool aMayBeWrong)
        {
            int best = 0;
            double bestDif = double.MaxValue, sumDif = 0;
            for (int s = -aRange; s <= aRange; s++)
            {
                double dif = 0;
                int n = 0;
                for (int i = Math.Max(0, -aActZero - s); i < aCount && aActZero + s + i < aAct.Length && aRefZero + i < aRef.Length; i++, n++)
                {
                    double d = aAct[aActZero + s + i] - aRef[aRefZero + i];
                    dif += d * d;
                }
                dif = n == 0 ? double.MaxValue : dif / n;
                if (aDif2Zero + s >= 0 && aDif2Zero + s < aDif2.Length)
                {
                    aDif2[aDif2Zero + s] = (long)Math.Min(dif, long.MaxValue);
                }
                sumDif += Math.Min(dif, 1e30);
                if (dif < bestDif || (dif == bestDif && Math.Abs(s) < Math.Abs(best)))
                {
                    bestDif = dif;
                    best = s;
                }
            }
            double mean = sumDif / (2 * aRange + 1);
            aMayBeWrong = mean <= 0 || (mean - bestDif) * 100 / mean < aMinContrastPercent;
            return best;
        }

        private static unsafe void HistogramY(ExclusiveNativeBuffer aImage, int aX, int aW, int aFromLine, int aCount, int aMaxGray, long[] aHistogram)
        {
            int to = Math.Min(aX + aW, aImage.Width);
            nqAlgorithms.ForRows(0, Math.Min(aCount, aHistogram.Length), i =>
            {
                uint* line = LinePtr(aImage, aFromLine + i);
                long sum = 0;
                for (int x = Math.Max(0, aX); x < to; x++)
                {
                    sum += Math.Max(0, aMaxGray - Gray(line[x]));
                }
                aHistogram[i] = sum;
            });
        }

        private static unsafe void HistogramX(ExclusiveNativeBuffer aImage, int aFromLine, int aLines, int aMaxGray, long[] aHistogram)
        {
            int columns = Math.Min(aHistogram.Length, aImage.Width);
            Array.Clear(aHistogram, 0, aHistogram.Length);
            for (int y = aFromLine; y < aFromLine + aLines; y++)
            {
                uint* line = LinePtr(aImage, y);
                for (int x = 0; x < columns; x++)
                {
                    aHistogram[x] += Math.Max(0, aMaxGray - Gray(line[x]));
                }
            }
        }
        #endregion

        #region Coarse inspection
        /// <summary>
        /// Per grid cell and channel the cell means of the four repeats of the reference: the lowest minus the colour tolerance
        /// (the light tolerance when aUseColorTolerance is off), the highest plus the light tolerance (a lighter live image is missing ink).
        /// </summary>
        public static unsafe void CalculateMinMaxOnCurrentBufferChannels(ExclusiveNativeBuffer aReference, ExclusiveNativeBufferGrRGBTuple aMin, ExclusiveNativeBufferGrRGBTuple aMax,
            int aGridX, int aGridY, int aLightToleranceRed, int aLightToleranceGreen, int aLightToleranceBlue, bool aUseColorTolerance,
            int aColorToleranceRed, int aColorToleranceGreen, int aColorToleranceBlue)
        {
            int repeat = aReference.RowsInUse, nx = aReference.ColumnsInUse / aGridX, ny = repeat / aGridY;
            int[] light = { aLightToleranceRed, aLightToleranceGreen, aLightToleranceBlue };
            int[] lower = aUseColorTolerance ? new[] { aColorToleranceRed, aColorToleranceGreen, aColorToleranceBlue } : light;
            ExclusiveNativeBuffer[] min = Channels(aMin), max = Channels(aMax);
            aReference.Lock(); aMin.Lock(); aMax.Lock();
            try
            {
                nqAlgorithms.ForRows(0, ny, cy =>
                {
                    for (int c = 0; c < 3; c++)
                    {
                        int* lo = (int*)LinePtr(min[c], cy), hi = (int*)LinePtr(max[c], cy);
                        for (int cx = 0; cx < nx; cx++)
                        {
                            int mn = int.MaxValue, mx = int.MinValue;
                            for (int r = 0; r < 4; r++)
                            {
                                int m = CellMean(aReference, cx * aGridX, r * repeat + cy * aGridY, aGridX, aGridY, c);
                                mn = Math.Min(mn, m);
                                mx = Math.Max(mx, m);
                            }
                            lo[cx] = Math.Max(0, mn - lower[c]);
                            hi[cx] = Math.Min(255, mx + light[c]);
                        }
                    }
                });
                aMin.ColumnsInUse = aMax.ColumnsInUse = nx;
                aMin.RowsInUse = aMax.RowsInUse = ny;
            }
            finally { aReference.Unlock(); aMin.Unlock(); aMax.Unlock(); }
        }

        /// <summary> mean of a channel over a cell; columns outside the image are clamped to it </summary>
        private static unsafe int CellMean(ExclusiveNativeBuffer aImage, int aLeft, int aTop, int aGridX, int aGridY, int aChannel)
        {
            int sum = 0, last = aImage.Width - 1;
            for (int y = aTop; y < aTop + aGridY; y++)
            {
                uint* line = LinePtr(aImage, y);
                for (int x = aLeft; x < aLeft + aGridX; x++)
                {
                    sum += Channel(line[Math.Min(Math.Max(x, 0), last)], aChannel);
                }
            }
            return sum / (aGridX * aGridY);
        }

        /// <summary>
        /// Zones of aRows x aColumns cells: a cell belongs to the enabled lane whose boundaries (lane positions on the screen, aScaleWidth
        /// screen pixels per image pixel) hold its centre, and to image cy * aImagesPerLane / aRows of that lane. aLaneAreas[tile] = cells of the lane.
        /// </summary>
        public static unsafe void CalculateInspectionZones(ExclusiveNativeBuffer aZones, int[] aLaneAreas, int aRows, int aColumns, int aImagesPerLane, int aNumberOfLanes,
            int aGridX, float aScaleWidth, LANEstruc[] aLanes)
        {
            Array.Clear(aLaneAreas, 0, aLaneAreas.Length);
            aZones.Clear();
            aZones.Lock();
            try
            {
                for (int cy = 0; cy < aRows; cy++)
                {
                    uint* line = LinePtr(aZones, cy);
                    for (int cx = 0; cx < aColumns; cx++)
                    {
                        float screenX = (cx * aGridX + aGridX / 2f) * aScaleWidth;
                        for (int lane = 0; lane < aNumberOfLanes; lane++)
                        {
                            if (aLanes[lane].enabled && screenX >= aLanes[lane].left_pos && screenX < aLanes[lane].left_pos + aLanes[lane].width)
                            {
                                line[cx] = (uint)(lane + 1) | (uint)(cy * aImagesPerLane / aRows) << 8;
                                aLaneAreas[lane + 1]++;
                                break;
                            }
                        }
                    }
                }
                aZones.ColumnsInUse = aColumns;
                aZones.RowsInUse = aRows;
            }
            finally { aZones.Unlock(); }
        }

        /// <summary> turns the used area of the zones by 180 degrees (live image rotated) </summary>
        public static unsafe void RotateInspectionZones(ExclusiveNativeBuffer aZones)
        {
            int rows = aZones.RowsInUse, columns = aZones.ColumnsInUse;
            aZones.Lock();
            try
            {
                for (int y = 0; y < (rows + 1) / 2; y++)
                {
                    uint* top = LinePtr(aZones, y), bottom = LinePtr(aZones, rows - 1 - y);
                    for (int x = 0; x < (y == rows - 1 - y ? columns / 2 : columns); x++)
                    {
                        uint t = top[x];
                        top[x] = bottom[columns - 1 - x];
                        bottom[columns - 1 - x] = t;
                    }
                }
            }
            finally { aZones.Unlock(); }
        }

        /// <summary> per grid cell and channel the mean of the registered live repeat </summary>
        public static unsafe void CalculateLiveAverageChannels(int aRegX, int aRegY, ExclusiveNativeSnapshootBuffer aLive, ExclusiveNativeBufferGrRGBTuple aDestination, int aGridX, int aGridY)
        {
            int nx = (aLive.ColumnsInUse > 0 ? aLive.ColumnsInUse : aLive.Width) / aGridX, ny = aLive.RowsInUse / aGridY;
            ExclusiveNativeBuffer[] channels = Channels(aDestination);
            aLive.Lock(); aDestination.Lock();
            try
            {
                nqAlgorithms.ForRows(0, ny, cy =>
                {
                    for (int c = 0; c < 3; c++)
                    {
                        int* dst = (int*)LinePtr(channels[c], cy);
                        for (int cx = 0; cx < nx; cx++)
                        {
                            dst[cx] = CellMean(aLive, cx * aGridX + aRegX, cy * aGridY + aRegY, aGridX, aGridY, c);
                        }
                    }
                });
                aDestination.ColumnsInUse = nx;
                aDestination.RowsInUse = ny;
            }
            finally { aLive.Unlock(); aDestination.Unlock(); }
        }

        /// <summary>
        /// A zone cell is defective when a channel of the live average leaves [min, max] and at least aDefectsInRadius such cells lie within
        /// aSearchRadius cells. Defective cells are drawn red into aDefectImage (aScale pixels per image pixel) and counted per image and lane tile
        /// in aResults. Returns the number of defective cells.
        /// </summary>
        public static unsafe int CalculateDefectImageChannels(int[,] aResults, ExclusiveNativeBuffer aDefectImage, ExclusiveNativeBufferGrRGBTuple aLiveAverage, ExclusiveNativeBuffer aZones,
            ExclusiveNativeBufferGrRGBTuple aRefMin, ExclusiveNativeBufferGrRGBTuple aRefMax, int aGridX, int aGridY, int aSearchRadius, int aDefectsInRadius, int aScale)
        {
            int nx = Math.Min(aLiveAverage.ColumnsInUse, Math.Min(aRefMin.ColumnsInUse, aZones.ColumnsInUse));
            int ny = Math.Min(aLiveAverage.RowsInUse, Math.Min(aRefMin.RowsInUse, aZones.RowsInUse));
            var candidate = new bool[ny, nx];
            ExclusiveNativeBuffer[] live = Channels(aLiveAverage), min = Channels(aRefMin), max = Channels(aRefMax);
            int defects = 0;
            aDefectImage.Clear();
            aLiveAverage.Lock(); aRefMin.Lock(); aRefMax.Lock(); aZones.Lock(); aDefectImage.Lock();
            try
            {
                nqAlgorithms.ForRows(0, ny, cy =>
                {
                    uint* zone = LinePtr(aZones, cy);
                    for (int c = 0; c < 3; c++)
                    {
                        int* l = (int*)LinePtr(live[c], cy), lo = (int*)LinePtr(min[c], cy), hi = (int*)LinePtr(max[c], cy);
                        for (int cx = 0; cx < nx; cx++)
                        {
                            candidate[cy, cx] |= (zone[cx] & 0xFF) != 0 && (l[cx] < lo[cx] || l[cx] > hi[cx]);
                        }
                    }
                });
                for (int cy = 0; cy < ny; cy++)
                {
                    uint* zone = LinePtr(aZones, cy);
                    for (int cx = 0; cx < nx; cx++)
                    {
                        if (!candidate[cy, cx] || CountInRadius(candidate, cx, cy, aSearchRadius) < aDefectsInRadius) continue;
                        defects++;
                        int tile = (int)(zone[cx] & 0xFF), image = (int)(zone[cx] >> 8 & 0xFF);
                        if (image < aResults.GetLength(0) && tile < aResults.GetLength(1)) aResults[image, tile]++;
                        for (int y = cy * aGridY * aScale; y < (cy + 1) * aGridY * aScale && y < aDefectImage.Height; y++)
                        {
                            uint* line = LinePtr(aDefectImage, y);
                            for (int x = cx * aGridX * aScale; x < (cx + 1) * aGridX * aScale && x < aDefectImage.Width; x++) line[x] = 0xFFFF0000;
                        }
                    }
                }
                aDefectImage.ColumnsInUse = Math.Min(nx * aGridX * aScale, aDefectImage.Width);
                aDefectImage.RowsInUse = Math.Min(ny * aGridY * aScale, aDefectImage.Height);
            }
            finally { aLiveAverage.Unlock(); aRefMin.Unlock(); aRefMax.Unlock(); aZones.Unlock(); aDefectImage.Unlock(); }
            return defects;
        }

        private static int CountInRadius(bool[,] aCells, int aX, int aY, int aRadius)
        {
            int count = 0;
            for (int y = Math.Max(0, aY - aRadius); y <= Math.Min(aCells.GetLength(0) - 1, aY + aRadius); y++)
                for (int x = Math.Max(0, aX - aRadius); x <= Math.Min(aCells.GetLength(1) - 1, aX + aRadius); x++)
                    if (aCells[y, x]) count++;
            return count;
        }
        #endregion
    }
}
