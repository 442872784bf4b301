/*
 * Builds a point-based shape one click at a time. Each release that was not an image pan adds the
 * release position, converted from screen to image coordinates, to Context.CreationShape. If no
 * creation shape exists yet, one with an empty bounding box is created first. A press accepted by
 * StartChange instead grabs the shape, and that release only ends the change. Every release that
 * is handled calls StopChange(true), raises OnShapeMoved and asks for a redraw.
 */
using System;
using System.Drawing;
using ImageUI.Shapes;

namespace ImageUI.MouseActions
{
    public class MouseActionsDrawPointBasedShape : IMouseActionHandler
    {
        public DrawingContext Context { get; private set; }
        public Action OnShapeMoved { get; set; }

        public MouseActionsDrawPointBasedShape(DrawingContext context)
        {
            Context = context;
        }

        public void OnMouseDown(Point imagePoint, Point screenPoint, ref MouseActionResult result)
        {
            // There is no creation shape before the first release, so the first press does
            // nothing.
            if (Context.CreationShape == null)
                return;

            if (Context.CreationShape.StartChange(imagePoint))
            {
                result.DoRedraw = true;
            }
        }

        public void OnMouseMove(Point imagePoint, Point screenPoint, ref MouseActionResult result)
        {

        }

        public void OnMouseUp(Point imagePoint, Point screenPoint, ref MouseActionResult result)
        {
            // A release after panning the image counts as no click and adds no point.
            if (Context.ZoomProvider.ImageCanMove && Context.ZoomProvider.ImageHasMoved)
                return;

            if (Context.CreationShape == null)
            {
                // The shape starts with an empty bounding box and gets its geometry only through
                // AddPoint.
                var emptyBoundingBox = new System.Drawing.Rectangle();
                Context.CreationShape = Context.CreateShape(emptyBoundingBox, true);
                Context.ChangeButtonStates();
            }

            // IsChanging means the press grabbed the shape for editing, so this release must not
            // add a point.
            if (!Context.CreationShape.IsChanging)
            {
                // The point is converted from screenPoint here rather than taken from imagePoint.
                Context.CreationShape.AddPoint(Context.ZoomProvider.ScreenToImageConversion(screenPoint, true, true));
                result.DoRedraw = true;
            }

            Context.CreationShape.StopChange(true);

            if (OnShapeMoved != null)
                OnShapeMoved();
            result.DoRedraw = true;
        }

        public void OnMouseClick(Point imagePoint, Point screenPoint, ref MouseActionResult result)
        {

        }
    }
}
