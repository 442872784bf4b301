/*
 * Shows a live strobe image of a moving web, with a red defect overlay that blinks, an optional
 * reference image in place of the live image, and a bar that shows sideways web displacement.
 * ShowWPFImage is the per-frame entry point. DefectDetectType uses the afterglow stopwatch to
 * decide whether the frame is drawn at all and how the overlay behaves; CalculateCroppingAsInt
 * turns the zoom settings into whole-pixel crops; ShowImageFromBuffer copies the cropped native
 * buffers into reused writeable bitmaps. LayoutImageComponents sizes the canvases and feeds the
 * zoom and sharpen shader effects whenever bitmap sizes, the window size or the production layout
 * change, moving itself onto the UI thread when needed. All shared state goes through GD: the
 * settings, the production zoom values, and the screen area that Window_SizeChanged writes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using HLSLShader;
using TubeBase;

namespace TubeScan
{
    /// <summary>
    /// Interaction logic for StrobeWindowWPF.xaml
    /// </summary>
    public partial class StrobeWindowWPF : Window, IGPUShader
    {
        /// <summary>
        /// Static brushes shared by every instance: green for the normal state, yellow and red for
        /// rising web displacement, and red for the border while an afterglow is running.
        /// </summary>
        private static readonly SolidColorBrush greenSolidColorBrush = new SolidColorBrush(Colors.Green);
        private static readonly SolidColorBrush yellowSolidColorBrush = new SolidColorBrush(Colors.Yellow);
        private static readonly SolidColorBrush redSolidColorBrush = new SolidColorBrush(Colors.Red);

        /// <summary>
        /// When true, cropping is applied to the pixel data before it is copied, and
        /// LayoutImageComponents gives the shaders a neutral zoom of 1 centred at 0.5. When false,
        /// no crop is applied and the production zoom and centre go to the shaders instead.
        /// </summary>
        private static bool UseNewZoom = true;

        /// <summary>
        /// Read once from GD in the constructor and used for every writeable bitmap this window
        /// creates.
        /// </summary>
        private readonly int DPI_X;
        private readonly int DPI_Y;

        /// <summary>
        /// sdtNew means a defect arrived in this frame, so the overlay is rewritten and blinking
        /// restarts. sdtLast means the afterglow is still running, so the overlay is left as it is.
        /// sdtHide means there is no afterglow, so the overlay is hidden.
        /// </summary>
        private enum ShowDefectType { sdtNew, sdtLast, sdtHide }

        /// <summary>
        /// 256-entry palette for the Indexed8 defect overlay: indices 0 to 254 are fully
        /// transparent and only index 255 is drawn, in red.
        /// </summary>
        private BitmapPalette defectOverlayBitmapBitmapPalette;

        /// <summary>
        /// The strobe zoom effect is also set on StrobeDefectImage, so the overlay is zoomed and
        /// offset exactly like the live image beneath it.
        /// </summary>
        private nqZoomShaderEffect StrobeImageZoomShaderEffect;
        private nqSharpenShaderEffect StrobeImageSharpenShaderEffect;
        private nqZoomShaderEffect ReferenceImageZoomShaderEffect;
        private nqSharpenShaderEffect ReferenceImageSharpenShaderEffect;

        #region live view screen code and data for afterglow
        /// <summary>
        /// Restarted on every defect frame; while it runs the window counts as being in afterglow
        /// and the border is red. DefectDetectType resets it once DefectsAfterGlowTime has passed
        /// with no manual confirmation pending, and ResetLiveView resets it too.
        /// </summary>
        private Stopwatch afterGlowStopwatch;
        /// <summary>
        /// The handler compares elapsed time since the last toggle with DefectBlinkingOnTime and
        /// DefectBlinkingOffTime, so the timer interval sets only how finely the blink phases are
        /// timed.
        /// </summary>
        private DispatcherTimer defectImageBlinkingDispatcherTimer;
        private DateTime defectImageBlinkingDispatcherTimerLastToggleTime;
        #endregion live view screen code and data for afterglow

        /// <summary>
        /// The strobe and defect bitmaps are kept between frames and resized only when the cropped
        /// frame size changes; the defect bitmap always takes its size from the strobe bitmap.
        /// </summary>
        private nqDynamicWriteableBitmap StrobeImageWritableBitmap;
        private nqDynamicWriteableBitmap StrobeDefectImageWriteableBitmap;
        private nqDynamicWriteableBitmap ReferenceImageWritableBitmap;

        private BitmapImage logo;

        /// <summary>
        /// Order matters: DPI is read before any bitmap exists, and InitializeComponent must run
        /// before the named elements get their shader effects. The window then registers itself in
        /// GD.StrobeWindow and subscribes to LiveViewLayoutChanged, which Window_Closing removes
        /// again.
        /// </summary>
        public StrobeWindowWPF()
        {
            // WPF loads external images assuming 96 DPI, so we have to make sure that source bitmap (nqDynamicWriteableBitmap)
            // matches current theoretical image size 
            logo = new BitmapImage();
            logo.BeginInit();
            logo.UriSource = new Uri("pack://application:,,,/ImageUI;Component/Resources/brilato logo background.png");
            logo.EndInit();

            DPI_X = GD.SystemParametersDpiX;
            DPI_Y = GD.SystemParametersDpiY;

            InitializeComponent();

            // Placement: if the virtual screen reaches left of the primary monitor, the window
            // goes to its leftmost point; if it is only wider, the window starts just right of the
            // primary screen. With a single screen it sits at the origin as a normal, resizable,
            // bordered window.
            if (SystemParameters.VirtualScreenLeft < 0)
            {
                Left = SystemParameters.VirtualScreenLeft;
            }
            else if (SystemParameters.VirtualScreenWidth > SystemParameters.PrimaryScreenWidth)
            {
                Left = SystemParameters.PrimaryScreenWidth;
            }
            else
            {
                Left = 0;

                // For Debug during working
                WindowStyle = WindowStyle.SingleBorderWindow;
                ResizeMode = ResizeMode.CanResize;
            }
            Top = 0;

            // Create custom palettes
            List<Color> colors = new List<Color>(256);
            colors.AddRange(Enumerable.Repeat(Color.FromArgb(0X00, 0X00, 0X00, 0X00), 255)); // 1st 255 colors are use for transparent
            colors.Add(Colors.Red); // last color index - 255 - is reserved for Red overlay
            defectOverlayBitmapBitmapPalette = new BitmapPalette(colors);

            // Create a shader effect
            StrobeImageZoomShaderEffect = nqZoomShaderEffect.Create();
            StrobeImageSharpenShaderEffect = nqSharpenShaderEffect.Create();
            ReferenceImageZoomShaderEffect = nqZoomShaderEffect.Create();
            ReferenceImageSharpenShaderEffect = nqSharpenShaderEffect.Create();

            // Set the shader effect to be to the image
            StrobeImage.Effect = StrobeImageZoomShaderEffect;
            // The same zoom effect instance is used for both images, so any zoom or offset change
            // moves the overlay together with the live image.
            StrobeDefectImage.Effect = StrobeImageZoomShaderEffect;
            // Sharpening is set on the canvas, not the image, with its own effect instance;
            // LayoutImageComponent sizes this canvas and tunes the sharpen strength to the current
            // scale.
            Canvas_StrobeImage.Effect = StrobeImageSharpenShaderEffect;

            ReferenceImage.Effect = ReferenceImageZoomShaderEffect;
            Canvas_ReferenceImage.Effect = ReferenceImageSharpenShaderEffect;

            // Publishes this instance globally so code elsewhere can call its live-view methods.
            GD.StrobeWindow = this;

            #region live view screen code and data for afterglow
            afterGlowStopwatch = new Stopwatch();
            defectImageBlinkingDispatcherTimer = new DispatcherTimer
            { Interval = nqConst.StrobeWindowDefectImageBlinkingDispatcherTimerInterval };
            defectImageBlinkingDispatcherTimer.Tick += defectImageBlinkingDispatcherTimer_Tick;
            #endregion live view screen code and data for afterglow

            // Any layout change signalled by production re-runs the layout with isLiveViewEvent
            // true, which DisableLiveImageLayout can suppress.
            GD.Production.LiveViewLayoutChanged += LayoutImageComponents;
        }

        /// <summary>
        /// The bookmarks flag switches the bar background between white and gray. The displacement
        /// indicator is set to Hidden rather than removed, so it keeps its place in the layout.
        /// </summary>
        public void SetBookmarksVisibility(bool bookmarksVisibility, bool hideWebDiscplacementIndicator)
        {
            Rectangle_WebMovementBackground.BookmarksVisibility = bookmarksVisibility;

            // make background white to see left/right link bars, gray otherwise
            ((Border)Rectangle_WebMovementBackground).Background = bookmarksVisibility ? Brushes.White : Brushes.Gray;
            if (hideWebDiscplacementIndicator)
            {
                Rectangle_WebMovement.Visibility = System.Windows.Visibility.Hidden;
            }
            else
            {
                Rectangle_WebMovement.Visibility = System.Windows.Visibility.Visible;
            }
        }

        /// <summary>
        /// Returns the view to idle: stops the afterglow and the blinking, turns the border and
        /// indicator green, clears both image sources (the bitmaps themselves are kept for reuse),
        /// and restores the indicator's 40-pixel side margins.
        /// </summary>
        public void ResetLiveView()
        {
            afterGlowStopwatch.Reset();
            defectImageBlinkingDispatcherTimer.Stop();

            BorderBrush = greenSolidColorBrush;

            StrobeImage.Source = null;
            StrobeDefectImage.Source = null;

            Rectangle_WebMovement.Fill = greenSolidColorBrush;
            Rectangle_WebMovement.Margin = new Thickness(40, 0, 40, 0);
        }

        /// <summary>
        /// Called once per frame. If DefectDetectType freezes the view during an afterglow, no
        /// pixels are copied and the previous image stays, but the registration bar is still
        /// redrawn.
        /// </summary>
        public void ShowWPFImage(
            Native.ExclusiveNativeBuffer aBuffer,
            Native.ExclusiveNativeBuffer aDefectBuffer,
            bool aIsDefect,
            int registrationX,
            int registrationY,
            int aLeftBound,
            int aRightBound,
            int aTop,
            int aDefectTop,
            int aShowHeight,
            PixelFormat aPF
        )
        {
            ShowDefectType iShowDefectType;

            // DefectDetectType calculates iShowDefectType and updates aNativeDefectBuffer if required
            if (DefectDetectType(aIsDefect, ref aDefectBuffer, out iShowDefectType))
            {
                int cropWidth, cropLeft, cropRight, cropHeight, cropUpper, cropBottom;

                if (UseNewZoom)
                {
                    // The cropping is based on the width between the bounds and the requested show
                    // height, not on the full buffer.
                    int usedPixelWidth = aRightBound - aLeftBound;
                    int usedPixelHeight = aShowHeight;

                    double screenAreaWidth = GD.Production.MaxLiveImageScreenWidth;
                    double screenAreaHeight = GD.Production.MaxLiveImageScreenHeight;

                    double viewZoom = GD.Production.LiveViewZoom;
                    double viewCenterX = GD.Production.LiveViewZoomCenterX;
                    double viewCenterY = GD.Production.LiveViewZoomCenterY;

                    CalculateCroppingAsInt(
                        usedPixelWidth, usedPixelHeight,
                        screenAreaWidth, screenAreaHeight,
                        viewZoom, viewCenterX, viewCenterY,
                        out cropWidth, out cropLeft, out cropRight,
                        out cropHeight, out cropUpper, out cropBottom);
                }
                else
                {
                    // Without the new zoom, the whole bound area is copied and zooming is left to
                    // the shader.
                    cropBottom = cropUpper = cropHeight = cropRight = cropLeft = cropWidth = 0;
                }

                // cropRight and cropBottom are not passed on; ShowImageFromBuffer works out the
                // right crop from cropWidth minus cropLeft, and the bottom crop follows from the
                // height.
                ShowImageFromBuffer(
                        aBuffer,
                        aDefectBuffer,
                        iShowDefectType,
                        registrationX,
                        registrationY,
                        aLeftBound,
                        aRightBound,
                        aTop,
                        aDefectTop,
                        aShowHeight,
                        aPF,
                        cropLeft,
                        cropWidth,
                        cropUpper,
                        cropHeight
                    );
            }

            // webmovement can happen anytime - it is calculated in continuous loop
            DrawRegistrationBar(aRightBound);
        }

        /// <summary>
        /// Stopping ends the afterglow early: with IsRunning false, the next defect-free frame is
        /// classed sdtHide and the border turns green. The elapsed time is kept until the next
        /// Restart or Reset.
        /// </summary>
        public void StopAfterGlowStopwatch()
        {
            afterGlowStopwatch.Stop();
        }

        /// <summary>
        /// Trace with DefectsAfterGlowTime 1000 ms: a defect frame gives sdtNew, restarts the
        /// stopwatch and returns true. A clean frame at 300 ms gives sdtLast and a null defect
        /// buffer. A clean frame at 1200 ms resets the stopwatch and gives sdtHide, unless manual
        /// confirmation is pending, which keeps the afterglow going with no time limit.
        /// </summary>
        private bool DefectDetectType(bool aIsDefect, ref Native.ExclusiveNativeBuffer aDefectBuffer,
                                      out ShowDefectType iShowDefectType)
        {
            iShowDefectType = ShowDefectType.sdtHide;

            if (aIsDefect)
            {
                iShowDefectType = (ShowDefectType.sdtNew);
                afterGlowStopwatch.Restart();
            }
            else if (afterGlowStopwatch.IsRunning)
            {
                if (afterGlowStopwatch.ElapsedMilliseconds > GD.Settings.DefectsAfterGlowTime &&
                    !GD.Production.WaitForManualDefectConfirmation)
                {
                    afterGlowStopwatch.Reset();
                }
                else
                {
                    iShowDefectType = (ShowDefectType.sdtLast);
                    // Clearing the buffer keeps the overlay drawn for the defect frame on screen
                    // instead of overwriting it.
                    aDefectBuffer = null;
                }
            }

            // The frame is skipped (false) only when freezing is enabled, the afterglow is running
            // and this frame is not itself a new defect, so the defect image stays still for the
            // whole afterglow.
            return (!GD.Settings.FreezeLiveViewDuringDefectsAfterGlowTime || !afterGlowStopwatch.IsRunning ||
                    iShowDefectType == ShowDefectType.sdtNew);
        }

        /// <summary>
        /// The bar spans the image width plus WebMovementXMax on each side. Example: aRightBound
        /// 2000 and XMax 100 give 2200 pixels; with a background 1100 wide the scale is 0.5, so
        /// RegX -30 gives location 70 and a left edge of 35.
        /// </summary>
        private void DrawRegistrationBar(int aRightBound)
        {
            // Red border for as long as the afterglow stopwatch runs, green otherwise.
            BorderBrush = afterGlowStopwatch.IsRunning ? redSolidColorBrush : greenSolidColorBrush;

            int barTotalPixelWidth = aRightBound + 2 * GD.Settings.WebMovementXMax;
            double scale = ((FrameworkElement)Rectangle_WebMovementBackground).ActualWidth / barTotalPixelWidth;
            int location = GD.Settings.WebMovementXMax + GD.Production.RegistrationXY.RegX;

            Canvas.SetLeft(Rectangle_WebMovement, scale * location);

            // Displacement as a fraction of WebMovementXMax: for example, 30 of 100 is 0.3 and
            // shows green, 0.5 and above shows yellow, 0.75 and above shows red, and anything past
            // 1 stays red.
            var webDisplacement = (double)Math.Abs(GD.Production.RegistrationXY.RegX) / GD.Settings.WebMovementXMax;

            SolidColorBrush brush;

            if (webDisplacement >= (3.0 / 4))
                brush = redSolidColorBrush;

            else if (webDisplacement >= (2.0 / 4))
                brush = yellowSolidColorBrush;

            else
                brush = greenSolidColorBrush;

            Rectangle_WebMovement.Fill = brush;
        }

        /// <summary>
        /// Rebuilds the reference bitmap from GD.Memory.mReference at the full stripe width. The
        /// extra lines kept before and after the repeat are removed from the height and skipped at
        /// the top, then the zoom crop is applied on top of that.
        /// </summary>
        private void GenerateWriteableBitmapFromReferenceImage()
        {
            Native.ExclusiveNativeBuffer mReference = GD.Memory.mReference;
            // For example, RowsInUse 600 with 50 extra lines on each side leaves 500 visible rows.
            var usedPixelHeight = mReference.RowsInUse - 2 * GD.Production.NumberOfVisibleExtraLinesBeforeAndAfterRepeat;
            int cropWidth, cropLeft, cropRight, cropHeight, cropUpper, cropBottom;
            if (UseNewZoom)
            {
                int usedPixelWidth = GD.Settings.StripeWidthTotalNumberOfUsedPixels;

                double screenAreaWidth = GD.Production.MaxLiveImageScreenWidth;
                double screenAreaHeight = GD.Production.MaxLiveImageScreenHeight;

                double viewZoom = GD.Production.LiveViewZoom;
                double viewCenterX = GD.Production.LiveViewZoomCenterX;
                double viewCenterY = GD.Production.LiveViewZoomCenterY;

                CalculateCroppingAsInt(
                    usedPixelWidth, usedPixelHeight,
                    screenAreaWidth, screenAreaHeight,
                    viewZoom, viewCenterX, viewCenterY,
                    out cropWidth, out cropLeft, out cropRight,
                    out cropHeight, out cropUpper, out cropBottom);
            }
            else
            {
                cropBottom = cropUpper = cropHeight = cropRight = cropLeft = cropWidth = 0;
            }

            // A new Bgr32 bitmap is created on every call, sized to the cropped area, so earlier
            // bitmaps are never resized or reused here.
            ReferenceImageWritableBitmap = new nqDynamicWriteableBitmap(
                GD.Settings.StripeWidthTotalNumberOfUsedPixels - cropWidth,
                usedPixelHeight - cropHeight,
                DPI_X,
                DPI_Y,
                PixelFormats.Bgr32,
                null);

            // The buffer is locked only for the copy, and the copy must finish before Unlock.
            mReference.Lock();
            // Copies source columns from cropLeft up to the stripe width minus cropRight, starting
            // at the row after the extra lines plus cropUpper, for the cropped number of rows.
            mReference.WritePixels4Bpp(ref ReferenceImageWritableBitmap,
                                                0,
                                                0 + cropLeft,
                                                GD.Settings.StripeWidthTotalNumberOfUsedPixels - cropRight,
                                                GD.Production.NumberOfVisibleExtraLinesBeforeAndAfterRepeat + cropUpper,
                                                mReference.Width,
                                                usedPixelHeight - cropHeight);
            mReference.Unlock();

            // Used height is set after the copy so that LayoutImageComponent scales by the visible
            // rows.
            ReferenceImageWritableBitmap.UsedPixelHeight = (usedPixelHeight - cropHeight);
        }

        /// <summary>
        /// Swaps the reference canvas in and hides both strobe canvases. It lays out with false, so
        /// the layout runs even when live-image layout is disabled.
        /// </summary>
        public void ShowReferenceImageAsLiveImage()
        {
            GenerateWriteableBitmapFromReferenceImage();
            ReferenceImage.Source = ReferenceImageWritableBitmap.Source;
            Canvas_ReferenceImage.Visibility = Visibility.Visible;

            Canvas_StrobeImage.Visibility = Visibility.Hidden;
            Canvas_StrobeDefectImage.Visibility = Visibility.Hidden;

            LayoutImageComponents(false);
        }

        /// <summary>
        /// Drops the reference bitmap; the next call to show it builds a new one from current
        /// memory.
        /// </summary>
        public void HideReferenceImageOnLiveImage()
        {
            Canvas_ReferenceImage.Visibility = Visibility.Hidden;
            Canvas_StrobeImage.Visibility = Visibility.Visible;
            Canvas_StrobeDefectImage.Visibility = Visibility.Visible;

            ReferenceImageWritableBitmap = null;
            LayoutImageComponents(false);
        }

        /// <summary>
        /// Calls with true (from the production event and from frame-size changes) are skipped
        /// while DisableLiveImageLayout is set; calls with false (window resize, reference toggles)
        /// always run. Calls from other threads are re-run synchronously on the dispatcher.
        /// </summary>
        public void LayoutImageComponents(bool isLiveViewEvent)
        {
            if (isLiveViewEvent && GD.Production.DisableLiveImageLayout)
            {
                return;
            }

            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => LayoutImageComponents(isLiveViewEvent));
                return;
            }


            double screenAreaWidth = GD.Production.MaxLiveImageScreenWidth;
            double screenAreaHeight = GD.Production.MaxLiveImageScreenHeight;

            double viewZoom;
            double viewCenterX;
            double viewCenterY;

            // With the new zoom the crop is already in the pixel data, so the shaders get zoom 1
            // centred at 0.5; the old path passes the production zoom and centre straight to the
            // shaders.
            if (!UseNewZoom)
            {
                viewZoom = GD.Production.LiveViewZoom;
                viewCenterX = GD.Production.LiveViewZoomCenterX;
                viewCenterY = GD.Production.LiveViewZoomCenterY;
            }
            else
            {
                viewZoom = 1;
                viewCenterX = 0.5;
                viewCenterY = 0.5;
            }

            // Live mode: the zoom effect is fed with no element sizing, the strobe canvas is sized
            // and sharpened, and the defect canvas gets the same size with no effect of its own.
            // Reference mode first rebuilds the bitmap so its crop follows the current zoom.
            if (!GD.Production.ReplaceLiveViewByReferenceImage)
            {
                LayoutImageComponent(
                    StrobeImageWritableBitmap,
                    null,
                    StrobeImageZoomShaderEffect,
                    null,
                    screenAreaWidth,
                    screenAreaHeight,
                    viewZoom,
                    viewCenterX,
                    viewCenterY);

                LayoutImageComponent(
                    StrobeImageWritableBitmap,
                    Canvas_StrobeImage,
                    null,
                    StrobeImageSharpenShaderEffect,
                    screenAreaWidth,
                    screenAreaHeight,
                    viewZoom,
                    viewCenterX,
                    viewCenterY);

                LayoutImageComponent(
                    StrobeDefectImageWriteableBitmap,
                    Canvas_StrobeDefectImage,
                    null,
                    null,
                    screenAreaWidth,
                    screenAreaHeight,
                    viewZoom,
                    viewCenterX,
                    viewCenterY
                    );

            }
            else
            {
                GenerateWriteableBitmapFromReferenceImage();
                ReferenceImage.Source = ReferenceImageWritableBitmap.Source;

                LayoutImageComponent(
                    ReferenceImageWritableBitmap,
                    null,
                    ReferenceImageZoomShaderEffect,
                    null,
                    screenAreaWidth,
                    screenAreaHeight,
                    viewZoom,
                    viewCenterX,
                    viewCenterY);

                LayoutImageComponent(
                    ReferenceImageWritableBitmap,
                    Canvas_ReferenceImage,
                    null,
                    ReferenceImageSharpenShaderEffect,
                    screenAreaWidth,
                    screenAreaHeight,
                    viewZoom,
                    viewCenterX,
                    viewCenterY);
            }
        }

        /// <summary>
        /// Fits a bitmap into the screen area. pixelSize is the smaller of the horizontal and
        /// vertical ratios, so the whole used area fits, and the zoom multiplies it. Example: used
        /// area 1000×500 on a 1000×400 screen at zoom 1 gives scale 0.8, a view of 800×400 and no
        /// crop.
        /// </summary>
        private void LayoutImageComponent(
                    nqDynamicWriteableBitmap aWriteableBitmap,
                    FrameworkElement aFrameworkElement,
                    nqZoomShaderEffect aZoomShaderEffect,
                    nqSharpenShaderEffect aSharpenShaderEffect,
                    double aScreenAreaWidth,
                    double aScreenAreaHeight,
                    double aViewZoom,
                    double aViewCenterX,
                    double aViewCenterY)
        {
            // ShouldRenderImage
            bool shouldRenderImage; //logo is on screen when image is empty or not ready

            // DetermineViewSize
            int writeableBitmapUsedPixelHeight;
            int writeableBitmapPixelWidth = 0;
            int writeableBitmapPixelHeight = 0;

            // DetermineViewSize
            double pixelSize = 1;
            double scale;

            // CalculateViewSize
            double viewWidth, viewHeight;

            // CalculateCropping
            double cropWidth, cropHeight;

            // DetermineMargins
            double marginX, marginY;


            // With no bitmap, or a used size of zero, pixelSize stays 1 and the widths stay 0, so
            // the elements get zero size and the tiled logo background shows through.
            shouldRenderImage = (aWriteableBitmap != null
                                 && aWriteableBitmap.UsedPixelWidth > 0
                                 && aWriteableBitmap.UsedPixelHeight > 0);
            writeableBitmapUsedPixelHeight = shouldRenderImage ? aWriteableBitmap.UsedPixelHeight : 0;

            if (shouldRenderImage)
            {
                writeableBitmapPixelWidth = aWriteableBitmap.PixelWidth;
                writeableBitmapPixelHeight = aWriteableBitmap.PixelHeight;

                var hScale = aScreenAreaWidth / aWriteableBitmap.UsedPixelWidth;
                var vScale = aScreenAreaHeight / aWriteableBitmap.UsedPixelHeight;

                pixelSize = Math.Min(hScale, vScale);
            }

            scale = pixelSize * aViewZoom;

            viewWidth = writeableBitmapPixelWidth * scale;
            viewHeight = writeableBitmapUsedPixelHeight * scale;

            // The on-screen size is clamped to the screen area; whatever is left over is the
            // amount the shader must crop.
            var screenViewWidth = Math.Min(viewWidth, aScreenAreaWidth);
            var screenViewHeight = Math.Min(viewHeight, aScreenAreaHeight);

            var cropHorizontal = viewWidth - screenViewWidth;
            var cropVertical = viewHeight - screenViewHeight;

            cropWidth = cropHorizontal / scale;
            cropHeight = cropVertical / scale;

            if (aViewCenterX <= 0) marginX = 0;
            else if (aViewCenterX >= 1) marginX = cropWidth;
            else marginX = aViewCenterX * cropWidth;

            // Centres the visible view: an 800-wide view in a 1000-wide area gets a left margin of
            // 100.
            marginX = (aScreenAreaWidth - screenViewWidth) / 2;
            marginY = (aScreenAreaHeight - screenViewHeight) / 2;

            if (aFrameworkElement != null)
            {
                aFrameworkElement.Margin = new Thickness(marginX, marginY, 0, 0);
                aFrameworkElement.Width = screenViewWidth;
                aFrameworkElement.Height = screenViewHeight;
            }

            if ((aZoomShaderEffect != null))
            {
                aZoomShaderEffect.TextureSize2D = new Size(screenViewWidth, screenViewHeight);

                // Padding is used when the on-screen size is larger than the bitmap's pixel size.
                var paddingX = Math.Max(screenViewWidth - writeableBitmapPixelWidth, 0);
                var paddingY = Math.Max(screenViewHeight - writeableBitmapPixelHeight, 0);

                aZoomShaderEffect.SetPaddings(0, 0, paddingX, paddingY);
                aZoomShaderEffect.Zoom = scale;

                double offsetX = 0;
                double offsetY = 0;

                if (shouldRenderImage)
                {
                    // The offset is the cropped fraction of the texture. Example: a bitmap 1000
                    // wide on a 1000-wide screen at scale 2 gives a view of 2000 and an offset of
                    // 1000·1000·1/(2000·1000) = 0.5, which a centre of 0.5 turns into 0.25. With
                    // no crop the offset is 0.
                    offsetX = (((viewWidth - screenViewWidth) * writeableBitmapPixelWidth) *
                               Math.Min(screenViewWidth / writeableBitmapPixelWidth, 1)) /
                              (viewWidth * screenViewWidth);

                    offsetY = (((viewHeight - screenViewHeight) * writeableBitmapUsedPixelHeight) *
                               Math.Min(screenViewHeight / writeableBitmapUsedPixelHeight, 1)) / (viewHeight *
                      screenViewHeight);
                }

                aZoomShaderEffect.OffsetX = aViewCenterX * offsetX;

                aZoomShaderEffect.OffsetY = aViewCenterY * offsetY;
            }

            if (aSharpenShaderEffect != null)
            {
                aSharpenShaderEffect.TextureSize2D = new Size(screenViewWidth, screenViewHeight);
                // Sharpen width grows linearly with scale and amount with its square root; at
                // scale 4 the width is ×4 and the amount ×2.
                aSharpenShaderEffect.Width = GD.Settings.SharpenVisualSetting.Width * scale;
                aSharpenShaderEffect.Amount = GD.Settings.SharpenVisualSetting.Amount * Math.Sqrt(scale);
            }
        }

        //This cannnot be used because UI precision should be ignore.
        private void CalculateCroppingAsDouble(
            nqDynamicWriteableBitmap aWriteableBitmap,
            double aScreenAreaWidth, double aScreenAreaHeight,
            double aViewZoom, double aViewCenterX, double aViewCenterY,
            out double cropLeft, out double cropRight, out double cropUpper, out double cropBottom
            )
        {
            var shouldRenderImage = (aWriteableBitmap != null
               && aWriteableBitmap.UsedPixelWidth > 0
               && aWriteableBitmap.UsedPixelHeight > 0);
            var writeableBitmapUsedPixelHeight = shouldRenderImage ? aWriteableBitmap.UsedPixelHeight : 0;

            double writeableBitmapPixelWidth = 0, writeableBitmapPixelHeight = 0;
            double pixelSize = 1;
            double scale;

            double hScale, vScale;

            double viewWidth, viewHeight;

            double cropWidth, cropHeight;

            if (shouldRenderImage)
            {
                writeableBitmapPixelWidth = aWriteableBitmap.PixelWidth;
                writeableBitmapPixelHeight = aWriteableBitmap.PixelHeight;

                hScale = aScreenAreaWidth / aWriteableBitmap.UsedPixelWidth;
                vScale = aScreenAreaHeight / aWriteableBitmap.UsedPixelHeight;

                pixelSize = Math.Min(hScale, vScale);
            }

            scale = pixelSize * aViewZoom;

            viewWidth = writeableBitmapPixelWidth * scale;
            viewHeight = writeableBitmapUsedPixelHeight * scale;

            var screenViewWidth = Math.Min(viewWidth, aScreenAreaWidth);
            var screenViewHeight = Math.Min(viewHeight, aScreenAreaHeight);

            var cropHorizontal = viewWidth - screenViewWidth;
            var cropVertical = viewHeight - screenViewHeight;

            cropWidth = cropHorizontal / scale;
            cropHeight = cropVertical / scale;

            if (aViewCenterX <= 0)
            {
                cropLeft = 0;
                cropRight = cropWidth;
            }
            else if (aViewCenterX >= 1)
            {
                cropLeft = cropWidth;
                cropRight = 0;
            }
            else
            {
                cropLeft = aViewCenterX * cropWidth;
                cropRight = cropWidth - cropLeft;
            }

            if (aViewCenterY <= 0)
            {
                cropUpper = 0;
                cropBottom = cropHeight;
            }
            else if (aViewCenterY >= 1)
            {
                cropUpper = cropHeight;
                cropBottom = 0;
            }
            else
            {
                cropUpper = aViewCenterY * cropHeight;
                cropBottom = cropHeight - cropUpper;
            }
        }

        //Make edge pixel into visible
        private void CalculateCroppingAsInt(
            int aUsedPixelWidth, int aUsedPixelHeight,
            double aScreenAreaWidth, double aScreenAreaHeight,
            double aViewZoom, double aViewCenterX, double aViewCenterY,
            out int cropWidth, out int cropLeft, out int cropRight, out int cropHeight, out int cropUpper,
            out int cropBottom
            )
        {

            double hScale, vScale;

            double pixelSize;
            double scale;


            double viewWidth, viewHeight;

            double screenViewWidth, screenViewHeight;

            double cropHorizontal, cropVertical;


            // Example: used area 2000×500, screen 1000×500, zoom 2 gives hScale 0.5 and vScale 1,
            // so scale is 1 and the view is 2000×500. That leaves cropWidth 1000 and cropHeight 0,
            // and a centre of 0.5 splits it into 500 left and 500 right.
            hScale = aScreenAreaWidth / aUsedPixelWidth;
            vScale = aScreenAreaHeight / aUsedPixelHeight;

            pixelSize = Math.Min(hScale, vScale);
            scale = pixelSize * aViewZoom;

            viewWidth = aUsedPixelWidth * scale;
            viewHeight = aUsedPixelHeight * scale;

            screenViewWidth = Math.Min(viewWidth, aScreenAreaWidth);
            screenViewHeight = Math.Min(viewHeight, aScreenAreaHeight);

            cropHorizontal = viewWidth - screenViewWidth;
            cropVertical = viewHeight - screenViewHeight;

            cropWidth = (int)Math.Ceiling(cropHorizontal / scale);
            cropHeight = (int)Math.Ceiling(cropVertical / scale);

            // A centre at or below 0 crops entirely from the right, at or above 1 entirely from
            // the left; values in between are clamped this way implicitly.
            if (aViewCenterX <= 0)
            {
                cropLeft = 0;
                cropRight = cropWidth;
            }
            else if (aViewCenterX >= 1)
            {
                cropLeft = cropWidth;
                cropRight = 0;
            }
            else
            {
                // Example: centre 0.3 with cropWidth 1001 gives left round(300.3) = 300 and right
                // 701.
                cropLeft = (int)Math.Round(aViewCenterX * cropWidth);
                cropRight = cropWidth - cropLeft;
            }

            if (aViewCenterY <= 0)
            {
                cropUpper = 0;
                cropBottom = cropHeight;
            }
            else if (aViewCenterY >= 1)
            {
                cropUpper = cropHeight;
                cropBottom = 0;
            }
            else
            {
                cropUpper = (int)Math.Round(aViewCenterY * cropHeight);
                cropBottom = cropHeight - cropUpper;
            }
        }

        //aCroppedWidth is cropLeft + cropRIght
        //aCroppedHeight is cropUpper + cropBottom
        private void ShowImageFromBuffer(Native.ExclusiveNativeBuffer aLiveBuffer,
                                         Native.ExclusiveNativeBuffer aDefectBuffer,
                                         ShowDefectType aShowDefect,
                                         int aRegistrationX, int aRegistrationY, int aLeft, int aRight, int aTop,
                                         int aDefectTop, int aHeight,
                                         PixelFormat aPixelFormat, int aCroppedLeft, int aCroppedWidth,
                                         int aCroppedTop, int aCroppedHeight
        )
        {
            // ResizeImage becomes true when the strobe bitmap is created or rearranged; either way
            // the layout must be recomputed before the new frame is shown.
            bool ResizeImage = false;
        	var widthOfImageToShow = aRight - aLeft;
        	// Total width crop minus left crop equals the crop on the right side.
        	var rightCropSide = aCroppedWidth - aCroppedLeft;

        	if (StrobeImageWritableBitmap == null)
            {
                StrobeImageWritableBitmap = new nqDynamicWriteableBitmap(
                    widthOfImageToShow - aCroppedWidth, aHeight - aCroppedHeight,
                    DPI_X, DPI_Y,
                    aPixelFormat, null);
                ResizeImage = true;
            }
            else
            {
                ResizeImage = StrobeImageWritableBitmap.ReArrangeWithTolerance(
                        widthOfImageToShow - aCroppedWidth,
                        aHeight - aCroppedHeight,
                        DPI_X, DPI_Y, aPixelFormat, null, 0.9);
            }

            if (ResizeImage)
                LayoutImageComponents(true);

            aLiveBuffer.Lock();

            // Source columns are shifted by aRegistrationX. Example: aLeft 100, aRight 2100, regX
            // 5, cropLeft 500 and cropWidth 1000 give columns 605 to 1605, which is 1000 wide and
            // matches the bitmap.
            aLiveBuffer.WritePixels4Bpp(ref StrobeImageWritableBitmap,
                                                aRegistrationY,
                                                aLeft + aRegistrationX + aCroppedLeft,
                                                aRight + aRegistrationX - rightCropSide,
                                                aTop + aCroppedTop,
                                                aLiveBuffer.Width,
                                                aHeight - aCroppedHeight);

            aLiveBuffer.Unlock();

            // The overlay is rewritten only for a new defect; in afterglow the buffer has already
            // been nulled, so the previous overlay stays.
            if (aDefectBuffer != null && aShowDefect == ShowDefectType.sdtNew)
            {
                bool ResizeDefect = false;

                if (StrobeDefectImageWriteableBitmap == null)
                {
                    // Built from the strobe bitmap so the Indexed8 overlay has the same size and
                    // lines up pixel for pixel.
                    StrobeDefectImageWriteableBitmap = new nqDynamicWriteableBitmap(
                        StrobeImageWritableBitmap, PixelFormats.Indexed8, defectOverlayBitmapBitmapPalette);
                    ResizeDefect = true;
                }
                else
                {
                    ResizeDefect = StrobeDefectImageWriteableBitmap.ReArrangeToSize(
                            StrobeImageWritableBitmap, PixelFormats.Indexed8, defectOverlayBitmapBitmapPalette);
                }

                if (ResizeDefect)
                    LayoutImageComponents(true);

                aDefectBuffer.Lock();

                // The defect copy uses the same crop window but starts at aDefectTop, and its
                // columns are not shifted by registration.
                aDefectBuffer.WritePixels1Bpp(ref StrobeDefectImageWriteableBitmap,
                                                    0,
                                                    aLeft + aCroppedLeft,
                                                    aRight - rightCropSide,
                                                    aDefectTop + aCroppedTop,
                                                    aDefectBuffer.Width,
                                                    aHeight - aCroppedHeight);

                aDefectBuffer.Unlock();
            }

            // A change in used height, for example a shorter repeat, triggers a relayout even when
            // no bitmap was reallocated, and the overlay gets the same height.
            if (StrobeImageWritableBitmap.UsedPixelHeight != (aHeight - aCroppedHeight))
            {
                StrobeImageWritableBitmap.UsedPixelHeight = (aHeight - aCroppedHeight);

                if (StrobeDefectImageWriteableBitmap != null)
                {
                    StrobeDefectImageWriteableBitmap.UsedPixelHeight = (aHeight - aCroppedHeight);
                }

                LayoutImageComponents(true);
            }

            StrobeImage.Source = StrobeImageWritableBitmap.Source;

            // sdtLast has no case here, so during an afterglow the overlay keeps its current
            // visibility and blinking state.
            switch (aShowDefect)
            {
                case ShowDefectType.sdtNew:
                    // Stopping before starting restarts the blink cycle with the overlay visible
                    // from this moment.
                    defectImageBlinkingDispatcherTimer.Stop();
                    StrobeDefectImage.Source = StrobeDefectImageWriteableBitmap.Source;
                    StrobeDefectImage.Visibility = Visibility.Visible;
                    defectImageBlinkingDispatcherTimerLastToggleTime = DateTime.UtcNow;
                    defectImageBlinkingDispatcherTimer.Start();
                    break;
                case ShowDefectType.sdtHide:
                    defectImageBlinkingDispatcherTimer.Stop();
                    StrobeDefectImage.Visibility = Visibility.Hidden;
                    break;
            }
        }

        /// <summary>
        /// Toggles only once the current phase has lasted long enough. Example: with an on time of
        /// 500 ms and an off time of 250 ms, the overlay shows for just over 500 ms and hides for
        /// just over 250 ms, each rounded up to the next tick.
        /// </summary>
        private void defectImageBlinkingDispatcherTimer_Tick(object sender, EventArgs e)
        {
            DateTime currentTime = DateTime.UtcNow;
            double deltaTime = (currentTime - defectImageBlinkingDispatcherTimerLastToggleTime).TotalMilliseconds;

            if (StrobeDefectImage.Visibility == Visibility.Visible)
            {
                if (deltaTime > GD.Settings.DefectBlinkingOnTime)
                {
                    StrobeDefectImage.Visibility = Visibility.Hidden;
                    defectImageBlinkingDispatcherTimerLastToggleTime = currentTime;
                }
            }
            else
            {
                if (deltaTime > GD.Settings.DefectBlinkingOffTime)
                {
                    StrobeDefectImage.Visibility = Visibility.Visible;
                    defectImageBlinkingDispatcherTimerLastToggleTime = currentTime;
                }
            }
        }

        /// <summary>
        /// The width of MainGrid and the height of its first row become the screen area used by all
        /// cropping and layout, whichever canvas is currently visible.
        /// </summary>
        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // set the live screen size irrespectvely of its visibility
            GD.Production.MaxLiveImageScreenWidth = MainGrid.ActualWidth;
            GD.Production.MaxLiveImageScreenHeight = MainGrid.RowDefinitions[0].ActualHeight;

            // In Current Version, Background is always the logo
            ArrangeBackgroundImage(e.NewSize);

            LayoutImageComponents(false);
        }

        /// <summary>
        /// Tiles the logo at its own size: the viewport is given relative to the window, so a logo
        /// 200 wide in a window 1000 wide gives 0.2, or five tiles across.
        /// </summary>
        private void ArrangeBackgroundImage(Size newSize)
        {
            // In Current Version, Background is always the logo
            var viewBox = new VisualBrush(new Image { Source = logo });
            viewBox.TileMode = TileMode.Tile;
            viewBox.Viewport = new Rect(0, 0, logo.Width / newSize.Width, logo.Height / newSize.Height);

            Background = viewBox;
        }

        /// <summary>
        /// Unsubscribes so production layout changes no longer call into the closed window.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            GD.Production.LiveViewLayoutChanged -= LayoutImageComponents;
        }

        /// <summary>
        /// Bookmark settings are applied again on every activation, and afterwards the bar
        /// background is forced to white whatever those settings chose.
        /// </summary>
        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            SetBookmarksVisibility(GD.SystemSettings.RollmapConfiguration.ShowBookmarksOnLiveViewScreen, GD.SystemSettings.RollmapConfiguration.HideWebDisplacementIndicator);

            // make background white to see left/right link bars
            ((Border)Rectangle_WebMovementBackground).Background = Brushes.White;
        }
    }
}
