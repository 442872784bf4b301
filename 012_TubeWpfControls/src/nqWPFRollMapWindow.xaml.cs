/*
 * Hosts the roll-map defect control in a window and forwards most properties, worker control and
 * events to that control, adding freeze, zoom, lane and direction buttons around it.
 * VisualMinimize saves the window's size, style, position and content-row height, collapses the
 * content row and scales the grid down; VisualRestore puts those saved values back.
 * ArrangeOverride pins the window height to the defect control's height plus the chrome, so the
 * height follows the control whenever its PropertyChanged fires. While minimized, or just after a
 * restore, clicks on the map do not raise the selection events. Closing with ReallyClose is
 * deferred until the shared background worker completes.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TubeWpfControls.RollMap;
using System.Windows.Shapes;
using System.Runtime.InteropServices;

namespace TubeWpfControls
{
    /// <summary>
    ///   <para>Interaction logic for nqWPFRollMapWindow.xaml</para>
    /// </summary>
    public partial class nqWPFRollMapWindow : Window, TubeWpfControls.RollMap.IHasSyncBackgroundWorker
    {
        [DllImport("user32.dll")]
        static extern int SetWindowLong(IntPtr hwnd, int index, int value);
        [DllImport("user32.dll")]
        static extern int GetWindowLong(IntPtr hwnd, int index);
        /// <summary>
        /// Win32 style index and flag used in SourceInitialized to strip the system menu, which
        /// also removes the caption buttons.
        /// </summary>
        const int GWL_STYLE = -16;
        const int WS_SYSMENU = 0x00080000;
        const int MAXIMIZE_ICON = 0x10000;
        const int MINIMIZE_ICON = 0x20000;

        /// <summary>
        /// Selection events are raised only while the window is shown at full size, or from
        /// NavigateToLastPosition.
        /// </summary>
        public event DefectSelectionEventHandler SelectDefect;
        public event EventSelectionEventHandler SelectExtraTrack;
        public event ReleaseEventHandler EvtRelease;
        public event FreezeEventHandler FreezeClicked;
        public event Func<bool> NullResetClicked;

        /// <summary>
        /// Guards VisualMinimize and VisualRestore so that repeated calls do nothing.
        /// </summary>
        bool VisualMinimized = false;
        /// <summary>
        /// Read by OnClosing; only ReallyClose takes part in the deferred close of the worker.
        /// </summary>
        public volatile CloseAction CloseAction = CloseAction.DrawIconized;
        /// <summary>
        /// Set by VisualRestore; while it is true, clicks are ignored, and the next mouse-down on
        /// the map only clears it.
        /// </summary>
        bool CurrentlyRestored = false;

        /// <summary>
        /// Values saved by VisualMinimize and put back by VisualRestore.
        /// </summary>
        double mainGridRow2Height = 0;
        double mainGridActualWidth = 0;
        double mainGridActualHeight = 0;
        double windowActualWidth = 0;
        double windowMinWidth = 0;
        double windowMaxWidth = 0;
        double windowWidth = 0;
        double windowActualHeight = 0;
        double windowMinHeight = 0;
        double windowMaxHeight = 0;
        double windowHeight = 0;
        WindowStyle windowStyle;
        double lastLeft = 0;
        double lastTop = 0;

        /// <summary>
        /// Factor applied to the defect control's height in ArrangeOverride while minimized; 1
        /// otherwise.
        /// </summary>
        double VisualScale = 1;

        /// <summary>
        /// Target box for btnOk's minimize, set by the owner; all zero until it is assigned.
        /// </summary>
        public double MinimizedWindowIconWidth = 0;
        public double MinimizedWindowIconHeight = 0;
        public double MinimizedWPFRollMapWindowIconLeft = 0;
        public double MinimizedWindowIconTop = 0;

        /// <summary>
        /// Counts zoom steps taken while not frozen; zoom-out stops at 0, so from the start value 3
        /// the unfrozen map can zoom out three times.
        /// </summary>
        private int zoomLevel = 3;
        private bool isActivated = true;

        #region IHasSyncBackgroundWorker interface implementation
        /// <summary>
        /// Every worker member casts defectControl to IHasSyncBackgroundWorker, so the control must
        /// implement it or each call throws an InvalidCastException.
        /// </summary>
        public RollMap.SyncBackgroundWorker backgroundWorker { get { return ((IHasSyncBackgroundWorker)this.defectControl).backgroundWorker; } }

        public void StopWorker()
        {
            ((IHasSyncBackgroundWorker)this.defectControl).StopWorker();
        }


        public void StartWorker()
        {
            ((IHasSyncBackgroundWorker)this.defectControl).StartWorker();
        }
        public void PauseWorker()
        {
            ((IHasSyncBackgroundWorker)this.defectControl).PauseWorker();
        }

        public void ResumeWorker()
        {
            ((IHasSyncBackgroundWorker)this.defectControl).ResumeWorker();
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // A real close while the worker is still running cancels the worker and this close,
            // and registers the window with the worker through SetClosePendig; any other
            // CloseAction, or a completed worker, closes normally.
            if (this.CloseAction == CloseAction.ReallyClose && this.backgroundWorker.Completed == false)
            {
                this.backgroundWorker.CancelAsync();
                e.Cancel = true;
                this.backgroundWorker.SetClosePendig(this);
            }
            else
                base.OnClosing(e);
        }
        #endregion

        /// <summary>
        ///   <para>Constructor</para>
        /// </summary>
        public nqWPFRollMapWindow()
        {
            // Subscribed before InitializeComponent, because the window handle needed for the
            // style change exists only once SourceInitialized fires.
            this.SourceInitialized += new EventHandler(nqWPFRollMapWindow_SourceInitialized);
            InitializeComponent();

            this.defectControl.PropertyChanged += new Action(defectControl__PropertyChanged);

            this.defectControl.PreviewMouseDown += new System.Windows.Input.MouseButtonEventHandler(defectControl_PreviewMouseDown);
        }

        /// <summary>
        /// IntPtr windowPointer contains the pointer after initialization. is only set after initialization finishes
        /// </summary>
        private void nqWPFRollMapWindow_SourceInitialized(object sender, EventArgs e)
        {
            // Unsubscribing makes the handler run once; the new delegate compares equal to the one
            // added because target and method match.
            this.SourceInitialized -= new EventHandler(nqWPFRollMapWindow_SourceInitialized);
            nqDefectBookmarksProvider.Instance.SetControlState(this.defectControl);
            var wih = new System.Windows.Interop.WindowInteropHelper(this);
            IntPtr windowPointer = wih.Handle;
            int style = GetWindowLong(windowPointer, GWL_STYLE);
            // Clears only the system-menu bit and keeps the other style bits read just before.
            SetWindowLong(windowPointer, GWL_STYLE, style & ~WS_SYSMENU);
        }


        void defectControl__PropertyChanged()
        {
            // Forces ArrangeOverride to run again so the pinned window height follows the
            // control's new height.
            this.InvalidateArrange();
        }

        /// <summary>
        /// Visually minimizes the window according to the given scale
        /// </summary>
        /// <param name="scale">The scale for visual minimizion</param>
        public void VisualMinimize(double scale = 0.2)
        {
            if (VisualMinimized == true)
                return;

            lastLeft = this.Left;
            lastTop = this.Top;


            // Row 1 of MainGrid is the content row that gets collapsed; its height is saved first
            // so VisualRestore can reapply it.
            RowDefinition content_row = this.MainGrid.RowDefinitions[1];
            mainGridRow2Height = content_row.Height.Value;
            windowStyle = this.WindowStyle;
            this.WindowStyle = System.Windows.WindowStyle.None; // remove border

            mainGridActualWidth = MainGrid.ActualWidth;
            mainGridActualHeight = MainGrid.ActualHeight;
            windowActualWidth = this.ActualWidth;
            windowMinWidth = this.MinWidth;
            windowMaxWidth = this.MaxWidth;
            windowWidth = this.Width;
            windowActualHeight = this.ActualHeight;
            windowMinHeight = this.MinHeight;
            windowMaxHeight = this.MaxHeight;
            windowHeight = this.Height;

            // Frame width around the grid; for example, grid 1000 wide, window 1016, scale 0.2
            // gives a window width of 200 + 16 = 216.
            double deltaX = windowActualWidth - mainGridActualWidth;
            double deltaY = windowActualHeight - mainGridActualHeight;

            VisualScale = scale;
            VisualMinimized = true;
            // Min and Max are zeroed as well as Height, so the row really collapses to 0.
            content_row.MinHeight = content_row.MaxHeight = 0;
            content_row.Height = new GridLength(0);
            MainGrid.LayoutTransform = (new ScaleTransform(scale, scale));
            this.MinWidth = mainGridActualWidth * scale + deltaX;
            this.MaxWidth = this.MinWidth;
            this.Width = this.MinWidth;
            // Manual sizing stops the window from growing back to fit its content.
            this.SizeToContent = System.Windows.SizeToContent.Manual;

        }

        public void VisualRestore()
        {
            if (VisualMinimized == false)
                return;

            VisualScale = 1;
            VisualMinimized = false;

            RowDefinition content_row = this.MainGrid.RowDefinitions[1];
            // The saved height is used as both limits and as a fixed pixel height.
            content_row.MinHeight = content_row.MaxHeight = mainGridRow2Height;
            content_row.Height = new GridLength(mainGridRow2Height);
            MainGrid.LayoutTransform = Transform.Identity;
            MainGrid.Width = Double.NaN;
            MainGrid.Height = Double.NaN;
            MainGrid.HorizontalAlignment = HorizontalAlignment.Stretch;
            MainGrid.VerticalAlignment = VerticalAlignment.Stretch;

            this.Left = lastLeft;
            this.Top = lastTop;
            this.MinWidth = windowMinWidth;
            this.MaxWidth = windowMaxWidth;
            this.MinWidth = windowMinWidth;
            this.Width = windowActualWidth;
            this.WindowStyle = windowStyle;
            this.SizeToContent = System.Windows.SizeToContent.Height;
            // Marks the restore so the next mouse-down on the map, and any click before it, does
            // not select or freeze.
            CurrentlyRestored = true;

            this.Left = lastLeft;
            this.Top = lastTop;
        }

        #region public properties
        public bool BookmarksVisibility
        {
            get { return defectControl.BookmarksVisibility; }
            set { this.defectControl.BookmarksVisibility = value; }
        }

        public LaneArrangement LaneArrangement
        {
            get
            {
                return defectControl.LaneArrangement;
            }
            set
            {
                defectControl.LaneArrangement = value;
            }
        }

        public RollDirection RollDirection
        {
            get
            {
                return defectControl.RollDirection;
            }
            set
            {
                defectControl.RollDirection = value;
                nqDefectBookmarksProvider.Instance.ReverseDirection = (value == TubeWpfControls.RollMap.RollDirection.RightLeft);
            }
        }

        public int MinDefectVisualWidth
        {
            get { return defectControl.MinDefectVisualWidth; }
            set { defectControl.MinDefectVisualWidth = value; }
        }

        public nqRollMapMarkerCollection Markers
        {
            get { return defectControl.mMarkers; }
        }
        #endregion

        protected override void OnPreviewMouseDoubleClick(System.Windows.Input.MouseButtonEventArgs e)
        {
            base.OnPreviewMouseDoubleClick(e);
        }

        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            Size retVal = base.ArrangeOverride(arrangeBounds);
            // Height of the caption plus the top frame, added only when the window has its normal
            // border.
            double title_height = System.Windows.SystemParameters.ResizeFrameVerticalBorderWidth + System.Windows.SystemParameters.WindowCaptionHeight;
            double border_height = System.Windows.SystemParameters.ResizeFrameHorizontalBorderHeight;

            double newHeight;

            // Example while minimized at scale 0.2: control height 300, top row 30, border 4,
            // margins 0 gives 60 + 30 + 8 + 4 = 102; the caption is left out because the minimized
            // window has no border style.
            if (VisualMinimized == false)
                newHeight = (double)defectControl.Height + (double)rw_1.Height.Value + title_height + border_height * 2 + MainGrid.Margin.Bottom + MainGrid.Margin.Top + 4;
            else
                newHeight = (double)defectControl.Height * VisualScale + (double)rw_1.Height.Value + border_height * 2 + MainGrid.Margin.Bottom + MainGrid.Margin.Top + 4;

            // Equal minimum and maximum lock the height, so the user can resize only the width.
            this.MinHeight = newHeight;
            this.MaxHeight = newHeight;
            this.MinHeight = newHeight;
            return retVal;
        }

        void AddSomethingToVisual()
        {
            for (int i = 0; i < 50; i++)
            {
                Rectangle rect = new Rectangle();
                rect.Width = 10;
                rect.Height = 10;
                rect.Fill = Brushes.Pink;
                Canvas.SetLeft(rect, i * 20);
                Canvas.SetTop(rect, 50);
            }

            int lanee1 = 1;
            for (int i = 0; i < 10; i++)
            {
                // Adds ten defects to lane 1 at positions 11 through 20 through the shared
                // provider.
                nqDefectsProvider.Instance.AddDefect(lanee1, i + 11);
            }
        }

        /// <summary>
        /// Gets/Sets the maximum value for the scrollbar
        /// </summary>
        public double Maximum
        {
            get { return defectControl.Maximum; }
            set { defectControl.Maximum = value; }
        }

        /// <summary>
        /// Gets/Sets the minimum value for the scrollbar
        /// </summary>
        public double Minimum
        {
            get { return defectControl.Minimum; }
            set { defectControl.Minimum = value; }
        }

        /// <summary>
        /// Gets/Sets the current position for the scrollbar
        /// </summary>
        public double Position
        {
            get { return defectControl.Position; }
            set { defectControl.Position = value; }
        }

        /// <summary>
        /// Gets/Sets the number of active lanes
        /// </summary>
        public int ActiveLanes
        {
            get { return defectControl.ActiveLanes; }
            set { defectControl.ActiveLanes = value; }
        }

        public int ExtraTracks
        {
            get { return defectControl.ExtraTracks; }
            set { defectControl.ExtraTracks = value; }
        }

        public bool IsDraggingZoomEnabled
        {
            get { return defectControl.IsDraggingZoomEnabled; }
            set { defectControl.IsDraggingZoomEnabled = value; }
        }

        public void NavigateToLastPosition()
        {
            // Acts only when the provider holds a full last selection, with lane, position and
            // storage index all zero or more.
            if (nqDefectsProvider.Instance._lastLaneNumber >= 0 && nqDefectsProvider.Instance._lastDefectPosition >= 0 && nqDefectsProvider.Instance._lastStorageIndex >= 0)
            {
                if (this.SelectDefect != null)
                    this.SelectDefect(nqDefectsProvider.Instance._lastLaneNumber, nqDefectsProvider.Instance._lastDefectPosition, nqDefectsProvider.Instance._lastStorageIndex);

                // The event is raised first, then the map marks the defect.
                defectControl.ShowAndReplaceSelectedDefectAndEventVisuals(nqDefectsProvider.Instance._lastLaneNumber, nqDefectsProvider.Instance._lastDefectPosition);
            }
        }

        public void Release()
        {
            // Listeners are told first, then the selection markers are hidden.
            if (this.EvtRelease != null)
                this.EvtRelease();
            
            defectControl.HideSelectedDefectAndEventVisuals();
        }

        private double _getZoomValue()
        {
            return 1.5;
        }

        private void btnZoomIn_Click(object sender, RoutedEventArgs e)
        {
            // Each zoom-in multiplies the zoom by 2.5, and each zoom-out multiplies it by 1/2.5 =
            // 0.4.
            double zoom = 1.0 + _getZoomValue();
            _setZoomValue(zoom);
            if (defectControl.IsFrozen == false)
                zoomLevel = zoomLevel + 1;
        }

        private void btnZoom100_Click(object sender, RoutedEventArgs e)
        {
            defectControl.FullScale(5);
        }

        private void btnZoomOut_Click(object sender, RoutedEventArgs e)
        {
            // When frozen, zoom-out is always allowed and leaves zoomLevel unchanged; when not
            // frozen, it needs zoomLevel above 0.
            if (defectControl.IsFrozen == true ||
                zoomLevel > 0)
            {
                double zoom = 1.0 / (1.0 + _getZoomValue());
                _setZoomValue(zoom);
            }
            if (defectControl.IsFrozen == false
                && zoomLevel > 0)
                zoomLevel = zoomLevel - 1;
        }

        private void _setZoomValue(double zoom)
        {
            defectControl.SetZoom(zoom);
        }

        private void cbxLaneArrangement_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Casts the selected index to the enum, so the combo items must follow the enum's
            // order.
            this.defectControl.LaneArrangement = (LaneArrangement)(cbxLaneArrangement.SelectedIndex);
        }

        private void cbxRollDirection_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Goes through the RollDirection property so the bookmark provider's ReverseDirection
            // is updated as well.
            this.RollDirection = (RollDirection)(cbxRollDirection.SelectedIndex);
        }

        private void defectControl_DefectFocused(int lane, double defectPosition)
        {

        }

        private void defectControl_DefectClicked(int lane, double defectPosition, int storageIndex)
        {
            if (VisualMinimized == false && CurrentlyRestored == false)
                if (this.SelectDefect != null)
                    this.SelectDefect(lane, defectPosition, storageIndex);
        }

        private void defectControl_ExtraTrackClicked(int track, double eventPosition, int storageIndex)
        {
            if (VisualMinimized == false && CurrentlyRestored == false)
                if (this.SelectExtraTrack != null)
                    this.SelectExtraTrack(track, eventPosition, storageIndex);
        }

        private void defectControl_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // At full size, any mouse-down on the map freezes it and shows the freeze button as
            // pressed; otherwise it restores the window, or, after an outside restore, only clears
            // the flag.
            if (VisualMinimized == false && CurrentlyRestored == false)
            {
                defectControl.Freeze(true, false);
                btnZoom100.Visibility = Visibility.Visible;
                btnFreeze.PressReleaseState = nqWPFPressReleaseButton.State.Pressed;
            }
            else
            {
                VisualRestore();
                CurrentlyRestored = false;
            }
        }

        private void btnFreeze_Click(object sender, RoutedEventArgs e)
        {
            // FreezeClicked receives the state before the toggle, so true means the map was frozen
            // and is now running.
            bool isFrozen = defectControl.IsFrozen;
            if ((bool)isFrozen)
            {
                defectControl.Freeze(false, true);
                if (FreezeClicked != null)
                    FreezeClicked(isFrozen);
                btnFreeze.PressReleaseState = nqWPFPressReleaseButton.State.Released;
            }
            else
            {
                defectControl.Freeze(true, true);
                btnZoom100.Visibility = Visibility.Visible;
                if (FreezeClicked != null)
                    FreezeClicked(isFrozen);
                btnFreeze.PressReleaseState = nqWPFPressReleaseButton.State.Pressed;
            }
        }

        private void btnUpDownLanes_Click(object sender, RoutedEventArgs e)
        {
            TubeWpfControls.RollMap.LaneArrangement newLaneArrangement = defectControl.LaneArrangement;
            // Toggles only between DownUp and UpDown; any other arrangement is set back unchanged.
            if (newLaneArrangement == RollMap.LaneArrangement.DownUp)
                newLaneArrangement = RollMap.LaneArrangement.UpDown;
            else if (newLaneArrangement == RollMap.LaneArrangement.UpDown)
                newLaneArrangement = RollMap.LaneArrangement.DownUp;
            defectControl.LaneArrangement = newLaneArrangement;
        }

        private void btnLeftRightLanes_Click(object sender, RoutedEventArgs e)
        {
            TubeWpfControls.RollMap.RollDirection newRollDirection = defectControl.RollDirection;
            if (newRollDirection == RollMap.RollDirection.LeftRight)
                newRollDirection = RollMap.RollDirection.RightLeft;
            else if (newRollDirection == RollMap.RollDirection.RightLeft)
                newRollDirection = RollMap.RollDirection.LeftRight;
            // Goes through the property so the bookmark direction stays in step.
            this.RollDirection = newRollDirection;
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            double scaleWidth = MinimizedWindowIconWidth / this.ActualWidth;
            double scaleHeigth = MinimizedWindowIconHeight / this.ActualHeight;
            
            // The smaller ratio makes the whole window fit the icon box; for example, a box of 200
            // by 100 and a window of 1000 by 400 give min(0.2, 0.25) = 0.2.
            double scale = Math.Min(scaleWidth, scaleHeigth);

            // Minimize runs before the move, so the saved position is the full-size one that
            // VisualRestore returns to.
            VisualMinimize(scale);
            this.Left = MinimizedWPFRollMapWindowIconLeft;
            this.Top = MinimizedWindowIconTop;
        }
        private void btnNul_Click(object sender, RoutedEventArgs e)
        {
            // The bool returned by the handler is ignored.
            if (this.NullResetClicked != null)
                NullResetClicked();
        }

    }
}
