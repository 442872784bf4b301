using System;

namespace TubeTraverse
{
    /// <summary>
    /// Draws the traversing camera sync LEDs into a stripe (32 bit pixels, aWidth per line) for the simulation: LED i is a bar over the
    /// stripe height, LedWidth pixels wide, centred on column aX + i * aXOffset; white when on, black when off.
    /// </summary>
    public static class nqFastMemoryDraw
    {
        public const int NumberOfLeds = 4, LedWidth = 5;

        /// <summary> the LED code: LED i shows bit i of aCode </summary>
        public static void DrawLEDCode(IntPtr aStripe, int aWidth, int aHeight, int aX, int aXOffset, int aCode)
        {
            for (int i = 0; i < NumberOfLeds; i++)
            {
                DrawLed(aStripe, aWidth, aHeight, aX + i * aXOffset, (aCode >> i & 1) != 0);
            }
        }

        public static void Draw4LEDOnOff(IntPtr aStripe, int aWidth, int aHeight, int aX, int aXOffset, bool aLed0, bool aLed1, bool aLed2, bool aLed3)
        {
            DrawLEDCode(aStripe, aWidth, aHeight, aX, aXOffset, (aLed0 ? 1 : 0) | (aLed1 ? 2 : 0) | (aLed2 ? 4 : 0) | (aLed3 ? 8 : 0));
        }

        private static unsafe void DrawLed(IntPtr aStripe, int aWidth, int aHeight, int aCenter, bool aOn)
        {
            uint* pixels = (uint*)aStripe;
            for (int y = 0; y < aHeight; y++)
            {
                for (int x = Math.Max(0, aCenter - LedWidth / 2); x <= Math.Min(aWidth - 1, aCenter + LedWidth / 2); x++)
                {
                    pixels[(long)y * aWidth + x] = aOn ? 0xFFFFFFFF : 0xFF000000;
                }
            }
        }
    }
}
