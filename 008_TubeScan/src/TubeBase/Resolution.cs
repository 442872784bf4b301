/*
 * Converts between pixel counts and millimetres with a fixed millimetres-per-pixel scale, and
 * moves pixel values from one camera resolution to another by going through millimetres. For
 * example, converting from 0.1 to 0.2 mm per pixel turns 15 px into 1.5 mm and then 7.5 px, which
 * rounds to 8.
 */
using System;
using System.Drawing;

namespace TubeBase
{
    /// <summary> Resolution of a camera image: millimetres per pixel </summary>
    public class Resolution
    {
        public double MillimeterPerPixel { get; private set; }

        public Resolution(double aMillimeterPerPixel)
        {
            MillimeterPerPixel = aMillimeterPerPixel;
        }

        public double FromPixelToMillimeter(int aPixel) { return aPixel * MillimeterPerPixel; }
        public double FromSubPixelToMillimeter(double aSubPixel) { return aSubPixel * MillimeterPerPixel; }
        /// <summary>
        /// Math.Round here rounds halves to the even neighbour, so 2.5 px becomes 2 and 3.5 px
        /// becomes 4.
        /// </summary>
        public int FromMillimeterToPixel(double aMillimeter) { return (int)Math.Round(aMillimeter / MillimeterPerPixel); }
    }

    /// <summary> Converts pixel values of one image resolution into another </summary>
    public class Transposer
    {
        private readonly Resolution from, to;

        public Transposer(Resolution aFrom, Resolution aTo)
        {
            from = aFrom;
            to = aTo;
        }

        public int Convert(int aPixel) { return to.FromMillimeterToPixel(from.FromPixelToMillimeter(aPixel)); }
        /// <summary>
        /// X, Y, Width and Height are rounded separately, so the converted right and bottom edges
        /// can differ by a pixel from converting the edges themselves.
        /// </summary>
        public Rectangle Convert(Rectangle aRectangle) { return new Rectangle(Convert(aRectangle.X), Convert(aRectangle.Y), Convert(aRectangle.Width), Convert(aRectangle.Height)); }
    }
}
