/*
 * Shows a bitmap as a clickable icon in a PictureBox. A click passes the shown image to OnClicked
 * and marks the icon selected. While it is selected, painting adds a cyan frame around the client
 * area. It never has an active shape.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using ImageUI;
using System.Drawing.Drawing2D;
using ImageUI.Shapes;

namespace ImageUI
{
    internal class DrawingContextImageSelectorIcon : DrawingContextForms
    {
        public DrawingContextImageSelectorIcon(PictureBox pictureBox)
            : base(pictureBox)
        {
        }

        public Action<Bitmap> OnClicked { get; set; }

        /// <summary>
        /// Backing field for IsSelected.
        /// </summary>
        bool isSelected;

        public bool IsSelected
        {
            get { return isSelected; }
            // Redraws on every set so the frame appears or disappears at once.
            set { isSelected = value; Redraw(); }
        }

        public string Name
        {
            get
            {
                return pictureBox.Name;
            }
        }

        #region Virtual Methods

        protected override void ButtonStatesChangedHandler()
        {
        }

        public override Color ShapeFillColor
        {
            get { return Color.Red; }
        }

        public override void SetShapeOutlineThickness(Shape shape)
        {
            shape.OutlineThickness = 0;
        }

        public override Shape GetActiveShape()
        {
            return null;
        }
        #endregion

        #region Event Functions

        /// <summary>
        /// Runs the callback before marking the icon selected; a click never clears the selection,
        /// only setting IsSelected to false does.
        /// </summary>
        protected override void OnImageAreaMouseClick(object sender, MouseEventArgs e)
        {
            if (OnClicked != null)
            {
                OnClicked(image);
            }
            IsSelected = true;
        }

        protected override void OnImageAreaPaint(object sender, PaintEventArgs e)
        {
            base.OnImageAreaPaint(sender, e);

            if (IsSelected)
            {
                global::System.Drawing.Rectangle r = pictureBox.ClientRectangle;
                // Insets the frame by one pixel so the 2-pixel pen stays inside the client area,
                // for example (1,1,62,62) for a 64x64 box.
                e.Graphics.DrawRectangle(new Pen(Color.Cyan, 2f), new global::System.Drawing.Rectangle(1, 1, r.Width - 2, r.Height - 2));
            }
        }
        #endregion Event Functions
    }
}
