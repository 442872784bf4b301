using System;
using System.Windows;
using System.Windows.Media;

namespace TubeWpfControls
{
	/// <summary>
	/// WpfRollMapControl does not implement INotifyPropertyChanged so configuration is done through this notification.
	/// The reason for no INotifyPropertyChanged is the lack of Action which is needed for the wait scope.
	/// This interface is used in the "Value" bindings in IDC30.xaml.cs.
	/// </summary>
	public interface IWpfRollMapPropertyChanged
	{
		/// <summary>
		/// The event to notify on that a configuration property has changed
		/// </summary>
		event System.Action PropertyChanged;
	}

	/// <summary>
	/// Configuration interface where IDC30 classes provide values to <see cref="WpfRollMapControl"/>
	/// </summary>
	public interface IWpfRollMapControlConfiguraion : IWpfRollMapPropertyChanged
	{
		#region Scale

		/// <summary>
		/// Places lanes and tracks to an orthogonal mathematical grid
		/// or to special arrangement depending on the control.
		/// </summary>
		TubeWpfControls.RollMap.LaneArrangement LaneArrangement { get; set; }

		/// <summary>
		/// Direction of the roll
		/// </summary>
		TubeWpfControls.RollMap.RollDirection RollDirection { get; set; }

		/// <summary>
		/// Gets or sets the number of active lanes left after change but before repaint.
		/// </summary>
		/// <remarks>
		/// Left has the lowest Y-index.
		/// Right has the highest Y-index.
		/// This definition doesn't care the possible upside-down mapping of display. 
		/// </remarks>
		int ActiveLanes { get; set; }

		/// <summary>
		/// The number of extra tracks after the visible ones to give an effect of "freeze" to first track.
		/// </summary>
		int ExtraTracks { get; set; }

		/// <summary>
		/// Gets or sets the number of unused characters in the inserted text
		/// to be instered left from text for example ("1030" used firstly for
		/// a lane or track) and search and remove them from output.
		/// </summary>
		int ReservedChars { get; set; }

		/// <summary>
		/// Gets data
		/// </summary>
		int MaxDefectVisualWidth { get; set; }

		/// <summary>
		/// Gets data
		/// </summary>
		int MinDefectVisualWidth { get; set; }

		/// <summary>
		/// Virtual counterparts of the visual width limits above; nothing here requires Min to be
		/// at most Max.
		/// </summary>
		int MaxDefectVirtualWidth { get; set; }
		int MinDefectVirtualWidth { get; set; }

		/// <summary>
		/// Gets data
		/// </summary>
		int MinChars { get; set; }

		#endregion Scale definition

		#region Position definition

		/// <summary>
		/// Gets the value of displayed position, which means vertical position
		/// right now in first fft and c-scan applications.
		/// Setting the value means jumping to the new position.
		/// </summary>
		/// <remarks>
		/// The backend can change this property for example through
		/// <see cref="WpfRollMapControl.Refresh()"/>
		/// </remarks>
		double Position { get; }

		#endregion Position definition
		#region Geometry
		/// <summary>
		/// Settable geometry inputs; the layout positions further down are read-only.
		/// </summary>
		double LaneHeight { get; set; }
		double LaneSpace { get; set; }
		double TrackHeight { get; set; }
		double TrackSpace { get; set; }
		/// <summary>
		/// Get-only, so the array reference cannot be replaced through this interface, though its
		/// elements can still be written.
		/// </summary>
		string[] TrackNames { get; }
		double InnerMargin { get; set; }
		double TickTextSpace { get; set; }
		#endregion Geometry

		/// <summary>
		/// Read-only layout positions; this interface offers no way to set them directly.
		/// </summary>
		double lanesStart { get; }
		double lanesStop { get; }
		double tracksStart { get; }
		double tracksStop { get; }
		double topTextOffset { get; }
		double bottomTextOffset { get; }
		double rollMapHeight { get; }

		#region Font tools
		/// <summary>
		/// Gets/sets the style and availability of Scale font
		/// </summary>
		FontFamily ScaleTextFontFamily { get; set; }
		/// <summary>
		/// Style, weight and stretch are read-only here, while family and size can be set.
		/// </summary>
		FontStyle ScaleTextFontStyle { get; }
		FontWeight ScaleTextFontWeight { get; }
		FontStretch ScaleTextFontStretch { get; }
		double ScaleTextFontSize { get; set; }
		#endregion Font tools

		#region Markers
		/// <summary>
		/// Markers for roll map graph
		/// </summary>
		TubeWpfControls.RollMap.nqRollMapMarkerCollection Markers { get; }
		#endregion Markers

		#region brushes

		/// <summary>
		/// Brush of control borders and ticks
		/// </summary>
		Brush Fill { get; set; }
		/// <summary>
		/// Every brush here except Fill has a matching ...Changed event below.
		/// </summary>
		Brush DefectBrush { get; set; }
		Brush LaneBrush { get; set; }
		Brush TrackBrush { get; set; }
		Brush HoverBrush { get; set; }
		Brush SelectedDefectBrush { get; set; }
		Brush SelectedEventBrush { get; set; }

		/// <summary>
		/// These events are separate from the PropertyChanged event inherited from
		/// IWpfRollMapPropertyChanged.
		/// </summary>
		event System.Action DefectBrushChanged;
		event System.Action LaneBrushChanged;
		event System.Action TrackBrushChanged;
		event System.Action FontChanged;
		event System.Action HoverBrushChanged;
		event System.Action SelectedDefectBrushChanged;
		event System.Action SelectedEventBrushChanged;

		#endregion brushes


		/// <summary>
		/// Clicks carry lane or track, position and storage index; focus carries only lane and
		/// position; release carries nothing.
		/// </summary>
		event DefectFocusEventHandler DefectFocused;
		event DefectSelectionEventHandler DefectClicked;
		event EventSelectionEventHandler EventClicked;
		event ReleaseEventHandler EvtReleased;


		/// <summary>
		/// defines a helper variable telling that WpfRollMapControl is Dragging a selection rectangle,
		/// so that defect bookmarks of IDC30 didn't allow bookmarking, as we want at that time.
		/// </summary>
		bool IsDraggingSelectionRect { get; }


		/// <summary>
		/// Defines a helper variable to Enable/Disable dragging zoom
		/// </summary>
		bool IsDraggingZoomEnabled { get; set; }


	}



	/// <summary>
	/// Notify action from componets which makes notification about necessary updates to a control
	/// which can then decide how little it is possible to update.
	/// Examples:<br/>
	/// <see cref="IWpfRollMapControlConfiguraion.PropertyChanged"/><br/>
	/// <see cref="nqIDefectBookmarksPresenter.NotifyUpdate(bool)"/><br/>
	/// <see cref="nqIDefectsPresenter.NotifyUpdate(NotifyAction)" />
	/// </summary>
	public enum NotifyAction
	{
		Invalidate,

		UpdateMaximum,

		/// <summary>
		/// Worker actions match by name the StopWorker, StartWorker, PauseWorker and ResumeWorker
		/// methods of IHasSyncBackgroundWorker.
		/// </summary>
		StopBackgroundWorker,

		StartBackgroundWorker,

		/// <summary>
		/// Indicates the backgroundworker to be stopped
		/// </summary>
		PauseBackgroundWorker,

		/// <summary>
		/// Indicates the backgroundworker to continue from the previous state, once the backgroundworker is started
		/// </summary>
		ResumeBackgroundWorker,
	}


	/// <summary>
	/// Provides interface to make background worker thread clean starting and stopping from another class
	/// </summary>
	public interface nqIDefectsPresenter
	{
		/// <summary>
		/// Single entry point, so any NotifyAction member added later reaches implementers through
		/// this same method.
		/// </summary>
		void NotifyUpdate(NotifyAction aNotifyAction);
	}


	/// <summary>
	/// Provides interface to make background worker thread clean starting and stopping from another class
	/// </summary>
	public interface nqIDefectBookmarksPresenter
	{
		/// <summary>
		/// Takes only a direction flag rather than a NotifyAction.
		/// </summary>
		void NotifyUpdate(bool aReverseDirection);
	}
}
