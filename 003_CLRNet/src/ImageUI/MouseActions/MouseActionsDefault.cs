/*
 * Handles selection and editing of existing shapes. A press either gathers hit shapes as selection
 * candidates or, when a shape is already selected, verifies that selection and starts a change on
 * it. Moves apply the change and the release ends it. With Context.MoveAllShapes set, the other
 * shapes are started, changed and stopped alongside the selected one. DoSupressImageMove is
 * cleared when a press finds no candidates and set while a move changes a shape.
 */
using System;
using System.Drawing;
using System.Linq;
using ImageUI.Shapes;

namespace ImageUI.MouseActions
{
    class MouseActionsDefault : IMouseActionHandler
    {
        public DrawingContext Context { get; private set; }
        public Action OnShapeMoved { get; set; }

        public MouseActionsDefault(DrawingContext context)
        {
            Context = context;
        }

        public void OnMouseDown(Point imagePoint, Point screenPoint, ref MouseActionResult result)
        {
            var selectedShape = Context.GetSelectedShape();
            if (selectedShape == null)
            {
                // nothing currently selected, try to select one

                Context.SelectionCandidates = Context.GetHitShape(imagePoint);
                // With no candidates, DoSupressImageMove is cleared. The method returns either way
                // without starting any change, and DoSupressImageMove is never set true on a
                // press.
                if (!Context.SelectionCandidates.Any())
                {
                    result.DoSupressImageMove = false;
                }
                return;
            }

            // VerifySelection decides from the press point whether the shape stays selected and
            // whether its child selection changed. Unselecting happens before StartChange is still
            // tried on the same local shape.
            var selectionResult = selectedShape.VerifySelection(imagePoint);
            if (selectionResult.IsNoLongerSelected)
            {
                Context.UnselectAllShapes();
            }

            if (selectionResult.ChildSelectionHasChanged)
            {
                Context.FireSelectionStateChanged();
            }

            // StartChange returning true means the press grabbed the selected shape. With
            // MoveAllShapes, only a shape that IsMoving drags the others along, and they get
            // StartMove rather than StartChange.
            if (selectedShape.StartChange(imagePoint))
            {
                if (Context.MoveAllShapes && selectedShape.IsMoving)
                {
                    foreach (var s in Context.Shapes)
                    {
                        if (s != selectedShape)
                        {
                            s.StartMove();
                        }
                    }
                }
                result.DoRedraw = true;
            }
            else
            {
                // A press that misses the selected shape gathers candidates again, this time
                // leaving out fixed shapes.
                Context.SelectionCandidates = Context.GetHitShape(imagePoint).Where(x => !x.IsFixed).ToList();
                if (!Context.SelectionCandidates.Any())
                {
                    result.DoSupressImageMove = false;
                }
            }
        }

        public void OnMouseMove(Point imagePoint, Point screenPoint, ref MouseActionResult result)
        {
            var selectedShape = Context.GetSelectedShape();

            if (selectedShape != null)
            {
                // delta starts at (0,0) and is filled by reference in the selected shape's Change.
                // Each other shape then gets an empty point, false, and whatever delta the
                // selected shape left.
                var delta = new Point();
                if (selectedShape.Change(imagePoint, true, ref delta))
                {
                    if (Context.MoveAllShapes)
                    {
                        foreach (var s in Context.Shapes)
                        {
                            if (s != selectedShape)
                            {
                                s.Change(new Point(), false, ref delta);
                            }
                        }
                    }

                    result.DoSupressImageMove = true;
                    result.DoRedraw = true;
                }
            }
        }

        public void OnMouseUp(Point imagePoint, Point screenPoint, ref MouseActionResult result)
        {
            // The release is ignored when the image can move and has moved, that is, when the drag
            // panned the image. Otherwise the selected shape's change ends, and StopMove pairs
            // with the StartMove calls made on the other shapes.
            if (!Context.ZoomProvider.ImageCanMove || !Context.ZoomProvider.ImageHasMoved)
            {
                var shape = Context.GetSelectedShape();
                if (shape != null)
                {
                    shape.StopChange(false);

                    if (Context.MoveAllShapes)
                    {
                        foreach (var s in Context.Shapes)
                        {
                            if (s != shape)
                            {
                                s.StopMove();
                            }
                        }
                    }
                    // OnShapeMoved is raised for every such release of a selected shape, whether
                    // or not it actually moved.
                    if (OnShapeMoved != null)
                        OnShapeMoved();
                    result.DoRedraw = true;
                }
            }
        }

        public void OnMouseClick(Point imagePoint, Point screenPoint, ref MouseActionResult result)
        {

        }
    }
}
