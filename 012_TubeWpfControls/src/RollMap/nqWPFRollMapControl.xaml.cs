/*
 * Hosts a roll map made of three parts: a tick bar (tickBar), a horizontal scroll bar (hScroller)
 * below it, and a selection canvas placed on the tick bar for drag-to-zoom. Configuration setters
 * store a value, invalidate layout where the height depends on it, and raise a parameterless
 * change event, so listeners must re-read the properties they need. Maximum, Minimum and Position
 * live on the shared nqDefectsProvider.Instance, so every instance of the control sees the same
 * scale; the provider reaches the control through NotifyUpdate once the Loaded handler registers
 * it. Retrospect, FullScale and region selection share one order of steps: set the tick bar's
 * defect size or zoom, recompute the scroll bar maximum from the visible column width, then set
 * the scroll value, which becomes the tick bar's VirtualX (mirrored unless the roll direction is
 * LeftRight). Freeze saves the tick bar's scale and suspends UpdateMax until it is released.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Runtime.InteropServices;

namespace TubeWpfControls.RollMap
{
    public partial class nqWPFRollMapControl : ContentControl, IWpfRollMapControlConfiguraion,
              IWpfRollMapPropertyChanged , IWpfRollMapControlState , nqIDefectsPresenter, IHasSyncBackgroundWorker

    {
        /// <summary>
        /// Created once in the constructor and never replaced; its PropertyChanged is forwarded to
        /// this control's PropertyChanged on the UI thread by mMarkers_PropertyChanged.
        /// </summary>
        protected internal readonly nqRollMapMarkerCollection mMarkers;
        /// <summary>
        /// Added as a child of tickBar in the constructor; it receives the tick bar's mouse events,
        /// and its RegionSelected event drives zooming.
        /// </summary>
        private nqWPFSelectionCanvas selectionCanvas;

        #region Configs

        #region scaleText
        private double mScaleTextFontSize = 10.0;

        /// <summary>
        /// Only a real change raises FontChanged, so assigning the current size again costs
        /// listeners nothing.
        /// </summary>
        public double ScaleTextFontSize
        {
            get { return mScaleTextFontSize; }
            set
            {
                if (value != this.mScaleTextFontSize)
                {
                    this.mScaleTextFontSize = value;
                    if (this._fontChanged != null)
                        this._fontChanged();
                }
            }
        }

        private FontFamily mScaleTextFontFamily = new FontFamily("Simplified Arabic Fixed");

        public FontFamily ScaleTextFontFamily
        {
            get { return mScaleTextFontFamily; }
            set
            {
                if (value as FontFamily != this.mScaleTextFontFamily)
                {
                    this.mScaleTextFontFamily = value;
                    if (this._fontChanged != null)
                        this._fontChanged();
                }
            }
        }

        /// <summary>
        /// Style, weight and stretch are fixed at Normal and read-only; only the size and family of
        /// the scale text can change.
        /// </summary>
        private readonly FontStyle mScaleTextFontStyle = FontStyles.Normal;
        public FontStyle ScaleTextFontStyle { get { return this.mScaleTextFontStyle; } }

        private readonly FontWeight mScaleTextFontWeight = FontWeights.Normal;
        public FontWeight ScaleTextFontWeight { get { return this.mScaleTextFontWeight; } }

        private readonly FontStretch mScaleTextFontStretch = FontStretches.Normal;
        public FontStretch ScaleTextFontStretch { get { return this.mScaleTextFontStretch; } }

        #endregion
        #region limitsOfAreaTick

        /// <summary>
        /// Visual limits in pixels; region selection caps zoom so that one defect unit is never
        /// drawn wider than mMaxDefectVisualWidth.
        /// </summary>
        protected int mMaxDefectVisualWidth = 50;
        protected int mMinDefectVisualWidth = 15;

        /// <summary>
        /// Virtual limits are only stored and exposed here; their setters raise PropertyChanged and
        /// nothing else.
        /// </summary>
        protected int mMaxDefectVirtualWidth = 50;
        protected int mMinDefectVirtualWidth = 15;

        #endregion

        #region LaneArrangement
        protected LaneArrangement mLaneArrangement;
        /// <summary>
        /// Changing the arrangement repositions the selected defect and event markers with false,
        /// unlike ShowAndReplaceSelectedDefectAndEventVisuals, which passes true.
        /// </summary>
        public LaneArrangement LaneArrangement
        {
            get { return mLaneArrangement; }
            set
            {
                if (value != this.mLaneArrangement)
                {
                    this.mLaneArrangement = value;
                    this.tickBar.ReplaceSelectedDefectVisual(false);
                    this.tickBar.ReplaceSelectedEventVisual(false);
                    if (this._PropertyChanged != null)
                        this._PropertyChanged();
                }
            }
        }
        #endregion

        #region RollDirection
        protected RollDirection mRollDirection;
        /// <summary>
        /// Direction decides how the scroll value maps to VirtualX (see _updateVirtualX) and which
        /// scroll end ScrollToMaximum uses, so the selected markers are repositioned at once.
        /// </summary>
        public RollDirection RollDirection
        {
            get { return mRollDirection; }
            set
            {
                if (value != this.mRollDirection)
                {
                    this.mRollDirection = value;
                    this.tickBar.ReplaceSelectedDefectVisual(false);
                    this.tickBar.ReplaceSelectedEventVisual(false);
                    if (this._PropertyChanged != null)
                        this._PropertyChanged();
                }
            }
        }

        #endregion
        #region BookmarksVisibility
        protected bool mBookmarksVisibility;
        /// <summary>
        /// Passed straight to the scroll bar; unlike most setters here it raises no
        /// PropertyChanged.
        /// </summary>
        public bool BookmarksVisibility
        {
            get { return mBookmarksVisibility; }
            set
            {
                if (value != this.mBookmarksVisibility)
                {
                    this.mBookmarksVisibility = value;
                    this.hScroller.BookmarksVisibility = mBookmarksVisibility;
                }
            }
        }

        #endregion
        #region ActiveLanes
        protected int mActiveLanes;
        /// <summary>
        /// The lane count feeds lanesStop and so rollMapHeight, which is why measure and arrange
        /// are invalidated.
        /// </summary>
        public int ActiveLanes
        {
            get { return mActiveLanes; }
            set
            {
                if (value != this.mActiveLanes)
                {
                    // Off the UI thread the setter re-runs itself through a synchronous
                    // Dispatcher.Invoke, so the caller blocks until the UI thread has applied the
                    // value.
                    if (this.Dispatcher.CheckAccess())
                    {
                        this.mActiveLanes = value;
                        this.InvalidateMeasure();
                        this.InvalidateArrange();
                        if (this._PropertyChanged != null)
                            this._PropertyChanged();
                    }
                    else
                        this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Action(() => { this.ActiveLanes = value; }));
                }
            }
        }

        #endregion

        #region ExtraTrakcs
        protected int mExtraTracks;
        /// <summary>
        /// Like ActiveLanes: the track count decides whether bottomTextOffset uses the track or the
        /// lane bottom, so the height changes with it.
        /// </summary>
        public int ExtraTracks
        {
            get { return mExtraTracks; }
            set
            {
                if (value != this.mExtraTracks)
                {
                    if (this.Dispatcher.CheckAccess())
                    {
                        this.mExtraTracks = value;
                        this.InvalidateMeasure();
                        this.InvalidateArrange();
                        if (this._PropertyChanged != null)
                            this._PropertyChanged();
                    }
                    else
                        this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Action(() => { this.ExtraTracks = value; }));
                }
            }
        }

        #endregion
        #region ReservedChars
        protected int mReservedChars;
        /// <summary>
        /// Only stored and announced; no layout is invalidated, so listeners must redraw
        /// themselves.
        /// </summary>
        public int ReservedChars
        {
            get { return mReservedChars; }
            set
            {
                if (value != this.mReservedChars)
                {
                    this.mReservedChars = value;
                    if (this._PropertyChanged != null)
                        this._PropertyChanged();
                }
            }
        }
        #endregion

        #region DefectVisualWidth
        public int MaxDefectVisualWidth
        {
            get { return mMaxDefectVisualWidth; }
            set
            {
                if (value != this.mMaxDefectVisualWidth)
                {
                    this.mMaxDefectVisualWidth = value;
                    if (this._PropertyChanged != null)
                        this._PropertyChanged();
                }
            }
        }
        public int MinDefectVisualWidth
        {
            get { return mMinDefectVisualWidth; }
            set
            {
                if (value != this.mMinDefectVisualWidth)
                {
                    this.mMinDefectVisualWidth = value;
                    if (this._PropertyChanged != null)
                        this._PropertyChanged();
                }
            }
        }

        #endregion

        #region DefectVirtualWidth
        public int MaxDefectVirtualWidth
        {
            get { return mMaxDefectVirtualWidth; }
            set
            {
                if (value != this.mMaxDefectVirtualWidth)
                {
                    this.mMaxDefectVirtualWidth = value;
                    if (this._PropertyChanged != null)
                        this._PropertyChanged();
                }
            }
        }

        public int MinDefectVirtualWidth
        {
            get { return mMinDefectVirtualWidth; }
            set
            {
                if (value != this.mMinDefectVirtualWidth)
                {
                    this.mMinDefectVirtualWidth = value;
                    if (this._PropertyChanged != null)
                        this._PropertyChanged();
                }
            }
        }
        #endregion

        #region MinChars
        protected int mMinChars;
        public int MinChars
        {
            get { return mMinChars; }
            set
            {
                if (value != this.mMinChars)
                {
                    this.mMinChars = value;
                    if (this._PropertyChanged != null)
                        this._PropertyChanged();
                }
            }
        }

        #endregion
        #region TrakcNames
        /// <summary>
        /// Default labels for the extra tracks; the setter ignores what it is given, so the array
        /// can only be changed through the returned reference.
        /// </summary>
        private string[] mTrackNames = new string[] { "M", "E", "A" };
        public string[] TrackNames
        {
            get { return mTrackNames; }
            set { }
        }

        #endregion
        #region TrackHeight
        /// <summary>
        /// Track height is always 1.5 times the lane height, e.g. 15 for the default lane height of
        /// 10; the public setter ignores assignments.
        /// </summary>
        private double mTrackHeight { get { return mLaneHeight * 1.5; } }
        public double TrackHeight
        {
            get { return mLaneHeight * 1.5; }
            set { }
        }
        #endregion

        #region LaneHeight
        /// <summary>
        /// Lane height drives every vertical position below, so a change invalidates layout; it
        /// raises LaneBrushChanged rather than PropertyChanged.
        /// </summary>
        protected double mLaneHeight = 10.0;
        [DefaultValue(10)]
        public double LaneHeight
        {
            get { return mLaneHeight; }
            set
            {
                if (value != this.mLaneHeight)
                {
                    this.mLaneHeight = value;
                    this.InvalidateMeasure();
                    this.InvalidateArrange();
                    if (this._laneBrushChanged != null)
                        this._laneBrushChanged();
                }

            }
        }

        #endregion

        #region TrackSpace
        /// <summary>
        /// Track spacing is always 1.5 times lane spacing, e.g. 15 for the default of 10.
        /// </summary>
        private double mTrackSpace { get { return mLaneSpace * 1.5; } }
        public double TrackSpace
        {
            get { return mLaneSpace * 1.5; }
            set { }
        }

        #endregion

        #region LaneSpace
        protected double mLaneSpace = 10.0;
        [DefaultValue(10)]
        public double LaneSpace
        {
            get { return mLaneSpace; }
            set
            {
                if (value != this.mLaneSpace)
                {
                    this.mLaneSpace = value;
                    this.InvalidateMeasure();
                    this.InvalidateArrange();
                    if (this._PropertyChanged != null)
                        this._PropertyChanged();
                }
            }
        }
        #endregion

        #region TickTextSpace
        /// <summary>
        /// Only stored and announced through PropertyChanged; no layout is invalidated here.
        /// </summary>
        protected double mTickTextSpace = 50.0;
        [DefaultValue(50)]
        public double TickTextSpace
        {
            get { return mTickTextSpace; }
            set
            {
                if (value != this.mTickTextSpace)
                {
                    this.mTickTextSpace = value;
                    if (this._PropertyChanged != null)
                        this._PropertyChanged();
                }
            }
        }
        #endregion


        #region InnerMargin

        /// <summary>
        /// Starts at zero; the DefaultValue attribute does not set the field, so OnInitialized
        /// assigns 10 explicitly.
        /// </summary>
        protected double mInnerMargin;

        [DefaultValue(10)]
        public double InnerMargin
        {
            get { return mInnerMargin; }
            set
            {
                if (value != this.mInnerMargin)
                {
                    this.mInnerMargin = value;
                    this.InvalidateMeasure();
                    this.InvalidateArrange();
                    if (this._PropertyChanged != null)
                        this._PropertyChanged();
                }
            }
        }


        #endregion

        #region Fill
        protected Brush mFill;

        /// <summary>
        /// Each brush setter freezes the brush it receives, so the stored instance becomes
        /// immutable and usable across threads; Freeze throws InvalidOperationException for a brush
        /// that cannot be frozen, and the caller's own instance is frozen too.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        Brush IWpfRollMapControlConfiguraion.Fill
        {
            get { return mFill; }
            set
            {
                if (value != this.mFill)
                {
                    this.mFill = value;
                    if (mFill != null)
                        mFill.Freeze();

                    if (this._PropertyChanged != null)
                        this._PropertyChanged();
                }
            }
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Brush DefectBrush
        {
            get { return mDefectBrush; }
            set
            {
                if (value != this.mDefectBrush)
                {
                    this.mDefectBrush = value;
                    if (mDefectBrush != null)
                        mDefectBrush.Freeze();


                    if (this._defectBrushChanged != null)
                        this._defectBrushChanged();
                }
            }
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Brush HoverBrush
        {
            get { return mHoverBrush; }
            set
            {
                if (value != this.mHoverBrush)
                {
                    this.mHoverBrush = value;
                    if (mHoverBrush != null)
                        mHoverBrush.Freeze();

                    if (this._hoverBrushChanged != null)
                        this._hoverBrushChanged();
                }
            }
        }
      
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Brush SelectedDefectBrush
        {
            get { return mSelectedDefectBrush; }
            set
            {
                if (value != this.mSelectedDefectBrush)
                {
                    this.mSelectedDefectBrush = value;
                    if (mSelectedDefectBrush != null)
                        mSelectedDefectBrush.Freeze();

                    if (this._selectedDefectBrushChanged != null)
                        this._selectedDefectBrushChanged();
                }
            }
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Brush SelectedEventBrush
        {
            get { return mSelectedEventBrush; }
            set
            {
                if (value != this.mSelectedEventBrush)
                {
                    this.mSelectedEventBrush = value;
                    if (mSelectedEventBrush != null)
                        mSelectedEventBrush.Freeze();

                    if (this._selectedEventBrushChanged != null)
                        this._selectedEventBrushChanged();
                }
            }
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Brush LaneBrush
        {
            get { return mLaneBrush; }
            set
            {
                if (value != this.mLaneBrush)
                {
                    this.mLaneBrush = value;
                    if (mLaneBrush != null)
                        mLaneBrush.Freeze();

                    if (this._laneBrushChanged != null)
                        this._laneBrushChanged();
                }
            }
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Brush TrackBrush
        {
            get { return mTrackBrush; }
            set
            {
                if (value != this.mTrackBrush)
                {
                    this.mTrackBrush = value;
                    if (mTrackBrush != null)
                        mTrackBrush.Freeze();

                    if (this._trackBrushChanged != null)
                        this._trackBrushChanged();
                }
            }
        }

        protected Brush mDefectBrush;
        protected Brush mHoverBrush;
        protected Brush mSelectedDefectBrush;
        protected Brush mSelectedEventBrush;
        protected Brush mLaneBrush;
        protected Brush mTrackBrush;

        #endregion
        #endregion
        #region Events

        #region BrushesChange
        /// <summary>
        /// Vertical centre of the first lane: with InnerMargin, LaneSpace and LaneHeight all 10 it
        /// is 10 + 10 + 5 = 25.
        /// </summary>
        public double lanesStart { get { return mInnerMargin + mLaneSpace + mLaneHeight / 2; } }
        /// <summary>
        /// Centre of the last lane, one lane pitch (height + space) per extra lane: with 3 lanes
        /// and the defaults, 25 + 20 × 2 = 65.
        /// </summary>
        public double lanesStop { get { return lanesStart + (mLaneHeight + mLaneSpace) * (mActiveLanes - 1); } }

        /// <summary>
        /// First track centre lies one track space and half a track height past the last lane: 65 +
        /// 15 + 7.5 = 87.5 with the defaults.
        /// </summary>
        public double tracksStart { get { return lanesStop + mTrackSpace + mTrackHeight / 2; } }
        /// <summary>
        /// With 2 extra tracks the last track centre is 87.5 + (15 + 15) × 1 = 117.5.
        /// </summary>
        public double tracksStop { get { return tracksStart + (mTrackHeight + mTrackSpace) * (mExtraTracks - 1); } }

        public double topTextOffset { get { return mInnerMargin; } }
        /// <summary>
        /// Bottom text sits below the last track when tracks exist (117.5 + 7.5 + 15 = 140),
        /// otherwise below the last lane (65 + 5 + 10 = 80).
        /// </summary>
        public double bottomTextOffset { get { return mExtraTracks > 0 ? tracksStop + mTrackHeight / 2 + mTrackSpace : lanesStop + mLaneHeight / 2 + mLaneSpace; } }

        /// <summary>
        /// Total tick bar height, used by MeasureOverride and ArrangeOverride: 140 + 10 = 150 in
        /// the track example above.
        /// </summary>
        public double rollMapHeight { get { return bottomTextOffset + mInnerMargin; } }

        /// <summary>
        /// Backing events for the explicit IWpfRollMapControlConfiguraion events; subscribers must
        /// go through the interface, and the matching setters raise them only when a value actually
        /// changes.
        /// </summary>
        event Action _defectBrushChanged;
        event Action IWpfRollMapControlConfiguraion.DefectBrushChanged
        {
            add { this._defectBrushChanged += value; }
            remove { this._defectBrushChanged -= value; }
        }

        event Action _laneBrushChanged;
        event Action IWpfRollMapControlConfiguraion.LaneBrushChanged
        {
            add { this._laneBrushChanged += value; }
            remove { this._laneBrushChanged -= value; }
        }

        event Action _trackBrushChanged;
        event Action IWpfRollMapControlConfiguraion.TrackBrushChanged
        {
            add { this._trackBrushChanged += value; }
            remove { this._trackBrushChanged -= value; }
        }

        event Action _fontChanged;
        event Action IWpfRollMapControlConfiguraion.FontChanged
        {
            add { this._fontChanged += value; }
            remove { this._fontChanged -= value; }
        }

        event Action _hoverBrushChanged;
        event Action IWpfRollMapControlConfiguraion.HoverBrushChanged
        {
            add { this._hoverBrushChanged += value; }
            remove { this._hoverBrushChanged -= value; }
        }

        event Action _selectedDefectBrushChanged;
        event Action IWpfRollMapControlConfiguraion.SelectedDefectBrushChanged
        {
            add { this._selectedDefectBrushChanged += value; }
            remove { this._selectedDefectBrushChanged -= value; }
        }

        event Action _selectedEventBrushChanged;
        event Action IWpfRollMapControlConfiguraion.SelectedEventBrushChanged
        {
            add { this._selectedEventBrushChanged += value; }
            remove { this._selectedEventBrushChanged -= value; }
        }

        #endregion

        #region DefectFocused
        /// <summary>
        /// Public focus and click events are re-raised from the tick bar's events, but only while
        /// no selection rectangle is being dragged.
        /// </summary>
        private event DefectFocusEventHandler _defectFocused;
        public event DefectFocusEventHandler DefectFocused { add { this._defectFocused += value; } remove { this._defectFocused -= value; } }
        #endregion
        #region EventFocused
        private event EventFocusEventHandler _eventFocused;
        public event EventFocusEventHandler EventFocused { add { this._eventFocused += value; } remove { this._eventFocused -= value; } }
        #endregion

        #region DefectClicked

        private event DefectSelectionEventHandler _defectClicked;
        public event DefectSelectionEventHandler DefectClicked { add { this._defectClicked += value; } remove { this._defectClicked -= value; } }
        #endregion
        #region EventClicked

        private event EventSelectionEventHandler _eventClicked;
        public event EventSelectionEventHandler EventClicked { add { this._eventClicked += value; } remove { this._eventClicked -= value; } }
        #endregion

        #region EventReleased
        private event ReleaseEventHandler _evtReleased;
        public event ReleaseEventHandler EvtReleased
        {
            add { this._evtReleased += value; }
            remove { this._evtReleased -= value; }
        }
        private void RaiseEvtReleased()
        {
            if (this._evtReleased != null)
                this._evtReleased();

        }

        #endregion

        #endregion

        #region interfaces

        #region IWpfRollMapPropertyChanged

        /// <summary>
        /// Parameterless notification raised by most configuration setters, by FullScale and by
        /// marker changes; listeners must re-read whatever state they need.
        /// </summary>
        private event Action _PropertyChanged;

        public event Action PropertyChanged
        {
            add { this._PropertyChanged += value; }
            remove { this._PropertyChanged -= value; }
        }

        #endregion
        #region IWpfRollMapControlState

        bool IWpfRollMapControlConfiguraion.IsDraggingSelectionRect
        {
            get { return selectionCanvas.IsDraggingSelectionRect; }
        }

        public bool IsDraggingZoomEnabled
        {
            get { return this.selectionCanvas.IsDraggingZoomEnabled; }

            set { this.selectionCanvas.IsDraggingZoomEnabled = value; }
        }

        public nqRollMapMarkerCollection Markers
        {
            get { return mMarkers; }
        }


        /// <summary>
        /// Pixels per unit of position: Retrospect and FullScale compute it as visible column width
        /// divided by the displayed range.
        /// </summary>
        public double DefectSize
        {
            get { return tickBar.currentDefectSize; }
        }

        public double VirtualWidth
        {
            get { return tickBar.VirtualWidth; }
        }

        public double hsMaximum
        {
            get { return hScroller.Maximum; }
        }
        /// <summary>
        /// Pixels per position unit if the whole range up to Maximum were shown in the centre
        /// column, e.g. 800 px / 4000 = 0.2.
        /// </summary>
        public double XScaleFactor
        {
            get { return (this.gr1.ColumnDefinitions[1].ActualWidth) / this.Maximum; }
        }
        /// <summary>
        /// Scale limits and the current position are stored on the provider singleton, so they are
        /// shared by every control and every presenter it holds.
        /// </summary>
        public double Maximum
        {
            get { return nqDefectsProvider.Instance.Maximum; }
            set { nqDefectsProvider.Instance.Maximum = value; }
        }

        public double Minimum
        {
            get { return nqDefectsProvider.Instance.Minimum; }
            set { nqDefectsProvider.Instance.Minimum = value; }
        }

        public nqWPFTicksPlacement TicksPlacement
        {
            get { return (nqWPFTicksPlacement)GetValue(TicksPlacementProperty); }

            set { SetValue(TicksPlacementProperty, value); }
        }


        #endregion



        #endregion
        #region Scale Methods

        public double Position
        {
            get { return nqDefectsProvider.Instance.Position; }
            set { nqDefectsProvider.Instance.Position = value; }
        }

        /// <summary>
        /// Shows the last retrospectValue units before Position plus a reserve after it; e.g.
        /// Position 1000, reserve 50, retrospect 200, Minimum 0 and a 500 px column give Maximum
        /// 1050, range 250 and 2 px per unit.
        /// </summary>
        public void Retrospect(double retrospectReserve, double retrospectValue)
        {
            // A negative reserve is clamped to zero so Maximum never falls behind Position.
            if (retrospectReserve < 0.0)
                retrospectReserve = 0.0;
            Maximum = Position + retrospectReserve;
            double min = Position - retrospectValue;
            // The view never starts below Minimum, so a retrospect longer than the recorded range
            // shows only what exists.
            if (min < this.Minimum)
                min = this.Minimum;
            double dif = this.Maximum - min;                //---this represents displayed range
            double defectSizeInZoomMode = (this.gr1.ColumnDefinitions[1].ActualWidth) / dif;   //---this represents defectSize

            this.SetDefectSize(defectSizeInZoomMode);

            // Goes through UpdateMax, so while the control is frozen the new size is set but the
            // scroll bar and tick bar maximum are not refreshed.
            this.UpdateMax(true, true);
        }

        /// <summary>
        /// Fits the whole range from Minimum to Maximum into the visible column; e.g. Position
        /// 4000, no reserve, Minimum 0 and an 800 px column give 0.2 px per unit.
        /// </summary>
        public void FullScale(double retrospectReserve)
        {
            if (retrospectReserve < 0.0)
                retrospectReserve = 0.0;
            Maximum = Position + retrospectReserve;
            double whole = this.Maximum - this.Minimum;
            double defectSizeInZoomMode = (this.gr1.ColumnDefinitions[1].ActualWidth) / whole;
            this.hScroller.Value = this.Minimum;
            this.SetDefectSize(defectSizeInZoomMode);
            // Calls ImmediateUpdateMax directly so the full view is applied on the UI thread even
            // while frozen; off the UI thread it is re-dispatched to UpdateMax, which does check
            // the frozen state.
            this.ImmediateUpdateMax(true, true);
            if (this._PropertyChanged != null)
                this._PropertyChanged();

        }

        /// <summary>
        /// Snapshot of the tick bar's scale taken when freezing and written back when unfreezing.
        /// </summary>
        double frozenDefectSize;
        double frozenVirtualX;
        double frozenVirtualWidth;

        void FreezeCurrentParamaters()
        {
            frozenDefectSize = this.tickBar.currentDefectSize;
            frozenVirtualWidth = this.tickBar.VirtualWidth;
            frozenVirtualX = this.tickBar.VirtualX;
        }

        void RestoreFrozenValues(bool aScrollToMaximum)
        {
            // Restores width, offset and defect size before raising DefectBrushChanged and
            // UpdateMax, so listeners and the scroll bar see the restored scale.
            this.tickBar.VirtualWidth = frozenVirtualWidth;
            this.tickBar.VirtualX = frozenVirtualX;
            this.tickBar.currentDefectSize = frozenDefectSize;
            if (this._defectBrushChanged != null)
                this._defectBrushChanged();
            // Works only because Freeze clears isFrozen before calling here; otherwise UpdateMax
            // would skip the update.
            this.UpdateMax(true, true);
            if (aScrollToMaximum)
                this.ScrollToMaximum();
        }

        bool isFrozen;
        /// <summary>
        /// Acts only on a change of state: freezing twice keeps the first snapshot, and unfreezing
        /// an unfrozen control does nothing, not even the optional scroll.
        /// </summary>
        public void Freeze(bool freeze, bool scrollToMaximum=false)
        {
            // The non-short-circuit & evaluates both sides, which gives the same result here
            // because both operands are plain booleans.
            if ((!this.isFrozen) & freeze)
            {
                this.isFrozen = freeze;
                this.tickBar.Freeze(freeze, false);
                this.FreezeCurrentParamaters();
            }
            else
                if (this.isFrozen && (!freeze))
                {
                    this.isFrozen = freeze;
                    this.tickBar.Freeze(freeze, false);
                    this.RestoreFrozenValues(scrollToMaximum);

                }

        }

        public bool IsFrozen { get { return this.isFrozen; } }

        /// <summary>
        /// On the UI thread pushes Maximum to the tick bar, recomputes the scroll bar maximum,
        /// jumps to the newest end and repaints, choosing the emergency repaint when asked; when
        /// invalidateVisual is false nothing happens on either thread.
        /// </summary>
        protected void ImmediateUpdateMax(bool invalidateVisual, bool emergencyInvalidate)
        {
            if (this.Dispatcher.CheckAccess() & invalidateVisual)
            {
                this.tickBar.Maximum = this.Maximum;
                this.SetScrollerMaximum();
                this.ScrollToMaximum();
                if (!emergencyInvalidate)
                    this.tickBar.InvalidateVisual();
                else
                    this.tickBar.InvalidateVisualEmergency();
            }
            else
                if (invalidateVisual)
                    this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal,
                        new System.Action(() => { this.UpdateMax(invalidateVisual, emergencyInvalidate); }));

        }

        protected void UpdateMax(bool invalidateVisual, bool emergencyInvalidate)
        {
            // While frozen, maximum changes from the provider are dropped; RestoreFrozenValues
            // calls UpdateMax once more after unfreezing.
            if (!this.isFrozen)
                this.ImmediateUpdateMax(invalidateVisual, emergencyInvalidate);

        }

        /// <summary>
        /// Newest data is at the scroll maximum for LeftRight and at the scroll minimum otherwise.
        /// </summary>
        public void ScrollToMaximum()
        {
            double scrollValue = (this.RollDirection == RollDirection.LeftRight) ? this.hScroller.Maximum : this.hScroller.Minimum;
            this.hScroller.Value = scrollValue;
            // VirtualX is updated explicitly because ValueChanged fires only when the value
            // actually changes, and the scroll bar may already be at that end.
            this._updateVirtualX(scrollValue);
        }

        #endregion

        #region nqIDefectsPresenter

        /// <summary>
        /// Repaints both the control and the tick bar; calls from other threads block on a
        /// synchronous Invoke until the UI thread has repainted.
        /// </summary>
        void NotifyUpdate()
        {
            if (this.Dispatcher.CheckAccess())
            {
                this.InvalidateVisual();
                this.tickBar.InvalidateVisual();
            }
            else
                this.Dispatcher.Invoke(new System.Action(this.NotifyUpdate), System.Windows.Threading.DispatcherPriority.Normal);
        }

        /// <summary>
        /// Uses the non-emergency repaint and respects the frozen state through UpdateMax.
        /// </summary>
        void NotifyUpdateMax()
        {
            if (this.Dispatcher.CheckAccess())
                this.UpdateMax(true, false);
            else
                this.Dispatcher.Invoke(new System.Action(this.NotifyUpdateMax), System.Windows.Threading.DispatcherPriority.Normal);

        }

        /// <summary>
        /// Entry point for the defects provider: each action either repaints, refreshes the
        /// maximum, or controls the tick bar's background worker; unknown actions are ignored.
        /// </summary>
        void nqIDefectsPresenter.NotifyUpdate(NotifyAction aNotifyAction)
        {
            switch (aNotifyAction)
            {
                case NotifyAction.Invalidate:
                    this.NotifyUpdate();
                    break;
                case NotifyAction.UpdateMaximum:
                    this.NotifyUpdateMax();
                    break;
                case NotifyAction.StopBackgroundWorker:
                    ((IHasSyncBackgroundWorker)this).StopWorker();
                    break;
                case NotifyAction.StartBackgroundWorker:
                    ((IHasSyncBackgroundWorker)this).StartWorker();
                    break;
                case NotifyAction.PauseBackgroundWorker:
                    ((IHasSyncBackgroundWorker)this).PauseWorker();
                    break;
                case NotifyAction.ResumeBackgroundWorker:
                    ((IHasSyncBackgroundWorker)this).ResumeWorker();
                    break;
                default:
                    break;
            }
        }

        #endregion
        #region IHasSyncBackgroundWorker

        /// <summary>
        /// The control owns no worker of its own; every worker member forwards to the tick bar's.
        /// </summary>
        SyncBackgroundWorker IHasSyncBackgroundWorker.backgroundWorker
        {
            get { return ((IHasSyncBackgroundWorker)this.tickBar).backgroundWorker; }
        }

        void IHasSyncBackgroundWorker.StopWorker()
        {
            ((IHasSyncBackgroundWorker)this.tickBar).StopWorker();
        }

        void IHasSyncBackgroundWorker.StartWorker()
        {
            ((IHasSyncBackgroundWorker)this.tickBar).StartWorker();
        }

        void IHasSyncBackgroundWorker.PauseWorker()
        {
            ((IHasSyncBackgroundWorker)this.tickBar).PauseWorker();
        }

        void IHasSyncBackgroundWorker.ResumeWorker()
        {
            ((IHasSyncBackgroundWorker)this.tickBar).ResumeWorker();
        }

        #endregion
        #region Methodes

        /// <summary>
        /// InitializeComponent must run first, since every step below uses the tick bar created
        /// from the markup.
        /// </summary>
        public nqWPFRollMapControl()
        {
            InitializeComponent();

            // A local resource for the scroll bar button width overrides the system value; it is
            // read through ToString and double.Parse, so a non-numeric resource throws
            // FormatException here.
            if (this.Resources.Contains(SystemParameters.HorizontalScrollBarButtonWidthKey))
                actualScrollBarButtonsWidth = double.Parse(this.Resources[SystemParameters.HorizontalScrollBarButtonWidthKey].ToString());
            else
                actualScrollBarButtonsWidth = SystemParameters.HorizontalScrollBarButtonWidth;

            this.mMarkers = new nqRollMapMarkerCollection();
            this.mMarkers.PropertyChanged += new System.Action(mMarkers_PropertyChanged);
            // The selection canvas is built around the tick bar and stretched over it at the
            // origin so drag rectangles cover the whole drawing area.
            this.selectionCanvas = new nqWPFSelectionCanvas(this.tickBar);
            Canvas.SetLeft(this.selectionCanvas, 0);
            Canvas.SetTop(this.selectionCanvas, 0);
            this.selectionCanvas.Visibility = Visibility.Visible;
            this.selectionCanvas.VerticalAlignment = VerticalAlignment.Stretch;
            this.selectionCanvas.HorizontalAlignment = HorizontalAlignment.Stretch;

            // Mouse events are forwarded by hand from the tick bar to the selection canvas, which
            // performs the drag selection.
            this.tickBar.MouseMove += (t, e) => this.selectionCanvas.MouseMove(e);
            this.tickBar.MouseUp += (t, e) => this.selectionCanvas.MouseUp(e);
            this.tickBar.MouseDown += (t, e) => this.selectionCanvas.MouseDown(e);
            this.tickBar.Children.Add(this.selectionCanvas);
            this.selectionCanvas.FillHeight = true;
            this.selectionCanvas.RegionSelected += new SelectionEventHandler(selectionCanvas_RegionSelected);
            // Two Loaded and two Unloaded handlers are attached: one pair adds and removes the
            // keyboard and mouse handlers, the other registers and unregisters this control with
            // the provider.
            this.Loaded += new RoutedEventHandler(this._Loaded);
            this.Unloaded += new RoutedEventHandler(this._Unloaded);
            this.tickBar.DefectFocused += new DefectFocusEventHandler(tickBar_DefectFocused);
            this.tickBar.EventFocused += new EventFocusEventHandler(tickBar_EventFocused);
            this.tickBar.DefectClicked += new DefectSelectionEventHandler(tickBar_DefectClicked);
            this.tickBar.EventClicked += new EventSelectionEventHandler(tickBar_EventClicked);
            this.Focusable = true;
            this.Loaded += new RoutedEventHandler(nqWPFRollMapControl_Loaded);
            this.Unloaded += new RoutedEventHandler(nqWPFRollMapControl_Unloaded);


        }

        readonly double actualScrollBarButtonsWidth;

        void nqWPFRollMapControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Registration lets the provider call NotifyUpdate; it happens on every load, matched
            // by unregistering on every unload.
            nqDefectsProvider.Instance.RegisterPresenter(this);
        }

        void nqWPFRollMapControl_Unloaded(object sender, RoutedEventArgs e)
        {
            nqDefectsProvider.Instance.UnregisterPresenter(this);
        }

        /// <summary>
        /// Marker changes may come from any thread; the event is raised on the UI thread,
        /// synchronously when called from elsewhere.
        /// </summary>
        void mMarkers_PropertyChanged()
        {
            if (this._PropertyChanged != null)
            {
                if (this.Dispatcher.CheckAccess())
                    this._PropertyChanged();
                else
                    this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal,
                        new System.Action(() => { this._PropertyChanged(); }));

            }
        }


        /// <summary>
        /// Applies defaults after the markup has been read: margin 10, red defects, light blue
        /// lanes and light green tracks.
        /// </summary>
        protected override void OnInitialized(System.EventArgs e)
        {
            base.OnInitialized(e);
            this.InnerMargin = 10;
            // mFill is set before the interface setter runs, so a non-null Background is seen as
            // unchanged there and raises no PropertyChanged; a null Background falls back to the
            // system window brush, which does raise it.
            mFill = this.Background;
            if (mFill != null)
                mFill.Freeze();
            this.DefectBrush = Brushes.Red;
            this.LaneBrush = Brushes.LightBlue;
            this.TrackBrush = Brushes.LightGreen;

            ((IWpfRollMapControlConfiguraion)this).Fill = this.Background ?? SystemColors.WindowBrush;

            // In the designer only, ten sample entries are added to the shared provider: first
            // argument 0 with 0, 7, 14, 21, 28 and first argument 1 with 0, 11, 22, 33, 44.
            if (DesignerProperties.GetIsInDesignMode(this))
            {
                for (int i = 0; i < 5; i++)
                    nqDefectsProvider.Instance.AddDefect(0, i * 7);
                for (int i = 0; i < 5; i++)
                    nqDefectsProvider.Instance.AddDefect(1, i * 11);

            }
        }

        /// <summary>
        /// Invoked when an unhandled <see cref="E:System.Windows.DependencyPropertyChanged"/> event is raised on this element. Implement this method to add class handling for this event.
        /// </summary>
        /// <param name="e">The <see cref="T:System.Windows.DependencyPropertyChangedEventArgs"/> that contains the event data.</param>
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            // Properties are matched by name; a new Background becomes Fill (and is frozen), and
            // with no fallback here a null Background gives a null Fill.
            if (e.Property.Name == "Background")
            {
                ((IWpfRollMapControlConfiguraion)this).Fill = this.Background;

            }
            else
                if (e.Property.Name == "FontFamily" || e.Property.Name == "FontSize")
                {
                    if (this._fontChanged != null)
                        this._fontChanged();
                }

        }

        /// <summary>
        /// Forces the control's height to the tick bar height plus the scroll bar height, e.g. 150
        /// + 17 = 167, whatever the constraint offers.
        /// </summary>
        protected override Size MeasureOverride(Size constraint)
        {
            Size value = base.MeasureOverride(constraint);

            double canvasHeigth = this.rollMapHeight;
            // Depends on hScroller.Height being an explicit number, since an unset height is NaN
            // and would spread into every height set below.
            double scrollerHeight = this.hScroller.Height;
            double gridHeight = canvasHeigth + scrollerHeight;
            value.Height = gridHeight;
            this.Height = value.Height;

            // Fixing Height, MinHeight and MaxHeight to the same value stops the tick bar from
            // being stretched or shrunk by its parent.
            this.tickBar.Height = canvasHeigth;
            this.tickBar.MaxHeight = canvasHeigth;
            this.tickBar.MinHeight = canvasHeigth;
            Size childConstraint = new Size(double.PositiveInfinity, double.PositiveInfinity);
            this.tickBar.Measure(childConstraint);
            this.hScroller.Measure(new Size(double.PositiveInfinity, scrollerHeight));


            this.gr1.MaxHeight = gridHeight;
            this.gr1.MinHeight = gridHeight;
            this.gr1.Height = gridHeight;



            // Row 0 holds the tick bar and row 1 the scroll bar; both rows are fixed to exactly
            // those heights.
            this.rw0.MaxHeight = canvasHeigth;
            this.rw0.MinHeight = canvasHeigth;
            this.rw0.Height = new GridLength(canvasHeigth);
            this.rw1.MaxHeight = scrollerHeight;
            this.rw1.MinHeight = scrollerHeight;
            this.rw1.Height = new GridLength(this.hScroller.Height);
            // Side columns are two widths of the digit 8 plus 10 px each, e.g. 6 × 2 + 10 = 22
            // when the digit is 6 px wide.
            this.cl_l.Width = new GridLength(this.tickBar.TypefaceWidthOf8 * 2 + 10);
            this.cl_r.Width = new GridLength(this.tickBar.TypefaceWidthOf8 * 2 + 10);


            return value;
        }

        /// <summary>
        /// When overridden in a derived class, is invoked whenever application code or internal processes (such as a rebuilding layout pass) call <see cref="M:System.Windows.UIElement.Arrange(System.Windows.Rect)"/>. In simplest terms, this means the method is called to position child elements and determine a size for a <see cref="T:System.Windows.FrameworkElement"/> derived class.
        /// </summary>
        /// <param name="arrangeBounds">The final area within the parent that this object should use to arrange itself and its children.</param>
        /// <returns>
        /// The actual size that is used after the element is arranged in layout.
        ///   </returns>
        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            Size value = base.ArrangeOverride(arrangeBounds);
            double canvasHeigth = this.rollMapHeight;
            // The grid and scroll bar are arranged explicitly; arranging the grid first makes the
            // centre column's ActualWidth current before it is read.
            this.gr1.Arrange(new Rect(0, 0, value.Width, canvasHeigth + this.hScroller.Height));
            this.hScroller.Arrange(new Rect(0, canvasHeigth, value.Width, this.hScroller.Height));

            double visibleWidth = this.gr1.ColumnDefinitions[1].ActualWidth;

            // The visible centre column width becomes the tick bar's virtual window width after
            // every arrange.
            this.tickBar.VirtualWidth = visibleWidth;
            return value;
        }

        private long Add = 1L;



        /// <summary>
        /// Keyboard and mouse handlers are attached on load and removed on unload; removal works
        /// with a new delegate because delegates compare by target and method.
        /// </summary>
        void _Loaded(object sender, RoutedEventArgs e)
        {

            this.PreviewKeyDown += new System.Windows.Input.KeyEventHandler(_PreviewKeyDown);
            this.PreviewKeyUp += new System.Windows.Input.KeyEventHandler(_PreviewKeyUp);
            this.tickBar.MouseLeftButtonDown += new MouseButtonEventHandler(tickBar_MouseLeftButtonDown);



        }
        void _Unloaded(object sender, RoutedEventArgs e)
        {

            this.PreviewKeyDown -= new System.Windows.Input.KeyEventHandler(_PreviewKeyDown);
            this.PreviewKeyUp -= new System.Windows.Input.KeyEventHandler(_PreviewKeyUp);
            this.tickBar.MouseLeftButtonDown -= new MouseButtonEventHandler(tickBar_MouseLeftButtonDown);

        }

        /// <summary>
        /// Clicking the tick bar gives it keyboard focus, so Shift key presses tunnel through this
        /// control's preview handlers.
        /// </summary>
        void tickBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            (sender as UIElement).Focusable = true;
            Keyboard.Focus(sender as UIElement);
        }

        /// <summary>
        /// Holding Left Shift switches the drag border's symbol to minus; auto-repeat events are
        /// ignored so the border is redrawn once per press.
        /// </summary>
        void _PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.IsDown)
                if (e.Key == System.Windows.Input.Key.LeftShift)
                    if (!e.IsRepeat)
                    {
                        selectionCanvas.dragSelectionBorder.Symbol = SelectionSymbol.minus;
                        this.selectionCanvas.dragSelectionBorder.InvalidateVisual();
                    }
        }

        /// <summary>
        /// Releasing Left Shift restores the plus symbol.
        /// </summary>
        void _PreviewKeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.IsUp)
                if (e.Key == System.Windows.Input.Key.LeftShift)
                    if (!e.IsRepeat)
                    {
                        selectionCanvas.dragSelectionBorder.Symbol = SelectionSymbol.plus;
                        this.selectionCanvas.dragSelectionBorder.InvalidateVisual();
                    }
        }

        /// <summary>
        /// Zooms without touching the scroll bar; callers recompute the scroll maximum and value
        /// themselves.
        /// </summary>
        protected void _internalSetZoom(double zoomFaktor)
        {
            this.tickBar.SetZoom(zoomFaktor);
        }

        /// <summary>
        /// After zooming, the scroll bar maximum is recomputed and, if a defect is selected, the
        /// view jumps to its offset before an emergency repaint.
        /// </summary>
        public void SetZoom(double zoomFaktor)
        {
            this.tickBar.SetZoom(zoomFaktor);
            this.SetScrollerMaximum();
            if (this.tickBar.IsDefectSelected)
                this.hScroller.Value = this.tickBar.SelectedScaleOffset;
            this.tickBar.InvalidateVisualEmergency();
        }

        /// <summary>
        /// Only sets the size; Retrospect and FullScale follow it with the scroll bar and maximum
        /// update.
        /// </summary>
        public void SetDefectSize(double defectSize)
        {
            this.tickBar.SetDefectSize(defectSize);

        }

        /// <summary>
        /// Turns a dragged region into a zoom: the normal factor is column width over selection
        /// width (800 / 200 = 4), an inverse zoom gives 200 / 800 = 0.25.
        /// </summary>
        void selectionCanvas_RegionSelected(SelectionEventArgs e)
        {
            double maximum = this.tickBar.Maximum - this.tickBar.Minimum;
            double defectSize = this.tickBar.currentDefectSize;

            double resfaktor = this.tickBar.VirtualX;
            double virtualXMax = this.tickBar.VirtualXMax;
            double newZoomfaktor = (!e.InverseZoom) ? e.AreaWidth / e.Width : e.Width / e.AreaWidth;
            // If the whole range would no longer fill the column, the zoom is set so it exactly
            // fits, e.g. range 1000, 0.5 px per unit and factor 0.25 give 125 < 800, so the factor
            // becomes 800 / 500 = 1.6, and scrolling is reset to zero.
            if ((maximum * defectSize * newZoomfaktor) < this.cl1.ActualWidth)
            {
                newZoomfaktor = this.cl1.ActualWidth / (maximum * defectSize);
                this._internalSetZoom(newZoomfaktor);
                this.hScroller.Value = 0;
                this.hScroller.Maximum = 0;
                this.tickBar.InvalidateVisual();
                return;
            }
            else
            {
                // Caps the zoom so one unit is at most MaxDefectVisualWidth pixels: 20 px per unit
                // at factor 4 would be 80 > 50, so the factor becomes 50 / 20 = 2.5.
                if (defectSize * newZoomfaktor > mMaxDefectVisualWidth)
                    newZoomfaktor = this.MaxDefectVisualWidth / defectSize;
            }

            // Converts the selection's pixel offset into position units; for other directions it
            // is measured back from VirtualXMax using the selection's right edge.
            double newStart = (this.RollDirection == RollDirection.LeftRight) ? resfaktor + e.X / defectSize : virtualXMax - (e.X + e.Width) / defectSize;


            double virtualValue;
            if (newZoomfaktor >= 1.0)
            {
                // Scroll maximum after zooming, in the same form SetScrollerMaximum uses: Maximum
                // minus the visible width over the new pixels per unit; mirrored directions
                // subtract the start from it.
                double maxScroll = this.Maximum - this.tickBar.VirtualWidth / (defectSize * newZoomfaktor);
                virtualValue = (this.RollDirection == RollDirection.LeftRight) ? newStart : maxScroll - newStart;
            }
            else
            {
                // Zooming out moves the start back by the selection offset at the new scale,
                // clamped to zero.
                virtualValue = resfaktor - e.X / defectSize / newZoomfaktor;
                if (virtualValue < 0.0)
                    virtualValue = 0.0;
            }
            // Zoom, scroll maximum and value are set in this order because the scroll bar coerces
            // Value into [Minimum, Maximum], so the maximum must already match the new scale.
            this._internalSetZoom(newZoomfaktor);
            this.SetScrollerMaximum();
            this.hScroller.Value = virtualValue;
            this.tickBar.InvalidateVisual();
        }

        /// <summary>
        /// The scroll value is the first visible position, so its maximum is Maximum minus what
        /// fits in the column: an 800 px column at 2 px per unit shows 400 units, and Maximum 5000
        /// gives 4600.
        /// </summary>
        private void SetScrollerMaximum()
        {
            double WidthOfVisibleCanvasPart = (this.gr1.ColumnDefinitions[1].ActualWidth);
            double defectsVisibleInCurrentPart = (WidthOfVisibleCanvasPart / this.tickBar.currentDefectSize);
            this.hScroller.Maximum = this.Maximum - defectsVisibleInCurrentPart;
            this.tickBar.VirtualWidth = WidthOfVisibleCanvasPart;
        }

        private void SetScrollerWidth()
        {
            double WidthOfVisibleCanvasPart = (this.gr1.ColumnDefinitions[1].ActualWidth);
            this.tickBar.VirtualWidth = WidthOfVisibleCanvasPart;
        }


        public static void SetThumbLength(ScrollBar s, double thumbLength)
        {
        }

        /// <summary>
        /// A width change becomes a zoom by the size ratio, e.g. 600 to 900 px gives 1.5; the first
        /// layout, with a previous width of zero, skips it because the ratio would be infinite.
        /// </summary>
        private void gr1_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (e.NewSize.Width > 0)
            {

                if (e.PreviousSize.Width > 0)
                {
                    double newZoomfaktor = e.NewSize.Width / e.PreviousSize.Width;
                    this._internalSetZoom(newZoomfaktor);
                }

                this.SetScrollerMaximum();
                this.tickBar.InvalidateVisual();
            }
        }

        private void scrollViewer_SizeChanged(object sender, SizeChangedEventArgs e)
        {

        }

        private void hScroller_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            _updateVirtualX(e.NewValue);
        }

        /// <summary>
        /// Mirrored directions map the scroll value from the maximum: with scroll maximum 4600,
        /// value 100 gives VirtualX 4500; the selected markers are then repositioned.
        /// </summary>
        void _updateVirtualX(double newValue)
        {
            this.tickBar.VirtualX = (this.RollDirection == RollDirection.LeftRight) ? newValue : this.hScroller.Maximum - newValue;
            this.tickBar.ReplaceSelectedDefectVisual(false);
            this.tickBar.ReplaceSelectedEventVisual(false);
        }

        /// <summary>
        /// Stores the selected position and lane on the tick bar, then redraws both selection
        /// markers with true.
        /// </summary>
        public void ShowAndReplaceSelectedDefectAndEventVisuals(int laneNumber, double defectPosition)
        {
            this.tickBar.SelectedDefectPosition = defectPosition;
            this.tickBar.SelectedLaneNumber = laneNumber;
            this.tickBar.ReplaceSelectedDefectVisual(true);
            this.tickBar.ReplaceSelectedEventVisual(true);
        }
        public void HideSelectedDefectAndEventVisuals()
        {
            this.tickBar.HideSelectedDefectVisual();
            this.tickBar.HideSelectedEventVisual();
        }

        /// <summary>
        /// Same resize-to-zoom logic as gr1_SizeChanged, with the same skip for a zero previous
        /// width.
        /// </summary>
        private void canvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (e.NewSize.Width > 0)
            {

                if (e.PreviousSize.Width > 0)
                {
                    double newZoomfaktor = e.NewSize.Width / e.PreviousSize.Width;
                    this._internalSetZoom(newZoomfaktor);
                }

                this.SetScrollerMaximum();
                this.tickBar.InvalidateVisual();
            }
        }

        /// <summary>
        /// Focus and click events are suppressed while a selection rectangle is being dragged, so
        /// dragging across defects reports nothing.
        /// </summary>
        void tickBar_DefectFocused(int lane, double defectPosition)
        {
            if (!this.selectionCanvas.IsDraggingSelectionRect)
                if (this._defectFocused != null)
                {
                    this._defectFocused(lane, defectPosition);
                }
        }
        void tickBar_EventFocused(int lane, double defectPosition)
        {
            if (!this.selectionCanvas.IsDraggingSelectionRect)
                if (this._eventFocused != null)
                {
                    this._eventFocused(lane, defectPosition);
                }
        }
        void tickBar_DefectClicked(int lane, double defectPosition, int defectStorageIndex)
        {
            if (!this.selectionCanvas.IsDraggingSelectionRect)
                if (this._defectClicked != null)
                {
                    this._defectClicked(lane, defectPosition, defectStorageIndex);
                }
        }
        void tickBar_EventClicked(int track, double eventPosition, int defectStorageIndex)
        {
            if (!this.selectionCanvas.IsDraggingSelectionRect)
                if (this._eventClicked != null)
                {
                    this._eventClicked(track, eventPosition, defectStorageIndex);
                }
        }

        /// <summary>
        /// A click on the track jumps the thumb so its centre lands under the pointer; clicks on
        /// either arrow button are left to the scroll bar.
        /// </summary>
        private void hScroller_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            var scroll = (ScrollBar)sender;
            //arrow button width                
            var arrowWidth = actualScrollBarButtonsWidth;

            //actual scroll width
            var scrollWidth = scroll.ActualWidth;

            //amount left from which to position the thumb's center point - Mouse Position - Arrow Width - 1/2 thumb width
            var xPosition = e.GetPosition(scroll).X;
            if (xPosition < arrowWidth || xPosition >= (scrollWidth - arrowWidth)) return;
            // With a 266 px track, a 40 px thumb and 17 px arrows, a click at 150 gives (150 − 17
            // − 20) / 226 = 0.5 of the maximum; values past either end are coerced by the scroll
            // bar into its range.
            var thumbWidth = scroll.Track.Thumb.ActualWidth;
            var trackWidth = scroll.Track.ActualWidth - thumbWidth;
            var trackX = xPosition - arrowWidth - (thumbWidth / 2);
            //set scroll position....
            scroll.Value = scroll.Maximum * (trackX / trackWidth);
        }

        #endregion

        #region TicksPlacement Property
        /// <summary>
        /// Backing store for TicksPlacement; it is registered without metadata, so changing it
        /// triggers no callback, measure or repaint of its own.
        /// </summary>
        static DependencyProperty TicksPlacementProperty =
            DependencyProperty.Register("TicksPlacement", typeof(nqWPFTicksPlacement), typeof(nqWPFRollMapControl));
        #endregion
    }
}
