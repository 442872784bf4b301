/*
 * Runs the image drawing contexts on a PictureBox that is never shown on screen. Mouse and paint
 * events are raised by calling the control's protected On... methods through reflection, and
 * painting goes into a bitmap. The geometry checks rest on fixed scales: the tool setup maps
 * screen to image at 1:2. The traversing-camera setup fits a 200x600 strip into 100x150 at a scale
 * of 4, offset 25 pixels to the right. Colour checks allow a tolerance per channel, so edge
 * smoothing in the outlines does not break them.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using ImageUI;
using ImageUI.Shapes;
using TubeContracts.Configuration;
using Xunit;
using Rect = System.Drawing.Rectangle;

namespace Tests
{
    // ImageUI drawing contexts on a real PictureBox, driven through the PictureBox's own mouse and paint events.
    public class ImageUITests
    {
        /// <summary>
        /// Calls, for example, Control.OnMouseDown directly, so the handlers the drawing context
        /// attached run without a message loop.
        /// </summary>
        private static void Raise(Control c, string evt, object args)
        {
            typeof(Control).GetMethod("On" + evt, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new[] { args });
        }

        private static void Mouse(Control c, string evt, Point p, int clicks = 1)
        {
            Raise(c, evt, new MouseEventArgs(MouseButtons.Left, clicks, p.X, p.Y, 0));
        }

        /// <summary>
        /// Raises down, click and up at the same point, in the order a real click produces them.
        /// </summary>
        private static void Click(Control c, Point p)
        {
            Mouse(c, "MouseDown", p);
            Mouse(c, "MouseClick", p);
            Mouse(c, "MouseUp", p);
        }

        /// <summary>
        /// Adds one MouseMove at the midpoint before the end point, so handlers that react to
        /// intermediate moves see at least two moves.
        /// </summary>
        private static void Drag(Control c, Point from, Point to)
        {
            Mouse(c, "MouseDown", from);
            Mouse(c, "MouseMove", new Point((from.X + to.X) / 2, (from.Y + to.Y) / 2));
            Mouse(c, "MouseMove", to);
            Mouse(c, "MouseUp", to);
        }

        /// <summary>
        /// Raises Paint with a Graphics drawing into a bitmap the size of the box, so the test can
        /// read pixels back.
        /// </summary>
        private static Bitmap Paint(PictureBox pb)
        {
            var bmp = new Bitmap(pb.Width, pb.Height);
            using (var g = Graphics.FromImage(bmp))
                Raise(pb, "Paint", new PaintEventArgs(g, pb.ClientRectangle));
            return bmp;
        }

        private static bool IsColor(Color c, int r, int g, int b)
        {
            // Each channel may differ by less than 40 from the expected value.
            return Math.Abs(c.R - r) < 40 && Math.Abs(c.G - g) < 40 && Math.Abs(c.B - b) < 40;
        }

        // 400x200 image in a 200x100 box: screen = image / 2
        private static DrawingContextImageProcessingTool NewTool(out PictureBox pb)
        {
            pb = new PictureBox { Size = new Size(200, 100) };
            return new DrawingContextImageProcessingTool(pb) { Image = new Bitmap(400, 200) };
        }

        [Fact]
        public void RectangleSelectionTool_DrawMoveResizeClear_AndFixedRectanglesStayDrawn()
        {
            PictureBox pb;
            var tool = NewTool(out pb);
            int changes = 0;
            tool.OnSelectedAreaChanged = () => changes++;
            // With nothing drawn yet, the selection is the whole image.
            Assert.Equal(new Rect(0, 0, 400, 200), tool.GetSelectedArea());

            Drag(pb, new Point(10, 10), new Point(60, 40));
            // The screen drag from (10,10) to (60,40) is 50x30, which doubled gives the image
            // rectangle (20,20,100,60).
            Assert.Equal(new Rect(20, 20, 100, 60), tool.GetSelectedArea());
            Assert.True(changes > 0);

            Drag(pb, new Point(30, 20), new Point(40, 30)); // inside: moves
            // A drag of (10,10) on screen inside the rectangle moves it by (20,20) in the image.
            Assert.Equal(new Rect(40, 40, 100, 60), tool.GetSelectedArea());

            changes = 0;
            Drag(pb, new Point(70, 50), new Point(90, 60)); // bottom-right grip: resizes
            // Screen (70,50) is image (140,100), the bottom-right corner. Dragging it by (20,10)
            // grows the size to 140x80, and the midpoint move already reports a change.
            Assert.Equal(new Rect(40, 40, 140, 80), tool.GetSelectedArea());
            Assert.True(changes >= 2);

            Drag(pb, new Point(20, 20), new Point(10, 10)); // top-left grip dragged on: still top-left
            // Screen (20,20) is image (40,40), the top-left corner. Moving it to image (20,20)
            // keeps the bottom-right at (180,120), so the size becomes 160x100.
            Assert.Equal(new Rect(20, 20, 160, 100), tool.GetSelectedArea());

            tool.CreateNewRectangle(new Rect(300, 100, 60, 60));
            var painted = Paint(pb);
            // Screen (150,65) is image (300,130), on the left edge of the added rectangle. Screen
            // (10,30) is image (20,60), on the left edge of the selection.
            Assert.True(IsColor(painted.GetPixel(150, 65), 255, 0, 0));  // red overlay outline
            Assert.True(IsColor(painted.GetPixel(10, 30), 0, 255, 255)); // cyan selection outline

            // A double click resets the selection to the whole image, but the added rectangle is
            // still painted.
            Mouse(pb, "MouseDoubleClick", new Point(50, 30), 2);
            Assert.Equal(new Rect(0, 0, 400, 200), tool.GetSelectedArea());
            Assert.True(IsColor(Paint(pb).GetPixel(150, 65), 255, 0, 0));
        }

        [Fact]
        public void RectangleSelectionTool_TinyDragKeepsArea_NewImageSizeClipsOrClears()
        {
            PictureBox pb;
            var tool = NewTool(out pb);
            Drag(pb, new Point(100, 50), new Point(190, 90));
            Drag(pb, new Point(20, 20), new Point(20, 20)); // a click outside makes no valid area
            // The first drag selects image (200,100) to (380,180). The zero-length drag outside it
            // makes no valid area, so the previous selection stays.
            Assert.Equal(new Rect(200, 100, 180, 80), tool.GetSelectedArea());

            tool.Image = new Bitmap(300, 150);
            // A smaller image clips the selection to its bounds, giving 100x50.
            Assert.Equal(new Rect(200, 100, 100, 50), tool.GetSelectedArea());
            tool.Image = new Bitmap(205, 150);
            // Clipping to a 205-pixel width would leave a strip 5 pixels wide. The test expects
            // the selection to fall back to the whole new image instead.
            Assert.Equal(new Rect(0, 0, 205, 150), tool.GetSelectedArea());
        }

        [Fact]
        public void ImageSelectorIcon_ClickHandsBitmapToOnClicked_AndDrawsFrame()
        {
            var pb = new PictureBox { Size = new Size(64, 48) };
            // The icon context is looked up by name and created through reflection. Its OnClicked
            // and IsSelected members are reached the same way.
            var type = typeof(DrawingContext).Assembly.GetType("ImageUI.DrawingContextImageSelectorIcon");
            var icon = (DrawingContext)Activator.CreateInstance(type, pb);
            var bitmap = new Bitmap(32, 24);
            icon.Image = bitmap;
            Bitmap clicked = null;
            type.GetProperty("OnClicked").SetValue(icon, (Action<Bitmap>)(b => clicked = b));
            // Before the click no cyan frame is drawn at the left edge. The click passes the exact
            // bitmap instance to OnClicked, marks the icon selected, and then the frame is drawn.
            Assert.False(IsColor(Paint(pb).GetPixel(1, 20), 0, 255, 255));

            Click(pb, new Point(30, 20));
            Assert.Same(bitmap, clicked);
            Assert.True((bool)type.GetProperty("IsSelected").GetValue(icon));
            Assert.True(IsColor(Paint(pb).GetPixel(1, 20), 0, 255, 255));
        }

        [Fact]
        public void PointBasedShape_ClicksAddPoints()
        {
            PictureBox pb;
            var tool = NewTool(out pb);
            tool.CurrentShapeCreationState = ShapeCreationState.Polygon;
            Click(pb, new Point(10, 10));
            Click(pb, new Point(90, 10));
            // Two points are not yet a valid polygon, but a third makes it one. The screen points
            // are doubled into image space, and their bounding box is (20,20,160,100).
            Assert.False(tool.CreationShape.IsValid);
            Click(pb, new Point(50, 60));
            var polygon = Assert.IsType<Polygon>(tool.CreationShape);
            Assert.Equal(new[] { new Point(20, 20), new Point(180, 20), new Point(100, 120) }, polygon.Points);
            Assert.True(polygon.IsValid);
            Assert.Equal(new Rect(20, 20, 160, 100), polygon.BoundingBox);
        }

        [Fact]
        public void DefaultHandler_SelectsMovesAllShapesAndUnselects()
        {
            PictureBox pb;
            var tool = NewTool(out pb);
            tool.CurrentShapeCreationState = ShapeCreationState.Off;
            var a = tool.CreateNewRectangle(new Rect(20, 20, 60, 40));
            var b = tool.CreateNewRectangle(new Rect(200, 100, 40, 40));

            // Both drags start on the top edge of a, at image (50,40). The first drag only selects
            // a and does not move it, so its box is unchanged.
            Drag(pb, new Point(25, 20), new Point(35, 25)); // not selected yet: only selects
            Assert.True(a.IsSelected);
            Assert.Equal(new Rect(20, 20, 60, 40), a.BoundingBox);

            Drag(pb, new Point(25, 20), new Point(35, 25));
            // Once a is selected, a drag of (10,5) on screen moves only a, by (20,10) in the
            // image.
            Assert.Equal(new Rect(40, 30, 60, 40), a.BoundingBox);
            Assert.Equal(new Rect(200, 100, 40, 40), b.BoundingBox);

            tool.MoveAllShapes = true;
            // With MoveAllShapes set, the drag of (-5,5) on screen moves both shapes by (-10,10)
            // in the image.
            Drag(pb, new Point(35, 25), new Point(30, 30));
            Assert.Equal(new Rect(30, 40, 60, 40), a.BoundingBox);
            Assert.Equal(new Rect(190, 110, 40, 40), b.BoundingBox);

            // A click on empty image area clears the selection.
            Click(pb, new Point(180, 10));
            Assert.False(a.IsSelected);
            Assert.Null(tool.GetSelectedShape());
        }

        /// <summary>
        /// Fixed camera values for the traversing control: three repeats of 200 lines, an 80x40
        /// detail image with its registration area at columns 10 to 30, and a processing-area alpha
        /// of 128.
        /// </summary>
        private class Configuration : ITraversingCameraConfiguration
        {
            public Rect TraversingCameraRegistrationArea { get { return new Rect(10, 0, 20, 40); } }
            public int StripeCameraRepeatHeightRounded { get { return 200; } }
            public Size TraversingCameraImageSize { get { return new Size(80, 40); } }
            public bool SwapXPosition { get; set; }
            public bool SwapYPosition { get; set; }
            public int NumberOfRepeats { get { return 3; } }
            public byte ProcessingAreaAlpha { get { return 128; } }
        }

        // 200x600 strip (three repeats of 200 lines) in a 100x150 box
        private static DrawingContextFormsTraversingCameraControl NewTraversingControl(out PictureBox pb, Configuration configuration = null)
        {
            pb = new PictureBox { Size = new Size(100, 150) };
            // The detail box starts at image (100,100,40,20), so its centre is (120,110).
            var control = new DrawingContextFormsTraversingCameraControl(pb, configuration ?? new Configuration(), new Rect(100, 100, 40, 20));
            control.SetNewEmptyImage(new Size(200, 600));
            return control;
        }

        [Fact]
        public void TraversingCameraControl_DraggingDetailBoxReportsShift_ClickIsHit()
        {
            PictureBox pb;
            var control = NewTraversingControl(out pb);
            DetailViewPositionChangedArguments args = null;
            int hits = 0;
            control.OnDetailViewPositionChangedAction = a => args = a;
            control.DetailHitTest += () => hits++;

            // A move of (5,10) on screen is (20,40) in the image at the initial scale of 4. The
            // detail box centre therefore moves from (120,110) to (140,150).
            var center = control.ZoomProvider.ImageToScreen(new Point(120, 110));
            Mouse(pb, "MouseDown", center);
            Mouse(pb, "MouseMove", new Point(center.X + 5, center.Y + 10));
            // During the drag the control blocks outside updates of the detail position. Only
            // MouseUp reports the shift and allows updates again.
            Assert.False(control.AllowUpdateDetailPosition);
            Mouse(pb, "MouseUp", new Point(center.X + 5, center.Y + 10));

            Assert.True(control.AllowUpdateDetailPosition);
            Assert.Equal(new Point(120, 110), args.CenterBeforeShift);
            Assert.Equal(new Point(20, 40), args.Shift);
            Assert.Equal(new Rect(100, 100, 40, 20), args.BoundingBoxBeforeShift);
            Assert.Equal(new Point(140, 150), control.DetailViewBoxCenter);
            // A drag is not a hit, while a click on the box centre counts one hit and reports no
            // shift.
            Assert.Equal(0, hits);

            args = null;
            Click(pb, control.ZoomProvider.ImageToScreen(control.DetailViewBoxCenter));
            Assert.Equal(1, hits);
            Assert.Null(args);
        }

        [Fact]
        public void TraversingCameraControl_ZoomAndBestFitChangeVisibleArea()
        {
            PictureBox pb;
            var control = NewTraversingControl(out pb);
            ButtonsActiveState states = null;
            control.OnButtonStateChangedAction = s => states = s;
            Func<Point> visibleCenter = () => control.ZoomProvider.ScreenToImageConversion(new Point(50, 75), false, false);
            // The whole 200x600 strip fits at scale 4, so the box centre (50,75) is image
            // (100,300). That point lies in the middle repeat, index 2.
            Assert.Equal(new Point(100, 300), visibleCenter());
            Assert.Equal(2, control.CurrentVisibleRepeatIndex);

            control.Zoom(true); // already all of it
            Assert.False(states.CanZoomOut);

            // After zooming in, the centre stays at (100,300). Screen (0,0) maps to (0,150), which
            // gives scale 2: 100 - 50 * 2 = 0 and 300 - 75 * 2 = 150.
            control.Zoom(false);
            Assert.True(states.CanZoomOut);
            Assert.Equal(new Point(100, 300), visibleCenter());
            Assert.Equal(new Point(0, 150), control.ZoomProvider.ScreenToImageConversion(new Point(0, 0), false, false));

            control.Zoom();
            Assert.False(states.CanZoomOut);
            // Zoom() with no argument returns to the whole strip, with the image's left edge at
            // screen x 25.
            Assert.Equal(new Point(0, 0), control.ZoomProvider.ScreenToImageConversion(new Point(25, 0), false, false));

            control.BestFitNextRepeat();
            Assert.Equal(3, control.CurrentVisibleRepeatIndex);
            Assert.Equal(new Point(0, 300), control.ZoomProvider.ScreenToImageConversion(new Point(0, 0), false, false));
            Assert.True(states.CanZoomOut);
            control.BestFitNextRepeat();
            Assert.Equal(3, control.CurrentVisibleRepeatIndex);
            control.BestFitPreviousRepeat();
            control.BestFitPreviousRepeat();
            Assert.Equal(1, control.CurrentVisibleRepeatIndex);
            Assert.Equal(new Point(0, 0), control.ZoomProvider.ScreenToImageConversion(new Point(0, 0), false, false));

            // zoomed in, a drag beside the detail box moves the image and leaves the detail box
            Drag(pb, new Point(10, 140), new Point(10, 100));
            // A drag of 40 pixels up on screen scrolls the view by 80 image lines at scale 2.
            Assert.Equal(new Point(0, 80), control.ZoomProvider.ScreenToImageConversion(new Point(0, 0), false, false));
            Assert.Equal(new Point(120, 110), control.DetailViewBoxCenter);
        }

        [Fact]
        public void TraversingCameraControl_ImageMirroredAsConfigured_RegistrationAreaDrawnInDetailBox()
        {
            PictureBox pb;
            var control = NewTraversingControl(out pb, new Configuration { SwapXPosition = true });
            var strip = new Bitmap(200, 600);
            strip.SetPixel(0, 0, Color.Blue);
            control.SetImageConsideringOrientation(strip);
            // With SwapXPosition set, the pixel written at x 0 shows up at x 199, mirrored across
            // the 200-pixel width.
            Assert.Equal(Color.Blue.ToArgb(), control.Image.GetPixel(199, 0).ToArgb());

            var detail = new Bitmap(80, 40);
            using (var g = Graphics.FromImage(detail))
                g.Clear(Color.White);
            control.UpdateDetailImage(detail);
            control.MoveDetailView(new Rect(0, 0, 160, 80));
            var painted = Paint(pb);
            // registration area: columns 10..30 of 80 (image x 20..60, screen 30..40), filled red at half alpha over white
            Assert.True(IsColor(painted.GetPixel(35, 10), 255, 128, 128));
            Assert.True(IsColor(painted.GetPixel(50, 10), 255, 255, 255));
        }
    }
}
