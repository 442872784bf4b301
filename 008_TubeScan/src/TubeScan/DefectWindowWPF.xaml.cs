/*
 * Shows a defect-result image over a fixed reference image, with a half-transparent lane-marker
 * overlay on top, in a small WPF window. ShowReferenceImage copies the reference buffer once, and
 * ShowDefectImage is called for each new result. ShowDefectImage recolours the defect buffer in
 * place, copies it into a Bgra32 bitmap, and rebuilds the Indexed8 lane overlay only when the
 * size, the lane positions or the rotate setting changes. A settings event sets
 * lanePositionsChanged to request that rebuild. The window shrinks to a small topmost tile at the
 * screen edge when it loses focus, and returns to its last size and position when it is activated
 * again.
 */
using System;
using System.Resources;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

using TubeBase;

using TubeBase.Behaviors;



namespace TubeScan
{
    /// <summary>
    /// Empty subclass of WindowBehavior; it adds no members.
    /// </summary>
    class BUG_WindowBehavior : WindowBehavior
    { }

    /// <summary>
    /// Interaction logic for DefectWindowWPF.xaml
    /// </summary>
    public partial class DefectWindowWPF : Window
    {
        private readonly int DPI_X;
        private readonly int DPI_Y;

        /// <summary>
        /// Cached bitmaps are reused between calls and recreated only when the source dimensions
        /// change.
        /// </summary>
        private System.Windows.Media.Imaging.WriteableBitmap defectImageBitmap;
        private System.Windows.Media.Imaging.WriteableBitmap referenceImageBitmap;

        private System.Windows.Media.Imaging.WriteableBitmap laneOverlayBitmap;
        /// <summary>
        /// The palette has 255 fully transparent entries followed by index 255, a Turquoise with
        /// alpha 128. Overlay byte 0 draws nothing and byte 255 draws a half-transparent marker.
        /// </summary>
        private System.Windows.Media.Imaging.BitmapPalette laneOverlayBitmapBitmapPalette;

        private bool lastRotateLiveImage;

        /// <summary>
        /// Starts true, so the first ShowDefectImage call always builds the overlay.
        /// </summary>
        private bool lanePositionsChanged = true;

        /// <summary>
        /// Geometry saved on deactivation and restored on activation; the constructor seeds it with
        /// the XAML size after InitializeComponent.
        /// </summary>
        private double lastLeft;

        private double lastTop;

        private double lastWidth;

        private double lastHeight;


        public DefectWindowWPF()
        {
            this.DPI_X = GD.SystemParametersDpiX;
            this.DPI_Y = GD.SystemParametersDpiY;

            this.InitializeComponent();

            this.lastLeft = this.Left;
            this.lastTop = this.Top;
            this.lastWidth = this.Width;
            this.lastHeight = this.Height;

            var laneOverlayBitmapBitmapPaletteColors = new System.Collections.Generic.List<System.Windows.Media.Color>(256);
            // Fills entries 0..254 with transparent black, so the colour added next lands at index
            // 255.
            laneOverlayBitmapBitmapPaletteColors.AddRange(System.Linq.Enumerable.Repeat(System.Windows.Media.Color.FromArgb(0x00, 0x00, 0x00, 0x00), 255));
            System.Windows.Media.Color c = System.Windows.Media.Colors.Turquoise;
            c.A = 128;
            laneOverlayBitmapBitmapPaletteColors.Add(c);
            this.laneOverlayBitmapBitmapPalette = new System.Windows.Media.Imaging.BitmapPalette(laneOverlayBitmapBitmapPaletteColors);

            this.Loaded += this.DefectWindowWPF_Loaded;
            this.Unloaded += this.DefectWindowWPF_Unloaded;
        }

        /// <summary>
        /// Subscribes on Loaded and unsubscribes on Unloaded, so the settings object holds no
        /// handler on this window while it is unloaded.
        /// </summary>
        private void DefectWindowWPF_Loaded(object sender, RoutedEventArgs e)
        {
            GD.Settings.LanePositionsChanged += this.LanePositionsChanged;
        }

        private void DefectWindowWPF_Unloaded(object sender, RoutedEventArgs e)
        {
            GD.Settings.LanePositionsChanged -= this.LanePositionsChanged;
        }

        public void ShowReferenceImage()
        {
            // The bitmap is as high as the corrected repeat height. The source rectangle below
            // starts NumberOfVisibleExtraLinesBeforeAndAfterRepeat rows down, so the extra lines
            // above the repeat are skipped and the repeat lands at row 0.
            this.referenceImageBitmap = new System.Windows.Media.Imaging.WriteableBitmap(GD.Memory.mReference.Width, GD.Settings.CameraRepeatHeightCorrected_lines, this.DPI_X, this.DPI_Y, System.Windows.Media.PixelFormats.Bgr32, null);

            var rect = new System.Windows.Int32Rect(0, GD.Production.NumberOfVisibleExtraLinesBeforeAndAfterRepeat, GD.Memory.mReference.Width, GD.Settings.CameraRepeatHeightCorrected_lines);
            // The native buffer is locked only while WritePixels reads from MemoryPtr.
            GD.Memory.mReference.Lock();
            this.referenceImageBitmap.WritePixels(rect, GD.Memory.mReference.MemoryPtr, (GD.Memory.mReference.Stride * GD.Memory.mReference.RowsInUse), GD.Memory.mReference.Stride, 0, 0);
            GD.Memory.mReference.Unlock();

            // Converts the percent setting to a 0..1 opacity, for example 40 becomes 0.4.
            this.ReferenceImage.Opacity = GD.Settings.LRDefectWindowReferenceImageOpacityInPercent / 100.0;
            this.ReferenceImage.Source = this.referenceImageBitmap;
        }

        public void ShowDefectImage()
        {
            var defectBuffer = GD.Memory.mDefectResult.R;
            defectBuffer.Lock();

            // Both native calls pass the same pointer as source and destination, so they change
            // the shared defect buffer itself before it is copied.
            if (GD.Settings.LRDefectWindowDefectImageMonoColor.HasValue == true)
            {
                // First monochrome the defect image
                TubeSpeedBaseAlgorithms.nqBaseAlgorithms.MultiColorToSpecificColor(defectBuffer.MemoryPtr, defectBuffer.MemoryPtr, defectBuffer.Width, defectBuffer.RowsInUse, GD.Settings.LRDefectWindowDefectImageMonoColor.Value);
            }

            TubeSpeedBaseAlgorithms.nqBaseAlgorithms.SetAlphaWhereColor(defectBuffer.MemoryPtr, defectBuffer.MemoryPtr, defectBuffer.Width, defectBuffer.RowsInUse);

            if (this.defectImageBitmap == null || this.defectImageBitmap.PixelWidth != defectBuffer.ColumnsInUse || this.defectImageBitmap.PixelHeight != defectBuffer.RowsInUse)
            {
                this.defectImageBitmap = new System.Windows.Media.Imaging.WriteableBitmap(defectBuffer.ColumnsInUse, defectBuffer.RowsInUse, this.DPI_X, this.DPI_Y, PixelFormats.Bgra32, null);
                this.DefectImage.Source = this.defectImageBitmap;
            }

            var rect = new System.Windows.Int32Rect(0, 0, defectBuffer.ColumnsInUse, defectBuffer.RowsInUse);
            this.defectImageBitmap.WritePixels(rect, defectBuffer.MemoryPtr, (defectBuffer.Stride * defectBuffer.RowsInUse), defectBuffer.Stride, 0, 0);
            defectBuffer.Unlock();

            var rotateLiveImage = GD.Settings.bRotateLiveImage;
            // Rebuilds the overlay on a size change, after a LanePositionsChanged event, or when
            // bRotateLiveImage differs from the value used for the last build.
            if (this.laneOverlayBitmap == null || this.laneOverlayBitmap.PixelWidth != defectBuffer.ColumnsInUse || this.laneOverlayBitmap.PixelHeight != defectBuffer.RowsInUse || this.lanePositionsChanged == true || this.lastRotateLiveImage != rotateLiveImage)
            {
                this.laneOverlayBitmap = new System.Windows.Media.Imaging.WriteableBitmap(defectBuffer.ColumnsInUse, defectBuffer.RowsInUse, this.DPI_X, this.DPI_Y, PixelFormats.Indexed8, this.laneOverlayBitmapBitmapPalette);

                var laneOverlayData = new byte[(defectBuffer.ColumnsInUse * defectBuffer.RowsInUse)];
                // Worked example: 2048 columns and StripeWidthTotal 1024 give 2.0. With
                // LeftOffsetInReferenceImage 10, leftOffset is 20. With
                // StripeWidthTotalNumberOfUsedPixels 512, the scale is 512/1024*2 = 1.0. A lane
                // left_pos of 100 then maps to column 120.
                var pixelPerReferenceImagePixel = ((double)defectBuffer.ColumnsInUse / (double)GD.Settings.StripeWidthTotal);
                var leftOffset = GD.Settings.LeftOffsetInReferenceImage * pixelPerReferenceImagePixel;
                var stripeWidthPixelPerReferenceImagePixel = (GD.Settings.StripeWidthTotalNumberOfUsedPixels / 1024d) * pixelPerReferenceImagePixel;

                for (int i = 0; i < GD.Settings.NumberOfLanes; i++)
                {
                    var imageColumn = (int)(leftOffset + (GD.Settings.Lanes[i].left_pos * stripeWidthPixelPerReferenceImagePixel));

                    for (int row = 0; row < defectBuffer.RowsInUse; row++)
                    {
                        // Draws a one-pixel-wide vertical line by marking the same column in every
                        // row of the row-major byte array.
                        laneOverlayData[(row * defectBuffer.ColumnsInUse) + imageColumn] = 255;
                    }
                }

                {
                    // Clamps the right boundary to the last column before rounding up, so its line
                    // stays inside the bitmap.
                    var imageColumn = (int)Math.Ceiling(Math.Min(defectBuffer.ColumnsInUse - 1, leftOffset + (GD.Settings.RightLaneBoundary * stripeWidthPixelPerReferenceImagePixel)));

                    for (int row = 0; row < defectBuffer.RowsInUse; row++)
                    {
                        laneOverlayData[(row * defectBuffer.ColumnsInUse) + imageColumn] = 255;
                    }
                }

                // The stride is ColumnsInUse because Indexed8 uses one byte per pixel.
                this.laneOverlayBitmap.WritePixels(rect, laneOverlayData, defectBuffer.ColumnsInUse, 0, 0);
                this.LaneOverlayImage.Source = this.laneOverlayBitmap;

                this.lanePositionsChanged = false;
                this.lastRotateLiveImage = rotateLiveImage;
            }

            this.ReferenceImage.Opacity = GD.Settings.LRDefectWindowReferenceImageOpacityInPercent / 100.0;
        }

        /// <summary>
        /// Drops both bitmaps, so the next ShowDefectImage call allocates new ones and rebuilds the
        /// overlay.
        /// </summary>
        public void ClearDefectImage()
        {
            this.DefectImage.Source = null;
            this.defectImageBitmap = null;

            this.LaneOverlayImage.Source = null;
            this.laneOverlayBitmap = null;
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.DragMove();
        }

        /// <summary>
        /// Forces the window back to Normal whenever its state changes, so it cannot stay minimized
        /// or maximized.
        /// </summary>
        private void Window_StateChanged(object sender, EventArgs e)
        {
            this.WindowState = WindowState.Normal;
        }

        private void LanePositionsChanged()
        {
            this.lanePositionsChanged = true;
        }

        private void Window_Activated(object sender, EventArgs e)
        {
            this.Left = this.lastLeft;
            this.Top = this.lastTop;
            this.Width = this.lastWidth;
            this.Height = this.lastHeight;
            this.Topmost = false;
        }

        /// <summary>
        /// Saves the current geometry first, then parks the window as a 128x64 topmost tile at (0,
        /// 704).
        /// </summary>
        private void Window_Deactivated(object sender, EventArgs e)
        {
            this.lastLeft = this.Left;
            this.lastTop = this.Top;
            this.lastWidth = this.Width;
            this.lastHeight = this.Height;
            this.Width = 128;
            this.Height = 64;
            this.Left = 0;
            this.Top = 704;
            this.Topmost = true;
        }
    }
}
