using System;
using Native;
using TubeBase;

namespace TubeAlgorithms
{
    /// <summary>
    /// Fine registration: normalised cross correlation of a 64 x 64 gray template of the reference against the live image
    /// within +-SearchRadius pixels around the template's place.
    /// </summary>
    public class nqFastNcc64x64
    {
        public const int TemplateSize = 64, SearchRadius = 8;
        private const int WindowSize = TemplateSize + 2 * SearchRadius;
        private readonly int[] template = new int[TemplateSize * TemplateSize];
        private readonly int[] window = new int[WindowSize * WindowSize];

        /// <summary> the template: the 64 x 64 pixels of the reference at (aX, aY) </summary>
        public void SetupTemplateImage(ExclusiveNativeBuffer aReference, int aX, int aY)
        {
            Copy(aReference, aX, aY, TemplateSize, template);
        }

        /// <summary> the search window of the live image around (aX, aY) </summary>
        public void SetupLiveImage(ExclusiveNativeSnapshootBuffer aLive, int aX, int aY)
        {
            Copy(aLive, aX - SearchRadius, aY - SearchRadius, WindowSize, window);
        }

        private static unsafe void Copy(ExclusiveNativeBuffer aImage, int aX, int aY, int aSize, int[] aDestination)
        {
            aImage.Lock();
            try
            {
                for (int y = 0; y < aSize; y++)
                {
                    uint* line = nqCalc.LinePtr(aImage, aY + y);
                    for (int x = 0; x < aSize; x++)
                    {
                        aDestination[y * aSize + x] = nqCalc.Gray(line[Math.Min(Math.Max(aX + x, 0), aImage.Width - 1)]);
                    }
                }
            }
            finally { aImage.Unlock(); }
        }

        /// <summary>
        /// Best correlation (-1..1) of the template within the live window; aRelX/aRelY = shift of the live image against the reference.
        /// A disabled direction is not searched. aLevel: pixels and shifts are taken every 2^aLevel pixels.
        /// </summary>
        public double Registration(bool aDisableX, bool aDisableY, int aLevel, out int aRelX, out int aRelY)
        {
            int step = 1 << aLevel, rangeX = aDisableX ? 0 : SearchRadius, rangeY = aDisableY ? 0 : SearchRadius;
            double best = double.MinValue;
            aRelX = aRelY = 0;
            for (int dy = -rangeY; dy <= rangeY; dy += step)
            {
                for (int dx = -rangeX; dx <= rangeX; dx += step)
                {
                    double ncc = Correlation(dx, dy, step);
                    if (ncc > best || (ncc == best && Math.Abs(dx) + Math.Abs(dy) < Math.Abs(aRelX) + Math.Abs(aRelY)))
                    {
                        best = ncc;
                        aRelX = dx;
                        aRelY = dy;
                    }
                }
            }
            return best;
        }

        private double Correlation(int aDx, int aDy, int aStep)
        {
            double st = 0, sl = 0, stt = 0, sll = 0, stl = 0;
            int n = 0;
            for (int y = 0; y < TemplateSize; y += aStep)
            {
                int w = (y + SearchRadius + aDy) * WindowSize + SearchRadius + aDx;
                for (int x = 0; x < TemplateSize; x += aStep, n++)
                {
                    double t = template[y * TemplateSize + x], l = window[w + x];
                    st += t; sl += l; stt += t * t; sll += l * l; stl += t * l;
                }
            }
            double varT = stt - st * st / n, varL = sll - sl * sl / n;
            return varT <= 0 || varL <= 0 ? 0 : (stl - st * sl / n) / Math.Sqrt(varT * varL);
        }
    }
}
