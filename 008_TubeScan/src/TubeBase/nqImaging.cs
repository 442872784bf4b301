using System;
using Native;

namespace TubeBase
{
    /// <summary> Stripe operations of the camera thread (stripes: GD.Settings.StripeWidthPerCamera 32 bit pixels per line) </summary>
    public static class nqImaging
    {
        /// <summary> sets aLines lines of a stripe to the pixel value aValue (emergency defects) </summary>
        public static unsafe void FillStripe(IntPtr aStripe, int aWidth, int aValue, int aLines)
        {
            uint* pixels = (uint*)aStripe;
            for (long i = 0; i < (long)aWidth * aLines; i++) pixels[i] = (uint)aValue;
        }

        /// <summary>
        /// copies the stripe of camera i, from the line GD.Production.NumberOfLinesToSkipFromTopDuringCopyStripe[i] on, into the columns of
        /// camera i of the ring buffer, CameraStripeHeight_lines lines from the ring line aTopLines[i] on
        /// </summary>
        public static void CopyStripes(ExclusiveNativeSnapshootBuffer aRingBuffer, int[] aTopLines, IntPtr[] aStripes)
        {
            Copy(aRingBuffer, aTopLines, aStripes, false);
        }

        /// <summary> as CopyStripes, each channel multiplied by the camera's white balance table (x 128 fixed point, per sensor pixel) </summary>
        public static void CopyStripesWithWhiteBalance(ExclusiveNativeSnapshootBuffer aRingBuffer, int[] aTopLines, IntPtr[] aStripes)
        {
            Copy(aRingBuffer, aTopLines, aStripes, true);
        }

        private static unsafe void Copy(ExclusiveNativeSnapshootBuffer aRingBuffer, int[] aTopLines, IntPtr[] aStripes, bool aWhiteBalance)
        {
            int width = GD.Settings.StripeWidthPerCamera, height = GD.Settings.CameraStripeHeight_lines;
            int[] skip = GD.Production.NumberOfLinesToSkipFromTopDuringCopyStripe;
            aRingBuffer.Lock();
            try
            {
                for (int cam = 0; cam < aStripes.Length; cam++)
                {
                    int from = cam < skip.Length ? skip[cam] : 0;
                    ExclusiveNativeBuffer lut = !aWhiteBalance ? null : GD.Production.UseWhiteBalanceShadowBuffer[cam] ? GD.Memory.WhiteBalanceShadowBuffer[cam] : GD.Memory.WhiteBalanceBuffer[cam];
                    if (lut != null) lut.Lock();
                    try
                    {
                        for (int y = 0; y < height; y++)
                        {
                            uint* src = (uint*)aStripes[cam] + (long)(from + y) * width;
                            uint* dst = nqCalc.LinePtr(aRingBuffer, aTopLines[cam] - aRingBuffer.TopLine + y) + cam * width;
                            if (lut == null)
                            {
                                Buffer.MemoryCopy(src, dst, width * 4L, width * 4L);
                                continue;
                            }
                            uint* factors = nqCalc.LinePtr(lut, (from + y) % lut.Height);
                            for (int x = 0; x < width; x++)
                            {
                                uint p = src[x], f = factors[Math.Min(x, lut.Width - 1)];
                                dst[x] = (p & 0xFF000000) | Balance(p, f, 16) | Balance(p, f, 8) | Balance(p, f, 0);
                            }
                        }
                    }
                    finally { if (lut != null) lut.Unlock(); }
                }
            }
            finally { aRingBuffer.Unlock(); }
        }

        private static uint Balance(uint aPixel, uint aFactors, int aShift)
        {
            return Math.Min(255u, ((aPixel >> aShift) & 0xFF) * ((aFactors >> aShift) & 0xFF) / 128) << aShift;
        }
    }
}
