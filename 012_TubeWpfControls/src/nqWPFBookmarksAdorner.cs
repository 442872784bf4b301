/*
 * Draws bookmark marks over an adorned element as a horizontal track: translucent red bars for
 * defect positions, black bars for off/on spans and thin blue vertical lines for reference
 * positions, all read from the nqDefectBookmarksProvider singleton. OnRender takes the scale and
 * offsets from the provider's ControlState and hands them to DrawBookmarks, which locks each
 * provider collection in turn and builds one frozen StreamGeometry per collection. Pens are
 * rebuilt on every size change so that bar thickness follows the element height. When constructed
 * with addToNotifier, the adorner registers with the provider so that NotifyUpdate triggers
 * repaints, and it unregisters on unload or disposal. The full-width subclass reuses the same
 * drawing with no left offset and no hidden area.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace TubeWpfControls
{
	public class nqWPFBookmarksAdorner : Adorner, nqIDefectBookmarksPresenter, IDisposable
	{
		/// <summary>
		/// Set once from the constructor argument; it gates every register and unregister call, so
		/// an adorner built without it is repainted only by ordinary WPF invalidation.
		/// </summary>
		private bool notifyByManager;

		// defect bookmark
		private Pen defectDrawingPen;
		// reference bookmark
		private Pen referenceDrawingPen;
		// offon bookmark
		private Pen offonDrawingPen;

		/// <summary>
		/// Inset from the top and bottom of the element; the defect pen is sized to the height
		/// minus twice this value.
		/// </summary>
		protected internal const double defectDrawingMargin = 3.0;
		/// <summary>
		/// Width in pixels a single defect occupies along the track; marks closer than this beyond
		/// their own width are merged into one bar.
		/// </summary>
		private const double defectDrawingStrength = 1.0;
		private const double defectDrawingStrengthHalf = 0.5;

		private const double referenceDrawingMargin = 1.0;
		private const double referenceDrawingStrength = 3.0;

		private const double offonDrawingMargin = 10.0;
		private const double offonDrawingStrength = 1.0;
		private const double offonDrawingStrengthHalf = 0.5;

		private const double drawingOpacity = .5;

		private Brush defectDrawingBrush;
		private Brush referenceDrawingBrush;
		private Brush offonDrawingBrush;

		/// <summary>
		/// Left offset in pixels where position zero is drawn; the clamp in each Draw method keeps
		/// marks between this and the same distance from the right edge.
		/// </summary>
		private double xStart = 12.5;
		private double xSubstract = 25;

		/// <summary>
		/// Rebuilt at the start of every Draw method, so the geometry from one collection never
		/// leaks into the next.
		/// </summary>
		StreamGeometry sg = new StreamGeometry();
		StreamGeometryContext ctx;

		private bool disposed = false;

		/// <summary>
		/// Records that Unloaded removed the registration, so that Loaded re-registers only in that
		/// case and the first Loaded after Initialized does not register twice.
		/// </summary>
		private bool unregisteredOnUnload = false;

		private bool reverseDirection = false;

		/// <summary>
		/// Horizontal flip about x = 0 until the first SizeChanged re-centres it on half the width,
		/// so that x maps to width - x.
		/// </summary>
		private ScaleTransform xMirror = new ScaleTransform(-1, 1, 0, 0);

		public nqWPFBookmarksAdorner(UIElement adornedElement, bool addToNotifier = false)
			: base(adornedElement)
		{
			notifyByManager = addToNotifier;

			// Brushes and pens are frozen so they are immutable and can be shared by the render
			// thread without change tracking.
			defectDrawingBrush = new SolidColorBrush(Colors.Red);
			defectDrawingBrush.Opacity = drawingOpacity;
			defectDrawingBrush.Freeze();
			referenceDrawingBrush = new SolidColorBrush(Colors.Blue);
			referenceDrawingBrush.Opacity = drawingOpacity;
			referenceDrawingBrush.Freeze();
			offonDrawingBrush = new SolidColorBrush(Colors.Black);
			offonDrawingBrush.Opacity = drawingOpacity;
			offonDrawingBrush.Freeze();

			// Placeholder pen widths that apply until the first SizeChanged replaces the defect
			// and off/on pens.
			defectDrawingPen = new Pen(defectDrawingBrush, 12);
			defectDrawingPen.Freeze();
			referenceDrawingPen = new Pen(referenceDrawingBrush, 3);
			referenceDrawingPen.Freeze();
			offonDrawingPen = new Pen(offonDrawingBrush, 12);
			offonDrawingPen.Freeze();

			SizeChanged += new SizeChangedEventHandler(nqWPFTrackCanvas_SizeChanged);

			if (notifyByManager)
			{
				// Registration happens on Initialized rather than in the constructor, and is
				// undone on Unloaded and redone on Loaded.
				Initialized += new EventHandler(nqWPFBookmarksAdorner_Initialized);
				Unloaded += new RoutedEventHandler(nqWPFBookmarksAdorner_Unloaded);
				Loaded += new RoutedEventHandler(nqWPFBookmarksAdorner_Loaded);
			}
		}

		void nqWPFBookmarksAdorner_Unloaded(object sender, RoutedEventArgs e)
		{
			if (notifyByManager)
			{
				nqDefectBookmarksProvider.Instance.UnregisterPresenter(this);
				unregisteredOnUnload = true;
			}
		}

		void nqWPFBookmarksAdorner_Loaded(object sender, RoutedEventArgs e)
		{
			if (notifyByManager && unregisteredOnUnload && !disposed)
			{
				nqDefectBookmarksProvider.Instance.RegisterPresenter(this);
				unregisteredOnUnload = false;
			}
		}

		void nqWPFBookmarksAdorner_Initialized(object sender, EventArgs e)
		{
			if (notifyByManager)
			{
				nqDefectBookmarksProvider.Instance.RegisterPresenter(this);
			}
		}

		void nqWPFTrackCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			// defect 
			defectDrawingPen = new Pen(defectDrawingBrush, e.NewSize.Height - 6);
			defectDrawingPen.Freeze();

			// offon 
			offonDrawingPen = new Pen(offonDrawingBrush, e.NewSize.Height - 20);
			offonDrawingPen.Freeze();

			xMirror = new ScaleTransform(-1, 1, e.NewSize.Width / 2, 0);
		}

		protected override void OnRender(DrawingContext dc)
		{
			// Skipping hidden adorners avoids locking the provider collections when nothing would
			// be seen.
			if (Visibility != System.Windows.Visibility.Visible)
				return;

			base.OnRender(dc);

			var controlState = nqDefectBookmarksProvider.Instance.ControlState;

			if (controlState != null)
			{
				var vCenter = (ActualHeight - 3.0);
				vCenter = ActualHeight / 2;

				// Positions up to this value are treated as hidden and shifted out of view; it is
				// subtracted from every bookmark before scaling.
				var density = ((double)controlState.VirtualWidth / (double)controlState.DefectSize) / 2.0;

				// 2012-11-21 -- width of the control now corresponds directly to Maximum
				var widthScaleFactor = (ActualWidth - xSubstract / 2) / controlState.hsMaximum;
				widthScaleFactor = ActualWidth /  controlState.Maximum;
				var max = controlState.Maximum;
				var min = controlState.Minimum;
				var ds = controlState.DefectSize;

				// With a width of 500 and a Maximum of 1000 the scale is 0.5, so a bookmark at 400
				// with a hidden area of 100 lands at 12.5 + 300 * 0.5 = 162.5.
				DrawBookmarks(dc, vCenter, widthScaleFactor, density, xStart);
			}
		}

		protected internal void DrawBookmarks(DrawingContext aDC, double aVCenter, double aWidthScaleFactor, double aHiddenArea, double aStartX)
		{
			if (nqDefectBookmarksProvider.Instance.ReverseDirection)
				aDC.PushTransform(xMirror);

			// Each collection is enumerated under the provider's own lock for it, so writers using
			// the same lock cannot change a list during enumeration; the draw order puts defects
			// over off/on spans and reference lines on top.
			lock (nqDefectBookmarksProvider.Instance.offOnBookmarksLock)
			{
				DrawOffOnBookmarkCollection(nqDefectBookmarksProvider.Instance.OffOnCollection,
					aDC, offonDrawingPen, aVCenter, aWidthScaleFactor, aHiddenArea, aStartX);
			}

			lock (nqDefectBookmarksProvider.Instance.defectBookmarksLock)
			{
				DrawDefectBookmarkCollection(nqDefectBookmarksProvider.Instance.RedCollection,
					false, aDC, defectDrawingPen, aVCenter, aWidthScaleFactor, aHiddenArea, aStartX);
			}

			lock (nqDefectBookmarksProvider.Instance.referenceBookmarksLock)
			{
				DrawReferenceBookmarkCollection(nqDefectBookmarksProvider.Instance.BlueCollection,
					aDC, referenceDrawingPen, this.ActualHeight, aWidthScaleFactor, aHiddenArea, aStartX);
			}

			if (nqDefectBookmarksProvider.Instance.ReverseDirection)
				aDC.Pop();
		}

		/// <summary>
		/// Bookmarks are compared only with the previous one in list order, so merging joins
		/// neighbours only when the list is ascending. Each mark covers fromSignal plus or minus
		/// 0.5; a new figure starts only when the next mark begins more than one pixel past the
		/// current bar, that is, when the centres are more than 2 px apart. For example, centres at
		/// 20, 21.5 and 25 give one bar from 19.5 to 22 and a second bar from 24.5 to 25.5.
		/// </summary>
		private void DrawDefectBookmarkCollection(List<double> aDefectBookmarksCollection, bool aDrawEndTiles, DrawingContext aDC, Pen aPen, double aVCenter, double aWidthScaleFactor, double aHiddenArea, double aStartX)
		{
			sg = new StreamGeometry();
			ctx = sg.Open();

			double fromPx = Double.MaxValue, toPx = Double.MinValue;
			double actualWidthMinusMargin = ActualWidth - aStartX;
			var started = false;
			var drawn = 0;
			var startTiles = 0;
			foreach (var b in aDefectBookmarksCollection)
			{
				var fromCoord = b - aHiddenArea;
				var fromSignal = aStartX + fromCoord * aWidthScaleFactor;

				if (fromSignal < aStartX)
					fromSignal = aStartX;
				if (fromSignal > actualWidthMinusMargin)
					fromSignal = actualWidthMinusMargin;
				fromPx = fromSignal - defectDrawingStrengthHalf;

				if (fromPx > (toPx + defectDrawingStrength - 1.0E-12))
				{
					// The MinValue sentinel means no bar is open yet, so the first bookmark only
					// begins a figure.
					if (toPx != Double.MinValue)
					{
						ctx.LineTo(new Point(toPx, aVCenter), true, false);

						// A run whose end sits on the left clamp edge consists of marks clamped to
						// aStartX; its count is kept for the optional left end tile.
						if (toPx == aStartX + defectDrawingStrengthHalf)
							startTiles = drawn;
					}

					ctx.BeginFigure(new Point(fromPx, aVCenter), false, false);
					started = true;

					drawn = 0;
				}

				drawn++;
				toPx = fromSignal + defectDrawingStrengthHalf;
			}

			// Closes the last open bar; with an empty list, started stays false and nothing is
			// stroked.
			if (started && fromPx != Double.MaxValue)
				ctx.LineTo(new Point(toPx, aVCenter), true, false);

			if (aDrawEndTiles)
			{
				// Both tiles are drawn only when more than one bookmark was piled into the clamped
				// edge run, filling the margin between the clamp edge and the control border.
				if (drawn > 1)
				{
					ctx.BeginFigure(new Point(actualWidthMinusMargin, aVCenter), false, false);
					ctx.LineTo(new Point(ActualWidth, aVCenter), true, false);
				}
				if (startTiles > 1)
				{
					ctx.BeginFigure(new Point(0, aVCenter), false, false);
					ctx.LineTo(new Point(aStartX, aVCenter), true, false);
				}
			}

			// The context must be closed before the geometry is frozen and drawn.
			ctx.Close();

			sg.Freeze();
			aDC.DrawGeometry(null, aPen, sg);
		}

		/// <summary>
		/// Each pair becomes its own bar from Off to On, with both ends clamped to the track and
		/// widened by half a pixel outward; no merging is done between pairs.
		/// </summary>
		private void DrawOffOnBookmarkCollection(List<OffOn> aOffOnBookmarksCollection, DrawingContext aDC, Pen aPen, double aVCenter, double aWidthScaleFactor, double aHiddenArea, double aStartX)
		{
			sg = new StreamGeometry();
			ctx = sg.Open();

			double fromPx, toPx;
			double actualWidthMinusMargin = ActualWidth - aStartX;

			foreach (var b in aOffOnBookmarksCollection)
			{
				var fromCoord = b.Off - aHiddenArea;
				var fromSignal = aStartX + fromCoord * aWidthScaleFactor;

				if (fromSignal < aStartX)
					fromSignal = aStartX;
				if (fromSignal > actualWidthMinusMargin)
					fromSignal = actualWidthMinusMargin;

				var toCoord = b.On - aHiddenArea;
				var toSignal = aStartX + toCoord * aWidthScaleFactor;

				if (toSignal < aStartX)
					toSignal = aStartX;
				if (toSignal > actualWidthMinusMargin)
					toSignal = actualWidthMinusMargin;

				fromPx = fromSignal - offonDrawingStrengthHalf;
				toPx = toSignal + offonDrawingStrengthHalf;

				ctx.BeginFigure(new Point(fromPx, aVCenter), false, false);
				ctx.LineTo(new Point(toPx, aVCenter), true, false);
			}

			ctx.Close();

			sg.Freeze();
			aDC.DrawGeometry(null, aPen, sg);
		}

		/// <summary>
		/// Each bookmark becomes a vertical line from 1 px below the top to 1 px above the bottom
		/// at its clamped x, drawn with the 3 px reference pen.
		/// </summary>
		private void DrawReferenceBookmarkCollection(List<double> aReferenceBookmarksCollection, DrawingContext aDC, Pen aPen, double aActualHeight, double aWidthScaleFactor, double aHiddenArea, double aStartX)
		{
			sg = new StreamGeometry();
			ctx = sg.Open();

			double toPx;
			double actualWidthMinusMargin = ActualWidth - aStartX;

			foreach (var b in aReferenceBookmarksCollection)
			{
				var toCoord = b - aHiddenArea;
				var toSignal = aStartX + toCoord * aWidthScaleFactor;

				if (toSignal < aStartX)
					toSignal = aStartX;
				if (toSignal > actualWidthMinusMargin)
					toSignal = actualWidthMinusMargin;

				toPx = toSignal;

				ctx.BeginFigure(new Point(toPx, referenceDrawingMargin), false, false);
				ctx.LineTo(new Point(toPx, aActualHeight - referenceDrawingMargin), true, false);
			}

			ctx.Close();

			sg.Freeze();
			aDC.DrawGeometry(null, aPen, sg);
		}

		#region nqIDefectBookmarksPresenter Members

		void nqIDefectBookmarksPresenter.NotifyUpdate(bool aReverseDirection)
		{
			// On the UI thread it stores the direction and invalidates directly; from other
			// threads Dispatcher.Invoke runs InvalidateVisual on the UI thread and blocks the
			// caller until it finishes.
			if (Dispatcher.CheckAccess())
			{
				reverseDirection = aReverseDirection;
				InvalidateVisual();
			}
			else
			{
				Dispatcher.Invoke(new Action(this.InvalidateVisual), System.Windows.Threading.DispatcherPriority.Normal);
			}
		}

		#endregion

		#region IDisposable Pattern Members

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// The provider is contacted only when disposing is true, so the finalizer never calls into
		/// it; the disposed flag makes repeat calls do nothing and stops Loaded from
		/// re-registering.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!disposed)
			{
				if (disposing)
				{
					if (notifyByManager)
					{
						nqDefectBookmarksProvider.Instance.UnregisterPresenter(this);
					}
				}

				disposed = true;
			}
		}

		~nqWPFBookmarksAdorner()
		{
			Dispose(false);
		}

		#endregion

	}

	/// <summary>
	/// Maps positions across the whole width: zero start offset and zero hidden area make x =
	/// position * ActualWidth / Maximum, clamped to [0, ActualWidth].
	/// </summary>
	public class nqWPFBookmarksFullAdorner : nqWPFBookmarksAdorner
	{
		public nqWPFBookmarksFullAdorner(UIElement adornedElement, bool addToNotifier = false)
			: base(adornedElement, addToNotifier) {}

		protected override void OnRender(DrawingContext dc)
		{
			if (Visibility != System.Windows.Visibility.Visible)
				return;

			var controlState = nqDefectBookmarksProvider.Instance.ControlState;
			if (controlState != null)
			{
				var vCenter = (ActualHeight - defectDrawingMargin);
				vCenter = ActualHeight / 2;

				var density = 0.0;

				var widthScaleFactor = ActualWidth / controlState.Maximum;
				var max = controlState.Maximum;
				var min = controlState.Minimum;
				var ds = controlState.DefectSize;

				DrawBookmarks(dc, vCenter, widthScaleFactor, density, 0.0);
			}
		}
	}
}
