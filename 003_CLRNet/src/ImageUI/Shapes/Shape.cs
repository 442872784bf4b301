/*
 * Base of the editable shapes: holds bounding box, style and selection flags, and implements grip
 * dragging and moving. A caller starts an edit with StartChange, feeds mouse points to Change and
 * ends with StopChange; grips are the entries of Points, caught within a square tolerance.
 * Subclasses supply their points, drawing, hit test and what moving a grip means. StartMove and
 * StopMove set the moving flag directly, for callers that track the movement themselves.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using ImageUI.Strategies;

namespace ImageUI.Shapes
{
    public abstract class Shape
    {
        // distance (image pixels) within which a point of the shape is caught as a grip
        protected const int GripTolerance = 6;

        private readonly ShapeDefinition definition;
        private Point lastChangePoint;
        /// <summary>
        /// Index into Points of the grabbed grip, -1 for none.
        /// </summary>
        protected int activeGrip = -1;

        protected Shape(System.Drawing.Rectangle boundingBox, IDrawingStrategy drawingStrategy, Color color, ShapeDefinition definition)
        {
            BoundingBox = boundingBox;
            DrawingStrategy = drawingStrategy;
            Color = color;
            OutlineColor = color;
            this.definition = definition;
            Visible = true;
            Alpha = 255;
            OutlineThickness = 1;
        }

        #region Properties
        public System.Drawing.Rectangle BoundingBox { get; set; }
        public abstract List<Point> Points { get; }
        public abstract bool IsValid { get; }
        public bool Visible { get; set; }
        public IDrawingStrategy DrawingStrategy { get; private set; }
        public Color Color { get; private set; }
        public byte Alpha { get; set; }
        public Color OutlineColor { get; set; }
        public int OutlineThickness { get; set; }
        public bool IsSelected { get; set; }
        public bool IsFixed { get; set; }
        public bool IsMoving { get; private set; }
        public bool IsChanging { get; private set; }
        #endregion

        #region Abstract Methods
        public abstract void Draw();
        public abstract Shape GetScaledCopy(ZoomProvider zoomProvider);
        public abstract bool HitTest(Point p);
        public abstract Shape Clone();
        protected abstract void MoveGrip(Point newPosition);
        #endregion

        public void CopyFromOther(Shape other, bool scaled, ZoomProvider zoomProvider = null)
        {
            // A scaled copy needs zoomProvider. Colour and drawing strategy come from the copy's
            // own constructor, and the moving and changing flags are not copied.
            BoundingBox = scaled ? zoomProvider.GetScaledRectangle(other.BoundingBox) : other.BoundingBox;
            Visible = other.Visible;
            Alpha = other.Alpha;
            OutlineColor = other.OutlineColor;
            OutlineThickness = other.OutlineThickness;
            IsSelected = other.IsSelected;
            IsFixed = other.IsFixed;
            activeGrip = other.activeGrip;
        }

        public virtual void AddPoint(Point p)
        {
            var pointBox = new System.Drawing.Rectangle(p, Size.Empty);
            // The box grows to contain the point; an empty box becomes a zero-size box at the
            // point.
            BoundingBox = BoundingBox.IsEmpty ? pointBox : System.Drawing.Rectangle.Union(BoundingBox, pointBox);
        }

        #region Selection and Change
        public ShapeSelectionResult VerifySelection(Point p)
        {
            // The shape stays selected while p is on a grip or inside it; any change of grip
            // index, including to or from -1, counts as a child selection change, and the new grip
            // is kept.
            var grip = GetGripAt(p);
            var result = new ShapeSelectionResult
            {
                IsNoLongerSelected = grip < 0 && !HitTest(p),
                ChildSelectionHasChanged = grip != activeGrip
            };
            activeGrip = grip;
            return result;
        }

        public bool StartChange(Point p)
        {
            // Fixed shapes never start an edit.
            if (IsFixed)
                return false;

            activeGrip = GetGripAt(p);
            // A grip takes priority over moving the whole shape.
            IsChanging = activeGrip >= 0;
            IsMoving = !IsChanging && HitTest(p);
            lastChangePoint = p;
            return IsChanging || IsMoving;
        }

        // the source shape follows p (grip or move) and hands its move on in delta; the others move by delta
        public bool Change(Point p, bool isSource, ref Point delta)
        {
            if (IsChanging && isSource)
            {
                MoveGrip(p);
                return true;
            }
            if (!IsMoving)
                return false;

            // Only the source computes delta from its last point: last (10,10) and p (13,8) give
            // (3,-2). Other shapes pass isSource false and reuse that delta, so they move in step.
            if (isSource)
            {
                delta = new Point(p.X - lastChangePoint.X, p.Y - lastChangePoint.Y);
                lastChangePoint = p;
            }
            Offset(delta);
            return true;
        }

        public void StopChange(bool keepActiveGrip)
        {
            IsChanging = false;
            IsMoving = false;
            if (!keepActiveGrip)
                activeGrip = -1;
        }

        public void StartMove()
        {
            IsMoving = true;
        }

        public void StopMove()
        {
            IsMoving = false;
        }
        #endregion

        #region Helpers for the shapes
        protected virtual void Offset(Point delta)
        {
            var box = BoundingBox;
            box.Offset(delta);
            BoundingBox = box;
        }

        protected void MoveBoundingBoxPoint(Point newPosition)
        {
            // Grips are the corners in the order of GetSortedPointsFromBoundingBox, and the
            // opposite corner stays fixed. The grip is looked up again because dragging past the
            // opposite corner changes which corner is held: dragging top-left of (0,0)-(10,10) to
            // (15,12) gives box (10,10)-(15,12) with the grip at bottom-right, index 2.
            var opposite = GetSortedPointsFromBoundingBox()[(activeGrip + 2) % 4];
            BoundingBox = GraphicCalculations.RectangleFromPoints(opposite, newPosition);
            activeGrip = GetSortedPointsFromBoundingBox().IndexOf(newPosition);
        }

        // corners clockwise from top left
        protected List<Point> GetSortedPointsFromBoundingBox()
        {
            var b = BoundingBox;
            return new List<Point> { new Point(b.Left, b.Top), new Point(b.Right, b.Top), new Point(b.Right, b.Bottom), new Point(b.Left, b.Bottom) };
        }

        private int GetGripAt(Point p)
        {
            // Square test: within 6 on both X and Y, a 13x13 area; the first matching point wins,
            // -1 if none.
            return Points.FindIndex(x => Math.Abs(x.X - p.X) <= GripTolerance && Math.Abs(x.Y - p.Y) <= GripTolerance);
        }
        #endregion
    }
}
