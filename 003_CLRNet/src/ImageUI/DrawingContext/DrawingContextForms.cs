/*
 * Binds the drawing context to a WinForms PictureBox: mouse events are converted to image points
 * and passed to the current mouse-action handler, the wheel zooms and a resize refits the image.
 * Redraw only invalidates the control, so all painting happens in the Paint handler, which draws
 * the image and then screen-scaled copies of the shapes through the shared drawing strategy. A
 * MouseActionResult travels through each event, letting the handler ask for a redraw or allow
 * panning, and the state kept from mouse down through move to up decides between panning, dragging
 * a shape and click selection.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using ImageUI.MouseActions;
using ImageUI.Strategies;

namespace ImageUI
{
    /// <summary>The drawing context on a WinForms PictureBox: it paints the image and the shapes and hands the mouse to the mouse-action handler.</summary>
    public abstract class DrawingContextForms : DrawingContext
    {
        protected PictureBox pictureBox;
        protected DrawingStrategyForms drawingStrategie = new DrawingStrategyForms();
        /// <summary>
        /// Seeds each move's result; the handler can clear it on mouse down or move to allow
        /// panning.
        /// </summary>
        private bool suppressImageMove = true;
        private Point lastMousePosition;

        protected DrawingContextForms(PictureBox pictureBox)
        {
            this.pictureBox = pictureBox;
            ZoomProvider.ViewSize = pictureBox.ClientSize;
            pictureBox.MouseDown += OnImageAreaMouseDown;
            pictureBox.MouseMove += OnImageAreaMouseMove;
            pictureBox.MouseUp += OnImageAreaMouseUp;
            pictureBox.MouseClick += OnImageAreaMouseClick;
            // A negative wheel delta zooms out by half, any other zooms in by two, around the
            // mouse position.
            pictureBox.MouseWheel += (s, e) => ZoomAt(e.Location, e.Delta < 0);
            pictureBox.Paint += OnImageAreaPaint;
            // Every resize resets the view to show the whole image, dropping the current zoom.
            pictureBox.Resize += (s, e) =>
            {
                ZoomProvider.ViewSize = pictureBox.ClientSize;
                ZoomProvider.FitToView();
                Redraw();
            };
        }

        protected override IDrawingStrategy DrawingStrategy
        {
            get { return drawingStrategie; }
        }

        public override void Redraw()
        {
            pictureBox.Invalidate();
        }

        #region Event Functions
        protected virtual void OnImageAreaMouseDown(object sender, MouseEventArgs e)
        {
            var result = new MouseActionResult { DoSupressImageMove = true };
            // Reset on each press so mouse up can tell a pan from a click.
            ZoomProvider.ImageHasMoved = false;
            lastMousePosition = e.Location;
            mouseActionHandler.OnMouseDown(ToImagePoint(e), e.Location, ref result);
            suppressImageMove = result.DoSupressImageMove;
            FinishMouseAction(result);
        }

        protected virtual void OnImageAreaMouseMove(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.None)
                return;

            var imagePoint = ToImagePoint(e);
            var result = new MouseActionResult { DoSupressImageMove = suppressImageMove };
            mouseActionHandler.OnMouseMove(imagePoint, e.Location, ref result);

            // the shape being edited follows the mouse at its grip or as a whole
            var delta = new Point();
            // Runs after the handler; a shape that changed blocks panning for this move so the
            // image does not slide under it.
            if (creationShape != null && creationShape.Change(imagePoint, true, ref delta))
            {
                result.DoSupressImageMove = true;
                result.DoRedraw = true;
            }

            if (!result.DoSupressImageMove && ZoomProvider.ImageCanMove)
            {
                // Pans by the screen travel since the previous event, which is why
                // lastMousePosition is updated on every move.
                ZoomProvider.MoveImage(e.X - lastMousePosition.X, e.Y - lastMousePosition.Y);
                result.DoRedraw = true;
            }
            lastMousePosition = e.Location;
            FinishMouseAction(result);
        }

        protected virtual void OnImageAreaMouseUp(object sender, MouseEventArgs e)
        {
            var result = new MouseActionResult();
            mouseActionHandler.OnMouseUp(ToImagePoint(e), e.Location, ref result);

            // a click on shapes selects the top-most of them
            if (SelectionCandidates != null && SelectionCandidates.Any() && !ZoomProvider.ImageHasMoved)
            {
                // Skipped when this press panned the image, so a drag does not change the
                // selection.
                UnselectAllShapes();
                SelectionCandidates.First().IsSelected = true;
                FireSelectionStateChanged();
                result.DoRedraw = true;
            }
            // Cleared after every release, whether or not a selection was made.
            SelectionCandidates = null;
            FinishMouseAction(result);
        }

        protected virtual void OnImageAreaMouseClick(object sender, MouseEventArgs e)
        {
            var result = new MouseActionResult();
            mouseActionHandler.OnMouseClick(ToImagePoint(e), e.Location, ref result);
            FinishMouseAction(result);
        }

        protected virtual void OnImageAreaPaint(object sender, PaintEventArgs e)
        {
            if (image == null)
                return;

            // Nearest-neighbour keeps single image pixels as sharp blocks when zoomed in.
            e.Graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
            e.Graphics.DrawImage(image, ZoomProvider.GetScaledRectangle(new global::System.Drawing.Rectangle(Point.Empty, image.Size)));
            // Shapes draw through this strategy, so it must get the Graphics before any shape is
            // drawn.
            drawingStrategie.Graphics = e.Graphics;
            foreach (var shape in shapes)
            {
                // Scaled copies are drawn so the stored shapes keep their image coordinates.
                shape.GetScaledCopy(ZoomProvider).Draw();
            }
            if (creationShape != null)
                creationShape.GetScaledCopy(ZoomProvider).Draw();
        }
        #endregion

        private Point ToImagePoint(MouseEventArgs e)
        {
            // Floored and not limited, so points left of or above the image come out negative.
            return ZoomProvider.ScreenToImageConversion(e.Location, false, false);
        }

        private void FinishMouseAction(MouseActionResult result)
        {
            if (result.DoRedraw)
                Redraw();
        }
    }
}
