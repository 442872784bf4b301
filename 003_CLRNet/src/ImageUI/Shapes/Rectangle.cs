/*
 * Represents an axis-aligned rectangle shape defined entirely by its BoundingBox and paired with
 * ShapeDefinitionRectangle. Points are derived from the box on each read, and validity needs a
 * positive width and height. Drawing goes through the drawing strategy, and grip moves through the
 * base bounding-box helper. Copies are made either unscaled or scaled through a ZoomProvider.
 */
using System.Collections.Generic;
using System.Drawing;
using ImageUI.Strategies;

namespace ImageUI.Shapes
{
    public class Rectangle : Shape
    {
        public Rectangle(System.Drawing.Rectangle boundingBox, IDrawingStrategy drawingStrategy, Color color)
            : base(boundingBox, drawingStrategy, color, new ShapeDefinitionRectangle())
        {
        }

        public void UpdateSize(Size newSize)
        {
            // Keeps the top-left corner and replaces the size. For example, a box at (10,20) sized
            // 5x5 given newSize 8x3 becomes (10,20) sized 8x3.
            BoundingBox = new System.Drawing.Rectangle(new Point(BoundingBox.Left, BoundingBox.Top), newSize);
        }

        public override List<Point> Points
        {
            // Recomputed from BoundingBox on every read rather than stored.
            get { return GetSortedPointsFromBoundingBox(); }
        }

        public override bool IsValid
        {
            // A 5x0 box is invalid, and so is any negative width or height.
            get { return BoundingBox.Width > 0 && BoundingBox.Height > 0; }
        }

        public override void Draw()
        {
            // A hidden rectangle draws nothing.
            if (!Visible)
            {
                return;
            }

            DrawingStrategy.DrawRectangle(this);
        }

        public override Shape GetScaledCopy(ZoomProvider zoomProvider)
        {
            // The box is scaled by the zoom provider, and CopyFromOther gets true with that
            // provider. Clone below passes false and no provider.
            var copy = new Rectangle(zoomProvider.GetScaledRectangle(BoundingBox), DrawingStrategy, Color);
            copy.CopyFromOther(this, true, zoomProvider);
            return copy;
        }

        public override bool HitTest(Point p)
        {
            // GraphicsPath.IsVisible tests whether p lies inside the filled rectangle, and the
            // path is disposed after each test.
            using (var path = new System.Drawing.Drawing2D.GraphicsPath())
            {
                path.AddRectangle(BoundingBox);
                return path.IsVisible(p);
            }
        }

        public override Shape Clone()
        {
            var copy = new Rectangle(BoundingBox, DrawingStrategy, Color);
            copy.CopyFromOther(this, false);
            return copy;
        }

        protected override void MoveGrip(Point newPosition)
        {
            MoveBoundingBoxPoint(newPosition);
        }
    }
}
