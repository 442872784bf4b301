/*
 * Handles drag-to-draw for rectangle-based tools. A press either starts editing
 * Context.CreationShape through StartChange or begins a new drag with StartShapeCreation at the
 * screen point. While ShapeCreationStarted is set, each move rebuilds the creation shape from the
 * rectangle between ShapeCreationStartPoint and the pointer, converted to image coordinates. The
 * release builds it once more with true, accepts it if valid, resets the drag state and refreshes
 * the buttons. Releasing an edit only calls StopChange and raises OnShapeMoved. The handlers are
 * virtual so a subclass can replace them.
 */
using System;
using System.Drawing;
using ImageUI.Shapes;

namespace ImageUI.MouseActions
{
    public class MouseActionsDrawRectangleBasedShape : IMouseActionHandler
    {
        public DrawingContext Context { get; private set; }
        public Action OnShapeMoved { get; set; }

        public MouseActionsDrawRectangleBasedShape(DrawingContext context)
        {
            Context = context;
        }

        public virtual void OnMouseDown(Point imagePoint, Point screenPoint, ref MouseActionResult result)
        {
            // With no creation shape yet, any press begins a new drag.
            if (Context.CreationShape == null)
            {
                Context.StartShapeCreation(screenPoint);
                result.DoRedraw = true;
                return;
            }

            // A press that StartChange rejects starts a new shape instead of editing the current
            // one.
            if (Context.CreationShape.StartChange(imagePoint))
            {
                result.DoRedraw = true;
            }
            else
            {
                Context.StartShapeCreation(screenPoint);
                result.DoRedraw = true;
            }
        }

        public virtual void OnMouseMove(Point imagePoint, Point screenPoint, ref MouseActionResult result)
        {
            // ShapeCreationStartPoint and screenPoint are both screen positions, so the spanned
            // rectangle is converted as a whole. CreateShape is called with false on every move to
            // build the in-progress shape.
            if (Context.ShapeCreationStarted)
            {
                // move the figure
                var shapeBoundingBox = Context.ZoomProvider.ScreenToImageConversion(
                    GraphicCalculations.RectangleFromPoints(Context.ShapeCreationStartPoint, screenPoint), true, true);
                Context.CreationShape = Context.CreateShape(shapeBoundingBox, false);
                result.DoRedraw = true;
            }
        }

        public virtual void OnMouseUp(Point imagePoint, Point screenPoint, ref MouseActionResult result)
        {
            if (Context.CreationShape == null)
            {
                return;
            }

            if (Context.ShapeCreationStarted)
            {
                var shapeBoundingBox = Context.ZoomProvider.ScreenToImageConversion(
                    GraphicCalculations.RectangleFromPoints(Context.ShapeCreationStartPoint, screenPoint), true, true);
                // The final build passes true, the same flag the other handlers use when creating
                // a shape to keep.
                Context.CreationShape = Context.CreateShape(shapeBoundingBox, true);

                if (Context.CreationShape.IsValid)
                {
                    Context.AcceptShape(Context.ShapeCandidate);
                }
                else
                {
                    // With an invalid final box, CreationShape falls back to ShapeCandidate.
                    Context.CreationShape = Context.ShapeCandidate;
                }

                // These resets end the drag, so later moves stop rebuilding the shape.
                Context.ShapeCandidate = null;
                Context.ShapeCreationStarted = false;
                Context.ChangeButtonStates();
                result.DoRedraw = true;
            }
            else
            {
                // Without a drag in progress, the press was an edit of the existing shape, and the
                // release ends it.
                Context.CreationShape.StopChange(false);
                if (OnShapeMoved != null)
                    OnShapeMoved();
                result.DoRedraw = true;
            }
        }

        public virtual void OnMouseClick(Point imagePoint, Point screenPoint, ref MouseActionResult result)
        {

        }
    }
}
