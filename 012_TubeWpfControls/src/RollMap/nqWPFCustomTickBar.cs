#define USE_BITMAP_BACKGROUND_RENDERING

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Diagnostics;
using System.ComponentModel;
using System.Threading;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using System.Reflection;
using System.Collections;
using System.Windows.Media.TextFormatting;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Documents;
using TubeLog;

namespace TubeWpfControls.RollMap
{
	public class nqWPFCustomTickBar : FrameworkElement, IHasSyncBackgroundWorker
	{
		#region DefectSelection internal class
		private class DefectSelection : FrameworkElement
		{
			private Brush mBrush = Brushes.Green;
			public Point Location;
			public Brush Brush
			{
				get { return mBrush; }
				set
				{
					if (mBrush != value)
					{
						mBrush = value;
						InvalidateVisual();
					}
				}
			}

			protected override void OnRender(DrawingContext drawingContext)
			{
				if (Visibility == Visibility.Visible)
					drawingContext.DrawRectangle(mBrush, null, new Rect(Location, RenderSize));
			}
			protected override void OnMouseLeave(MouseEventArgs e)
			{
				base.OnMouseLeave(e);
			}
			
		}
		#endregion

		#region implementation of IHasSyncBackgroundWorker
		readonly SyncBackgroundWorker worker = new SyncBackgroundWorker();
		public event DefectFocusEventHandler DefectFocused;
		public event EventFocusEventHandler EventFocused;
		public event DefectSelectionEventHandler DefectClicked;
		public event EventSelectionEventHandler EventClicked;

		SyncBackgroundWorker IHasSyncBackgroundWorker.backgroundWorker
		{
			get { return worker; }
		}

		void IHasSyncBackgroundWorker.StopWorker()
		{
			worker.CancelAsync();
		}

		void IHasSyncBackgroundWorker.StartWorker()
		{
			worker.RunWorkerAsync();
		}

		void IHasSyncBackgroundWorker.PauseWorker()
		{
			worker.PauseAsyncWait();
		}

		void IHasSyncBackgroundWorker.ResumeWorker()
		{
			worker.ResumeAsyncWait();
		}


		#endregion

		#region Children: VisualCollection, GetVisualChild, LogicalChildren, IsItemsHost, [MeasureOverride, ArrangeOverride]

		public VisualCollection Children
		{
			get
			{
				if (_children == null)
				{
					_children = new VisualCollection(this);
				}
				return _children;
			}
		}

		protected override int VisualChildrenCount
		{
			get
			{
				if (_children == null)
				{
					return 0;
				}
				return _children.Count;
			}
		}

		protected override Visual GetVisualChild(int index)
		{
			if (index < 0 || index >= _children.Count)
			{
				throw new ArgumentOutOfRangeException();
			}
			return _children[index];
		}

		protected override IEnumerator LogicalChildren
		{
			get
			{
				if (VisualChildrenCount == 0 || IsItemsHost)
				{
					return null;
				}
				return _children.GetEnumerator();
			}
		}

		protected bool IsItemsHost
		{
			get { return false; }
		}

		protected override Size MeasureOverride(Size availableSize)
		{
			Size infinity = new Size(double.PositiveInfinity, double.PositiveInfinity);
			foreach (Visual child in _children)
			{
				((FrameworkElement)child).Measure(infinity);
			}
			return base.MeasureOverride(availableSize);
		}

		protected override Size ArrangeOverride(Size finalSize)
		{
			foreach (FrameworkElement child in _children)
			{
				child.Arrange(new Rect(0, 0, child.DesiredSize.Width, child.DesiredSize.Height));
			}
			return base.ArrangeOverride(finalSize);
		}
		#endregion

		#region syncronization fields
		volatile bool _shouldCreateDefectPen = false;
		volatile bool _shouldCreateLanePen = false;
		volatile bool _shouldCreateTrackPen = false;
		#endregion

		#region Private fields

		private VisualCollection _children;

		protected internal double currentDefectSize = 10d;
		
		protected double mVirtualX;
		private double mVirtualWidth;
		private nqWPFTicksPlacement mTicksPlacement;

		protected double lastVirtualWidth = 0d;

		private const double minimumVisualDefects = 50d;

		private Typeface tickFace = new Typeface("Verdana");
		private Brush tickBrush = Brushes.Black;
		private Pen tickPen = CreateTickPen();

		private bool emergencyInvalidate = false;

		GlyphTypeface glyphTypeface = null;
		private GlyphRunDrawing[] typefacedDrawings = null;
		private readonly double[] digitAdvanceEmWidths = new double[10];
		private int[] conversionNumbers = new int[16];
		private GlyphRun typefacedGlyphRun = new GlyphRun();
		private Geometry[] typefacedGeometries = new Geometry[10];
		private double typefaceWidthOf8;
		private const ushort glyphOffset = 19;

		private readonly ushort[] geometriesIndexes = new ushort[50];

		ushort[] glyphIndexes = new ushort[50];
		double[] advanceWidths = new double[50];

		private long lastOnRender = Stopwatch.GetTimestamp();


		PixelFormat m_pixelFormat = PixelFormats.Pbgra32;
		private Thread bgWorker = null;
		private bool useThread = false;

		protected internal double leftSpace = 0;
		protected internal double rightSpace = 0;
		private IWpfRollMapControlConfiguraion ConfigurationProvider = null;
		protected internal const double defaultDefectSize = 10d;
		private const int topAdditional = 5;
		private const int bottomAdditional = 5;
		private Pen defectPen = null;
		private Pen lanePen = null;
		private Pen trackPen = null;

		private double dpi = 96d;
		System.Drawing.Pen pen = new System.Drawing.Pen(System.Drawing.Brushes.Azure, 10f);

		WriteableBitmap writeableBitmap = null;

		byte[] mImageData = new byte[40960000];
		volatile bool mNewImageReady = false;

		bool isFrozen = false;
		protected volatile bool leaveBgWorker = false;

		Pen bg_defectPen = null, bg_lanePen = null, bg_trackPen = null;

		private int _selectedLaneNumber = -1;
		private int _selectedTrackNumber = -1;
		private double _selectedDefectPosition = -1;
		private double _selectedEventPosition = -1;
		private int _selectedDefectStorageIndex = -1;
		private int _selectedTrackStorageIndex = -1;

		private DefectSelection selectedDefect = new DefectSelection() { Visibility = Visibility.Hidden, Brush = Brushes.Yellow };
		private DefectSelection selectedEvent = new DefectSelection() { Visibility = Visibility.Hidden, Brush = Brushes.Yellow };

		private DefectSelection mouseDefect = null;
		private DefectSelection mouseEvent = null;
		#endregion
		/// <summary>
		/// Dependency property for the virtual width of the control.
		/// </summary>
		private static DependencyProperty VirtualWidthProperty =
			DependencyProperty.Register("VirtualWidth",
										typeof(double),
										typeof(nqWPFCustomTickBar));

		/// <summary>
		/// Dependency property to define the placement of the ticks and labels.
		/// </summary>    
		private static DependencyProperty TicksPlacementProperty =
			DependencyProperty.Register("TicksPlacement",
										typeof(nqWPFTicksPlacement),
										typeof(nqWPFCustomTickBar));

		public nqWPFCustomTickBar()
		{
			ReservedSpace = 0;
			MouseMove += new MouseEventHandler(_MouseMove);
			if (mouseDefect != null)
				Children.Add(mouseDefect);
			if (mouseEvent != null)
				Children.Add(mouseEvent);
			Children.Add(selectedDefect);
			Children.Add(selectedEvent);

			worker.DoWork += worker_DoWork;
			worker.RunWorkerCompleted += worker_RunWorkerCompleted;
			worker.ProgressChanged += worker_ProgressChanged;
			worker.WorkerReportsProgress = true;
#if USE_BITMAP_BACKGROUND_RENDERING
			if (!useThread)
				worker.RunWorkerAsync();
			bgWorker = new Thread(() =>
			{
				System.Windows.Media.BitmapCache bc = new System.Windows.Media.BitmapCache();
				BitmapBackgroundRender(ref bc, null, null);
			});
			bgWorker.TrySetApartmentState(ApartmentState.STA);
			if (useThread)
				bgWorker.Start();
#endif
		}

		protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
		{
			if (!ConfigurationProvider.IsDraggingSelectionRect && e.LeftButton == MouseButtonState.Released && e.ClickCount == 1)
				MouseMove_or_MouseClick(defectPen.Thickness, e.GetPosition(this), nqTickBarUserAction.click);
		}


		private void _MouseMove(object sender, MouseEventArgs e)
		{
			if (!ConfigurationProvider.IsDraggingSelectionRect)
				MouseMove_or_MouseClick(defectPen.Thickness, e.GetPosition(this), nqTickBarUserAction.focus);
		}

		private enum nqTickBarUserAction { focus, click }
		private void MouseMove_or_MouseClick(double defectPen_Thickness, Point location, nqTickBarUserAction actionFocusOrClick)
		{
			if (Visibility != Visibility.Visible || VirtualWidth == 0d || ActualHeight == 0d)
				return;
			double logicalToPhysical = _getLogicalToPhysical();
			double leftValues = VirtualX;
			double rightValues = leftValues + VirtualWidth / currentDefectSize;

			int laneNumber = -1;
			int trackNumber = -1;
			double defectPosition = -1;
			double eventPosition = -1;

			SelectDefect(location, leftValues, rightValues, logicalToPhysical, out laneNumber, out defectPosition, out _selectedDefectStorageIndex);

			if (laneNumber >= 0)
			{
				switch (actionFocusOrClick)
				{
					case nqTickBarUserAction.focus:
						if (PlaceDefectVisual(defectPen_Thickness, mouseDefect, laneNumber, defectPosition, topAdditional, bottomAdditional) && DefectFocused != null)
							DefectFocused(laneNumber, defectPosition);
						break;
					case nqTickBarUserAction.click:
						if (mouseDefect != null)
						{
							mouseDefect.Visibility = Visibility.Hidden;
							mouseDefect.InvalidateVisual();
						}
						if (PlaceDefectVisual(defectPen_Thickness, selectedDefect, laneNumber, defectPosition, topAdditional, bottomAdditional))
						{
							_selectedLaneNumber = laneNumber;
							_selectedDefectPosition = defectPosition;
							if (DefectClicked != null)
								DefectClicked(laneNumber, defectPosition, _selectedDefectStorageIndex);
						}
						break;
				}
			}
			SelectTrack(location, leftValues, rightValues, logicalToPhysical, out trackNumber, out eventPosition, out _selectedTrackStorageIndex);
			if (trackNumber >= 0)
			{
				switch (actionFocusOrClick)
				{
					case nqTickBarUserAction.focus:
						if (PlaceEventVisual(defectPen_Thickness, mouseEvent, trackNumber, eventPosition, topAdditional, bottomAdditional) && EventFocused!=null)
							EventFocused(trackNumber, eventPosition);
						break;
					case nqTickBarUserAction.click:
						if (mouseEvent != null)
						{
							mouseEvent.Visibility = Visibility.Hidden;
							mouseEvent.InvalidateVisual();
						}
						if (PlaceEventVisual(defectPen_Thickness, selectedEvent, trackNumber, eventPosition, topAdditional, bottomAdditional))
						{
							_selectedTrackNumber = trackNumber;
							_selectedEventPosition = eventPosition;
							if (EventClicked != null)
								EventClicked(trackNumber, eventPosition, _selectedTrackStorageIndex);
						}
						break;
				}
			}
		}

		private bool PlaceDefectVisual(double defectPen_Thickness, DefectSelection aDefectVisual, int aLaneNumber, double aDefectPosition, int aTopAdditional, int aBottomAdditional)
		{
			if (VirtualWidth == 0d || ActualHeight == 0d)
				return false;
			if (Visibility != Visibility.Visible)
				return false;
			if (aDefectVisual == null)
				return false;
			if (aLaneNumber >= 0 && aDefectPosition >= 0)
			{
				double logicalToPhysical = _getLogicalToPhysical();
				double leftValues = VirtualX;
				double rightValues = leftValues + VirtualWidth / currentDefectSize;
				double laneStep = ConfigurationProvider.LaneArrangement == LaneArrangement.UpDown ? ConfigurationProvider.LaneHeight + ConfigurationProvider.LaneSpace : -ConfigurationProvider.LaneHeight - ConfigurationProvider.LaneSpace;
				double top = (ConfigurationProvider.LaneArrangement == LaneArrangement.UpDown ? ConfigurationProvider.lanesStart : ConfigurationProvider.lanesStop) + aLaneNumber * laneStep - ConfigurationProvider.LaneHeight / 2;
				double left = (ConfigurationProvider.RollDirection == RollDirection.LeftRight ? (aDefectPosition - leftValues) * logicalToPhysical : (rightValues - aDefectPosition) * logicalToPhysical) - logicalToPhysical / 2;
				double penOverhang = (defectPen_Thickness - currentDefectSize) / 2;
				aDefectVisual.Location = new Point(left - penOverhang, top - aTopAdditional);
				aDefectVisual.Width = defectPen_Thickness;
				aDefectVisual.Height = ConfigurationProvider.LaneHeight + (aTopAdditional + aBottomAdditional);
				aDefectVisual.Visibility = Visibility.Visible;
				aDefectVisual.InvalidateVisual();
				return true;
			}
			aDefectVisual.Visibility = Visibility.Hidden;
			return false;
		}

		private bool PlaceEventVisual(double eventPen_Thickness, DefectSelection aEventVisual, int aTrackNumber, double aEventPosition, int aTopAdditional, int aBottomAdditional)
		{
			if (VirtualWidth == 0d || ActualHeight == 0d)
				return false;
			if (Visibility != Visibility.Visible)
				return false;
			if (aEventVisual == null)
				return false;
			if (aTrackNumber >= 0 && aEventPosition >= 0)
			{
				double logicalToPhysical = _getLogicalToPhysical();
				double leftValues = VirtualX;
				double rightValues = leftValues + VirtualWidth / currentEventSize;
				double trackStep = ConfigurationProvider.LaneArrangement == LaneArrangement.UpDown ? ConfigurationProvider.TrackHeight + ConfigurationProvider.TrackSpace : -ConfigurationProvider.TrackHeight - ConfigurationProvider.TrackSpace;
				double top = (ConfigurationProvider.LaneArrangement == LaneArrangement.UpDown ? ConfigurationProvider.tracksStart : ConfigurationProvider.tracksStop) + aTrackNumber * trackStep - ConfigurationProvider.TrackHeight / 2;
				double left = (ConfigurationProvider.RollDirection == RollDirection.LeftRight ? (aEventPosition - leftValues) * logicalToPhysical : (rightValues - aEventPosition) * logicalToPhysical) - logicalToPhysical / 2;
				double penOverhang = (eventPen_Thickness - currentEventSize) / 2;
				aEventVisual.Location = new Point(left - penOverhang, top - aTopAdditional);
				aEventVisual.Width = eventPen_Thickness;
				aEventVisual.Height = ConfigurationProvider.TrackHeight + (aTopAdditional + aBottomAdditional);
				aEventVisual.Visibility = Visibility.Visible;
				aEventVisual.InvalidateVisual();
				return true;
			}
			aEventVisual.Visibility = Visibility.Hidden;
			return false;
		}

		private double _getLogicalToPhysical()
		{
			double valuesRange = Maximum - Minimum;
			return (currentDefectSize * valuesRange - ReservedSpace) / valuesRange;
		}

		private Rect getScreenRect()
		{
			Visual rootVisual = PresentationSource.FromVisual(this).RootVisual;

			var transform = TransformToAncestor(rootVisual);
			Rect screenRect = new Rect(
							transform.Transform(new Point(0, 0)),
							transform.Transform(new Point(ActualWidth,
														  ActualHeight)));

			for (DependencyObject parent = VisualTreeHelper.GetParent(this);
			   parent != null; parent = VisualTreeHelper.GetParent(parent))
			{

				Visual parentVisual = parent as Visual;

				FrameworkElement parentFE = parent as FrameworkElement;

				if (parentVisual != null && parentFE != null)
				{
					transform = parentVisual.TransformToAncestor(rootVisual);
					Rect parentRect = new Rect(
								transform.Transform(new Point(0, 0)),
								transform.Transform(new Point(parentFE.ActualWidth,
															  parentFE.ActualHeight)));

					screenRect.Intersect(parentRect);
				}
			}
			return screenRect;
		}

		public Rect getRect()
		{
			return new Rect(VirtualX, 0, VirtualWidth, ActualHeight);
		}

		public Rect getRect_NEW_TODO()
		{
			FrameworkElement parentsControl = this;
			while (parentsControl != null && !(parentsControl is Canvas))
				parentsControl = parentsControl.Parent as FrameworkElement;
			var localScrollViewer = ((FrameworkElement)((parentsControl as Canvas).Parent)).Parent as ScrollViewer;
			return new Rect(localScrollViewer.HorizontalOffset, localScrollViewer.VerticalOffset, localScrollViewer.ActualWidth, localScrollViewer.ActualHeight > 17 ? localScrollViewer.ActualHeight - 17 : 0);
		}

		protected override void OnRender(DrawingContext dc)
		{
			if (emergencyInvalidate)
			{
				InternalOnRender(defectPen, lanePen, trackPen, dc);
				emergencyInvalidate = false;
			}
			else if (mNewImageReady)
			{
				DrawReadyImage(dc);
				mNewImageReady = false;
			}
			else
			{
				int width = (int)ActualWidth;
				int height = (int)ActualHeight;
				dc.DrawImage(writeableBitmap, new Rect(0, 0, width, height));
				worker.areNewDataOrCancel.Set();
			}
		}

		protected void DrawReadyImage(DrawingContext dc)
		{
			int width = (int)ActualWidth;
			int height = (int)ActualHeight;
			if (writeableBitmap == null || writeableBitmap.PixelWidth != width || writeableBitmap.PixelHeight != height)
				writeableBitmap = new WriteableBitmap(width, height, 96, 96, PixelFormats.Pbgra32, null);

			Int32Rect rect = new Int32Rect(0, 0, width, height);
			GCHandle pinnedArray = GCHandle.Alloc(mImageData, GCHandleType.Pinned);
			IntPtr pointer = pinnedArray.AddrOfPinnedObject();
			writeableBitmap.WritePixels(rect, pointer, mImageData.Length, writeableBitmap.BackBufferStride);
			dc.DrawImage(writeableBitmap, new Rect(0, 0, width, height));
			pinnedArray.Free();
		}
		protected internal double currentEventSize { get { return currentDefectSize; } }

		private double IntToGlyphs(int number)
		{
			long digits = 0;
			if (number > 0)
			{
				while (number > 0)
				{
					int restars = number / 10;
					int charCode = number - restars * 10;
					conversionNumbers[digits] = charCode;
					number = restars;
					digits++;
				}
			}
			else if (number == 0)
			{
				conversionNumbers[digits] = 0;
				digits++;
			}
			else
			{
				number = -number;
				while (number > 0)
				{
					int restars = number / 10;
					int charCode = number - restars * 10;
					conversionNumbers[digits] = charCode;
					number = restars;
					digits++;
				}
				conversionNumbers[digits] = 16;
				digits++;
			}
			double advanceWidth;
			double scaleStringLength = 0;
			for (long i = 0; i < digits; i++)
			{
				ushort currentGlyph = (ushort)(conversionNumbers[digits - i - 1] + glyphOffset);
				glyphIndexes[i] = currentGlyph;
				advanceWidth = digitAdvanceEmWidths[i];
				advanceWidths[i] = advanceWidth;
				scaleStringLength += advanceWidth;
			}
			return scaleStringLength;
		}
	
		private Geometry[] CreateNumberGlyphs(out GlyphRunDrawing[] drawings)
		{
			string digits = "0123456789";
			int length = digits.Length;
			Geometry[] dest = new Geometry[length];
			drawings = new GlyphRunDrawing[length];
			for (int i = 0; i < length; i++)
			{
				ushort[] indices = new ushort[] { (ushort)(digits[i] - '0' + 19) };
				double advEm2 = digitAdvanceEmWidths[i];
				double[] advs = new double[] { advEm2 };
				var run = new GlyphRun(glyphTypeface, 0, false,
							ConfigurationProvider.ScaleTextFontSize, indices,
							new Point(0, 0), advs, null, null, null, null, null, null);
				dest[i] = run.BuildGeometry();
				dest[i].Freeze();
				drawings[i] = new GlyphRunDrawing(Brushes.Black, run);
				drawings[i].Freeze();
			}
			return dest;
		}


		private double IntToDrawingIndicies(int number, out int numbers)
		{
			int digits = 0;
			if (number > 0)
			{
				while (number > 0)
				{
					int restars = number / 10;
					int charCode = number - restars * 10;
					conversionNumbers[digits] = charCode;
					number = restars;
					digits++;
				}
			}
			else if (number == 0)
			{
				conversionNumbers[digits] = 0;
				digits++;
			}
			else
			{
				number = -number;
				while (number > 0)
				{
					int restars = number / 10;
					int charCode = number - restars * 10;
					conversionNumbers[digits] = charCode;
					number = restars;
					digits++;
				}
				conversionNumbers[digits] = 16;
				digits++;
			}
			double advanceWidth;
			double scaleStringLength = 0;
			for (int i = 0; i < digits; i++)
			{
				ushort currentIndex = (ushort)conversionNumbers[digits - i - 1];
				geometriesIndexes[i] = currentIndex;
				advanceWidth = digitAdvanceEmWidths[i];
				scaleStringLength += advanceWidth;
			}
			numbers = digits;
			return scaleStringLength;
		}
		protected internal void Freeze(bool freeze, bool scrollToMaximum=false)
		{
			if (!isFrozen&freeze)
			{
				isFrozen = freeze;
			}
			else
				if (isFrozen&!freeze)
				{
					isFrozen = freeze;
				}
		}
		protected internal bool IsFrozen { get { return isFrozen; } }

		#region private routines

		private delegate void BitmapThreadDelegate(RenderTargetBitmap bitmap);

		private delegate void CommitVisualEventHandler(DrawingContext context);

		protected internal virtual void BitmapBackgroundRender(ref System.Windows.Media.BitmapCache bc, SyncBackgroundWorker worker, DoWorkEventArgs e)
		{
			RenderTargetBitmap rtb = null;
			int imageDataLength = mImageData.Length;
			while (!worker.CancellationPending)
			{
				// Wait until the action is finished
				worker.areNewDataOrCancel.WaitOne();
				if (worker.CancellationPending)
				{
					e.Result = true;
					return;
				}
				if (worker.Pause)
				{
					worker.Pause = false;
					worker.arePauseReached.Set();
					worker.areResume.WaitOne();
				}
				if (_shouldCreateDefectPen)
				{
					bg_defectPen = _internalCreateDefectPen();
					_shouldCreateDefectPen = false;
				}
				if (_shouldCreateLanePen)
				{
					bg_lanePen = _internalCreateLanePen();
					_shouldCreateLanePen = false;
				}
				if (_shouldCreateTrackPen)
				{
					bg_trackPen = _internalCreateTrackPen();
					_shouldCreateTrackPen = false;
				}


				int width = (int)ActualWidth;
				int height = (int)ActualHeight;
				if (width != 0 && height != 0)
				{
					if (rtb == null || rtb.PixelWidth != width || rtb.PixelHeight != height)
					{
						PropertyInfo systemDpiXProperty = typeof(SystemParameters).GetProperty("DpiX", BindingFlags.NonPublic | BindingFlags.Static);
						PropertyInfo systemDpiYProperty = typeof(SystemParameters).GetProperty("Dpi", BindingFlags.NonPublic | BindingFlags.Static);
						Int32 systemDpiX = (Int32)systemDpiXProperty.GetValue(null, null);
						Int32 systemDpiY = (Int32)systemDpiYProperty.GetValue(null, null);
						rtb = new RenderTargetBitmap(width, height, systemDpiX, systemDpiY, m_pixelFormat);
					}


					DrawingVisual drawingVisual = new DrawingVisual();
					TextOptions.SetTextRenderingMode(drawingVisual, System.Windows.Media.TextRenderingMode.Auto);
					TextOptions.SetTextFormattingMode(drawingVisual, System.Windows.Media.TextFormattingMode.Ideal);
					RenderOptions.SetClearTypeHint(drawingVisual, System.Windows.Media.ClearTypeHint.Auto);

					DrawingContext dc = drawingVisual.RenderOpen();
					try
					{

						InternalOnRender(bg_defectPen, bg_lanePen, bg_trackPen, dc);

					}
					catch (RuntimeWrappedException w) { nqLog.LogException(w); }
					catch (Exception ex)
					{ nqLog.LogException(ex); }
					dc.Close();
					rtb.Render(drawingVisual);


					GCHandle pinnedArray = GCHandle.Alloc(mImageData, GCHandleType.Pinned);
					IntPtr pointer = pinnedArray.AddrOfPinnedObject();
					int stride = rtb.PixelWidth * ((rtb.Format.BitsPerPixel + 7) / 8);
					rtb.CopyPixels(new Int32Rect(0, 0, width, height), pointer, imageDataLength, stride);
					pinnedArray.Free();

					if (!useThread)
						worker.ReportProgress(1);
				}
			}
			if (worker.CancellationPending)
			{
				e.Result = true;
				return;
			}

		}

		[STAThread]
		private void worker_DoWork(object sender, DoWorkEventArgs e)
		{
			try
			{
				SyncBackgroundWorker worker = (SyncBackgroundWorker)sender;
				System.Windows.Media.BitmapCache bc = new System.Windows.Media.BitmapCache();
				BitmapBackgroundRender(ref bc, worker, e);
			}
			catch (RuntimeWrappedException w)
			{
				nqLog.LogException(w);
				(sender as SyncBackgroundWorker).UI.Post(new System.Threading.SendOrPostCallback((object state) => { TubeSystem.nqExceptionHandler.HandleException("WPF tick bar background renderer", w); }), null);
			}
			catch (Exception ex)
			{
				nqLog.LogException(ex);
				(sender as SyncBackgroundWorker).UI.Post(new System.Threading.SendOrPostCallback((object state) => { TubeSystem.nqExceptionHandler.HandleException("WPF tick bar background renderer", ex); }), null);
			}
		}

		[STAThread]
		void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			try
			{
				mNewImageReady = true;
				InvalidateVisual();
			}
			catch (RuntimeWrappedException w)
			{
				nqLog.LogException(w);
				(sender as SyncBackgroundWorker).UI.Post(new System.Threading.SendOrPostCallback((object state) => { TubeSystem.nqExceptionHandler.HandleException("WPF tick bar background renderer", w); }), null);
			}
			catch (Exception ex)
			{
				nqLog.LogException(ex);
				(sender as SyncBackgroundWorker).UI.Post(new System.Threading.SendOrPostCallback((object state) => { TubeSystem.nqExceptionHandler.HandleException("WPF tick bar background renderer", ex); }), null);
			}
		}
		void worker_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e)
		{
			try
			{
				BitmapOnPaintRTB(null);
			}
			catch (RuntimeWrappedException w)
			{
				nqLog.LogException(w);
				(sender as SyncBackgroundWorker).UI.Post(new System.Threading.SendOrPostCallback((object state) => { TubeSystem.nqExceptionHandler.HandleException("WPF tick bar background renderer", w); }), null);
			}
			catch (Exception ex)
			{
				nqLog.LogException(ex);
				(sender as SyncBackgroundWorker).UI.Post(new System.Threading.SendOrPostCallback((object state) => { TubeSystem.nqExceptionHandler.HandleException("WPF tick bar background renderer", ex); }),null);
			}
		}

		#endregion

		#region scales and defects render methods

		protected internal virtual void BitmapOnPaintRTB(RenderTargetBitmap aRTB)
		{
			mNewImageReady = true;
			this.InvalidateVisual();
		}

		protected internal virtual void InternalOnRender(Pen aDefectPen, Pen aLanePen, Pen aTrackPen, DrawingContext dc)
		{
			long now = Stopwatch.GetTimestamp();
			double millisecondsOnRender = (now - lastOnRender) / (double)Stopwatch.Frequency;
			lastOnRender = now;

			if (Visibility != Visibility.Visible)
				return;

			double valuesRange = Maximum - Minimum;
			long maxDecimalDecades = GetMaxDecimalDecades(Maximum) + ConfigurationProvider.ReservedChars;
			if (maxDecimalDecades < ConfigurationProvider.MinChars)
				maxDecimalDecades = ConfigurationProvider.MinChars;
			double maxWidth = typefaceWidthOf8 * maxDecimalDecades;
			maxWidth = Math.Ceiling(maxWidth) + ConfigurationProvider.TickTextSpace;

			double currentVirtualWidth = currentDefectSize * valuesRange;
			double virtualWidth = valuesRange / (currentVirtualWidth / maxWidth);
			virtualWidth = Math.Ceiling(virtualWidth);
			double NiceRange = niceNum(virtualWidth, false);
			double maxTicks = 500;
			var d = niceNum(NiceRange / (maxTicks - 1), true);
			double graphmin = Math.Floor(Minimum / d);
			double graphmax = Math.Ceiling(Maximum / d);
			long graphrange = (long)virtualWidth;
			long numFraq = graphrange % 10;
			TickFrequency = NiceRange;


			double rightVaues = valuesRange;
			if (VirtualWidthAsync > 1d)
				rightVaues = rightVaues / (currentVirtualWidth / VirtualWidthAsync);
			double num = valuesRange / TickFrequency / currentVirtualWidth;
			double leftValues = VirtualX;
			double rightValues = leftValues + VirtualWidthAsync / currentDefectSize;


			double x = leftValues / TickFrequency;
			double xcast = (int)(leftValues / TickFrequency);
			double firstTickValue = (xcast < x ? xcast + 1 : xcast) * TickFrequency + Minimum;


			double startAt = -(x - xcast);
			double offset = startAt * TickFrequency;
			double howMuchNumbers = startAt / num;
			rightVaues -= offset;
			double width = ReservedSpace;
			double logicalToPhysical = (currentVirtualWidth - ReservedSpace) / valuesRange;

			if (!tickBrush.IsFrozen)
				tickBrush.Freeze();
			if (!aDefectPen.IsFrozen)
				aDefectPen.Freeze();

			dc.DrawRectangle(ConfigurationProvider.Fill, null, new Rect(0, 0, ActualWidth, ActualHeight));
			double lastTickValue = RenderScale(dc, firstTickValue, leftValues, rightValues, rightVaues, logicalToPhysical, ActualHeight);
			double tickStart = ConfigurationProvider.lanesStart - ConfigurationProvider.LaneHeight / 2 - ConfigurationProvider.LaneSpace / 2;
			double tickStop = ConfigurationProvider.tracksStop + ConfigurationProvider.TrackHeight / 2 + ConfigurationProvider.TrackSpace / 2;
			RenderDefects(aDefectPen, aLanePen, aTrackPen, dc, lastTickValue, VirtualWidthAsync, leftValues, rightValues, logicalToPhysical);
			DrawMarkers(dc, leftValues, rightValues, tickStart, tickStop, logicalToPhysical);
		}

		protected void DrawMarkers(DrawingContext dc, double leftValues, double rightValues, double tickStart, double tickStop, double logicalToPhysical)
		{
			foreach (nqRollMapMarker marker in ConfigurationProvider.Markers)
			{
				double position = ConfigurationProvider.Position - marker.Distance;
				if (position >= leftValues && position <= rightValues)
				{
					double x = ConfigurationProvider.RollDirection == RollDirection.LeftRight ?
						(position - leftValues) * logicalToPhysical
						: (rightValues - position) * logicalToPhysical;
					dc.DrawLine(marker.Pen, new Point(x, tickStart), new Point(x, tickStop));
				}
			}
		}

		protected double RenderScale_working_good(DrawingContext dc, double firstTickValue, double rightValues, double num, double left, double logicalToPhysical, double bounds2_Height)
		{
			GlyphRun glyphRun = null;
			double x = 0d;
			double tickValue = firstTickValue;
			while (tickValue <= firstTickValue + num && tickValue <= Maximum && tickValue <= rightValues)
				tickValue += TickFrequency;
			double lastTickValue = tickValue;
			for (tickValue = firstTickValue; tickValue <= firstTickValue + num && tickValue <= Maximum && tickValue <= rightValues; tickValue += TickFrequency)
			{
				x = left + (rightValues - tickValue) * logicalToPhysical;
				double textWidth = IntToGlyphs((int)tickValue);
				if (x >= left)
				{
					dc.DrawLine(tickPen, new Point(x, 20), new Point(x, 50));
					if (TicksPlacement != nqWPFTicksPlacement.None)
					{
						double textStart = x - textWidth / 2;
						if (TicksPlacement == nqWPFTicksPlacement.Top || TicksPlacement == nqWPFTicksPlacement.Both)
						{
							glyphRun = new GlyphRun(glyphTypeface, 0, false, ConfigurationProvider.ScaleTextFontSize, glyphIndexes,
								new Point(textStart, ConfigurationProvider.topTextOffset), advanceWidths, null, null, null, null, null, null);
							dc.DrawGlyphRun(tickBrush, glyphRun);
						}
						if (TicksPlacement == nqWPFTicksPlacement.Bottom || TicksPlacement == nqWPFTicksPlacement.Both)
						{
							double bottomOffset = ConfigurationProvider.bottomTextOffset;
							glyphRun = new GlyphRun(glyphTypeface, 0, false, ConfigurationProvider.ScaleTextFontSize, glyphIndexes,
								new Point(textStart, bottomOffset), advanceWidths, null, null, null, null, null, null);
							dc.DrawGlyphRun(tickBrush, glyphRun);
						}
					}
				}
			}
			return lastTickValue;
		}

		protected double RenderScale(DrawingContext dc, double firstTickValue, double leftValues, double rightValues, double num, double logicalToPhysical, double bounds2_Height)
		{
			TranslateTransform transform = null;
			double tickValue;
			double x = 0d;
			double tickStart = ConfigurationProvider.lanesStart - ConfigurationProvider.LaneHeight / 2 - ConfigurationProvider.LaneSpace / 2;
			double tickStop = ConfigurationProvider.tracksStop + ConfigurationProvider.TrackHeight / 2 + ConfigurationProvider.TrackSpace / 2;
			double topOffset = Math.Round(ConfigurationProvider.topTextOffset);
			double bottomOffset = Math.Round(ConfigurationProvider.bottomTextOffset + glyphTypeface.Height * ConfigurationProvider.ScaleTextFontSize / 2);
			for (tickValue = firstTickValue; tickValue <= firstTickValue + num && tickValue <= Maximum && tickValue <= rightValues; tickValue += TickFrequency)
			{
				x = ConfigurationProvider.RollDirection == RollDirection.LeftRight ?
					(tickValue - leftValues) * logicalToPhysical
					: (rightValues - tickValue) * logicalToPhysical;
				int digits;
				double textWidth = IntToDrawingIndicies((int)tickValue, out digits);
				if (x >= 0)
				{
					dc.DrawLine(tickPen, new Point(x, tickStart), new Point(x, tickStop));
					if (TicksPlacementAsync != nqWPFTicksPlacement.None)
					{
						double textStart = x - textWidth / 2;
						if (TicksPlacementAsync == nqWPFTicksPlacement.Top || TicksPlacementAsync == nqWPFTicksPlacement.Both)
						{
							double digitX = textStart;
							for (int i = 0; i < digits; i++)
							{
								int digit = geometriesIndexes[i];
								if (digit >= typefacedDrawings.Length)
									continue;
								GlyphRunDrawing drawing = typefacedDrawings[digit];
								transform = new TranslateTransform(digitX, topOffset);
								dc.PushTransform(transform);
								dc.DrawDrawing(drawing);
								dc.Pop();
								digitX += digitAdvanceEmWidths[digit];
							}
						}
						if (TicksPlacementAsync == nqWPFTicksPlacement.Bottom || TicksPlacementAsync == nqWPFTicksPlacement.Both)
						{
							double digitX = textStart;
							for (int i = 0; i < digits; i++)
							{
								int digit = geometriesIndexes[i];
								if (digit >= typefacedDrawings.Length)
									continue;
								GlyphRunDrawing drawing = typefacedDrawings[digit];
								transform = new TranslateTransform(digitX, bottomOffset);
								dc.PushTransform(transform);
								dc.DrawDrawing(drawing);
								dc.Pop();
								digitX += digitAdvanceEmWidths[digit];
							}
						}
					}
				}
			}
			return tickValue;
		}

		protected internal void ReplaceSelectedDefectVisual(bool forceVisibility = false)
		{
			if (selectedDefect.Visibility == System.Windows.Visibility.Visible | forceVisibility)
			{
				selectedDefect.Visibility = System.Windows.Visibility.Visible;
				PlaceDefectVisual(defectPen.Thickness, selectedDefect, _selectedLaneNumber, _selectedDefectPosition, topAdditional, bottomAdditional);
			}
		}

		protected internal void ReplaceSelectedEventVisual(bool forceVisibility = false)
		{
			if (selectedEvent.Visibility == System.Windows.Visibility.Visible | forceVisibility)
			{
				selectedEvent.Visibility = System.Windows.Visibility.Visible;
				PlaceEventVisual(trackPen.Thickness, selectedEvent, _selectedTrackNumber, _selectedEventPosition, topAdditional, bottomAdditional);
			}
		}

		protected internal void HideSelectedDefectVisual()
		{
			selectedDefect.Visibility = System.Windows.Visibility.Hidden;
		}

		protected internal void HideSelectedEventVisual()
		{
			selectedEvent.Visibility = System.Windows.Visibility.Hidden;
		}

		protected void RenderDefects_ok_default(Pen defectPen, Pen lanePen, DrawingContext dc, double lastTickValue, double renderingWidth, double leftValues, double rightValues, double logicalToPhysical)
		{
			Point firstPoint = new Point();
			Point secondPoint = new Point();
			double halfHeight = ConfigurationProvider.LaneHeight / 2;
			double drawingTruncateValue = renderingWidth;
			double valueToDrawAt;
			StreamGeometry defectsGeometry = new StreamGeometry();
			double lanesStart = ConfigurationProvider.LaneArrangement == LaneArrangement.UpDown ? ConfigurationProvider.lanesStart : ConfigurationProvider.lanesStop;
			double lanesHeight = ConfigurationProvider.LaneArrangement == LaneArrangement.UpDown ? ConfigurationProvider.LaneHeight : -ConfigurationProvider.LaneHeight;
			double lanesSpace = ConfigurationProvider.LaneArrangement == LaneArrangement.UpDown ? ConfigurationProvider.LaneSpace : -ConfigurationProvider.LaneSpace;
			using (StreamGeometryContext context = defectsGeometry.Open())
			{
				for (int tr = 0; tr < ConfigurationProvider.ActiveLanes; tr++)
				{
					dc.DrawLine(lanePen, new Point(0, lanesStart), new Point(renderingWidth, lanesStart));
					firstPoint.Y = lanesStart - halfHeight;
					secondPoint.Y = lanesStart + halfHeight;
					foreach (nqLaneError defect in nqDefectsProvider.Instance.Defects[tr])
					{
						double position = defect.DefectPosition;
						if (position >= leftValues && position <= rightValues && position <= Maximum && position >= Minimum)
						{
							valueToDrawAt = ConfigurationProvider.RollDirection == RollDirection.LeftRight ?
								((position - leftValues) * logicalToPhysical)
								: ((rightValues - position) * logicalToPhysical);
							if (valueToDrawAt <= drawingTruncateValue && valueToDrawAt >= 0)
							{
								firstPoint.X = secondPoint.X = valueToDrawAt;
								context.BeginFigure(firstPoint, false, false);
								context.LineTo(secondPoint, true, false);
							}
						}
					}
					lanesStart = lanesStart + lanesHeight;
					lanesStart = lanesStart + lanesSpace;
				}
				context.Close();
			}
			defectsGeometry.Freeze();
			dc.DrawGeometry(null, defectPen, defectsGeometry);
		}

		protected void RenderDefects(Pen defectPen, Pen lanePen, Pen trackPen, DrawingContext dc, double lastTickValue, double renderingWidth, double leftValues, double rightValues, double logicalToPhysical)
		{
			int count = 0;
			Point firstPoint;
			firstPoint = new Point();
			Point secondPoint;
			secondPoint = new Point();
			double drawingTruncateValue = renderingWidth;
			double halfDefectLineWidth = defectPen.Thickness / 2;
			double valueToDrawAt;
			StreamGeometry defectsGeometry = new StreamGeometry();
			double lanesStart = ConfigurationProvider.LaneArrangement == LaneArrangement.UpDown ? ConfigurationProvider.lanesStart : ConfigurationProvider.lanesStop;
			double lanesHeight = ConfigurationProvider.LaneArrangement == LaneArrangement.UpDown ? ConfigurationProvider.LaneHeight : -ConfigurationProvider.LaneHeight;
			double lanesSpace = ConfigurationProvider.LaneArrangement == LaneArrangement.UpDown ? ConfigurationProvider.LaneSpace : -ConfigurationProvider.LaneSpace;
			double halfHeight = ConfigurationProvider.LaneHeight / 2;
			StreamGeometryContext context = defectsGeometry.Open();
			for (int tr = 0; tr < ConfigurationProvider.ActiveLanes; tr++)
			{
				dc.DrawLine(lanePen, new Point(0, lanesStart), new Point(renderingWidth, lanesStart));
				firstPoint.Y = lanesStart - halfHeight;
				secondPoint.Y = lanesStart + halfHeight;
				var list = nqDefectsProvider.Instance.Defects[tr];
				int listCount = list.Count;
				for (int i = 0; i < listCount; i++)
				{
					var defect = list[i];
					if (defect==null)
						continue;
					double position = defect.DefectPosition;
					if (position >= leftValues && position <= rightValues && position <= Maximum && position >= Minimum)
					{
						valueToDrawAt = ConfigurationProvider.RollDirection == RollDirection.LeftRight ?
							((position - leftValues) * logicalToPhysical)
							: ((rightValues - position) * logicalToPhysical);
						if (valueToDrawAt <= drawingTruncateValue && valueToDrawAt >= 0)
						{
							double intermediateValueToDrawAt = valueToDrawAt;
							secondPoint.X = intermediateValueToDrawAt;
							firstPoint.X = intermediateValueToDrawAt;
							context.BeginFigure(firstPoint, false, false);
							context.LineTo(secondPoint, true, false);
							count++;
							if (count > 100)
							{
								context.Close();
								defectsGeometry.Freeze();
								dc.DrawGeometry(null, defectPen, defectsGeometry);
								count = 0;
								defectsGeometry = new StreamGeometry();
								context = defectsGeometry.Open();
							}
						}
					}
				}
				lanesStart = lanesStart + lanesHeight;
				lanesStart = lanesStart + lanesSpace;
			}
			double halfTrackHeight = ConfigurationProvider.TrackHeight / 2;
			double traksStart = ConfigurationProvider.LaneArrangement == LaneArrangement.UpDown ? ConfigurationProvider.tracksStart : ConfigurationProvider.tracksStop;
			double tracksHeight = ConfigurationProvider.LaneArrangement == LaneArrangement.UpDown ? ConfigurationProvider.TrackHeight : -ConfigurationProvider.TrackHeight;
			double tracksSpace = ConfigurationProvider.LaneArrangement == LaneArrangement.UpDown ? ConfigurationProvider.TrackSpace : -ConfigurationProvider.TrackSpace;
			for (int tr = 0; tr < ConfigurationProvider.ExtraTracks; tr++)
			{
				dc.DrawLine(trackPen, new Point(0, traksStart), new Point(renderingWidth, traksStart));
				firstPoint.Y = traksStart - halfTrackHeight;
				secondPoint.Y = traksStart + halfTrackHeight;
				var eventsList = nqDefectsProvider.Instance.TrackEvents[tr];
				int eventsListCount = eventsList.Count;
				for (int i = 0; i < eventsListCount; i++)
				{
					var trackEvent = eventsList[i];
					if (trackEvent==null)
						continue;
					double position = trackEvent.DefectPosition;
					if (position >= leftValues && position <= rightValues && position <= Maximum && position >= Minimum)
					{
						valueToDrawAt = ConfigurationProvider.RollDirection == RollDirection.LeftRight ?
							((position - leftValues) * logicalToPhysical)
							: ((rightValues - position) * logicalToPhysical);
						if (valueToDrawAt <= drawingTruncateValue && valueToDrawAt >= 0)
						{
							double intermediateValueToDrawAt = valueToDrawAt;
							secondPoint.X = intermediateValueToDrawAt;
							firstPoint.X = intermediateValueToDrawAt;
							context.BeginFigure(firstPoint, false, false);
							context.LineTo(secondPoint, true, false);
							count++;
							if (count > 100)
							{
								context.Close();
								defectsGeometry.Freeze();
								dc.DrawGeometry(null, defectPen, defectsGeometry);
								count = 0;
								defectsGeometry = new StreamGeometry();
								context = defectsGeometry.Open();
							}
						}
					}
				}
				traksStart = traksStart + tracksHeight;
				traksStart = traksStart + tracksSpace;
			}
			context.Close();
			defectsGeometry.Freeze();
			dc.DrawGeometry(Brushes.Yellow, defectPen, defectsGeometry);
			
		}

		protected void RenderDefects_ugly(Pen defectPen, Pen lanePen, DrawingContext dc, double lastTickValue, double renderingWidth, double leftValues, double rightValues, double logicalToPhysical)
		{
			int count = 0;
			Point topPoint = new Point();
			Point bottomPoint = new Point();
			double halfHeight = ConfigurationProvider.LaneHeight / 2;
			double drawingTruncateValue = renderingWidth;
			double halfDefectLineWidth = defectPen.Thickness / 2;
			double valueToDrawAt;
			StreamGeometry defectsGeometry = new StreamGeometry();
			double lanesStart = ConfigurationProvider.LaneArrangement == LaneArrangement.UpDown ? ConfigurationProvider.lanesStart : ConfigurationProvider.lanesStop;
			double lanesHeight = ConfigurationProvider.LaneArrangement == LaneArrangement.UpDown ? ConfigurationProvider.LaneHeight : -ConfigurationProvider.LaneHeight;
			double lanesSpace = ConfigurationProvider.LaneArrangement == LaneArrangement.UpDown ? ConfigurationProvider.LaneSpace : -ConfigurationProvider.LaneSpace;
			StreamGeometryContext context = defectsGeometry.Open();
			for (int tr = 0; tr < ConfigurationProvider.ActiveLanes; tr++)
			{
				dc.DrawLine(lanePen, new Point(0, lanesStart), new Point(renderingWidth, lanesStart));
				topPoint.Y = lanesStart - halfHeight;
				bottomPoint.Y = lanesStart + halfHeight;
				var list = nqDefectsProvider.Instance.Defects[tr];
				int listCount = list.Count;
				for (int i = 0; i < listCount; i++)
				{
					double position = list[i].DefectPosition;
					if (position >= leftValues && position <= rightValues && position <= Maximum && position >= Minimum)
					{
						valueToDrawAt = ConfigurationProvider.RollDirection == RollDirection.LeftRight ?
							((position - leftValues) * logicalToPhysical)
							: ((rightValues - position) * logicalToPhysical);
						if (valueToDrawAt <= drawingTruncateValue && valueToDrawAt >= 0)
						{
							topPoint.X = valueToDrawAt - halfDefectLineWidth;
							context.BeginFigure(topPoint, true, true);
							topPoint.X = valueToDrawAt + halfDefectLineWidth;
							context.LineTo(topPoint, false, false);
							bottomPoint.X = valueToDrawAt + halfDefectLineWidth;
							context.LineTo(bottomPoint, false, false);
							bottomPoint.X = valueToDrawAt - halfDefectLineWidth;
							context.LineTo(bottomPoint, false, false);
							count++;
							if (count > 100)
							{
								context.Close();
								defectsGeometry.Freeze();
								dc.DrawGeometry(Brushes.Red, null, defectsGeometry);
								count = 0;
								defectsGeometry = new StreamGeometry();
								context = defectsGeometry.Open();
							}
						}
					}
				}
				lanesStart = lanesStart + lanesHeight;
				lanesStart = lanesStart + lanesSpace;
			}
			context.Close();
			defectsGeometry.Freeze();
			dc.DrawGeometry(Brushes.Red, null, defectsGeometry);
		}

		protected void RenderDefects_ugly_brush(Pen defectPen, Pen lanePen, DrawingContext dc, double lastTickValue, double renderingWidth, double leftValues, double rightValues, double logicalToPhysical)
		{
			int count = 0;
			Point topPoint = new Point();
			Point bottomPoint = new Point();
			double halfHeight = ConfigurationProvider.LaneHeight / 2;
			double drawingTruncateValue = renderingWidth;
			double halfDefectLineWidth = defectPen.Thickness / 2;
			double valueToDrawAt;
			StreamGeometry defectsGeometry = new StreamGeometry();
			double lanesStart = ConfigurationProvider.LaneArrangement == LaneArrangement.UpDown ? ConfigurationProvider.lanesStart : ConfigurationProvider.lanesStop;
			double lanesHeight = ConfigurationProvider.LaneArrangement == LaneArrangement.UpDown ? ConfigurationProvider.LaneHeight : -ConfigurationProvider.LaneHeight;
			double lanesSpace = ConfigurationProvider.LaneArrangement == LaneArrangement.UpDown ? ConfigurationProvider.LaneSpace : -ConfigurationProvider.LaneSpace;
			StreamGeometryContext context = defectsGeometry.Open();
			for (int tr = 0; tr < ConfigurationProvider.ActiveLanes; tr++)
			{
				dc.DrawLine(lanePen, new Point(0, lanesStart), new Point(renderingWidth, lanesStart));
				topPoint.Y = lanesStart - halfHeight;
				bottomPoint.Y = lanesStart + halfHeight;
				var list = nqDefectsProvider.Instance.Defects[tr];
				int listCount = list.Count;
				for (int i = 0; i < listCount; i++)
				{
					double position = list[i].DefectPosition;
					if (position >= leftValues && position <= rightValues && position <= Maximum && position >= Minimum)
					{
						valueToDrawAt = ConfigurationProvider.RollDirection == RollDirection.LeftRight ?
							((position - leftValues) * logicalToPhysical)
							: ((rightValues - position) * logicalToPhysical);
						if (valueToDrawAt <= drawingTruncateValue && valueToDrawAt >= 0)
						{
							topPoint.X = valueToDrawAt - halfDefectLineWidth;
							bottomPoint.X = valueToDrawAt - halfDefectLineWidth;
							context.BeginFigure(topPoint, true, true);
							topPoint.X = valueToDrawAt + halfDefectLineWidth;
							context.LineTo(topPoint, false, false);
							bottomPoint.X = valueToDrawAt + halfDefectLineWidth;
							context.LineTo(bottomPoint, false, false);
							bottomPoint.X = valueToDrawAt - halfDefectLineWidth;
							context.LineTo(bottomPoint, false, false);
							count++;
							if (count > 100)
							{
								context.Close();
								defectsGeometry.Freeze();
								dc.DrawGeometry(Brushes.Red, null, defectsGeometry);
								count = 0;
								defectsGeometry = new StreamGeometry();
								context = defectsGeometry.Open();
							}
						}
					}
				}
				lanesStart = lanesStart + lanesHeight;
				lanesStart = lanesStart + lanesSpace;
			}
			context.Close();
			defectsGeometry.Freeze();
			dc.DrawGeometry(Brushes.Red, null, defectsGeometry);
		}

		protected void SelectDefect(Point mousePosition, double leftValues, double rightValues, double logicalToPhysical
			, out int laneNumber, out double defectPosition, out int storageIndex)
		{
			var heightInc = ConfigurationProvider.LaneArrangement == LaneArrangement.UpDown ? ConfigurationProvider.LaneHeight : -ConfigurationProvider.LaneHeight;
			var spaceInc = ConfigurationProvider.LaneArrangement == LaneArrangement.UpDown ? ConfigurationProvider.LaneSpace : -ConfigurationProvider.LaneSpace;
			var laneStart = ConfigurationProvider.LaneArrangement == LaneArrangement.UpDown ? ConfigurationProvider.lanesStart - ConfigurationProvider.LaneHeight / 2 : ConfigurationProvider.lanesStop + ConfigurationProvider.LaneHeight / 2;
			laneNumber = -1;
			defectPosition = -1;
			storageIndex = -1;
			if (ConfigurationProvider.LaneArrangement == LaneArrangement.UpDown)
			{
				for (int lane = 0; lane < ConfigurationProvider.ActiveLanes; lane++)
				{
					if (laneStart <= mousePosition.Y && laneStart + ConfigurationProvider.LaneHeight >= mousePosition.Y)
					{
						laneNumber = lane;
						break;
					}
					laneStart += heightInc;
					laneStart += spaceInc;
				}
			}
			else
			{
				for (int lane = 0; lane < ConfigurationProvider.ActiveLanes; lane++)
				{
					if (laneStart >= mousePosition.Y && laneStart - ConfigurationProvider.LaneHeight <= mousePosition.Y)
					{
						laneNumber = lane;
						break;
					}
					laneStart += heightInc;
					laneStart += spaceInc;
				}
			}
			if (laneNumber < 0)
				return;
			var list = nqDefectsProvider.Instance.Defects[laneNumber];
			var defectWidth = currentDefectSize >= ConfigurationProvider.MinDefectVirtualWidth ? currentDefectSize : ConfigurationProvider.MinDefectVirtualWidth;
			double minX = mousePosition.X - defectWidth / 2;
			double maxX = mousePosition.X + defectWidth / 2;
			double minDistance = double.MaxValue;
			int listCount = list.Count;
			for (int i = 0; i < listCount; i++)
			{
				var defect = list[i];
				double position = defect.DefectPosition;
				if (position >= leftValues && position <= rightValues && position <= Maximum && position >= Minimum)
				{
					double physicalPosition = ConfigurationProvider.RollDirection == RollDirection.LeftRight ? ((position - leftValues) * logicalToPhysical) :
						((rightValues - position) * logicalToPhysical);
					if (physicalPosition >= minX && physicalPosition <= maxX)
					{
						double distance = Math.Abs(mousePosition.X - physicalPosition);
						if (distance < minDistance)
						{
							defectPosition = position;
							storageIndex = defect.StorageIndex;
							minDistance = distance;
						}
					}
				}
			}
		}
		protected void SelectTrack(Point mousePosition, double leftValues, double rightValues, double logicalToPhysical
			, out int trackNumber, out double eventPosition, out int storageIndex)
		{
			var heightInc = ConfigurationProvider.LaneArrangement == LaneArrangement.UpDown ? ConfigurationProvider.TrackHeight : -ConfigurationProvider.TrackHeight;
			var spaceInc = ConfigurationProvider.LaneArrangement == LaneArrangement.UpDown ? ConfigurationProvider.TrackSpace : -ConfigurationProvider.TrackSpace;
			var tracksStart = ConfigurationProvider.LaneArrangement == LaneArrangement.UpDown ? ConfigurationProvider.tracksStart - ConfigurationProvider.TrackHeight / 2 : ConfigurationProvider.tracksStop + ConfigurationProvider.TrackHeight / 2;
			trackNumber = -1;
			eventPosition = -1;
			storageIndex = -1;
			if (ConfigurationProvider.LaneArrangement == LaneArrangement.UpDown)
			{
				for (int track = 0; track < ConfigurationProvider.ExtraTracks; track++)
				{
					if (tracksStart <= mousePosition.Y && tracksStart + ConfigurationProvider.TrackHeight >= mousePosition.Y)
					{
						trackNumber = track;
						break;
					}
					tracksStart += heightInc;
					tracksStart += spaceInc;
				}
			}
			else
			{
				for (int track = 0; track < ConfigurationProvider.ExtraTracks; track++)
				{
					if (tracksStart >= mousePosition.Y && tracksStart - ConfigurationProvider.TrackHeight <= mousePosition.Y)
					{
						trackNumber = track;
						break;
					}
					tracksStart += heightInc;
					tracksStart += spaceInc;
				}
			}
			if (trackNumber < 0)
				return;
			var list = nqDefectsProvider.Instance.TrackEvents[trackNumber];
			var defectWidth = currentDefectSize >= ConfigurationProvider.MinDefectVirtualWidth ? currentDefectSize : ConfigurationProvider.MinDefectVirtualWidth;
			double minX = mousePosition.X - defectWidth / 2;
			double maxX = mousePosition.X + defectWidth / 2;
			double minDistance = double.MaxValue;
			int listCount = list.Count;
			for (int i = 0; i < listCount; i++)
			{
				var trackEvent = list[i];
				double position = trackEvent.DefectPosition;
				if (position >= leftValues && position <= rightValues && position <= Maximum && position >= Minimum)
				{
					double physicalPosition = ConfigurationProvider.RollDirection == RollDirection.LeftRight ? ((position - leftValues) * logicalToPhysical) :
						((rightValues - position) * logicalToPhysical);
					if (physicalPosition >= minX && physicalPosition <= maxX)
					{
						double distance = Math.Abs(mousePosition.X - physicalPosition);
						if (distance < minDistance)
						{
							eventPosition = position;
							storageIndex = trackEvent.StorageIndex;
							minDistance = distance;
						}
					}
				}
			}
		}
		#endregion

		#region Automatic scale
		/// <summary>
		/// Calculates a rounded value for scale pitch and range.
		/// </summary>
		/// <param name="range">The value range (max - min).</param>
		/// <param name="round">If set to true it rounds, if false it ceils the calculated value.</param>
		/// <returns>A rounded value for the tick pitch or range.</returns>
		private double niceNum(double range, bool round)
		{
			double exponent;
			double fraction;
			double niceFraction;

			exponent = Math.Floor(Math.Log10(range));
			fraction = range / Math.Pow(10f, exponent);

			// rounds fraction to either 1, 2, 5 or 10
			if (round)
			{
				if (fraction < 1.5)
					niceFraction = 1;
				else if (fraction < 3)
					niceFraction = 2;
				else if (fraction < 7)
					niceFraction = 5;
				else
					niceFraction = 10;
			}
			else
			{
				if (fraction <= 1)
					niceFraction = 1;
				else if (fraction <= 2)
					niceFraction = 2;
				else if (fraction <= 5)
					niceFraction = 5;
				else
					niceFraction = 10;
			}
			return niceFraction * Math.Pow(10f, exponent);
		}

		private long GetMaxDecimalDecades(double value)
		{
			double decades = Math.Log10(value);
			long roundedDecades = (long)Math.Ceiling(decades);
			if (roundedDecades > decades)
				return roundedDecades;
			return roundedDecades + 1;
		}
		#endregion

		#region graphical properties

		#region SelectedPropertyies
		public bool IsDefectSelected {get {return _selectedDefectPosition>=0;}}
		public bool IsEventSelected {get {return _selectedEventPosition>=0;}}
		protected internal double SelectedDefectPosition { get { return _selectedDefectPosition; } set { _selectedDefectPosition = value; } }
		protected internal double SelectedEventPosition { get { return _selectedEventPosition; } set { _selectedEventPosition = value; } }
		protected internal int SelectedLaneNumber { get { return _selectedLaneNumber; } set { _selectedLaneNumber = value; } }
		protected internal int SelectedTrackNumber { get { return _selectedTrackNumber; } set { _selectedTrackNumber = value; } }
		protected double SelectedDefectScaleOffset
		{
			get
			{
				return ConfigurationProvider.RollDirection==RollDirection.LeftRight? _selectedDefectPosition - VirtualWidth / currentDefectSize / 2
					: Maximum - _selectedDefectPosition - VirtualWidth / currentDefectSize / 2;
			}
		}
		protected double SelectedEventScaleOffset
		{
			get
			{
				return ConfigurationProvider.RollDirection==RollDirection.LeftRight? _selectedEventPosition - VirtualWidth / currentDefectSize / 2
					: Maximum - _selectedEventPosition - VirtualWidth / currentDefectSize / 2;
			}
		}
		public double SelectedScaleOffset
		{
			get
			{
				return IsDefectSelected ? SelectedDefectScaleOffset : SelectedEventScaleOffset;
			}
		}

		#endregion

		#region the quadriple of scales properties
		protected internal double Maximum
		{
			get
			{
				return nqDefectsProvider.Instance.Maximum;
			}
			set
			{
				nqDefectsProvider.Instance.Maximum = value;
			}
		}
		protected internal double Minimum
		{
			get
			{
				return nqDefectsProvider.Instance.Minimum;
			}
			set
			{
				nqDefectsProvider.Instance.Minimum = value;
			}
		}
		public double TickFrequency { get; set; }
		public double ReservedSpace { get; set; }
		#endregion

		#region VirtualX virtual values arround
		public double VirtualX
		{
			get { return mVirtualX; }
			set
			{
				if (mVirtualX != value)
				{
					mVirtualX = value;
					InvalidateVisual();
				}
			}
		}
		public double VirtualXMax
		{
			get { return mVirtualX + VirtualWidth/currentDefectSize; }
		}
		public double VirtualWidth
		{
			get { return (double)GetValue(VirtualWidthProperty); }
			set
			{
				SetValue(VirtualWidthProperty, value);
				mVirtualWidth = value;
			}
		}
		public double VirtualWidthAsync
		{
			get { return mVirtualWidth; }
		}
		public nqWPFTicksPlacement TicksPlacement
		{
			get { return (nqWPFTicksPlacement)GetValue(TicksPlacementProperty); }
			set
			{
				SetValue(TicksPlacementProperty, value);
				mTicksPlacement = value;
			}
		}
		private nqWPFTicksPlacement TicksPlacementAsync
		{
			get { return mTicksPlacement; }
		}
		#endregion
		#region pens [and brushes]

		protected internal Pen _createDefectPen()
		{
			_shouldCreateDefectPen = true;
			return _internalCreateDefectPen();
		}
		protected internal Pen _internalCreateDefectPen()
		{
			double penWidth = currentDefectSize>=ConfigurationProvider.MinDefectVisualWidth ? currentDefectSize<=ConfigurationProvider.MaxDefectVisualWidth ? 
				currentDefectSize : ConfigurationProvider.MaxDefectVisualWidth: ConfigurationProvider.MinDefectVisualWidth;
			Pen p = new Pen(ConfigurationProvider.DefectBrush, penWidth);
			p.Freeze();
			return p;
		}

		protected Pen _createLanePen()
		{
			_shouldCreateLanePen = true;
			return _internalCreateLanePen();
		}

		protected Pen _createTrackPen()
		{
			_shouldCreateTrackPen = true;
			return _internalCreateTrackPen();
		}

		protected Pen _internalCreateLanePen()
		{
			Pen p = ConfigurationProvider.LaneHeight >= 1 ?
				new Pen(ConfigurationProvider.LaneBrush, ConfigurationProvider.LaneHeight)
				: new Pen(ConfigurationProvider.LaneBrush, 1);
			p.Freeze();
			return p;
		}
		protected Pen _internalCreateTrackPen()
		{
			Pen p = ConfigurationProvider.TrackHeight >= 1 ?
				new Pen(ConfigurationProvider.TrackBrush, ConfigurationProvider.TrackHeight)
				: new Pen(ConfigurationProvider.TrackBrush, 1);
			p.Freeze();
			return p;
		}
		private static Pen CreateTickPen()
		{
			Pen p = new Pen(Brushes.Black, 0.5);
			p.Freeze();
			return p;
		}
		#endregion
		#endregion

		#region event handlers
		void ConfigurationProvider_HoverBrushChanged()
		{
			if (mouseDefect != null)
			{
				mouseDefect.Brush = ConfigurationProvider.HoverBrush;
				mouseDefect.InvalidateVisual();
			}
			if (mouseEvent != null)
			{
				mouseEvent.Brush = ConfigurationProvider.HoverBrush;
				mouseEvent.InvalidateVisual();
			}
		}

		void ConfigurationProvider_SelectedDefectBrushChanged()
		{
			selectedDefect.Brush = ConfigurationProvider.SelectedDefectBrush;
			selectedDefect.InvalidateVisual();
		}
		void ConfigurationProvider_SelectedEventBrushChanged()
		{
			selectedEvent.Brush = ConfigurationProvider.SelectedEventBrush;
			selectedEvent.InvalidateVisual();
		}
		#endregion

		#region fonts and antialiasing

		protected void _setupFont()
		{
			Typeface typeface = new Typeface(ConfigurationProvider.ScaleTextFontFamily, ConfigurationProvider.ScaleTextFontStyle, ConfigurationProvider.ScaleTextFontWeight, ConfigurationProvider.ScaleTextFontStretch);
			// Check if specified typefaced is installed on client
			if (!typeface.TryGetGlyphTypeface(out glyphTypeface))
				throw new InvalidOperationException("No glyphtypeface found");

			typefaceWidthOf8 = getTypefaceWidthOf8(glyphTypeface, ConfigurationProvider.ScaleTextFontSize);

			for (ushort i = 0; i < 10; i++)
			{
				ushort c = (ushort)(i + glyphOffset);
				digitAdvanceEmWidths[i] = glyphTypeface.AdvanceWidths[c] * ConfigurationProvider.ScaleTextFontSize;
			}
			typefacedGeometries = CreateNumberGlyphs(out typefacedDrawings);
		}

		public double TypefaceWidthOf8 { get { return typefaceWidthOf8; } }

		private double GetMaxWidthOrig()
		{
			Typeface typeface = new Typeface(new FontFamily("Arial"), System.Windows.FontStyles.Italic, System.Windows.FontWeights.Normal, FontStretches.Normal);
			GlyphTypeface localGlyphTypeface;
			// Check if specified typefaced is installed on client
			if (!typeface.TryGetGlyphTypeface(out localGlyphTypeface))
				throw new InvalidOperationException("No glyphtypeface found");
			string text = "Hello, world!";
			double renderingSize = 40d;
			ushort[] glyphIndexes = new ushort[text.Length];
			double[] advanceWidths = new double[text.Length];
			double totalWidth = 0;
			for (int n = 0; n < text.Length; n++)
			{
				ushort glyphIndex = localGlyphTypeface.CharacterToGlyphMap[text[n]];
				glyphIndexes[n] = glyphIndex;
				double width = localGlyphTypeface.AdvanceWidths[glyphIndex] * renderingSize;
				advanceWidths[n] = width;
				totalWidth += width;
			}
			return totalWidth;
		}

		private double GetMaxWidth(long dd, double size)
		{
			Typeface typeface = new Typeface(new FontFamily("Arial"), System.Windows.FontStyles.Italic, System.Windows.FontWeights.Normal, FontStretches.Normal);
			GlyphTypeface localGlyphTypeface;
			// Check if specified typefaced is installed on client
			if (!typeface.TryGetGlyphTypeface(out localGlyphTypeface))
				throw new InvalidOperationException("No glyphtypeface found");
			ushort digit = localGlyphTypeface.CharacterToGlyphMap['8'];
			return localGlyphTypeface.AdvanceWidths[digit] * size * dd;
		}
		private double getTypefaceWidthOf8(GlyphTypeface glyphTypeface, double size)
		{
			ushort digit = glyphTypeface.CharacterToGlyphMap['8'];
			return glyphTypeface.AdvanceWidths[digit] * size;
		}

		public GlyphRun CreateGlyphRun(GlyphTypeface glyphTypeface, string text, double size)
		{
			ushort[] indices = new ushort[text.Length];
			double[] advs = new double[text.Length];
			for (int n = 0; n < text.Length; n++)
			{
				ushort gi = (ushort)(text[n] - '0' + glyphOffset);
				indices[n] = gi;
				advs[n] = glyphTypeface.AdvanceWidths[gi] * size;
			}
			Point point = new Point(0d, 0d);
			return new GlyphRun(
					 glyphTypeface, 0, false,
					 size, indices, point, advs, null, null, null,
					 null, null, null);
		}
		public GlyphRun CreateGlyphRun(string text, double size)
		{
			Typeface typeface = new Typeface("Arial");
			GlyphTypeface localGlyphTypeface;
			if (!typeface.TryGetGlyphTypeface(out localGlyphTypeface))
				throw new InvalidOperationException("No glyphtypeface found");
			return CreateGlyphRun(localGlyphTypeface, text, size);
		}

		#endregion

		#region scale utility routines
		protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
		{
			base.OnRenderSizeChanged(sizeInfo);
			if (sizeInfo.NewSize.Width > 0 && sizeInfo.NewSize.Height > 0)
			{
				InvalidateVisual();
			}
		}

		protected override void OnInitialized(EventArgs e)
		{
			base.OnInitialized(e);
			FrameworkElement parentsControl = this;
			while (parentsControl != null & !(parentsControl is IWpfRollMapControlConfiguraion))
				parentsControl = parentsControl.Parent as FrameworkElement;
			ConfigurationProvider = parentsControl as IWpfRollMapControlConfiguraion;
			if (ConfigurationProvider == null)
				throw new InvalidOperationException("One of parents must implement IWPFRollMapControlConfiguraion interface!");
			_setupFont();
			ConfigurationProvider.PropertyChanged += ConfigurationProvider_PropertyChanged;
			ConfigurationProvider.DefectBrushChanged += ConfigurationProvider_DefectBrushChanged;
			ConfigurationProvider.LaneBrushChanged += ConfigurationProvider_LaneBrushChanged;
			ConfigurationProvider.TrackBrushChanged += ConfigurationProvider_TrackBrushChanged;
			ConfigurationProvider.FontChanged += ConfigurationProvider_FontChanged;
			ConfigurationProvider.HoverBrushChanged += ConfigurationProvider_HoverBrushChanged;
			ConfigurationProvider.SelectedDefectBrushChanged += ConfigurationProvider_SelectedDefectBrushChanged;
			ConfigurationProvider.SelectedEventBrushChanged += ConfigurationProvider_SelectedEventBrushChanged;
			// Allow fast rendering (without antialiasing)
			RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.NearestNeighbor);
		}

		void ConfigurationProvider_FontChanged()
		{
			_setupFont();
			InvalidateVisual();
		}

		void ConfigurationProvider_LaneBrushChanged()
		{
			lanePen = _createLanePen();

			InvalidateVisual();
		}
		void ConfigurationProvider_TrackBrushChanged()
		{
			trackPen = _createTrackPen();
			InvalidateVisual();
		}

		private void ConfigurationProvider_DefectBrushChanged()
		{
			defectPen = _createDefectPen();
			InvalidateVisual();
		}
		void ConfigurationProvider_PropertyChanged()
		{
			InvalidateVisual();
		}
		/// <summary>
		/// Forces a redraw of the control.
		/// </summary>
		public void InvalidateVisualEmergency()
		{
			emergencyInvalidate = true;
			InvalidateVisual();
		}
		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			if (e.Property.Name == "VirtualX")
				InvalidateVisual();
			if (e.Property.Name == "VirtualWidth")
			{
				if ((double)e.OldValue != 0)
				{
					double faktor = lastVirtualWidth / (double)e.NewValue;
					double currentPos = VirtualX;
					(Parent as FrameworkElement).Width /= faktor;
					currentPos /= faktor;
				}
				lastVirtualWidth = (double)e.NewValue;
			}
			if (e.Property.Name == "TicksPlacement")
			{
				InvalidateVisual();
			}
		}
		#endregion

		#region zoom/unzoom destroying methods
		public void SetDefectSize(double defectSize)
		{
			currentDefectSize = defectSize;
			defectPen = _createDefectPen();
		}

		public void SetZoom(double zoomFaktor)
		{
			double newDefectSize = currentDefectSize * zoomFaktor;

			if (VirtualWidthAsync / newDefectSize < minimumVisualDefects)
			{
				currentDefectSize = VirtualWidthAsync / minimumVisualDefects;
			}
			else
			{
				currentDefectSize = newDefectSize;
			}
			defectPen = _createDefectPen();
			ReplaceSelectedDefectVisual(false);
			ReplaceSelectedEventVisual(false);
		}

		#endregion
	}
}
