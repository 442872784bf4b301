/*
 * Builds the reference tolerance images and the lane zone maps, then checks each registered live
 * repeat against them pixel by pixel. Signed_GenerateMinMaxImagesAndInspectionZones reads the four
 * stacked repeats of GD.Memory.mReferenceClone, writes one of two buffer sets chosen by the
 * GD.Production shadow flags, and flips each flag afterwards. Signed_FineInspection takes those
 * buffers as parameters and marks out-of-tolerance pixels in GD.Memory.mDefectResult.R. It masks
 * them with the byte zone map, drops isolated pixels and runs the blob filter, then counts the
 * remaining pixels into the DWord feature map and the per image and lane result table. The time
 * profile objects collect Stopwatch ticks per stage across calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using Native;
using TubeBase;
using TubeForms;
using TubeSpeedAlgorithms;

namespace TubeAlgorithms
{
    /// <summary>
    /// Pixel inspection of a repeat against the reference. Per pixel and channel the reference gives min (lowest of its four repeats,
    /// eroded 3 x 3, minus the colour tolerance) and max (highest, dilated, plus the light tolerance) and the mean; zones hold the lane tile
    /// (byte per pixel, 0 = not inspected), the foreground map 1 where the reference is printed (darker than its mean), the DWord
    /// feature map counts the defects found on each pixel since the generation. Byte buffers hold one byte per pixel in the rows of an ExclusiveNativeBuffer.
    /// </summary>
    public class nqFineInspection
    {
        /// <summary>
        /// Accumulated Stopwatch ticks of the live min/max stage of Signed_FineInspection.
        /// TicksSplit covers reading and the optional blur; TicksMinMax, TicksErode and TicksDilate
        /// grow only when aMinMaxRefToLive is set. TicksSum covers the whole stage, and all values
        /// add up over calls until Reset.
        /// </summary>
        public class TimeProfileCreateMinMax
        {
            public long TicksSum, TicksSplit, TicksMinMax, TicksErode, TicksDilate;

            public void Reset()
            {
                TicksSum = TicksSplit = TicksMinMax = TicksErode = TicksDilate = 0;
            }
        }

        /// <summary>
        /// Accumulated Stopwatch ticks of the defect stages of Signed_FineInspection, one field per
        /// stage, plus TicksSum running from the comparison to the end of the result counting. They
        /// add up over calls until Reset.
        /// </summary>
        public class TimeProfileDefectDetect
        {
            public long TicksSum, TicksComparision, TicksLaneMask, TicksMorphology, TicksBlobFilter, TicksErrorAssign;

            public void Reset()
            {
                TicksSum = TicksComparision = TicksLaneMask = TicksMorphology = TicksBlobFilter = TicksErrorAssign = 0;
            }
        }

        /// <summary>
        /// Per-channel scratch images of the live repeat and its tolerance bounds, one byte per
        /// pixel at index y * columns + x. They are kept between calls and reallocated only when a
        /// repeat needs more pixels than they hold.
        /// </summary>
        private byte[][] live = new byte[3][], liveMin = new byte[3][], liveMax = new byte[3][];

        #region Generation
        /// <summary>
        /// From GD.Memory.mReferenceClone (four repeats) into the buffers the inspection does not use (then switched): min/max/mean images and
        /// feature maps, and/or the zones of the enabled lanes without the exclusion regions (screen coordinates, rotated with the live image).
        /// aSharpen sharpens the mean image.
        /// </summary>
        public void Signed_GenerateMinMaxImagesAndInspectionZones(bool aSharpen, bool aGenerateMinMax, bool aGenerateInspectionZones, List<nqShape> aExclusionRegions)
        {
            ExclusiveNativeBuffer reference = GD.Memory.mReferenceClone;
            // These are the rows and columns of one repeat. The clone holds four repeats stacked
            // vertically, so repeat r starts at row r * rows.
            int rows = reference.RowsInUse, columns = reference.ColumnsInUse;
            if (aGenerateMinMax)
            {
                // With the flag true the main buffers are written, with false the Shadow ones.
                // Flipping it afterwards makes the next generation write the other set.
                bool shadow = GD.Production.UseShadowBufferMinMax;
                GenerateMinMax(reference, shadow ? GD.Memory.mMinRefGrRGB : GD.Memory.mMinRefGrRGBShadow, shadow ? GD.Memory.mMaxRefGrRGB : GD.Memory.mMaxRefGrRGBShadow,
                    shadow ? GD.Memory.mAvgRefGrRGB : GD.Memory.mAvgRefGrRGBShadow, shadow ? GD.Memory.mFeatureMapByte : GD.Memory.mFeatureMapByteShadow,
                    shadow ? GD.Memory.mFeatureMapDWord : GD.Memory.mFeatureMapDWordShadow, aSharpen);
                GD.Production.UseShadowBufferMinMax = !shadow;
            }
            if (aGenerateInspectionZones)
            {
                // Same alternation as for min/max but with its own flag, so zones and min/max
                // images can be regenerated independently of each other.
                bool shadow = GD.Production.UseShadowBufferInspectionZones;
                GenerateZones(shadow ? GD.Memory.mInspectionZones : GD.Memory.mInspectionZonesShadow, shadow ? GD.Memory.mInspectionZonesByte : GD.Memory.mInspectionZonesByteShadow,
                    shadow ? GD.Memory.mLaneAreas : GD.Memory.mLaneAreasShadow, rows, columns, aExclusionRegions);
                GD.Production.UseShadowBufferInspectionZones = !shadow;
            }
        }

        private static unsafe void GenerateMinMax(ExclusiveNativeBuffer aReference, ExclusiveNativeBufferGrRGBTuple aMin, ExclusiveNativeBufferGrRGBTuple aMax, ExclusiveNativeBufferGrRGBTuple aAvg,
            ExclusiveNativeBuffer aForeground, ExclusiveNativeBuffer aFeatureMapDWord, bool aSharpen)
        {
            int rows = aReference.RowsInUse, columns = aReference.ColumnsInUse;
            // Per-channel tolerances, indexed by the same channel number c passed to
            // nqCalc.Channel. The light tolerance raises the maximum and the colour tolerance
            // lowers the minimum.
            var light = new[] { GD.Settings.LightInspectionSetting.LightToleranceRed, GD.Settings.LightInspectionSetting.LightToleranceGreen, GD.Settings.LightInspectionSetting.LightToleranceBlue };
            var color = new[] { GD.Settings.ColorInspectionSetting.ColorToleranceRed, GD.Settings.ColorInspectionSetting.ColorToleranceGreen, GD.Settings.ColorInspectionSetting.ColorToleranceBlue };
            ExclusiveNativeBuffer[] min = nqCalc.Channels(aMin), max = nqCalc.Channels(aMax), avg = nqCalc.Channels(aAvg);
            // The DWord defect counts restart from zero with each generation;
            // Signed_FineInspection increments them per defect pixel.
            aFeatureMapDWord.Clear();
            aReference.Lock(); aMin.Lock(); aMax.Lock(); aAvg.Lock(); aForeground.Lock();
            try
            {
                for (int c = 0; c < 3; c++)
                {
                    // Unfiltered per-pixel minimum and maximum of the four repeats for this
                    // channel. They are kept in full because the 3 x 3 filter needs the whole
                    // image before it can write min and max.
                    var lo = new byte[rows * columns];
                    var hi = new byte[rows * columns];
                    nqAlgorithms.ForRows(0, rows, y =>
                    {
                        // The mean buffer holds one int per pixel and is written directly here,
                        // while min and max get their ints from the filter callbacks.
                        int* mean = (int*)nqCalc.LinePtr(avg[c], y);
                        for (int x = 0; x < columns; x++)
                        {
                            int mn = 255, mx = 0, sum = 0;
                            for (int r = 0; r < 4; r++)
                            {
                                // Row y of repeat r lies at row r * rows + y of the stacked
                                // reference. Example: values 100, 104, 98 and 102 give min 98, max
                                // 104 and mean 404 / 4 = 101; the division truncates.
                                int v = nqCalc.Channel(nqCalc.LinePtr(aReference, r * rows + y)[x], c);
                                mn = Math.Min(mn, v); mx = Math.Max(mx, v); sum += v;
                            }
                            lo[y * columns + x] = (byte)mn;
                            hi[y * columns + x] = (byte)mx;
                            mean[x] = sum / 4;
                        }
                    });
                    // Erodes the minimum and lowers it by the colour tolerance, clamped at 0. A 3
                    // x 3 minimum of 90 with tolerance 20 stores 70; with tolerance 100 it stores
                    // 0.
                    Filter3x3(lo, columns, rows, false, (y, x, v) => ((int*)nqCalc.LinePtr(min[c], y))[x] = Math.Max(0, v - color[c]));
                    // Dilates the maximum and raises it by the light tolerance, clamped at 255. A
                    // neighbourhood maximum of 240 with tolerance 30 stores 255.
                    Filter3x3(hi, columns, rows, true, (y, x, v) => ((int*)nqCalc.LinePtr(max[c], y))[x] = Math.Min(255, v + light[c]));
                    // Sharpening runs after min and max are finished, so only the mean image, and
                    // the foreground map derived from it below, see the sharpened values.
                    if (aSharpen) Sharpen(avg[c], columns, rows);
                }
                // The mean gray over all pixels, taken from the final and possibly sharpened mean
                // channels, becomes the threshold of the foreground map.
                long graySum = 0;
                for (int y = 0; y < rows; y++)
                    for (int x = 0; x < columns; x++) graySum += GrayOf(avg, x, y);
                // An empty reference gives threshold 0 and avoids dividing by zero.
                long grayMean = rows * columns == 0 ? 0 : graySum / (rows * columns);
                for (int y = 0; y < rows; y++)
                {
                    byte* foreground = (byte*)nqCalc.LinePtr(aForeground, y);
                    // Example: with a mean gray of 150, a pixel of gray 120 is marked 1, while a
                    // pixel of exactly 150 gets 0 because the comparison is strict.
                    for (int x = 0; x < columns; x++) foreground[x] = (byte)(GrayOf(avg, x, y) < grayMean ? 1 : 0);
                }
                // The output buffers take over the reference's used size; Signed_FineInspection
                // later takes its rows and columns from the min buffer.
                aMin.ColumnsInUse = aMax.ColumnsInUse = aAvg.ColumnsInUse = aForeground.ColumnsInUse = aFeatureMapDWord.ColumnsInUse = columns;
                aMin.RowsInUse = aMax.RowsInUse = aAvg.RowsInUse = aForeground.RowsInUse = aFeatureMapDWord.RowsInUse = rows;
            }
            finally { aReference.Unlock(); aMin.Unlock(); aMax.Unlock(); aAvg.Unlock(); aForeground.Unlock(); }
        }

        private static unsafe int GrayOf(ExclusiveNativeBuffer[] aChannels, int aX, int aY)
        {
            // Weights green twice. Example: R 100, G 120 and B 80 give (100 + 240 + 80) >> 2 =
            // 105.
            return (((int*)nqCalc.LinePtr(aChannels[0], aY))[aX] + 2 * ((int*)nqCalc.LinePtr(aChannels[1], aY))[aX] + ((int*)nqCalc.LinePtr(aChannels[2], aY))[aX]) >> 2;
        }

        /// <summary> mean + (mean - 3 x 3 mean of it) </summary>
        private static unsafe void Sharpen(ExclusiveNativeBuffer aChannel, int aColumns, int aRows)
        {
            // Works on a byte copy so each 3 x 3 mean reads unsharpened values. The channel holds
            // means of bytes (0..255), so the cast keeps them intact.
            var copy = new byte[aRows * aColumns];
            for (int y = 0; y < aRows; y++)
                for (int x = 0; x < aColumns; x++) copy[y * aColumns + x] = (byte)((int*)nqCalc.LinePtr(aChannel, y))[x];
            for (int y = 0; y < aRows; y++)
            {
                int* line = (int*)nqCalc.LinePtr(aChannel, y);
                for (int x = 0; x < aColumns; x++)
                {
                    int sum = 0, n = 0;
                    // The window is clipped at the image border, so n is 9 inside, 6 on an edge
                    // and 4 in a corner.
                    for (int yy = Math.Max(0, y - 1); yy <= Math.Min(aRows - 1, y + 1); yy++)
                        for (int xx = Math.Max(0, x - 1); xx <= Math.Min(aColumns - 1, x + 1); xx++, n++) sum += copy[yy * aColumns + xx];
                    // Example: a pixel of 100 in a neighbourhood averaging 90 becomes 2 * 100 - 90
                    // = 110. Results are clamped to 0..255.
                    line[x] = Math.Min(255, Math.Max(0, 2 * copy[y * aColumns + x] - sum / n));
                }
            }
        }

        /// <summary> 3 x 3 minimum (aMax false) or maximum of a channel image, handed to aStore(y, x, value) </summary>
        private static void Filter3x3(byte[] aImage, int aColumns, int aRows, bool aMax, Action<int, int, int> aStore)
        {
            // Reads only aImage and hands each result to aStore. A caller that writes back into
            // the same array must therefore pass a copy as aImage, as the live min/max step does;
            // otherwise already filtered values would enter later windows.
            nqAlgorithms.ForRows(0, aRows, y =>
            {
                for (int x = 0; x < aColumns; x++)
                {
                    // Starts at the neutral value of the chosen operation. The window is clipped
                    // at the borders as in Sharpen.
                    int v = aMax ? 0 : 255;
                    for (int yy = Math.Max(0, y - 1); yy <= Math.Min(aRows - 1, y + 1); yy++)
                        for (int xx = Math.Max(0, x - 1); xx <= Math.Min(aColumns - 1, x + 1); xx++)
                            v = aMax ? Math.Max(v, aImage[yy * aColumns + xx]) : Math.Min(v, aImage[yy * aColumns + xx]);
                    aStore(y, x, v);
                }
            });
        }

        private static unsafe void GenerateZones(ExclusiveNativeBuffer aZones, ExclusiveNativeBuffer aZonesByte, int[] aLaneAreas, int aRows, int aColumns, List<nqShape> aExclusionRegions)
        {
            // Exclusion regions and lane positions are in screen coordinates. Image pixel x, y
            // corresponds to its centre at screen point ((x + 0.5) * scaleX, (y + 0.5) * scaleY).
            float scaleX = GD.Settings.UserControlWindowScaleWidth, scaleY = GD.Settings.UserControlWindowScaleHeight;
            int imagesPerLane = GD.Settings.ImagesPerLane;
            bool rotate = GD.Settings.bRotateLiveImage;
            // Marked in unrotated image coordinates, the same ones the lane test below uses before
            // mirroring into memory.
            var excluded = new bool[aRows, aColumns];
            foreach (nqShape shape in aExclusionRegions ?? new List<nqShape>())
            {
                var polygon = shape as nqShapePolygon;
                using (var path = new GraphicsPath())
                {
                    // A polygon with fewer than three points, and any other shape, is tested as
                    // the rectangle given by its Location and Size.
                    if (polygon != null && polygon.PolygonPoints.Count > 2) path.AddPolygon(polygon.PolygonPoints.ToArray());
                    else path.AddRectangle(new Rectangle(shape.Location, shape.Size));
                    RectangleF bounds = path.GetBounds();
                    // Only pixels inside the path's bounding box are hit-tested. The + 1 on the
                    // upper bounds takes in the partly covered last row and column.
                    for (int y = Math.Max(0, (int)(bounds.Top / scaleY)); y < Math.Min(aRows, bounds.Bottom / scaleY + 1); y++)
                        for (int x = Math.Max(0, (int)(bounds.Left / scaleX)); x < Math.Min(aColumns, bounds.Right / scaleX + 1); x++)
                            excluded[y, x] |= path.IsVisible((x + 0.5f) * scaleX, (y + 0.5f) * scaleY);
                }
            }
            // Index 0 of aLaneAreas is the not-inspected value and gets no count here; lane n
            // counts at index n + 1.
            Array.Clear(aLaneAreas, 0, aLaneAreas.Length);
            aZones.Clear();
            aZonesByte.Clear();
            aZones.Lock(); aZonesByte.Lock();
            try
            {
                for (int y = 0; y < aRows; y++)
                {
                    // With bRotateLiveImage the maps are mirrored in both rows and columns, that
                    // is turned by 180 degrees. The exclusion and lane tests still use the
                    // unrotated x and y.
                    int memoryY = rotate ? aRows - 1 - y : y;
                    uint* zone = nqCalc.LinePtr(aZones, memoryY);
                    byte* zoneByte = (byte*)nqCalc.LinePtr(aZonesByte, memoryY);
                    for (int x = 0; x < aColumns; x++)
                    {
                        // Excluded pixels keep 0 in both maps and count for no lane.
                        if (excluded[y, x]) continue;
                        float screenX = (x + 0.5f) * scaleX;
                        for (int lane = 0; lane < GD.Settings.NumberOfLanes; lane++)
                        {
                            LANEstruc l = GD.Settings.Lanes[lane];
                            // The first enabled lane whose range [left_pos, left_pos + width)
                            // contains the pixel centre wins; any later overlapping lane gets
                            // nothing.
                            if (l.enabled && screenX >= l.left_pos && screenX < l.left_pos + l.width)
                            {
                                int memoryX = rotate ? aColumns - 1 - x : x;
                                // The low byte holds lane + 1; bits 8 and up hold the image within
                                // the lane, computed from the unrotated row. Example: rows 1000,
                                // ImagesPerLane 4, y 620 and lane 0 give image 2480 / 1000 = 2 and
                                // value 1 | 2 << 8 = 513.
                                zone[memoryX] = (uint)(lane + 1) | (uint)(y * imagesPerLane / aRows) << 8;
                                zoneByte[memoryX] = (byte)(lane + 1);
                                aLaneAreas[lane + 1]++;
                                break;
                            }
                        }
                    }
                }
                aZones.ColumnsInUse = aZonesByte.ColumnsInUse = aColumns;
                aZones.RowsInUse = aZonesByte.RowsInUse = aRows;
            }
            finally { aZones.Unlock(); aZonesByte.Unlock(); }
        }
        #endregion

        #region Inspection
        /// <summary>
        /// Inspects the registered live repeat (live pixel x + aRegX, y + aRegY): min/max of the live image (split, optionally blurred 3 x 3, -+ light
        /// tolerance, eroded/dilated); a pixel is defective when the live image leaves the reference's [min, max] (aMinMaxLiveToRef) or the reference
        /// mean leaves the live [min, max] (aMinMaxRefToLive), both when aCombinedAnalyze; outside the zones and single pixels are dropped,
        /// the blob filter keeps the defects (GD.Memory.mDefectResult.R, byte per pixel); aResults[image, lane tile] counts their pixels.
        /// </summary>
        public unsafe bool Signed_FineInspection(ExclusiveNativeBuffer aZonesByte, ExclusiveNativeBuffer aFeatureMapByte, ExclusiveNativeBuffer aFeatureMapDWord,
            ExclusiveNativeBufferGrRGBTuple aRefMin, ExclusiveNativeBufferGrRGBTuple aRefMax, ExclusiveNativeBufferGrRGBTuple aRefAvg, ExclusiveNativeSnapshootBuffer aLive,
            int aRegX, int aRegY, nqBlobFilter aBlobFilter, bool aBlur3x3, bool aCombinedAnalyze, bool aMinMaxLiveToRef, bool aMinMaxRefToLive, int[,] aResults,
            TimeProfileCreateMinMax aTimeProfileMinMax, TimeProfileDefectDetect aTimeProfileDefectDetect)
        {
            // The size comes from the reference min buffer. The zone, mean, max and defect buffers
            // are read with the same rows and columns.
            int rows = aRefMin.RowsInUse, columns = aRefMin.ColumnsInUse, size = rows * columns;
            ExclusiveNativeBuffer defects = GD.Memory.mDefectResult.R;
            ExclusiveNativeBuffer[] min = nqCalc.Channels(aRefMin), max = nqCalc.Channels(aRefMax), avg = nqCalc.Channels(aRefAvg);
            int[] light = { GD.Settings.LightInspectionSetting.LightToleranceRed, GD.Settings.LightInspectionSetting.LightToleranceGreen, GD.Settings.LightInspectionSetting.LightToleranceBlue };
            long t0 = Stopwatch.GetTimestamp(), t;
            for (int c = 0; c < 3; c++)
            {
                // Grows the scratch images only when needed. A smaller repeat reuses the larger
                // arrays and uses just their first size bytes.
                if (live[c] == null || live[c].Length < size) { live[c] = new byte[size]; liveMin[c] = new byte[size]; liveMax[c] = new byte[size]; }
            }

            #region live min/max
            aLive.Lock();
            try
            {
                nqAlgorithms.ForRows(0, rows, y =>
                {
                    // Live row y + aRegY and column x + aRegX apply the registration. The column
                    // is clamped to the live image width, so the edge pixel repeats at the
                    // borders.
                    uint* line = nqCalc.LinePtr(aLive, y + aRegY);
                    for (int x = 0; x < columns; x++)
                    {
                        uint p = line[Math.Min(Math.Max(x + aRegX, 0), aLive.Width - 1)];
                        for (int c = 0; c < 3; c++) live[c][y * columns + x] = (byte)nqCalc.Channel(p, c);
                    }
                });
            }
            finally { aLive.Unlock(); }
            for (int c = 0; c < 3 && aBlur3x3; c++)
            {
                // Blurs from a copy so each mean uses unblurred neighbours. The loop runs only
                // when aBlur3x3 is set.
                byte[] source = (byte[])live[c].Clone(), target = live[c];
                nqAlgorithms.ForRows(0, rows, y =>
                {
                    for (int x = 0; x < columns; x++)
                    {
                        int sum = 0, n = 0;
                        for (int yy = Math.Max(0, y - 1); yy <= Math.Min(rows - 1, y + 1); yy++)
                            for (int xx = Math.Max(0, x - 1); xx <= Math.Min(columns - 1, x + 1); xx++, n++) sum += source[yy * columns + xx];
                        target[y * columns + x] = (byte)(sum / n);
                    }
                });
            }
            // t is the running timestamp: each stage adds the ticks since the previous one and
            // leaves t at its own end for the next stage.
            aTimeProfileMinMax.TicksSplit += (t = Stopwatch.GetTimestamp()) - t0;
            // Without aMinMaxRefToLive the live bounds are not computed and keep whatever an
            // earlier call left; the comparison below never reads them in that case.
            if (aMinMaxRefToLive)
            {
                long t1 = t;
                for (int c = 0; c < 3; c++)
                {
                    for (int i = 0; i < size; i++)
                    {
                        // Example: a live value of 50 with light tolerance 60 gives bounds 0 and
                        // 110.
                        liveMin[c][i] = (byte)Math.Max(0, live[c][i] - light[c]);
                        liveMax[c][i] = (byte)Math.Min(255, live[c][i] + light[c]);
                    }
                }
                aTimeProfileMinMax.TicksMinMax += (t = Stopwatch.GetTimestamp()) - t1;
                t1 = t;
                // Erodes each live minimum in place from a clone, because Filter3x3 must read
                // unfiltered values.
                for (int c = 0; c < 3; c++) { byte[] lo = liveMin[c], src = (byte[])lo.Clone(); Filter3x3(src, columns, rows, false, (y, x, v) => lo[y * columns + x] = (byte)v); }
                aTimeProfileMinMax.TicksErode += (t = Stopwatch.GetTimestamp()) - t1;
                t1 = t;
                for (int c = 0; c < 3; c++) { byte[] hi = liveMax[c], src = (byte[])hi.Clone(); Filter3x3(src, columns, rows, true, (y, x, v) => hi[y * columns + x] = (byte)v); }
                aTimeProfileMinMax.TicksDilate += (t = Stopwatch.GetTimestamp()) - t1;
            }
            // TicksSum covers reading, blur and, when they were computed, the live bounds.
            aTimeProfileMinMax.TicksSum += t - t0;
            #endregion

            int blobs;
            long tDefectDetect = t;
            defects.Lock(); aZonesByte.Lock(); aRefMin.Lock(); aRefMax.Lock(); aRefAvg.Lock();
            try
            {
                long t1 = t;
                nqAlgorithms.ForRows(0, rows, y =>
                {
                    byte* d = (byte*)nqCalc.LinePtr(defects, y);
                    for (int x = 0; x < columns; x++)
                    {
                        bool liveToRef = false, refToLive = false;
                        for (int c = 0; c < 3; c++)
                        {
                            int i = y * columns + x, v = live[c][i], r = ((int*)nqCalc.LinePtr(avg[c], y))[x];
                            // Live to reference: the live value, raw or blurred, must lie within
                            // the reference's eroded minimum and dilated maximum of that channel.
                            liveToRef |= aMinMaxLiveToRef && (v < ((int*)nqCalc.LinePtr(min[c], y))[x] || v > ((int*)nqCalc.LinePtr(max[c], y))[x]);
                            // Reference to live: the reference mean must lie within the live
                            // bounds. The flag is tested first, so the live bounds are read only
                            // when this call computed them.
                            refToLive |= aMinMaxRefToLive && (r < liveMin[c][i] || r > liveMax[c][i]);
                        }
                        // One channel out of bounds is enough to flag a check. With
                        // aCombinedAnalyze and both checks enabled, a pixel is defective only when
                        // both flag it; otherwise either enabled check suffices, and with neither
                        // enabled nothing is marked.
                        d[x] = (byte)((aCombinedAnalyze && aMinMaxLiveToRef && aMinMaxRefToLive ? liveToRef && refToLive : liveToRef || refToLive) ? 1 : 0);
                    }
                });
                aTimeProfileDefectDetect.TicksComparision += (t = Stopwatch.GetTimestamp()) - t1;
                t1 = t;
                for (int y = 0; y < rows; y++)
                {
                    byte* d = (byte*)nqCalc.LinePtr(defects, y), zone = (byte*)nqCalc.LinePtr(aZonesByte, y);
                    // Pixels with zone 0 are cleared; GenerateZones leaves that value outside
                    // every enabled lane and inside exclusion regions.
                    for (int x = 0; x < columns; x++) if (zone[x] == 0) d[x] = 0;
                }
                aTimeProfileDefectDetect.TicksLaneMask += (t = Stopwatch.GetTimestamp()) - t1;
                t1 = t;
                // Removes defect pixels that have no set 8-neighbour. Doing this in place is
                // sound: a pixel is cleared only when no neighbour is set, so clearing never
                // removes a neighbour that another set pixel relies on.
                for (int y = 0; y < rows; y++)
                {
                    byte* d = (byte*)nqCalc.LinePtr(defects, y);
                    for (int x = 0; x < columns; x++)
                    {
                        if (d[x] == 0) continue;
                        bool neighbour = false;
                        for (int yy = Math.Max(0, y - 1); yy <= Math.Min(rows - 1, y + 1) && !neighbour; yy++)
                            for (int xx = Math.Max(0, x - 1); xx <= Math.Min(columns - 1, x + 1) && !neighbour; xx++)
                                neighbour = (yy != y || xx != x) && ((byte*)nqCalc.LinePtr(defects, yy))[xx] != 0;
                        if (!neighbour) d[x] = 0;
                    }
                }
                // The byte feature map gets the same used size before it is handed to the blob
                // filter.
                defects.ColumnsInUse = aFeatureMapByte.ColumnsInUse = columns;
                defects.RowsInUse = aFeatureMapByte.RowsInUse = rows;
                aTimeProfileDefectDetect.TicksMorphology += (t = Stopwatch.GetTimestamp()) - t1;
            }
            finally { defects.Unlock(); aZonesByte.Unlock(); aRefMin.Unlock(); aRefMax.Unlock(); aRefAvg.Unlock(); }

            long t2 = t;
            // The returned blob count decides the method's result, which is true when the count is
            // above zero.
            blobs = aBlobFilter.ApplyInPlace(defects, aFeatureMapByte);
            aTimeProfileDefectDetect.TicksBlobFilter += (t = Stopwatch.GetTimestamp()) - t2;
            t2 = t;

            int imagesPerLane = GD.Settings.ImagesPerLane;
            bool rotate = GD.Settings.bRotateLiveImage;
            defects.Lock(); aZonesByte.Lock(); aFeatureMapDWord.Lock();
            try
            {
                for (int y = 0; y < rows; y++)
                {
                    byte* d = (byte*)nqCalc.LinePtr(defects, y), zone = (byte*)nqCalc.LinePtr(aZonesByte, y);
                    uint* count = nqCalc.LinePtr(aFeatureMapDWord, y);
                    // Maps the memory row back to the unrotated row, matching the image index
                    // GenerateZones stored. Example: rows 1000, ImagesPerLane 4 and rotated memory
                    // row 379 give row 620 and image 2.
                    int image = (rotate ? rows - 1 - y : y) * imagesPerLane / rows;
                    for (int x = 0; x < columns; x++)
                    {
                        if (d[x] == 0) continue;
                        // Counts per pixel how often it was defective since the last generation
                        // cleared the map.
                        count[x]++;
                        // zone[x] is the lane + 1 value of the zone map, so lane n counts in
                        // column n + 1. Indices outside the table are skipped, not counted.
                        if (image < aResults.GetLength(0) && zone[x] < aResults.GetLength(1)) aResults[image, zone[x]]++;
                    }
                }
            }
            finally { defects.Unlock(); aZonesByte.Unlock(); aFeatureMapDWord.Unlock(); }
            aTimeProfileDefectDetect.TicksErrorAssign += (t = Stopwatch.GetTimestamp()) - t2;
            aTimeProfileDefectDetect.TicksSum += t - tDefectDetect;
            return blobs > 0;
        }
        #endregion
    }
}
