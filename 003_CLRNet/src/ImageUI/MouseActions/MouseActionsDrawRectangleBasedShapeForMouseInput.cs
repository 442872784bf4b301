/*
 * Changes the rectangle drag handler so it remembers the creation shape present at the press. When
 * a drag ends with an invalid box, that saved shape is restored instead of ShapeCandidate. Moves
 * keep the base behaviour. Ending an edit here calls StopChange without raising OnShapeMoved.
 */
using System.Drawing;
using ImageUI.Shapes;

namespace ImageUI.MouseActions
{
    public class MouseActionsDrawRectangleBasedShapeForMouseInput : MouseActionsDrawRectangleBasedShape
    {
        /// <summary>
        /// Creation shape captured at the last press, or null if none existed then.
        /// </summary>
        protected Shape creationShapeSav;

        public MouseActionsDrawRectangleBasedShapeForMouseInput(DrawingContext context)
            : base(context)
        {
        }

        public override void OnMouseDown(Point imagePoint, Point screenPoint, ref MouseActionResult result)
        {
            // Captured before the base call, because the base may start a new shape creation from
            // this press.
            creationShapeSav = Context.CreationShape;
            base.OnMouseDown(imagePoint, screenPoint, ref result);
        }

        public override void OnMouseUp(Point imagePoint, Point screenPoint, ref MouseActionResult result)
        {
            if (Context.CreationShape == null)
            {
                return;
            }

            if (Context.ShapeCreationStarted)
            {
                var seedBoundingBox = Context.ZoomProvider.ScreenToImageConversion(
                    GraphicCalculations.RectangleFromPoints(
                        Context.ShapeCreationStartPoint, screenPoint), true, true);
                Context.CreationShape = Context.CreateShape(seedBoundingBox, true);

                if (Context.CreationShape.IsValid)
                {
                    Context.AcceptShape(Context.ShapeCandidate);
                }
                else
                {
                    // An invalid drag restores the shape that existed before the press.
                    Context.CreationShape = creationShapeSav;
                }

                Context.ShapeCandidate = null;
                Context.ShapeCreationStarted = false;
                Context.ChangeButtonStates();
                result.DoRedraw = true;
            }
            else
            {
                // Unlike the base handler, OnShapeMoved is not raised when an edit ends.
                Context.CreationShape.StopChange(false);
                result.DoRedraw = true;
            }
        }
    }
}
