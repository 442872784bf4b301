/*
 * A shape defined by its own vertex list, which also serves as its grips; the bounding box is
 * recomputed from the vertices whenever one is added or moved, and a move shifts every vertex.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using ImageUI.Strategies;

namespace ImageUI.Shapes
{
    /// <summary>The point-based shape: its points are added one by one (MouseActionsDrawPointBasedShape).</summary>
    public class Polygon : Shape
    {
        private readonly List<Point> points = new List<Point>();

        public Polygon(System.Drawing.Rectangle boundingBox, IDrawingStrategy drawingStrategy, Color color)
            : base(boundingBox, drawingStrategy, color, new ShapeDefinitionPolygon())
        {
        }

        public override List<Point> Points
        {
            get { return points; }
        }

        public override bool IsValid
        {
            // Needs at least three points; below that HitTest reports no hit.
            get { return points.Count > 2; }
        }

        public override void AddPoint(Point p)
        {
            points.Add(p);
            UpdateBoundingBox();
        }

        public override void Draw()
        {
            if (Visible)
                DrawingStrategy.DrawPolygon(this);
        }

        public override Shape GetScaledCopy(ZoomProvider zoomProvider)
        {
            var copy = new Polygon(BoundingBox, DrawingStrategy, Color);
            // Vertices are converted to screen points; CopyFromOther then replaces the unscaled
            // bounding box with its scaled one.
            copy.points.AddRange(points.Select(zoomProvider.ImageToScreen));
            copy.CopyFromOther(this, true, zoomProvider);
            return copy;
        }

        public override bool HitTest(Point p)
        {
            if (!IsValid)
                return false;

            using (var path = new System.Drawing.Drawing2D.GraphicsPath())
            {
                path.AddPolygon(points.ToArray());
                // Tests the filled interior, in the same coordinates as the points.
                return path.IsVisible(p);
            }
        }

        public override Shape Clone()
        {
            var copy = new Polygon(BoundingBox, DrawingStrategy, Color);
            copy.points.AddRange(points);
            copy.CopyFromOther(this, false);
            return copy;
        }

        protected override void MoveGrip(Point newPosition)
        {
            // activeGrip is the vertex index found by GetGripAt.
            points[activeGrip] = newPosition;
            UpdateBoundingBox();
        }

        protected override void Offset(Point delta)
        {
            for (int i = 0; i < points.Count; i++)
                points[i] = new Point(points[i].X + delta.X, points[i].Y + delta.Y);
            // Moves every vertex, then the base shifts the bounding box by the same delta.
            base.Offset(delta);
        }

        private void UpdateBoundingBox()
        {
            // Called only after a point was added or moved, so the list is never empty here.
            BoundingBox = GraphicCalculations.RectangleFromPoints(new Point(points.Min(p => p.X), points.Min(p => p.Y)),
                                                                  new Point(points.Max(p => p.X), points.Max(p => p.Y)));
        }
    }
}
