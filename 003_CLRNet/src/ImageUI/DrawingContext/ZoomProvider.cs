/*
 * Maps between screen and image pixels with one zoom factor and one screen offset: screen = image
 * × zoom + offset. Fitting, centring, zooming and panning change these two values and then limit
 * the offset, so on each axis the image is centred where it is smaller than the view and otherwise
 * leaves no gap at either edge. Zoom never drops below the factor that fits the whole image, and
 * ImageHasMoved records whether a pan really shifted it.
 */
using System;
using System.Drawing;

namespace ImageUI
{
    /// <summary>Screen/image conversion of a zoomed and moved image shown in a view.</summary>
    public class ZoomProvider
    {
        private const double MaxZoom = 32;
        private double zoom = 1;
        private PointF offset; // screen position of the image origin

        public Size ViewSize { get; set; }
        public Size ImageSize { get; set; }
        public bool ImageHasMoved { get; set; }

        public bool ImageCanMove
        {
            // True if the scaled image exceeds the view on either axis; only then can panning
            // change the offset.
            get { return ImageSize.Width * zoom > ViewSize.Width || ImageSize.Height * zoom > ViewSize.Height; }
        }

        public bool CanZoomOut
        {
            // The small tolerance keeps rounding errors from leaving zoom-out enabled at the fit
            // zoom.
            get { return zoom > FitZoom * 1.0001; }
        }

        private double FitZoom
        {
            get { return Math.Min((double)ViewSize.Width / ImageSize.Width, (double)ViewSize.Height / ImageSize.Height); }
        }

        #region Conversions
        public Point ImageToScreen(Point p)
        {
            return new Point((int)Math.Round(p.X * zoom + offset.X), (int)Math.Round(p.Y * zoom + offset.Y));
        }

        public global::System.Drawing.Rectangle GetScaledRectangle(global::System.Drawing.Rectangle r)
        {
            return GraphicCalculations.RectangleFromPoints(ImageToScreen(r.Location), ImageToScreen(new Point(r.Right, r.Bottom)));
        }

        public Point ScreenToImageConversion(Point p, bool limitToImage, bool round)
        {
            // Inverse of ImageToScreen; flooring gives the pixel that contains the point. E.g.
            // zoom 2, offset (10,0): screen (15,7) gives 2.5 and 3.5, floored to (2,3). The limit
            // clamps to 0..Width and 0..Height, far edge included.
            double x = (p.X - offset.X) / zoom, y = (p.Y - offset.Y) / zoom;
            var result = round ? new Point((int)Math.Round(x), (int)Math.Round(y)) : new Point((int)Math.Floor(x), (int)Math.Floor(y));
            if (limitToImage)
                result = new Point(Math.Max(0, Math.Min(result.X, ImageSize.Width)), Math.Max(0, Math.Min(result.Y, ImageSize.Height)));
            return result;
        }

        public global::System.Drawing.Rectangle ScreenToImageConversion(global::System.Drawing.Rectangle r, bool limitToImage, bool round)
        {
            return GraphicCalculations.RectangleFromPoints(ScreenToImageConversion(r.Location, limitToImage, round),
                                                           ScreenToImageConversion(new Point(r.Right, r.Bottom), limitToImage, round));
        }
        #endregion

        #region Zoom and Move
        public void FitToView()
        {
            ShowImageArea(new global::System.Drawing.Rectangle(Point.Empty, ImageSize));
        }

        // largest zoom that shows the whole area, the area centred
        public void ShowImageArea(global::System.Drawing.Rectangle area)
        {
            if (area.Width <= 0 || area.Height <= 0 || ImageSize.IsEmpty || ViewSize.IsEmpty)
                return;

            // E.g. view 400x300 and area 100x50 give min(4, 6) = 4, then SetZoom clamps it.
            SetZoom(Math.Min((double)ViewSize.Width / area.Width, (double)ViewSize.Height / area.Height));
            CenterOn(GraphicCalculations.GetCenterOfRectangle(area));
        }

        public void CenterOn(Point imagePoint)
        {
            offset = new PointF((float)(ViewSize.Width / 2.0 - imagePoint.X * zoom), (float)(ViewSize.Height / 2.0 - imagePoint.Y * zoom));
            LimitOffset();
        }

        // the image point under screenCenter stays there
        public void Zoom(double factor, Point screenCenter)
        {
            if (ImageSize.IsEmpty || ViewSize.IsEmpty)
                return;

            // The image point under the centre before zooming is put back under it afterwards:
            // zoom 1, offset 0, centre (100,100), factor 2 give offset -100, and image 100 maps to
            // 200-100 = 100. LimitOffset may still shift it near the edges.
            double x = (screenCenter.X - offset.X) / zoom, y = (screenCenter.Y - offset.Y) / zoom;
            SetZoom(zoom * factor);
            offset = new PointF((float)(screenCenter.X - x * zoom), (float)(screenCenter.Y - y * zoom));
            LimitOffset();
        }

        public void MoveImage(int dx, int dy)
        {
            var before = offset;
            offset = new PointF(offset.X + dx, offset.Y + dy);
            LimitOffset();
            // Set only when the limited offset really changed, and never cleared here; the Forms
            // context resets it on each press.
            ImageHasMoved |= offset != before;
        }

        private void SetZoom(double newZoom)
        {
            // The fit zoom wins over MaxZoom, so a small image in a large view can go above 32.
            zoom = Math.Max(FitZoom, Math.Min(newZoom, MaxZoom));
        }

        // an image smaller than the view is centred, a larger one always covers the view
        private void LimitOffset()
        {
            offset = new PointF(LimitOffset(offset.X, ImageSize.Width * zoom, ViewSize.Width), LimitOffset(offset.Y, ImageSize.Height * zoom, ViewSize.Height));
        }

        private static float LimitOffset(float value, double scaledSize, int viewSize)
        {
            if (scaledSize <= viewSize)
                return (float)((viewSize - scaledSize) / 2);
            // Clamped to viewSize-scaledSize..0: view 400 and scaled size 1000 allow offsets from
            // -600 to 0. When the image fits, the current value is ignored.
            return (float)Math.Max(viewSize - scaledSize, Math.Min(value, 0));
        }
        #endregion
    }
}
