/******************************************************************/
/*                     AUXILIARY FUNCTIONS                        */
/* Esta solução consiste em várias funções consideradas úteis     */
/* ao longo do desenvolvimento de vários programas.               */
/* Pode ser inserida em qualquer projeto da seguinte forma:       */
/* 1- Adicionar referência à DLL;                                 */
/* 2- Adicionar "using AuxiliaryFunctions;" ao início do código;  */
/* 3- Adicionar "using AuxiliaryFunctions.(área funcional);"      */
/*     onde área funcional deverá ser "Convert";                  */
/*                                                                */
/******************************************************************/

namespace AuxiliaryFunctions.Convert
{
    using System.Runtime.CompilerServices;

    public static class Color
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void FromUIntToArgb(uint pixel, out byte alpha, out byte red, out byte green, out byte blue)
        {
            // The layout is AARRGGBB. Shifting a uint right fills with zeros, so alpha needs no
            // mask, and each byte cast keeps the low 8 bits of its channel.
            alpha = (byte)(pixel >> 24);
            red = (byte)((pixel & 0x00FF0000) >> 16);
            green = (byte)((pixel & 0x0000FF00) >> 8);
            blue = (byte)(pixel & 0x000000FF);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static uint FromArgbToUInt(byte alpha, byte red, byte green, byte blue)
        {
            // The bytes are promoted to int, so alpha << 24 turns negative for alpha of 128 or
            // more. The uint cast restores the bit pattern, for example FF,10,20,30 gives
            // 0xFF102030.
            return (uint)(alpha << 24 | red << 16 | green << 8 | blue);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static uint FromGrayscaleToUInt(byte alpha, byte grayscale)
        {
            // Puts the same byte in all three colour channels, so FromUIntToGrayscale on the
            // result gives back that byte exactly.
            return FromArgbToUInt(alpha, grayscale, grayscale, grayscale);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static double FromUIntToGrayscale(uint pixel)
        {
            byte alpha;     // Não utilizado
            byte red;
            byte green;
            byte blue;

            FromUIntToArgb(pixel, out alpha, out red, out green, out blue);
            // Takes the plain mean of the three channels with equal weights, ignoring alpha. For
            // example, 0xFF306090 gives (48+96+144)/3 = 96. The result can be fractional, as with
            // 1, 1, 2 giving 1.333.
            return (red + green + blue) / 3.0;
        }

        /// <summary>
        /// Packs a WPF colour into the same AARRGGBB layout, so FromUIntToColor returns an equal
        /// colour for the result.
        /// </summary>
        public static uint FromColorToUInt(System.Windows.Media.Color color)
        {
            return FromArgbToUInt(color.A, color.R, color.G, color.B);
        }

        public static System.Windows.Media.Color FromUIntToColor(uint pixel)
        {
            byte alpha;
            byte red;
            byte green;
            byte blue;

            FromUIntToArgb(pixel, out alpha, out red, out green, out blue);
            return System.Windows.Media.Color.FromArgb(alpha, red, green, blue);
        }
    }

    public static class Length
    {
        #region Properties

        /// <summary>
        /// These are the exact factors from the international definitions of the inch and the foot.
        /// For example, 2 ft gives 0.6096 m and 24 inch.
        /// </summary>
        private const double inch_To_mm = 25.4;
        private const double ft_To_m = 0.3048;
        private const double ft_To_inch = 12;

        #endregion Properties

        public static double From_inch_To_mm(double length_inch)
        {
            return length_inch * inch_To_mm;
        }

        public static double From_mm_To_inch(double length_mm)
        {
            return length_mm / inch_To_mm;
        }

        public static double From_ft_To_m(double length_ft)
        {
            return length_ft * ft_To_m;
        }

        public static double From_m_To_ft(double length_m)
        {
            return length_m / ft_To_m;
        }

        public static double From_ft_To_inch(double length_ft)
        {
            return length_ft * ft_To_inch;
        }

        public static double From_inch_To_ft(double length_inch)
        {
            return length_inch / ft_To_inch;
        }
    }

    public static class Time
    {
        #region Properties

        /// <summary>
        /// Stopwatch.Frequency is in ticks per second and is read once, when the type is first
        /// used. The inputs must therefore be Stopwatch ticks, not the fixed 100 ns ticks of
        /// DateTime or TimeSpan.
        /// </summary>
        private readonly static double stopwatchFrequency = System.Diagnostics.Stopwatch.Frequency;

        #endregion Properties

        public static double FromTicksToSeconds(double timeInterval_ticks)
        {
            return timeInterval_ticks / stopwatchFrequency;
        }

        /// <summary>
        /// Subtracts start from stop, so swapped arguments give a negative interval.
        /// </summary>
        public static double FromTicksToSeconds(double startTime_ticks, double stopTime_ticks)
        {
            return FromTicksToSeconds(stopTime_ticks - startTime_ticks);
        }

        public static double FromTicksToMilliseconds(double timeInterval_ticks)
        {
            // All the conversions go through seconds and then scale. For example, at 10,000,000
            // ticks per second, 2,500 ticks is 0.00025 s, which is 0.25 ms or 250 µs.
            return FromTicksToSeconds(timeInterval_ticks) * 1000;
        }

        public static double FromTicksToMilliseconds(double startTime_ticks, double stopTime_ticks)
        {
            return FromTicksToMilliseconds(stopTime_ticks - startTime_ticks);
        }

        public static double FromTicksToMicroseconds(double timeInterval_ticks)
        {
            return FromTicksToSeconds(timeInterval_ticks) * 1000000;
        }

        public static double FromTicksToMicroseconds(double startTime_ticks, double stopTime_ticks)
        {
            return FromTicksToMicroseconds(stopTime_ticks - startTime_ticks);
        }
    }
}
