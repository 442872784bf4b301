/*
 * Shows a strip image made of vertically stacked repeats, with a draggable box for the camera's
 * field of view in which the live detail image, the registration area and an optional zoom
 * rectangle are painted. Presses on the box bypass the base class's shape handling: the box
 * follows the drag from where it started, and on release the owner is told either the shift or,
 * when nothing moved, a hit. The owner positions the box, supplies images and steps through
 * repeats with the public methods, and learns through OnButtonStateChangedAction whether zooming
 * out is possible.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using TubeContracts.Configuration;

namespace ImageUI
{
    /// <summary>
    /// The reference-image strip of the traversing camera with the detail box (the camera's field of view, showing its
    /// live image and registration area), which the user drags to move the camera.
    /// </summary>
    public class DrawingContextFormsTraversingCameraControl : DrawingContextForms
    {
        private readonly ITraversingCameraConfiguration configuration;
        /// <summary>
        /// Kept outside shapes, so base painting, hit testing and selection never see it; this
        /// class paints it last, above everything else.
        /// </summary>
        private readonly ImageUI.Shapes.Rectangle detailViewBox;
        private global::System.Drawing.Rectangle registrationArea; // traversing-camera image coordinates
        private global::System.Drawing.Rectangle? zoomAreaOnDetailView; // relative to the detail box
        /// <summary>
        /// Box and image point at mouse down; every move places the box relative to them.
        /// </summary>
        private global::System.Drawing.Rectangle boundingBoxBeforeShift;
        private Point dragStartPoint;

        public DrawingContextFormsTraversingCameraControl(PictureBox pictureBox, ITraversingCameraConfiguration configuration, global::System.Drawing.Rectangle initialDetailBox)
            : base(pictureBox)
        {
            this.configuration = configuration;
            // Starts from the configured area; ChangeRegistrationArea replaces it later.
            registrationArea = configuration.TraversingCameraRegistrationArea;
            detailViewBox = new ImageUI.Shapes.Rectangle(initialDetailBox, drawingStrategie, Color.Cyan);
            detailViewBox.Alpha = 0;
            detailViewBox.OutlineThickness = 2;
        }

        #region public members
        public bool ShowRepeatSeparators { get; set; }
        public Bitmap DetailViewImage { get; private set; }
        public Action<DetailViewPositionChangedArguments> OnDetailViewPositionChangedAction { get; set; }
        public Action<ButtonsActiveState> OnButtonStateChangedAction { get; set; }
        public event Action DetailHitTest;

        // not while the user drags the detail box
        public bool AllowUpdateDetailPosition
        {
            get { return !detailViewBox.IsMoving; }
        }

        // 1-based index of the repeat in the middle of the view
        public int CurrentVisibleRepeatIndex
        {
            get
            {
                // The view centre is clamped to the image and its row divided by RepeatHeight:
                // RepeatHeight 500 and centre row 1250 give 1250/500+1 = 3. The result is clamped
                // to 1..NumberOfRepeats and stays 1 even when NumberOfRepeats is 0.
                var viewCenter = new Point(pictureBox.ClientSize.Width / 2, pictureBox.ClientSize.Height / 2);
                var centerY = ZoomProvider.ScreenToImageConversion(viewCenter, true, false).Y;
                return Math.Max(1, Math.Min(centerY / RepeatHeight + 1, configuration.NumberOfRepeats));
            }
        }

        public Point DetailViewBoxCenter
        {
            get { return GraphicCalculations.GetCenterOfRectangle(detailViewBox.BoundingBox); }
        }

        public void Zoom()
        {
            ZoomProvider.FitToView();
            ChangeButtonStates();
            Redraw();
        }

        public void Zoom(bool zoomOut)
        {
            // Zooms about the view centre, or about the active shape if ZoomOverActiveShape was
            // set.
            ZoomAt(new Point(pictureBox.ClientSize.Width / 2, pictureBox.ClientSize.Height / 2), zoomOut);
        }

        public void BestFitCurrentRepeat()
        {
            BestFitRepeat(CurrentVisibleRepeatIndex);
        }

        public void BestFitPreviousRepeat()
        {
            // BestFitRepeat clamps the index, so stepping past the first or last repeat stays on
            // it.
            BestFitRepeat(CurrentVisibleRepeatIndex - 1);
        }

        public void BestFitNextRepeat()
        {
            BestFitRepeat(CurrentVisibleRepeatIndex + 1);
        }

        public void MoveDetailView(global::System.Drawing.Rectangle boundingBox)
        {
            // Sets the box in strip image coordinates without raising
            // OnDetailViewPositionChangedAction.
            detailViewBox.BoundingBox = boundingBox;
            Redraw();
        }

        public void MoveDetailView(Point shift)
        {
            var box = detailViewBox.BoundingBox;
            box.Offset(shift);
            MoveDetailView(box);
        }

        public void UpdateDetailImage(Bitmap detailImage)
        {
            DetailViewImage = detailImage;
            Redraw();
        }

        public void RedrawDetailImage()
        {
            // Invalidates only the box's screen rectangle, so only that part is repainted.
            pictureBox.Invalidate(ZoomProvider.GetScaledRectangle(detailViewBox.BoundingBox));
        }

        public void ClearZoomAreaOnDetailView()
        {
            zoomAreaOnDetailView = null;
            Redraw();
        }

        public void SetZoomAreaOnDetailView(global::System.Drawing.Rectangle zoomArea)
        {
            zoomAreaOnDetailView = zoomArea;
            Redraw();
        }

        public void MoveZoomToDetailCenter()
        {
            // The zoom is unchanged; near the strip's edges the offset limit can keep the box off
            // centre.
            ZoomProvider.CenterOn(DetailViewBoxCenter);
            Redraw();
        }

        public void ChangeRegistrationArea(global::System.Drawing.Rectangle area)
        {
            registrationArea = area;
            Redraw();
        }

        // the strip is shown as the camera positions count: mirrored where the configuration swaps X or Y
        public void SetImageConsideringOrientation(Bitmap bitmap)
        {
            // RotateFlip changes the given bitmap in place, so the caller's bitmap ends up
            // mirrored too; with both swaps it is flipped in X and Y together.
            if (configuration.SwapXPosition && configuration.SwapYPosition)
                bitmap.RotateFlip(RotateFlipType.RotateNoneFlipXY);
            else if (configuration.SwapXPosition)
                bitmap.RotateFlip(RotateFlipType.RotateNoneFlipX);
            else if (configuration.SwapYPosition)
                bitmap.RotateFlip(RotateFlipType.RotateNoneFlipY);
            Image = bitmap;
        }

        public void SetNewEmptyImage(Size size)
        {
            // A new size makes the image setter refit the view.
            Image = new Bitmap(size.Width, size.Height);
        }
        #endregion

        #region protected/private members
        private int RepeatHeight
        {
            // At least 1, so the divisions and the separator loop never see zero.
            get { return Math.Max(1, configuration.StripeCameraRepeatHeightRounded); }
        }

        private void BestFitRepeat(int repeatIndex)
        {
            repeatIndex = Math.Max(1, Math.Min(repeatIndex, configuration.NumberOfRepeats));
            // The band spans the full strip width and one repeat's rows; ShowImageArea fits it,
            // never below the whole-image zoom. An image must be set.
            ZoomProvider.ShowImageArea(new global::System.Drawing.Rectangle(0, (repeatIndex - 1) * RepeatHeight, image.Width, RepeatHeight));
            ChangeButtonStates();
            Redraw();
        }

        protected override void ButtonStatesChangedHandler()
        {
            if (OnButtonStateChangedAction != null)
                OnButtonStateChangedAction(new ButtonsActiveState { CanZoomOut = ZoomProvider.CanZoomOut });
        }

        #region Event Functions
        protected override void OnImageAreaMouseDown(object sender, MouseEventArgs e)
        {
            // Same floored, unlimited conversion as the base class uses.
            var imagePoint = ZoomProvider.ScreenToImageConversion(e.Location, false, false);
            if (!detailViewBox.HitTest(imagePoint))
            {
                base.OnImageAreaMouseDown(sender, e);
                return;
            }
            // A hit skips the base handler entirely, so this press causes no selection, panning or
            // handler call.
            boundingBoxBeforeShift = detailViewBox.BoundingBox;
            dragStartPoint = imagePoint;
            detailViewBox.StartMove();
        }

        protected override void OnImageAreaMouseMove(object sender, MouseEventArgs e)
        {
            // Mouse buttons are not checked here; the base handler's check applies only when no
            // drag is in progress.
            if (!detailViewBox.IsMoving)
            {
                base.OnImageAreaMouseMove(sender, e);
                return;
            }
            var imagePoint = ZoomProvider.ScreenToImageConversion(e.Location, false, false);
            var box = boundingBoxBeforeShift;
            // Offsets the start box by the total mouse travel, so rounding does not build up over
            // many moves: start point (100,50) and now (130,45) move the box by (30,-5).
            box.Offset(imagePoint.X - dragStartPoint.X, imagePoint.Y - dragStartPoint.Y);
            detailViewBox.BoundingBox = box;
            Redraw();
        }

        // a drag reports the shift, a click on the detail box without a shift is a hit
        protected override void OnImageAreaMouseUp(object sender, MouseEventArgs e)
        {
            if (!detailViewBox.IsMoving)
            {
                base.OnImageAreaMouseUp(sender, e);
                return;
            }
            // The box stays where it was dropped; the owner learns of the move only through the
            // callback.
            detailViewBox.StopMove();
            var box = detailViewBox.BoundingBox;
            var shift = new Point(box.X - boundingBoxBeforeShift.X, box.Y - boundingBoxBeforeShift.Y);
            // A zero shift counts as a click on the box and raises DetailHitTest instead of the
            // position callback.
            if (shift.IsEmpty)
            {
                if (DetailHitTest != null)
                    DetailHitTest();
                return;
            }
            if (OnDetailViewPositionChangedAction != null)
            {
                OnDetailViewPositionChangedAction(new DetailViewPositionChangedArguments
                {
                    CenterBeforeShift = GraphicCalculations.GetCenterOfRectangle(boundingBoxBeforeShift),
                    Shift = shift,
                    BoundingBoxBeforeShift = boundingBoxBeforeShift
                });
            }
        }

        protected override void OnImageAreaPaint(object sender, PaintEventArgs e)
        {
            base.OnImageAreaPaint(sender, e);
            if (image == null)
                return;

            var g = e.Graphics;
            if (ShowRepeatSeparators)
            {
                // Lines at each multiple of RepeatHeight below the image height: height 1500 and
                // repeat 500 give lines at 500 and 1000.
                for (int y = RepeatHeight; y < image.Height; y += RepeatHeight)
                {
                    g.DrawLine(Pens.Yellow, ZoomProvider.ImageToScreen(new Point(0, y)), ZoomProvider.ImageToScreen(new Point(image.Width, y)));
                }
            }

            var box = ZoomProvider.GetScaledRectangle(detailViewBox.BoundingBox);
            if (DetailViewImage != null)
                g.DrawImage(DetailViewImage, box);

            var cameraImageSize = configuration.TraversingCameraImageSize;
            // Skipped when the configured camera image size has no area.
            if (cameraImageSize.Width > 0 && cameraImageSize.Height > 0)
            {
                // Scales the registration area from camera image pixels to the box on screen: a
                // 1000-pixel-wide camera image in a 200-pixel-wide box gives sx 0.2, so area X 100
                // starts 20 pixels right of the box.
                double sx = (double)box.Width / cameraImageSize.Width, sy = (double)box.Height / cameraImageSize.Height;
                using (var brush = new SolidBrush(Color.FromArgb(configuration.ProcessingAreaAlpha, Color.Red)))
                {
                    g.FillRectangle(brush, (float)(box.X + registrationArea.X * sx), (float)(box.Y + registrationArea.Y * sy),
                                    (float)(registrationArea.Width * sx), (float)(registrationArea.Height * sy));
                }
            }

            if (zoomAreaOnDetailView.HasValue)
            {
                var zoomArea = zoomAreaOnDetailView.Value;
                // Made into strip image coordinates by adding the box position, then scaled to the
                // screen like the box.
                zoomArea.Offset(detailViewBox.BoundingBox.Location);
                g.DrawRectangle(Pens.Blue, ZoomProvider.GetScaledRectangle(zoomArea));
            }

            // Drawn last so its outline lies over the detail image and the overlays.
            detailViewBox.GetScaledCopy(ZoomProvider).Draw();
        }
        #endregion
        #endregion protected/private members
    }
}
