/*
 * Integer rectangle helpers for the zoom and shape code; the divisions truncate, so with odd sizes
 * the centre lands on the lower-valued side.
 */
using System;
using System.Drawing;

namespace ImageUI
{
    public static class GraphicCalculations
    {
        public static global::System.Drawing.Rectangle GetRectangleAroundCenter(Point center, Size size)
        {
            return new global::System.Drawing.Rectangle(center.X - size.Width / 2, center.Y - size.Height / 2, size.Width, size.Height);
        }

        public static global::System.Drawing.Rectangle RectangleFromPoints(Point a, Point b)
        {
            // Corner order does not matter: the result always has non-negative size.
            return global::System.Drawing.Rectangle.FromLTRB(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));
        }

        public static Point GetCenterOfRectangle(global::System.Drawing.Rectangle rectangle)
        {
            return new Point(rectangle.X + rectangle.Width / 2, rectangle.Y + rectangle.Height / 2);
        }
    }
}
