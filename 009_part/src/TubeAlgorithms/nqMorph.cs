/*
 * Applies one 3 x 3 neighbourhood filter (minimum, maximum or integer mean) to each of the R, G
 * and B channel buffers of a tuple and writes the result into a second tuple. The public methods
 * only choose the filter. Apply keeps both tuples locked, walks the source's used rows and columns
 * for each channel, clips the neighbourhood at the borders, and finally gives the destination the
 * source's used size.
 */
using System;
using Native;
using TubeBase;
using TubeSpeedAlgorithms;

namespace TubeAlgorithms
{
    /// <summary> 3 x 3 filters on the used cells of the R, G and B channel buffers of a tuple (one int per cell) </summary>
    public static class nqMorph
    {
        private enum Filter { Min, Max, Mean }

        /// <summary> minimum of the neighbourhood: the lower limits become tolerant of small registration errors </summary>
        public static void ErodeRawRGBChannels(ExclusiveNativeBufferRGBTuple aSource, ExclusiveNativeBufferRGBTuple aDestination)
        {
            Apply(aSource, aDestination, Filter.Min);
        }

        /// <summary> maximum of the neighbourhood </summary>
        public static void DilateRawRGBChannels(ExclusiveNativeBufferRGBTuple aSource, ExclusiveNativeBufferRGBTuple aDestination)
        {
            Apply(aSource, aDestination, Filter.Max);
        }

        /// <summary> mean of the neighbourhood </summary>
        public static void AverageRawChannel(ExclusiveNativeBufferRGBTuple aSource, ExclusiveNativeBufferRGBTuple aDestination)
        {
            Apply(aSource, aDestination, Filter.Mean);
        }

        /// <summary>
        /// Only the source is read, so the destination must be a different tuple; with the same
        /// one, later cells would see neighbours that were already filtered.
        /// </summary>
        private static unsafe void Apply(ExclusiveNativeBufferRGBTuple aSource, ExclusiveNativeBufferRGBTuple aDestination, Filter aFilter)
        {
            int columns = aSource.ColumnsInUse, rows = aSource.RowsInUse;
            ExclusiveNativeBuffer[] src = nqCalc.Channels(aSource), dst = nqCalc.Channels(aDestination);
            aSource.Lock(); aDestination.Lock();
            try
            {
                for (int c = 0; c < 3; c++)
                {
                    nqAlgorithms.ForRows(0, rows, y =>
                    {
                        int* d = (int*)nqCalc.LinePtr(dst[c], y);
                        for (int x = 0; x < columns; x++)
                        {
                            // Each start value is the identity of its filter, so the first
                            // neighbour always replaces it; n counts the neighbours actually
                            // visited.
                            int value = aFilter == Filter.Min ? int.MaxValue : aFilter == Filter.Max ? int.MinValue : 0, n = 0;
                            // The window is clipped, not padded: a corner cell sees 4 cells, an
                            // edge cell 6 and an inner cell 9.
                            for (int yy = Math.Max(0, y - 1); yy <= Math.Min(rows - 1, y + 1); yy++)
                            {
                                int* s = (int*)nqCalc.LinePtr(src[c], yy);
                                for (int xx = Math.Max(0, x - 1); xx <= Math.Min(columns - 1, x + 1); xx++, n++)
                                {
                                    value = aFilter == Filter.Min ? Math.Min(value, s[xx]) : aFilter == Filter.Max ? Math.Max(value, s[xx]) : value + s[xx];
                                }
                            }
                            // Integer division truncates: a corner holding 10, 20, 30 and 41 gives
                            // 101 / 4 = 25.
                            d[x] = aFilter == Filter.Mean ? value / n : value;
                        }
                    });
                }
                aDestination.ColumnsInUse = columns;
                aDestination.RowsInUse = rows;
            }
            finally { aSource.Unlock(); aDestination.Unlock(); }
        }
    }
}
