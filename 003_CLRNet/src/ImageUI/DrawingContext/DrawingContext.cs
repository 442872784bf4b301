/*
 * Keeps the shapes drawn over an image together with the image, its ZoomProvider and the current
 * mouse-action handler, and leaves painting, redrawing and button-state reporting to subclasses.
 * Setting CurrentShapeCreationState swaps in a new handler, which then builds shapes through
 * CreateShape, hands one over with AcceptShape and commits it with AcceptCreatedShape. Stored
 * shapes keep image coordinates, and every conversion to the screen goes through ZoomProvider.
 * Replacing the image updates the zoom's image size, refits the view only when the size changes,
 * then reports button states and redraws.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using ImageUI.MouseActions;
using ImageUI.Shapes;
using ImageUI.Strategies;

namespace ImageUI
{
    public abstract class DrawingContext
    {
        protected ShapeCreationState currentShapeCreationState;
        protected IMouseActionHandler mouseActionHandler;
        /// <summary>
        /// The shape currently being created or edited; it is not in shapes until
        /// AcceptCreatedShape, and subclasses paint it after all stored shapes.
        /// </summary>
        protected Shape creationShape;
        /// <summary>
        /// Order matters: later shapes are painted over earlier ones, and GetHitShape returns them
        /// reversed so the top-most comes first.
        /// </summary>
        protected List<Shape> shapes = new List<Shape>();
        protected Bitmap image;
        private bool zoomOverActiveShape;

        protected DrawingContext()
        {
            ZoomProvider = new ZoomProvider();
            mouseActionHandler = new MouseActionsDefault(this);
        }

        #region Properties
        public Size InitialShapeSize
        {
            // A quarter of the image on each axis, e.g. 800x600 gives 200x150; an image must be
            // set.
            get { return new Size(image.Width / 4, image.Height / 4); }
        }

        public Shape CreationShape
        {
            get { return creationShape; }
            set { creationShape = value; }
        }

        public Shape ShapeCandidate { get; set; }

        public ShapeCreationState CurrentShapeCreationState
        {
            get { return currentShapeCreationState; }
            set
            {
                currentShapeCreationState = value;
                // Each assignment builds a fresh handler, even for the same state, so any
                // unfinished gesture of the previous handler is dropped. Off, Polygon and the two
                // measurement states have their own handlers; every other state draws
                // rectangle-based shapes.
                switch (value)
                {
                    case ShapeCreationState.Off:
                        mouseActionHandler = new MouseActionsDefault(this);
                        break;
                    case ShapeCreationState.Polygon:
                        mouseActionHandler = new MouseActionsDrawPointBasedShape(this);
                        break;
                    case ShapeCreationState.MeasurementRepeat:
                    case ShapeCreationState.MeasurementDual:
                        mouseActionHandler = new MouseActionsCreateShape(this);
                        break;
                    default:
                        mouseActionHandler = new MouseActionsDrawRectangleBasedShape(this);
                        break;
                }
            }
        }

        public List<Shape> SelectionCandidates { get; set; }
        public bool MoveAllShapes { get; set; }

        public IEnumerable<Shape> Shapes
        {
            get { return shapes; }
        }

        public ZoomProvider ZoomProvider { get; private set; }
        public bool ShapeCreationStarted { get; set; }
        public Point ShapeCreationStartPoint { get; private set; }

        /// <summary>
        /// Write-only: it decides only whether ZoomAt centres on the active shape.
        /// </summary>
        public bool ZoomOverActiveShape
        {
            set { zoomOverActiveShape = value; }
        }

        public Action OnSelectionStateChanged { get; set; }

        public virtual Bitmap Image
        {
            get { return image; }
            set
            {
                // True when either image is null or the sizes differ, so the first image always
                // triggers a fit to the view, while a same-size replacement keeps the current zoom
                // and position.
                var isDifferentImageSize = image == null || value == null || image.Size != value.Size;
                image = value;
                HandleImageUpdate(isDifferentImageSize);
            }
        }

        protected abstract IDrawingStrategy DrawingStrategy { get; }
        #endregion

        #region Virtual Methods
        internal virtual byte ShapeCreationAlpha
        {
            // Alpha given to every shape built by CreateShape; subclasses may override it.
            get { return 64; }
        }

        public virtual Color ShapeOutlineColor
        {
            get { return Color.Yellow; }
        }

        public virtual Color ShapeFillColor
        {
            get { return Color.Yellow; }
        }

        public virtual void SetShapeOutlineThickness(Shape shape)
        {
            shape.OutlineThickness = 1;
        }

        public virtual Shape GetActiveShape()
        {
            return GetSelectedShape();
        }

        protected abstract void ButtonStatesChangedHandler();

        public abstract void Redraw();

        protected virtual void HandleImageUpdate(bool isDifferentImageSize)
        {
            // A null image leaves the zoom with an empty image size, which makes FitToView and
            // Zoom do nothing.
            ZoomProvider.ImageSize = image != null ? image.Size : Size.Empty;
            if (isDifferentImageSize)
                ZoomProvider.FitToView();
            ChangeButtonStates();
            Redraw();
        }
        #endregion

        #region Shapes
        public Shape CreateShape(global::System.Drawing.Rectangle boundingBox, bool final)
        {
            // Only the Polygon state yields a Polygon; all other states yield a rectangle, both
            // built with the subclass's drawing strategy and fill colour.
            Shape shape = currentShapeCreationState == ShapeCreationState.Polygon
                ? (Shape)new Polygon(boundingBox, DrawingStrategy, ShapeFillColor)
                : new ImageUI.Shapes.Rectangle(boundingBox, DrawingStrategy, ShapeFillColor);
            shape.Alpha = ShapeCreationAlpha;
            shape.OutlineColor = ShapeOutlineColor;
            SetShapeOutlineThickness(shape);
            // Only a final shape is kept as ShapeCandidate; a preview shape is just returned.
            if (final)
                ShapeCandidate = shape;
            return shape;
        }

        public void StartShapeCreation(Point screenPoint)
        {
            ShapeCreationStartPoint = screenPoint;
            ShapeCreationStarted = true;
        }

        // the accepted shape becomes the shape being edited
        public void AcceptShape(Shape shape)
        {
            creationShape = shape;
            FireSelectionStateChanged();
        }

        // the shape being edited joins the shapes, selected
        public void AcceptCreatedShape()
        {
            // Needs creationShape to be set; afterwards the new shape is the only selected one and
            // the creation fields are cleared.
            UnselectAllShapes();
            creationShape.IsSelected = true;
            shapes.Add(creationShape);
            creationShape = null;
            ShapeCandidate = null;
            FireSelectionStateChanged();
        }

        public void ChangeButtonStates()
        {
            ButtonStatesChangedHandler();
        }

        public Shape GetSelectedShape()
        {
            // First selected shape in list order, or null when none is selected.
            return shapes.FirstOrDefault(s => s.IsSelected);
        }

        // top-most first
        public List<Shape> GetHitShape(Point imagePoint)
        {
            return shapes.Where(s => s.Visible && s.HitTest(imagePoint)).Reverse().ToList();
        }

        public void UnselectAllShapes()
        {
            shapes.ForEach(s => s.IsSelected = false);
        }

        public void FireSelectionStateChanged()
        {
            if (OnSelectionStateChanged != null)
                OnSelectionStateChanged();
        }

        // zoom in or out around the active shape (if ZoomOverActiveShape) or the given screen point
        protected void ZoomAt(Point screenPoint, bool zoomOut)
        {
            // Falls back to the screen point when ZoomOverActiveShape is off or nothing is active.
            // The shape's box is converted to screen coordinates because Zoom expects a screen
            // centre; factor 0.5 halves the zoom and 2 doubles it, both clamped by ZoomProvider.
            var activeShape = zoomOverActiveShape ? GetActiveShape() : null;
            var center = activeShape != null ? GraphicCalculations.GetCenterOfRectangle(ZoomProvider.GetScaledRectangle(activeShape.BoundingBox)) : screenPoint;
            ZoomProvider.Zoom(zoomOut ? 0.5 : 2, center);
            ChangeButtonStates();
            Redraw();
        }
        #endregion
    }
}
