/*
 * Rubber-band selection overlay: a canvas hosting a SelectionRectangle, driven by mouse and key
 * calls forwarded from its owner element. A left press records the start point and, when drag zoom
 * is enabled, shows the canvas and captures the mouse. Moving more than DragThreshold away starts
 * the drag, and later moves resize the rectangle, optionally stretched to the full visible width
 * or height. Releasing inside the parent's visible area reports the rectangle, the parent size and
 * the left Shift state through RegionSelected, while releasing outside cancels the gesture. The
 * rectangle shows a plus or minus badge according to left Shift.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace TubeWpfControls
{
    ///<summary>
    /// Canvas that lets user to select rubber band area with a mouse.
    ///</summary>
    internal class nqWPFSelectionCanvas : Canvas
    {
        /// <summary>
        /// Distance the pointer must move from the press point before a drag begins, so a plain
        /// click opens no selection. For example, a move of (3, 4) has length 5 and does not start
        /// one, while (4, 4) at about 5.66 does.
        /// </summary>
        private static readonly double DragThreshold = 5;

        /// <summary>
        /// Raised only when a drag ends inside the parent's visible area.
        /// </summary>
        public event SelectionEventHandler RegionSelected;

        /// <summary>
        /// Supplies the bounds and scroll position used for clipping and the size passed to
        /// RegionSelected, so it must be non-null.
        /// </summary>
        private FrameworkElement mParent;
        public FrameworkElement GetParent() { return mParent; }

        /// <summary>
        /// Starts collapsed. It is made visible on a press while drag zoom is enabled and is
        /// resized on each drag move.
        /// </summary>
        protected internal SelectionRectangle dragSelectionBorder = new SelectionRectangle { BorderBrush = Brushes.Blue, BorderThickness = new Thickness(1.0), Background = Brushes.LightBlue, CornerRadius = new CornerRadius(1), Opacity = 0.5, Visibility = Visibility.Collapsed };

        StreamGeometry streamGeometry = new StreamGeometry { };
        private bool isDraggingZoomEnabled;
        /// <summary>
        /// Press and drag are tracked separately: a press only becomes a drag once the pointer
        /// passes DragThreshold.
        /// </summary>
        private bool isLeftMouseButtonDownOnWindow, isDraggingSelectionRect;
        private Point origMouseDownPoint;

        public nqWPFSelectionCanvas(FrameworkElement parent)
        {
            Children.Add(dragSelectionBorder);
            mParent = parent;
        }

        /// <summary>
        /// Shows minus as soon as left Shift goes down, without waiting for a mouse move, and
        /// repaints. Auto-repeat key events are ignored. The next rectangle update recomputes the
        /// symbol from the live Shift state.
        /// </summary>
        protected internal void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.IsDown && e.Key == Key.LeftShift && !e.IsRepeat)
            {
                dragSelectionBorder.Symbol = SelectionSymbol.minus;
                dragSelectionBorder.InvalidateVisual();
            }
        }

        /// <summary>
        /// Only one fill mode takes effect: FillWidth wins when both are set.
        /// </summary>
        public bool FillWidth { get; set; }
        public bool FillHeight { get; set; }

        public bool IsDraggingZoomEnabled { get { return isDraggingZoomEnabled; } set { isDraggingZoomEnabled = value; } }
        /// <summary>
        /// True only while a drag is active and drag zoom is enabled, so turning zoom off mid-drag
        /// stops both resizing and reporting.
        /// </summary>
        public bool IsDraggingSelectionRect { get { return isDraggingSelectionRect && isDraggingZoomEnabled; } }

        //get parent rectangle when this selection canvas is inside ScrollViewer
        private Rect getParentRect(nqWPFSelectionCanvas from)
        {
            // When the parent sits directly in a ScrollViewer, the visible area is the viewport
            // shifted by the scroll offsets. For example, offsets (200, 0) with a 400 by 300
            // viewport give Rect(200, 0, 400, 300). Otherwise the area is the parent's full
            // rendered size.
            FrameworkElement p = from.GetParent();
            if (p.Parent is ScrollViewer)
            {
                var sv = p.Parent as ScrollViewer;
                //return rectangle with visible part starting in left top border
                if (sv != null) return new Rect(
                    sv.HorizontalOffset,
                    sv.VerticalOffset,
                    sv.ViewportWidth,
                    sv.ViewportHeight);
            }
            return new Rect(0, 0, p.ActualWidth, p.ActualHeight);
        }

        /// <summary>
        /// Only a left press does anything. It is marked handled even when drag zoom is off,
        /// although nothing is shown in that case.
        /// </summary>
        public void MouseDown(MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                isLeftMouseButtonDownOnWindow = true;
                origMouseDownPoint = e.GetPosition(this);
                if (isDraggingZoomEnabled)
                {
                    Visibility = Visibility.Visible;
                    dragSelectionBorder.Visibility = Visibility.Visible;

                    // Capture routes mouse input to this canvas until it is released in MouseUp.
                    CaptureMouse();
                }
                e.Handled = true;
            }
        }

        public void MouseUp(MouseButtonEventArgs e)
        {
            var posNow = e.GetPosition(this);
            // Runs for any button release, but acts only once the left button is up.
            if (e.LeftButton == MouseButtonState.Released)
            {
                //cancel on mouse up outside of parent window
                Rect r = getParentRect(this);
                // Outside the visible area the whole gesture is cancelled: state is reset, the
                // rectangle is zero-sized and RegionSelected is not raised.
                bool isLeftMouseButtonOnWindow = r.Contains(posNow);
                if (!isLeftMouseButtonOnWindow)
                {
                    isDraggingSelectionRect = false;
                    isLeftMouseButtonDownOnWindow = false;
                    ReleaseMouseCapture();
                    Visibility = Visibility.Collapsed;
                    dragSelectionBorder.Width = dragSelectionBorder.Height = 0;
                    e.Handled = true;
                    return;
                }

                // Needs both a drag past the threshold and drag zoom enabled. A click without
                // movement goes straight to releasing capture below.
                if (IsDraggingSelectionRect)
                {
                    //
                    // Dragging finished, apply the appropriate zoom
                    //
                    isDraggingSelectionRect = false;
                    ApplyDragSelectionRect();
                    
                    Visibility = Visibility.Collapsed;
                    dragSelectionBorder.Visibility = Visibility.Hidden;

                    // return back to normal
                    double left = Canvas.GetLeft(dragSelectionBorder);
                    double top = Canvas.GetTop(dragSelectionBorder);
                    double width = dragSelectionBorder.Width;
                    double height = dragSelectionBorder.Height;

                    // The size is zeroed only after this call, so the event carries the dragged
                    // rectangle in canvas coordinates. The Shift flag is read at release time.
                    if(RegionSelected != null) RegionSelected(new SelectionEventArgs(left, top, width, height, mParent.ActualWidth, mParent.ActualHeight, Keyboard.IsKeyDown(Key.LeftShift)));

                    e.Handled = true;
                }
                // Also runs after a finished drag, so every completed press releases capture and
                // leaves a zero-sized rectangle for the next gesture.
                if (isLeftMouseButtonDownOnWindow)
                {
                    isLeftMouseButtonDownOnWindow = false;
                    ReleaseMouseCapture();
                    // Release the mouse capture and stop tracking it.
                    dragSelectionBorder.Width = dragSelectionBorder.Height = 0;

                    e.Handled = true;
                }
            }
        }

        public void MouseMove(MouseEventArgs e)
        {
            if (IsDraggingSelectionRect)
            {
                // Update the position of the visual feedback rect.
                Point ptNow = e.GetPosition(this);
                //cancel on mouse move outside of parent window
                Rect r = getParentRect(this);
                bool isLeftMouseButtonOnWindow = r.Contains(ptNow);
                // Leaving the visible area hides the rectangle by zeroing its size but keeps the
                // drag alive. Moving back in redraws it from the original press point.
                if (!isLeftMouseButtonOnWindow)
                {
                    dragSelectionBorder.Width = dragSelectionBorder.Height = 0;
                    e.Handled = true;
                    return;
                }


                // Shift is sampled on every move, so pressing or releasing it mid-drag switches
                // between plus and minus.
                UpdateDragSelectionRect(origMouseDownPoint, ptNow, Keyboard.IsKeyDown(Key.LeftShift));
                e.Handled = true;
            }
            else if (isLeftMouseButtonDownOnWindow)
            {
                // When the mouse has been dragged more than a predefined threshold away
                // from its original click position, we (re)start the rubber band drag.
                Point ptNow = e.GetPosition(this);
                // Subtracting the points gives a vector whose Length is the straight-line distance
                // from the press point.
                if (Math.Abs((ptNow-origMouseDownPoint).Length) > DragThreshold)
                {
                    isDraggingSelectionRect = true;

                    // Make the drag selection rect visible.
                    InitDragSelectionRect(origMouseDownPoint, ptNow, Keyboard.IsKeyDown(Key.LeftShift));
                }

                e.Handled = true;
            }
        }


        /// <summary>
        /// Same as an update, but also makes the canvas visible again after an earlier gesture
        /// collapsed it.
        /// </summary>
        private void InitDragSelectionRect(Point pt1, Point pt2, bool inverseZoom)
        {
            UpdateDragSelectionRect(pt1, pt2, inverseZoom);

            Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Normalises the two corners so width and height are never negative. For example, a press
        /// at (100, 50) and a current point of (40, 80) give x 40, y 50, width 60 and height 30.
        /// </summary>
        private void UpdateDragSelectionRect(Point pt1, Point pt2, bool inverseZoom)
        {
            double x, y, width, height;

            //
            // Determine x,y,width and height of the rect inverting the points if necessary.
            // 

            if (pt2.X < pt1.X)
            {
                x = pt2.X;
                width = pt1.X - pt2.X;
            }
            else
            {
                x = pt1.X;
                width = pt2.X - pt1.X;
            }

            if (pt2.Y < pt1.Y)
            {
                y = pt2.Y;
                height = pt1.Y - pt2.Y;
            }
            else
            {
                y = pt1.Y;
                height = pt2.Y - pt1.Y;
            }
            if (!inverseZoom)
            {
                dragSelectionBorder.Symbol = SelectionSymbol.plus;
            }
            else
            {
                dragSelectionBorder.Symbol = SelectionSymbol.minus;
            }
            // With neither fill mode set, the rectangle spans exactly the two corners.
            if (!FillWidth && !FillHeight)
            {
                //
                // Update the coordinates of the rectangle that is being displayed.
                // 
                Canvas.SetLeft(dragSelectionBorder, x);
                Canvas.SetTop(dragSelectionBorder, y);
                dragSelectionBorder.Width = width;
                dragSelectionBorder.Height = height;
            }
            else if (FillWidth)
            {
                // Keeps the vertical span of the drag but stretches across the visible width,
                // starting from canvas x 0.
                Rect r = getParentRect(this);
                Canvas.SetLeft(dragSelectionBorder, 0);
                Canvas.SetTop(dragSelectionBorder, y);
                dragSelectionBorder.Width = r.Width;
                dragSelectionBorder.Height = height;
            }
            else if (FillHeight)
            {
                // Keeps the horizontal span of the drag and reaches from top 0 down to one unit
                // short of the visible height.
                Rect r = getParentRect(this);
                Canvas.SetLeft(dragSelectionBorder, x);
                Canvas.SetTop(dragSelectionBorder, 0);
                             
                Width = width;
                Height = height;

                dragSelectionBorder.Width = width;
                dragSelectionBorder.Height = r.Height - 1;
            }
        }

        private void ApplyDragSelectionRect()
        {
            

            Visibility = Visibility.Collapsed;

            //
            // Retrieve the rectangle's bounds.
            // 
            double zoomBoxX = Canvas.GetLeft(dragSelectionBorder);
            double zoomBoxY = Canvas.GetTop(dragSelectionBorder);
            double zoomBoxWidth = dragSelectionBorder.Width;
            double zoomBoxHeight = dragSelectionBorder.Height;
            Rect zoomBox = new Rect(zoomBoxX, zoomBoxY, zoomBoxWidth, zoomBoxHeight);

            zoomBox.Inflate(zoomBoxWidth / 10, zoomBoxHeight / 10);
        }
    }

    /// <summary>
    /// Semi-transparent bordered box that can draw a small zoom badge at its centre.
    /// </summary>
    internal sealed class SelectionRectangle : System.Windows.Controls.Border
    {
        /// <summary>
        /// Half the length of each badge stroke. The ring radius is this value plus 2, so 7 by
        /// default.
        /// </summary>
        private double halfSymbolSize = 5;
        private Pen symbolPen;
        public SelectionSymbol Symbol { get; set; }

        public SelectionRectangle()
        {
            Color c = new Color();
            // Red at alpha 128 of 255, so the badge is half transparent.
            c.A = 128; c.R = 255; c.B = c.G = 0;
            symbolPen = new Pen(new SolidColorBrush(c), 1.5);
            symbolPen.Freeze();
        }



        /// <summary>
        /// Draws over the border's own rendering: a horizontal stroke for both symbols, a vertical
        /// stroke only for plus, and a ring around them. Everything is centred on the Width and
        /// Height properties, e.g. at (30, 15) for a 60 by 30 box, with the horizontal stroke
        /// running from x 25 to 35.
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);

            //we may want to draw something special to emphasize that we are selection mode (not panning)
            if (Symbol == SelectionSymbol.minus || Symbol == SelectionSymbol.plus)
            {
                //draw minus (zoom out)
                dc.DrawLine(symbolPen, new Point(Width / 2 - halfSymbolSize, Height / 2), new Point(Width / 2 + halfSymbolSize, Height / 2));

                if (Symbol == SelectionSymbol.plus)
                {
                    //draw in zoom mode (plus)
                    dc.DrawLine(symbolPen, new Point(Width / 2, Height / 2 - halfSymbolSize), new Point(Width / 2, Height / 2 + halfSymbolSize));
                }
                dc.DrawEllipse(null, symbolPen, new Point(Width / 2, Height / 2), halfSymbolSize + 2, halfSymbolSize + 2);
            }
        }
    }
}
