/*
 * Renders rectangles and polygons with GDI+ on the Graphics assigned beforehand. Both public
 * methods pass a figure-building callback to one shared routine, which fills the path in the
 * shape's color at its alpha, outlines it, then marks each point of a selected shape with a white
 * square. Graphics is never created here, so it must be set before any draw call.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using ImageUI.Shapes;

namespace ImageUI.Strategies
{
    /// <summary>Draws the shapes with GDI+ on the Graphics of the current paint event (screen coordinates).</summary>
    public class DrawingStrategyForms : IDrawingStrategy
    {
        private const int TouchHelperSize = 10;

        public DrawingStrategyForms()
        {
            SelectedShapeOutlineColor = Color.Yellow;
        }

        public Graphics Graphics { get; set; }
        public bool SuppressTouchHelpers { get; set; }
        public Color SelectedShapeOutlineColor { get; set; }

        public void DrawRectangle(ImageUI.Shapes.Rectangle rectangle)
        {
            Draw(rectangle, path => path.AddRectangle(rectangle.BoundingBox));
        }

        public void DrawPolygon(Polygon polygon)
        {
            Draw(polygon, path =>
            {
                // AddLines is only called with at least two points, so a polygon with fewer adds
                // no figure.
                if (polygon.Points.Count > 1)
                    path.AddLines(polygon.Points.ToArray());
                // Only a valid polygon is closed, so an invalid one is drawn as an open polyline.
                if (polygon.IsValid)
                    path.CloseFigure();
            });
        }

        private void Draw(Shape shape, Action<GraphicsPath> addFigure)
        {
            using (var path = new GraphicsPath())
            {
                addFigure(path);
                if (shape.Alpha > 0)
                {
                    using (var brush = new SolidBrush(Color.FromArgb(shape.Alpha, shape.Color)))
                        Graphics.FillPath(brush, path);
                }
                if (shape.OutlineThickness > 0)
                {
                    using (var pen = new Pen(shape.IsSelected ? SelectedShapeOutlineColor : shape.OutlineColor, shape.OutlineThickness))
                        Graphics.DrawPath(pen, path);
                }
            }

            if (!shape.IsSelected || SuppressTouchHelpers)
                return;

            foreach (var p in shape.Points)
            {
                // TouchHelperSize / 2 is integer 5, so each 10-pixel square is centered on its
                // point: (100, 40) covers x 95 to 105 and y 35 to 45.
                Graphics.FillRectangle(Brushes.White, p.X - TouchHelperSize / 2, p.Y - TouchHelperSize / 2, TouchHelperSize, TouchHelperSize);
            }
        }
    }
}
