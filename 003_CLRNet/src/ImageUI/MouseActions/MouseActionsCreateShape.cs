/*
 * Handles drop-to-create: a press creates a shape of the context's initial size centred on the
 * image point. The release commits the shape if it is valid, then turns the creation tool off and
 * refreshes the button states. Moves and clicks are ignored, and OnShapeMoved is never raised.
 */
using System;
using System.Drawing;
using ImageUI.Shapes;

namespace ImageUI.MouseActions
{
    class MouseActionsCreateShape : IMouseActionHandler
    {
        public DrawingContext Context { get; private set; }
        public Action OnShapeMoved { get; set; }

        public MouseActionsCreateShape(DrawingContext context)
        {
            Context = context;
        }

        public void OnMouseDown(Point imagePoint, Point screenPoint, ref MouseActionResult result)
        {
            // No drag is needed, because the box is centred on the press point and sized by
            // Context.InitialShapeSize.
            var shapeBoundingBox = GraphicCalculations.GetRectangleAroundCenter(imagePoint, Context.InitialShapeSize);
            Context.CreationShape = Context.CreateShape(shapeBoundingBox, true);
            result.DoRedraw = true;
        }

        public void OnMouseMove(Point imagePoint, Point screenPoint, ref MouseActionResult result)
        {

        }

        public void OnMouseUp(Point imagePoint, Point screenPoint, ref MouseActionResult result)
        {
            if (Context.CreationShape == null)
                return;

            // An invalid shape only clears ShapeCandidate and returns, so the creation state stays
            // on and the next press tries again.
            if (!Context.CreationShape.IsValid)
            {
                Context.ShapeCandidate = null;
                return;
            }

            Context.AcceptCreatedShape();
            Context.CurrentShapeCreationState = ShapeCreationState.Off;
            Context.ChangeButtonStates();
            result.DoRedraw = true;
        }

        public void OnMouseClick(Point imagePoint, Point screenPoint, ref MouseActionResult result)
        {

        }
    }
}
