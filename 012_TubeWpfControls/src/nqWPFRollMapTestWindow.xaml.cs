/*
 * Test window around a defect map control named defectControl: it forwards that control's range,
 * position and lane properties and feeds simulated defects into the shared nqDefectsProvider
 * singleton. A toggled 50 ms timer advances the position each tick and randomly adds defects.
 * Buttons and combo boxes drive retrospection, zoom, lane arrangement, roll direction and
 * freezing, and defect clicks and freeze toggles are relayed to outside listeners.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Timers;
using TubeWpfControls.RollMap;



namespace TubeWpfControls
{
	/// <summary>
	/// Interaction logic for nqWPFRollMapTestWindow.xaml
	/// </summary>
	public partial class nqWPFRollMapTestWindow : Window
	{
		public nqWPFRollMapTestWindow()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Adds ten defects to provider lane index 1 at positions 11 through 20.
		/// </summary>
		private void AddSomethingToVisual()
		{
			for (int i = 0; i < 50; i++)
			{
				Rectangle rec = new Rectangle
				{
					Width = 10,
					Height = 10,
					Fill = Brushes.Pink
				};

				Canvas.SetLeft(rec, i * 20);
				Canvas.SetTop(rec, 50);
			}

			for (int i = 0; i < 0; i++)
			{
				nqDefectsProvider.Instance.AddDefect(0, i * 7);
			}
			for (int i = 0; i < 0; i++)
			{
				nqDefectsProvider.Instance.AddDefect(1, i * 11);
			}
			for (int i = 0; i < 10; i++)
			{
				nqDefectsProvider.Instance.AddDefect(1, i + 11);
			}
		}


		/// <summary>
		/// invalidateVisual false 시킬 수 있는 방식이 미리 정해져 있는 경우, 명시적으로 false 한다.
		/// <param name="invalidateVisual"></param>
		public void NextMax(bool invalidateVisual)
		{
			// The flag is handed straight to the provider along with the step, so callers decide
			// per step whether a repaint is requested.
			nqDefectsProvider.Instance.IncrementCurrentPositionAndMaximum(invalidateVisual);
		}

		/// <summary>
		/// These properties only forward to defectControl, so they read and write its values
		/// without keeping any copy.
		/// </summary>
		public double Maximum
		{
			get { return defectControl.Maximum; }
			set { defectControl.Maximum = value; }
		}

		public double Minimum
		{
			get { return defectControl.Minimum; }
			set { defectControl.Minimum = value; }
		}

		public double Position
		{
			get { return defectControl.Position; }
			set { defectControl.Position = value; }
		}

		public int ActiveLanes
		{
			get { return defectControl.ActiveLanes; }
			set { defectControl.ActiveLanes = value; }
		}

		/// <summary>
		/// Lanes are 1-based here and 0-based in the provider, so lane 1 becomes index 0.
		/// </summary>
		public void AddCurrentDefect(int lane)
		{
			nqDefectsProvider.Instance.AddCurrentDefect(lane - 1);
		}

		public void AddCurrentDefect(int lane, int index)
		{
			nqDefectsProvider.Instance.AddCurrentDefect(lane - 1, index);
		}

		private void AddOne_Click(object sender, RoutedEventArgs e)
		{
			nqDefectsProvider.Instance.IncrementCurrentPositionAndMaximum(true);
		}

		System.Timers.Timer Timer = new System.Timers.Timer(50);
		/// <summary>
		/// The handler is detached on stop so that each start attaches exactly one subscription.
		/// </summary>
		private void AddTimer_Click(object sender, RoutedEventArgs e)
		{
			if (Timer.Enabled)
			{
				Timer.Stop();
				Timer.Elapsed -= Timer_Elapsed;
			}
			else
			{
				Timer.Elapsed += Timer_Elapsed;
				Timer.Start();
			}
		}

		private int internalTick = 0;
		private int invalidateInterval = 1;
		Random rnd = new Random(DateTime.Now.Millisecond);
		void Timer_Elapsed(object sender, ElapsedEventArgs e)
		{
			// With invalidateInterval at 1 the tick is always 0, which equals interval - 1, so
			// every tick requests a repaint; an interval of 5 would repaint on every fifth tick.
			internalTick = (internalTick + 1) % invalidateInterval;
			nqDefectsProvider.Instance.IncrementCurrentPositionAndMaximum(internalTick == invalidateInterval - 1);

			// Picks a 0-based lane below ActiveLanes and adds a defect there on about one tick in
			// ten.
			var lane = rnd.Next(defectControl.ActiveLanes);
			if (rnd.Next(10) == 0)
				nqDefectsProvider.Instance.AddCurrentDefect(lane);
		}

		private void btnSeeLast_Click(object sender, RoutedEventArgs e)
		{
			int value = -1, reserve = -1;

			bool okValue = !string.IsNullOrWhiteSpace(tbxRetrospectValue.Text) && int.TryParse(tbxRetrospectValue.Text, out value);
			bool okReserve = !string.IsNullOrWhiteSpace(tbxRetrospectReserve.Text) && int.TryParse(tbxRetrospectReserve.Text, out reserve);
			// Both boxes must hold integers of at least 1, otherwise the click does nothing.
			if (!okValue || !okReserve || value < 1 || reserve < 1)
			{
				return;
			}

			// The reserve box value goes first and the value box second.
			defectControl.Retrospect(reserve, value);
		}

		private double _getZoomValue()
		{
			double currentZoom = 0.0;
			// A selected item with the text "25%" gives 25, returned as 0.25; text that fails to
			// parse leaves 0.
			double.TryParse(((cbxZoom.SelectedValue as ContentControl).Content as string).TrimEnd('%'), out currentZoom);
			return currentZoom / 100;
		}

		private void btnZoomIn_Click(object sender, RoutedEventArgs e)
		{
			// With 25% selected, zoom in passes 1.25 and zoom out passes 0.75.
			double zoom = 1.0 + _getZoomValue();
			_setZoomValue(zoom);
		}

		private void btnZoomOut_Click(object sender, RoutedEventArgs e)
		{
			double zoom = 1.0 - _getZoomValue();
			_setZoomValue(zoom);
		}

		private void _setZoomValue(double zoom)
		{
			defectControl.SetZoom(zoom);
		}

		private void cbxLaneArrangement_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// The combo box index is cast straight to the enum, so its item order must match the
			// enum's order.
			defectControl.LaneArrangement = (LaneArrangement)cbxLaneArrangement.SelectedIndex;
		}

		private void cbxRollDirection_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			defectControl.RollDirection = (RollDirection)cbxRollDirection.SelectedIndex;
		}

		private void defectControl_DefectFocused(int lane, double defectPosition)
		{
			// The 0-based lane is shown 1-based.
			lblDefect.Content = String.Format("Focus: L:{0}, D{1}", lane + 1, defectPosition);
		}

		private void defectControl_DefectClicked(int lane, double defectPosition, int storageIndex)
		{
			lblDefect.Content = String.Format("Click: L:{0}, D{1}", lane + 1, defectPosition);

			// The click is relayed to outside listeners with the original 0-based lane.
			if (DefectClicked != null)
				DefectClicked(lane, defectPosition, storageIndex);
		}

		public event DefectSelectionEventHandler DefectClicked;

		private void Freeze_Click(object sender, RoutedEventArgs e)
		{
			var prev = defectControl.IsFrozen;
			// Toggles the frozen state; listeners receive the state before the toggle.
			defectControl.Freeze(!prev, false);

			if (FreezeClicked != null)
				FreezeClicked(prev);
		}

		public event FreezeEventHandler FreezeClicked;
	}
}
