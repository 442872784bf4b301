/*
 * Lets the user drag out one rectangle on an image shown in a PictureBox and reports each change
 * through a callback. The constructor puts the base context into rectangle-creation mode with a
 * matching mouse handler. The field creationShape holds the current selection and is shared by
 * GetSelectedArea, GetActiveShape, the clear methods and the image-update handler. Mouse moves
 * while the shape is changing, mouse-ups and clicks call OnSelectedAreaChanged, while a double
 * click discards the selection.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using ImageUI;
using System.Drawing.Drawing2D;
using ImageUI.Shapes;

namespace ImageUI
{
    public class DrawingContextImageProcessingTool : DrawingContextForms
    {
        public DrawingContextImageProcessingTool(PictureBox pictureBox)
            : base(pictureBox)
        {
            currentShapeCreationState = ShapeCreationState.Rectangle;
            // The handler receives this context so it can create and resize rectangle shapes in
            // it.
            mouseActionHandler = new ImageUI.MouseActions.MouseActionsDrawRectangleBasedShapeForMouseInput(this);
            ZoomOverActiveShape = true;

            this.pictureBox.MouseDoubleClick += OnImageAreaMouseDoubleClick;
            drawingStrategie.SuppressTouchHelpers = true;
            drawingStrategie.SelectedShapeOutlineColor = Color.Cyan;
        }
        #region public members
        /// <summary>
        /// Callback with no arguments, called after selection edits; it may be left null.
        /// </summary>
        public Action OnSelectedAreaChanged { get; set; }
        #endregion public members

        #region protected/private members
        private void OnImageAreaMouseDoubleClick(object sender, MouseEventArgs e)
        {
            creationShape = null;
            Redraw();
        }
        #region Overrides
        public override Bitmap Image
        {
            get
            {
                return base.Image;
            }
            set
            {
                base.Image = value;
            }
        }

        #region Virtual Methods
        internal override byte ShapeCreationAlpha
        {
            get { return 0; }
        }

        public override Color ShapeOutlineColor
        {
            get { return Color.Cyan; }
        }

        protected override void ButtonStatesChangedHandler()
        {
        }

        public override Color ShapeFillColor
        {
            get { return Color.Red; }
        }

        public override void SetShapeOutlineThickness(Shape shape)
        {
            shape.OutlineThickness = 2;
        }

        /// <summary>
        /// Prefers the rectangle being drawn; only when there is none does it fall back to the base
        /// context's selected shape.
        /// </summary>
        public override Shape GetActiveShape()
        {
            Shape s = creationShape;
            return s != null ? s : GetSelectedShape();
        }
        #endregion

        #region Selection Methods
        public void Clear()
        {
            creationShape = null;
        }

        /// <summary>
        /// The new rectangle goes into the shapes list, not creationShape, so it does not change
        /// what GetSelectedArea returns.
        /// </summary>
        public ImageUI.Shapes.Rectangle CreateNewRectangle(global::System.Drawing.Rectangle rectangle)
        {
            ImageUI.Shapes.Rectangle r = new ImageUI.Shapes.Rectangle(rectangle,
                              drawingStrategie,
                              Color.FromArgb(255, Color.Black));

            r.Alpha = 0;
            r.OutlineColor = Color.Red;
            r.OutlineThickness = 2;

            shapes.Add(r);
            return r;
        }

        public global::System.Drawing.Rectangle GetSelectedArea()
        {
            // With no selection the whole image counts as selected, for example (0,0,640,480) for
            // a 640x480 image; image must be set.
            return creationShape == null ? new global::System.Drawing.Rectangle(0,0, image.Width, image.Height) : creationShape.BoundingBox;
        }

        #endregion
        public void ClearCurrentShape()
        {
            creationShape = null;
            Redraw();
        }

        protected override void HandleImageUpdate(bool isDifferentImageSize)
        {
            // Clips the selection to the new image bounds before the base update runs, so the base
            // sees the adjusted shape.
            if(isDifferentImageSize && creationShape != null)
            {
                global::System.Drawing.Rectangle area = creationShape.BoundingBox;
                area.Intersect(new global::System.Drawing.Rectangle(0,0,image.Width,image.Height));

                // Example: selection (600,400,100,100) on a new 640x480 image clips to
                // (600,400,40,80) and is kept; on a 605-wide image the width becomes 5 and the
                // selection is dropped, as is one that does not overlap at all.
                if(area.Width <10 || area.Height <10)
                    creationShape = null;
                else
                    creationShape.BoundingBox = area;

            }
            base.HandleImageUpdate(isDifferentImageSize);
        }
        #endregion Overrides
        #region Event Functions

        protected override void OnImageAreaMouseMove(object sender, MouseEventArgs e)
        {
            base.OnImageAreaMouseMove(sender, e);

            if (creationShape == null) 
                return;

            // Notifies only while the shape is being dragged or resized, so hovering alone does
            // not fire the callback.
            if (creationShape.IsChanging)
            {
                FireOnSelectedAreaChanged();
            }
        }

        protected override void OnImageAreaMouseUp(object sender, MouseEventArgs e)
        {
            base.OnImageAreaMouseUp(sender, e);
            // Fires on every mouse-up, even when there is no selection.
            FireOnSelectedAreaChanged();
        }
        protected override void OnImageAreaMouseClick(object sender, MouseEventArgs e)
        {
            base.OnImageAreaMouseClick(sender, e);
            FireOnSelectedAreaChanged();
        }

        protected void FireOnSelectedAreaChanged()
        {
            if (OnSelectedAreaChanged != null)
            {
                OnSelectedAreaChanged();
            }
        }
        #endregion Event Functions
        #endregion protected/private members
    }
}
