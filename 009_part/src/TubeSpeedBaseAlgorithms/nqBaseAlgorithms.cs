using System;

namespace TubeSpeedBaseAlgorithms
{
    /// <summary>
    /// Pixel operations on 32-bit BGRA images (width * 4 bytes per row) used to draw the defect image as an overlay.
    /// </summary>
    public static class nqBaseAlgorithms
    {
        /// <summary>
        /// Every pixel that is not black gets the given colour (0xAARRGGBB); black pixels stay black.
        /// </summary>
        public static unsafe void MultiColorToSpecificColor(IntPtr aSource, IntPtr aDestination, int aWidth, int aHeight, uint aColor)
        {
            uint* source = (uint*)aSource;
            uint* destination = (uint*)aDestination;
            long count = (long)aWidth * aHeight;
            for (long i = 0; i < count; i++)
            {
                destination[i] = (source[i] & 0x00FFFFFF) == 0 ? source[i] : aColor;
            }
        }

        /// <summary>
        /// Makes black pixels fully transparent and all coloured pixels opaque.
        /// </summary>
        public static unsafe void SetAlphaWhereColor(IntPtr aSource, IntPtr aDestination, int aWidth, int aHeight)
        {
            uint* source = (uint*)aSource;
            uint* destination = (uint*)aDestination;
            long count = (long)aWidth * aHeight;
            for (long i = 0; i < count; i++)
            {
                uint rgb = source[i] & 0x00FFFFFF;
                destination[i] = rgb == 0 ? 0u : rgb | 0xFF000000;
            }
        }
    }
}
