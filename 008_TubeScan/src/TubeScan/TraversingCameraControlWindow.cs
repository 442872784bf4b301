/*
 * Drives a traversing-camera view. A reference image sequence is shown in pictureBoxReferenceImage
 * through a drawing context, and a detail view on top of it follows live or reference camera
 * frames. When the user moves that detail view, the code turns the image X position into a stepper
 * motor target and the Y shift into a trigger offset. Initialize creates the drawing context,
 * fills the cylinder list and subscribes to system events. Most handlers can be called from other
 * threads, so they check for a handle and _closing and then marshal to the UI thread with Invoke.
 * The handlers share newSequenceUpdateBehavior, skipNextReferenceSequence,
 * traversingCameraImageCenterY, lineOffsetDuringContinousSequenceCreation and calibrationActive,
 * and in service mode detail view moves are written into calibration rows instead.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AuxiliaryFunctions;
using ImageUI;
using ImageUI.Shapes;
using Native;
using TubeBase;
using TubeControls;
using TubeForms;
using TubeLog;
using TubeScan.Properties;
using TubeSystem;
using TubeHardware;
using System.Diagnostics;
using System.IO;
using System.Media;
using System.Windows;
using TubeResources;
using Color = System.Drawing.Color;
using Point = System.Drawing.Point;
using Size = System.Drawing.Size;
using FontStyle = System.Drawing.FontStyle;
using Rectangle = System.Drawing.Rectangle;
using TubeContracts.Configuration;

namespace TubeScan
{
  public partial class TraversingCameraControlWindow : Form
  {
    /// <summary>
    /// Lower bound for ViewZoom: ConfigureComponents disables the window zoom-out button once
    /// ViewZoom is no longer above this value.
    /// </summary>
    private const double MinTraversingCameraWindowWPFZoom = 0.25;
    /// <summary>
    /// Upper bound for ViewZoom: the window zoom-in button is enabled only while ViewZoom is below
    /// this value.
    /// </summary>
    private const double MaxTraversingCameraWindowWPFZoom = 1;
    /// <summary>
    /// Upper clamp for AoiZoom in ChangeTraversingCameraAoiZoom; the lower clamp is the current
    /// ViewZoom.
    /// </summary>
    private const double MaxTraversingCameraAoiZoom = 4;
    private static readonly Size panel_AoiLocation_ButtonSize = new Size(90, 72);
    private const int panel_AoiLocation_ButtonGapSize = 10;
    private static readonly Brush partialLineAverageZoneBrush = new SolidBrush(Color.FromArgb(64, 255, 0, 0));
    /// <summary>
    /// Sizes, resolutions, swap flags and UI switches used throughout this form are read from this
    /// instance.
    /// </summary>
    private TraversingCameraConfiguration traverseSettings = TraversingCameraConfiguration.Instance;
    /// <summary>
    /// Position, size and visibility of this window are set only in
    /// LayoutTraversingCameraWindowWPF, from the ViewWindow settings.
    /// </summary>
    private TraversingCameraWindowWPF traversingCameraWindowWPF;
    /// <summary>
    /// Target bitmap for camera frames. It is reallocated when the configured camera image size
    /// changes, and it is handed to the drawing context as the detail image.
    /// </summary>
    private System.Drawing.Bitmap traversingCameraBitmap;
    /// <summary>
    /// Full-image rectangle used to lock the detail bitmap. It is recomputed together with
    /// traversingCameraBitmap.
    /// </summary>
    private Rectangle traversingCameraBitmapRectangle;
    /// <summary>
    /// Ratio of the preview panel width to the secondary monitor width. It maps monitor coordinates
    /// onto the small location panel, and mouse deltas on the panel back onto the monitor.
    /// </summary>
    private double panel_WindowLocationSelection_ScaleFactorX;
    private double panel_WindowLocationSelection_ScaleFactorY;
    /// <summary>
    /// True between MouseDown and MouseUp on panel_WindowLocation. While it is set, mouse moves
    /// drag the window.
    /// </summary>
    private bool mouseDownWindowLocation;
    /// <summary>
    /// Screen position of the mouse at the last drag step. It is updated on every move, so each
    /// move applies only the increment since the previous one.
    /// </summary>
    private int mouseDownPositionX;
    private int mouseDownPositionY;
    /// <summary>
    /// Replaced for every new motor move. The previous source is cancelled only while its task is
    /// still running.
    /// </summary>
    private CancellationTokenSource cancellationTokenSource;
    private Task traversingCameraStepperMotorSetTargetPositionInMMTask;
    /// <summary>
    /// NoUpdate once a sequence has been shown. Any other value lets the next complete sequence
    /// bypass the update interval, and CompleteUpdate also resets the zoom.
    /// </summary>
    private SequenceImageUpdateBehavior newSequenceUpdateBehavior = SequenceImageUpdateBehavior.CompleteUpdate;
    private TubeScanMain parent;
    private ImageUI.DrawingContextFormsTraversingCameraControl drawingContext;
    /// <summary>
    /// Written by the sequence-ready handler before any marshalling, and copied into the progress
    /// bar by timerProgress_Tick.
    /// </summary>
    private int progressBarValue = 0;
    /// <summary>
    /// The sound stream is rewound before each play in ChangeTraversingCameraTriggerOffset_mm,
    /// because the player reads from its current position.
    /// </summary>
    private static System.IO.Stream strMedia = TubeScan.Properties.Resources.snd7525241;
    private static SoundPlayer snd = new SoundPlayer(strMedia);
    /// <summary>
    /// Line of the reference sequence on which the detail view is centred.
    /// CalculateTraversingImagePosition turns it into a rectangle.
    /// </summary>
    private int traversingCameraImageCenterY;
    /// <summary>
    /// Set from the complete flag of every sequence-ready call, so it stays true while partial
    /// sequences are still arriving.
    /// </summary>
    private bool referenceImageSequenceAcquisitionPending;
    /// <summary>
    /// Null while no adjust window is open. TraverseImageAdjustWindowFormClosed resets it so the
    /// next click creates a fresh window.
    /// </summary>
    private nqTraverseImageAdjust traverseImageAdjustWindow;
    /// <summary>
    /// Toggled by the calibrate button. While it is true, camera frames and LED codes are ignored,
    /// and detail view moves are stored as calibration offsets.
    /// </summary>
    private bool calibrationActive;
    private TraversingCameraCalibrationPositionViewer calibrationPositionViewer;
    /// <summary>
    /// Measures the time since the last accepted sequence, so that sequences can be throttled when
    /// the update interval is above zero.
    /// </summary>
    private System.Diagnostics.Stopwatch referenceSequenceImageUpdateStopWatch = new Stopwatch();
    /// <summary>
    /// Set in the Shown handler. Grid selection events before that are ignored.
    /// </summary>
    private bool windowWasShownOnce;
    /// <summary>
    /// Set around programmatic grid changes so that
    /// dataGridViewPositionCalibration_SelectionChanged does not react to them.
    /// </summary>
    private bool suppressDataGridViewEvent;
    /// <summary>
    /// Holds the last full reference bitmap. It is disposed and rebuilt from a sequence buffer, or
    /// passed by ref to ToBitmap2 for reuse.
    /// </summary>
    private Bitmap referenceBitmap;

    /// <summary>
    /// The order matters. The scale factors need the panel sizes that InitializeComponent sets, and
    /// Initialize lays out both the panel and the WPF window, so the scale factors and
    /// traversingCameraWindowWPF must be assigned first.
    /// </summary>
    public TraversingCameraControlWindow(TraversingCameraWindowWPF traversingCameraWindowWPF, TubeScanMain aParent)
    {
      this.InitializeComponent();
      this.nqComboBox_Cylinder.ExpandWidthOnDropDown = true;
      this.traversingCameraWindowWPF = traversingCameraWindowWPF;
      traversingCameraWindowWPF.Topmost = true;
      // Example: a panel 192 pixels wide on a 1920-pixel monitor gives 0.1, so monitor X 500
      // becomes panel left 50.
      this.panel_WindowLocationSelection_ScaleFactorX = (double)this.panel_WindowLocationSelection.Width / nqSystemConst.RealSecondaryMonitorWidth;
      this.panel_WindowLocationSelection_ScaleFactorY = (double)this.panel_WindowLocationSelection.Height / nqSystemConst.RealSecondaryMonitorHeight;
      // Debug button visibility is read again each time the form is activated, because the
      // production setting may have changed while it was hidden.
      this.Activated += TraversingCameraControlWindow_Activated;
      this.parent = aParent;
      this.Initialize();
    }

    /// <summary>
    /// Makes the next complete sequence skip the interval check in
    /// CreateReferenceImageAndRefreshView and reset the zoom.
    /// </summary>
    public void ForceSequenceImageUpdate()
    {
      this.newSequenceUpdateBehavior = SequenceImageUpdateBehavior.CompleteUpdate;
    }

    /// <summary>
    /// By C# event semantics, each call adds one more handler, so each attach needs a matching
    /// detach.
    /// </summary>
    public void AttachToTraversingCameraImageEvent()
    {
      GD.Vision.TraversingCameraNewImageEvent += this.GD_Vision_NewTraversingCameraImageEvent;
    }

    /// <summary>
    /// Service mode has no separate flag; it is derived from whether the service panel is visible.
    /// </summary>
    private bool PositionCalibrationModeEnabled => this.panelServiceMode.Visible;

    /// <summary>
    /// Seconds that must pass between accepted reference sequences.
    /// </summary>
    private int SecondsToWaitForSequenceUpdate
    {
      get
      {
        if (!this.PositionCalibrationModeEnabled)
        {
          return traverseSettings.UserInterface.ReferenceSequenceUpdateTimerIntervalInSeconds;
        }

        // In service mode no throttling is applied, so every complete sequence is taken.
        return 0;
      }
    }

    /// <summary>
    /// True once a sequence has been displayed and nothing has requested another update since.
    /// </summary>
    private bool ReferenceSequenceTakenOnce =>
      this.newSequenceUpdateBehavior == SequenceImageUpdateBehavior.NoUpdate;

    /// <summary>
    /// Bit flags: NoUpdate is 0, and CreateReferenceImageAndRefreshView tests the CompleteUpdate
    /// bit with HasFlag.
    /// </summary>
    [Flags]
    private enum SequenceImageUpdateBehavior
    {
      NoUpdate = 0,
      UpdateWithoutZoomReset = 1,
      CompleteUpdate = 1 << 1
    }

    public void DetachFromTraversingCameraImageEvent()
    {
      GD.Vision.TraversingCameraNewImageEvent -= this.GD_Vision_NewTraversingCameraImageEvent;
    }

    private void TraversingCameraControlWindow_Activated(object sender, EventArgs e)
    {
      this.ShowDebugButtons(GD.Production.ShowDebugButtons);
    }

    /// <summary>
    /// The calibration viewer is created on the grid before the supporting points are imported into
    /// it.
    /// </summary>
    private void TraversingCameraControlWindow_Load(object sender, EventArgs e)
    {
      this.calibrationPositionViewer = new TraversingCameraCalibrationPositionViewer(this.dataGridViewPositionCalibration);

      this.ImportCalibrationSettings();

      // Shows the current cylinder's offset if a cylinder is set, otherwise the global offset,
      // with three decimals; 0.5 becomes "0.500".
      this.label_LengthOffset_mm.Text =
        GD.Settings.CurrentCylinderSetting != null
          ? GD.Settings.CurrentCylinderSetting.LengthOffset_mm.ToString("0.000")
          : GD.Settings.LengthOffset_mm.ToString("0.000");

      // Lets the cylinder list drop down as tall as the whole form.
      this.nqComboBox_Cylinder.DropDownHeight = this.Height;
    }

    /// <summary>
    /// Runs once from the constructor. The drawing context is created first because the later steps
    /// draw through it. ConfigureComponents and UpdateControls do nothing while the form has no
    /// handle.
    /// </summary>
    private void Initialize()
    {
      this.InitializeDrawingContext();

      this.panelRepeatSteps.Visible = this.traverseSettings.UserInterface.AllowRepeatNavigation;


      // Fills the cylinder list and selects the stored cylinder, or the single-image entry if the
      // stored one is missing.
      this.Refresh_comboBox_Cylinder_Items();
      this.ConfigureComponents();
      // Starts with an empty reference image and a disabled stabilization button until a complete
      // sequence arrives.
      SetUIStateNeedReferenceImageSequenceGrab();


      // Drives the motor to the stored X centre; the argument is the try counter handed on to the
      // motor call.
      this.SetStepperMotorTargetPosition(0);
      this.Layout_panel_WindowLocation();
      this.LayoutTraversingCameraWindowWPF();
      // Fills the reference-image counter label before any change event arrives.
      this
        .SystemProvider_TraversingCamera_NumberOfReferenceImagesTakenSinceLastProgramResetChanged();

      // The callback is set before ChangeButtonStates, so the initial button states reach the zoom
      // buttons.
      this.drawingContext.OnButtonStateChangedAction = this.ButtonStateChangedAction;
      this.drawingContext.ChangeButtonStates();

      // These handlers are removed again in TraversingCameraControlWindow_FormClosing.
      GD.SystemProvider.TraversingCamera.NumberOfReferenceImagesTakenSinceLastProgramResetChanged +=
        this.SystemProvider_TraversingCamera_NumberOfReferenceImagesTakenSinceLastProgramResetChanged;
      GD.SystemProvider.TraversingCamera.ImageStabilizationEnabledChanged +=
        this.SystemProvider_TraversingCamera_ImageStabilizationEnabledChanged;
      GD.SystemProvider.TraversingCamera.NewLedCode += this.SystemProvider_TraversingCamera_NewLedCode;
      GD.SystemProvider.TraversingCamera.RegistrationAreaChanged +=
        this.SystemProvider_TraversingCamera_RegistrationAreaChanged;
      GD.SystemProvider.TraversingCamera.CalibrationReady += this.SystemProvider_TraversingCamera_CalibrationReady;

      GD.SystemProvider.ToggleDebugButtons += this.SystemProvider_ToggleDebugButtons;
      GD.SystemProvider.DiscardReferenceImageSequenceEvent +=
        this.OnDiscardReferenceImageSequence;

      GD.SystemProvider.RepeatLengthChangedEvent += this.OnRepeatLengthChanged;

      this.AttachToTraversingCameraImageEvent();

      // Runs while stabilization still has its previous value, so a reference image is requested
      // only if stabilization was off at this point.
      this.GrabNewTraversingCameraReferenceImage();

      // Stabilization is switched on only after the grab request above has read the old value.
      GD.TCProduction.ImageStabilizationEnabled = true;

      GD.SystemProvider.TraversingCamera.ImageSequenceReady +=
        this
          .OnReferenceImageSequenceReady; // attach to new sequence buffer event since machine comes up is something displayed to the user

      GD.SystemProvider.LoadNewJobFinishedEvent +=
        this
          .OnLoadNewJobFinished; // attach to LoadNewJobFinished to get the new sequence buffer after job loading ist complete

      // Lets a calibration request from elsewhere open this form in service mode.
      GD.SystemProvider.TraversingCamera.CameraPositionCalibrationActivated +=
        this
          .OnCameraPositionCalibrationActivated;
    }

    /// <summary>
    /// Resets the reference view with the same parameterless Zoom call the full-size button uses.
    /// The null check covers events that arrive before the drawing context exists.
    /// </summary>
    private void OnRepeatLengthChanged()
    {
      if (this.drawingContext == null)
      {
        return;
      }

      this.drawingContext.Zoom();
    }

    /// <summary>
    /// Loads the saved supporting points into the grid. ExportCalibrationSettings writes them back.
    /// </summary>
    private void ImportCalibrationSettings()
    {
      this.calibrationPositionViewer.Import(GD.SystemSettings.TraversingCameraCalibrationSettings.SupportingPoints);
    }

    /// <summary>
    /// Switches the form to service mode for position calibration, marshalling to the UI thread if
    /// needed.
    /// </summary>
    private void OnCameraPositionCalibrationActivated()
    {
      // Without a handle, a call that reports InvokeRequired is dropped. Otherwise making the form
      // visible creates the handle so that the rest can run.
      if (!this.IsHandleCreated)
      {
        if (this.InvokeRequired)
        {
          return;
        }
        else
        {
          this.Visible = true; //this will create a handle

          if (!this.IsHandleCreated)
          {
            return;
          }
        }
      }

      if (this._closing)
      {
        return;
      }

      if (this.InvokeRequired)
      {
        try
        {
          this.Invoke(new Action(() => { this.OnCameraPositionCalibrationActivated(); }));
        }
        catch (ObjectDisposedException)
        {
          // If the dialog is disposed while we are trying to invoke we get this exception. Swallow it.
        }

        return;
      }

      // Grid selection events are suppressed while the panels switch, so showing the grid does not
      // move the motor through dataGridViewPositionCalibration_SelectionChanged.
      this.suppressDataGridViewEvent = true;
      this.panelServiceMode.Visible = true;
      this.buttonSwitchToServiceMode.Visible = true;
      this.panelUserMode.Visible = false;
      this.Visible = true;
      this.suppressDataGridViewEvent = false;
    }

    /// <summary>
    /// Returns to user mode, saves the calibration settings and hides the form. The form is only
    /// hidden, not closed, so its event subscriptions stay in place.
    /// </summary>
    private void button_Close_Click(object sender, EventArgs e)
    {
      this.buttonSwitchToServiceMode.Visible = false;
      this.panelUserMode.Visible = true;
      this.panelServiceMode.Visible = false;
      this.FinishPositionCalibration();

      this.Hide();
      this.parent.AfterTraversingCameraControlWindowHide();
    }

    private void FinishPositionCalibration()
    {
      GD.SaveTCCalibrationSettings();
    }

    /// <summary>
    /// After a job is loaded, the motor is re-driven and the cylinder list is synchronised with the
    /// job's cylinder.
    /// </summary>
    private void OnLoadNewJobFinished(bool doRestartLiveView)
    {
      this.SetStepperMotorTargetPosition(0);

      if (GD.Settings.CurrentCylinderSetting == null)
      {
        // Count - 2 is the single-image entry, because Refresh_comboBox_Cylinder_Items appends it
        // just before the edit entry. Setting SelectedIndex directly raises SelectedIndexChanged
        // when the index changes.
        this.nqComboBox_Cylinder.SelectedIndex = this.nqComboBox_Cylinder.Items.Count - 2;
        return;
      }

      // The next complete sequence is accepted at once and resets the zoom.
      this.newSequenceUpdateBehavior = SequenceImageUpdateBehavior.CompleteUpdate;

      var selectedTraversingCameraYIndex =
        this.GetCylinderSettingsByName(GD.Settings.CurrentCylinderSetting.Name);

      // The job names a cylinder that is not in the list, so the single-image entry is chosen
      // instead.
      if (selectedTraversingCameraYIndex < 0)
      {
        this.nqComboBox_Cylinder.SelectedIndex = this.nqComboBox_Cylinder.Items.Count - 2;
        return;
      }

      VisualHelper.SetIndexProgrammatically(
        this.nqComboBox_Cylinder,
        this.nqComboBox_Cylinder_SelectedIndexChanged,
        selectedTraversingCameraYIndex);
      // The zoom is reset before a new reference image is requested.
      this.drawingContext.Zoom();

      this.GrabNewTraversingCameraReferenceImage();
    }

    private void InitializeDrawingContext()
    {
      this.traversingCameraImageCenterY = this.traverseSettings.ReferenceImageSequenceHeight / 2;
      this.drawingContext = new DrawingContextFormsTraversingCameraControl(this.pictureBoxReferenceImage,
        this.traverseSettings, this.GetValidTraversingImagePosition(this.traversingCameraImageCenterY));
      this.drawingContext.ShowRepeatSeparators = this.traverseSettings.UserInterface.ShowRepeatSeparators;
      // Applies the configured zoom area to the new detail view.
      this.OnTraversingCameraZoomChanged();
      this.drawingContext.OnDetailViewPositionChangedAction = this.OnDetailViewPositionChanged;
      this.drawingContext.DetailHitTest += this.OnDetailHitTest;
    }

    /// <summary>
    /// A hit on the detail view asks the system for a new reference image.
    /// </summary>
    private void OnDetailHitTest()
    {
      GD.SystemProvider.TraversingCamera.RaiseForceTakeNewreRerenceImageEvent();
    }

    /// <summary>
    /// Returns a rectangle with the location and size computed by CalculateTraversingImagePosition.
    /// </summary>
    private Rectangle GetValidTraversingImagePosition(int yPosition_lines)
    {
      Size referenceImageSize = this.traverseSettings.ReferenceImageSize;
      var traversingImageRectangle = this.CalculateTraversingImagePosition(yPosition_lines);

      var traversingImageCenter = GraphicCalculations.GetCenterOfRectangle(traversingImageRectangle);
      return new Rectangle(traversingImageRectangle.Location, traversingImageRectangle.Size);
    }

    /// <summary>
    /// Converts the image X to motor millimetres and accepts it only between the end-point
    /// tolerance and the travel length minus that tolerance, bounds included. Example: MaxPositionX
    /// 10000 and resolution 0.05 give 500 mm; with a tolerance of 2, positions from 2 to 498 mm
    /// pass.
    /// </summary>
    private bool ValidateTraversePosition(int position)
    {
      var offset = GD.SystemSettings.TraversingCameraCalibrationSettings
        .StepperMotorEndPointToleranceInMillimeter;
      var motorPos = this.TransposeImageCoordinateToStepperMotorPosition(position);
      var maxPosition = GD.SystemSettings.TraversingCameraConfiguration.StepperMotor.MaxPositionX *
                        GD.SystemSettings.TraversingCameraConfiguration.StepperMotor.TraverseResolution_mm; 
      if (motorPos < offset || motorPos > maxPosition - offset)
      {
        return false;
      }

      return true;
    }

    /// <summary>
    /// Called when the user moves the detail view. The new X is the centre before the shift plus
    /// the shift.
    /// </summary>
    private void OnDetailViewPositionChanged(DetailViewPositionChangedArguments args)
    {
      var cursorXInTraverser = args.CenterBeforeShift.X + args.Shift.X;

      if (!ValidateTraversePosition(cursorXInTraverser))
      {
        // A position outside the motor range puts the detail view back at its bounding box from
        // before the shift.
        this.drawingContext.MoveDetailView(args.BoundingBoxBeforeShift);
        return;
      }
      else
      {

        if (this.calibrationActive)
        {
          // In calibration, the shift is recorded against the pre-shift position instead of being
          // sent to the motor and the trigger.
          this.StoreCalibrationOffset(args);
        }
        else
        {
          // CreateReferenceImageAndRefreshView drops the next complete sequence and clears this
          // flag again.
          this.skipNextReferenceSequence = true;
          this.dataGridViewPositionCalibration.ClearSelection();

          if (this.traverseSettings.IsContinuousReferenceImagesSequenceCreationEnabled)
          {
            var cursorYInTraverser = args.CenterBeforeShift.Y + args.Shift.Y;
            // Stores the line offset for snapshot shifting. Example: with SwapYPosition, a
            // sequence height of 2000 and cursor Y 600 give -1400; without the swap they give
            // -600.
            this.lineOffsetDuringContinousSequenceCreation =
              this.traverseSettings.SwapYPosition ? cursorYInTraverser - this.traverseSettings.ReferenceImageSequenceHeight : -cursorYInTraverser;
            this.traversingCameraImageCenterY = cursorYInTraverser;

          }

          // Converts the vertical shift from pixels to millimetres and divides by the static
          // stripe correction factor. The sign is flipped when SwapYPosition is set.
          var yOffset =
            new Resolution(this.traverseSettings.StripeCameraResolution).FromPixelToMillimeter(args.Shift.Y) /
            GD.Settings.StaticStripeCorrectionFactor;
          this.ChangeTraversingCameraTriggerOffset_mm(this.traverseSettings.SwapYPosition ? -yOffset : yOffset);
          this.SetTraverseXPositionFromImagePoint(cursorXInTraverser);
          // Drives the motor to the X that SetTraverseXPositionFromImagePoint has just stored.
          this.SetStepperMotorTargetPosition(0);
          this.skipNextReferenceSequence = true;
        }
      }

        // Runs after both accepted branches; a rejected position returns before it.
        this.UpdateControls();
    }

    /// <summary>
    /// Stores the X in image coordinates. SetStepperMotorTargetPosition reads it from there and
    /// converts it to millimetres.
    /// </summary>
    private void SetTraverseXPositionFromImagePoint(int xPosition)
    {
      GD.Settings.TraversingCameraPositionCenterX = xPosition;
    }

    /// <summary>
    /// Records one calibration point, marshalling to the UI thread first.
    /// </summary>
    private void StoreCalibrationOffset(DetailViewPositionChangedArguments args)
    {
      if (!this.IsHandleCreated)
      {
        return;
      }

      if (this._closing)
      {
        return;
      }

      if (this.InvokeRequired)
      {
        try
        {
          this.Invoke(new Action(() => { this.StoreCalibrationOffset(args); }));
        }
        catch (ObjectDisposedException)
        {
          // If the dialog is disposed while we are trying to invoke we get this exception. Swallow it.
        }

        return;
      }

      // The shift is stored as the offset, and the centre before the shift as the position.
      var calibrationPosition = new nqTraversingCameraCalibrationPosition
      {
        XOffset = args.Shift.X,
        YOffset = args.Shift.Y,
        XPosition = args.CenterBeforeShift.X,
        YPosition = args.CenterBeforeShift.Y
      };

      // The swap flag is passed so the viewer can store the row in the mirrored X orientation.
      this.calibrationPositionViewer.UpdateRow(calibrationPosition, this.traverseSettings.SwapXPosition);

      // The motor goes to the pre-shift X, not to the shifted one.
      this.SetTraverseXPositionFromImagePoint(calibrationPosition.XPosition);
      this.SetStepperMotorTargetPosition(0);
    }

    /// <summary>
    /// Repeats the offset label refresh from Load each time the form is shown.
    /// </summary>
    protected override void OnShown(EventArgs e)
    {
      base.OnShown(e);
      this.label_LengthOffset_mm.Text =
        GD.Settings.CurrentCylinderSetting != null
          ? GD.Settings.CurrentCylinderSetting.LengthOffset_mm.ToString("0.000")
          : GD.Settings.LengthOffset_mm.ToString("0.000");
    }

    /// <summary>
    /// Removes the handlers subscribed in Initialize that this method lists, so a closed form no
    /// longer receives system events.
    /// </summary>
    private void TraversingCameraControlWindow_FormClosing(object sender, FormClosingEventArgs e)
    {
      GD.SystemProvider.TraversingCamera.NumberOfReferenceImagesTakenSinceLastProgramResetChanged -=
        this.SystemProvider_TraversingCamera_NumberOfReferenceImagesTakenSinceLastProgramResetChanged;
      GD.SystemProvider.TraversingCamera.ImageStabilizationEnabledChanged -=
        this.SystemProvider_TraversingCamera_ImageStabilizationEnabledChanged;
      GD.SystemProvider.TraversingCamera.NewLedCode -= this.SystemProvider_TraversingCamera_NewLedCode;
      GD.SystemProvider.TraversingCamera.RegistrationAreaChanged -=
        this.SystemProvider_TraversingCamera_RegistrationAreaChanged;

      GD.SystemProvider.ToggleDebugButtons -= this.SystemProvider_ToggleDebugButtons;
      GD.SystemProvider.DiscardReferenceImageSequenceEvent -=
        this.OnDiscardReferenceImageSequence;


      this.DetachFromTraversingCameraImageEvent();
      GD.SystemProvider.TraversingCamera.ImageSequenceReady -=
        this.OnReferenceImageSequenceReady;
      GD.SystemProvider.TraversingCamera.CameraPositionCalibrationActivated -= this.OnCameraPositionCalibrationActivated;
      GD.SystemProvider.LoadNewJobFinishedEvent -=
        this
          .OnLoadNewJobFinished;
    }

    /// <summary>
    /// Shows the number of reference images taken, marshalling to the UI thread if needed.
    /// </summary>
    private void SystemProvider_TraversingCamera_NumberOfReferenceImagesTakenSinceLastProgramResetChanged()
    {
      if (!this.IsHandleCreated)
      {
        return;
      }

      if (this._closing)
      {
        return;
      }

      if (this.InvokeRequired)
      {
        try
        {
          this.Invoke(
            new Action(() => { this.SystemProvider_TraversingCamera_NumberOfReferenceImagesTakenSinceLastProgramResetChanged(); }));
        }
        catch (ObjectDisposedException)
        {
          // If the dialog is disposed while we are trying to invoke we get this exception. Swallow it.
        }

        return;
      }

      this.label_NumberOfTraversingCameraReferenceImagesTakenSinceLastProgramReset.Text =
        GD.TCProduction.NumberOfReferenceImagesTakenSinceLastProgramReset.ToString();
    }

    /// <summary>
    /// Refreshes the controls that depend on the stabilization state.
    /// </summary>
    private void SystemProvider_TraversingCamera_ImageStabilizationEnabledChanged()
    {
      if (!this.IsHandleCreated)
      {
        return;
      }

      if (this._closing)
      {
        return;
      }

      if (this.InvokeRequired)
      {
        try
        {
          this.Invoke(new Action(() => { this.SystemProvider_TraversingCamera_ImageStabilizationEnabledChanged(); }));
        }
        catch (ObjectDisposedException)
        {
          // If the dialog is disposed while we are trying to invoke we get this exception. Swallow it.
        }

        return;
      }

      this.UpdateControls();
    }

    /// <summary>
    /// Moves the detail view to the line the current LED code belongs to.
    /// </summary>
    private void SystemProvider_TraversingCamera_NewLedCode(
      long aLineAbsolutePosition,
      int aLineInSequence,
      int aRepeatCounterTotalOfSequenceStart,
      int aRepeatCounterTotalCurrent)
    {
      if (!this.IsHandleCreated)
      {
        return;
      }

      if (this._closing)
      {
        return;
      }

      // These returns come before Invoke, so in calibration or continuous mode no UI-thread work
      // is queued for LED codes.
      if (this.calibrationActive)
      {
        return;
      }

      if (traverseSettings.IsContinuousReferenceImagesSequenceCreationEnabled)
      {
        return;
      }

      if (this.InvokeRequired)
      {
        try
        {
          this.Invoke(new Action(() => 
          {
            this.SystemProvider_TraversingCamera_NewLedCode(aLineAbsolutePosition, aLineInSequence,
            aRepeatCounterTotalOfSequenceStart, aRepeatCounterTotalCurrent);
          }));
        }
        catch (ObjectDisposedException)
        {
          // If the dialog is disposed while we are trying to invoke we get this exception. Swallow it.
        }
      }
      else
      {

        // Checked again after marshalling, because the setting can change between the queued call
        // and its execution.
        if (traverseSettings.IsContinuousReferenceImagesSequenceCreationEnabled)
        {
          return;
        }

        var relativeRepeatCounter =
          (aRepeatCounterTotalCurrent - aRepeatCounterTotalOfSequenceStart) % this.traverseSettings.NumberOfRepeats;
        var visibleRepeatReference =
          relativeRepeatCounter *
          this.traverseSettings.StripeCameraRepeatHeightRounded;
        this.traversingCameraImageCenterY = visibleRepeatReference + aLineInSequence;
        this.UpdateTraversingImage();
      }
    }

    /// <summary>
    /// Passes a new registration area to the drawing context. The null check covers calls before
    /// the context exists.
    /// </summary>
    private void SystemProvider_TraversingCamera_RegistrationAreaChanged(Rectangle registrationArea)
    {
      if (!this.IsHandleCreated)
      {
        return;
      }

      if (this._closing)
      {
        return;
      }

      if (this.InvokeRequired)
      {
        try
        {
          this.Invoke(
            new Action(() => { this.SystemProvider_TraversingCamera_RegistrationAreaChanged(registrationArea); }));
        }
        catch (ObjectDisposedException)
        {
          // If the dialog is disposed while we are trying to invoke we get this exception. Swallow it.
        }

        return;
      }

      if (this.drawingContext != null)
      {
        this.drawingContext.ChangeRegistrationArea(registrationArea);
      }
    }

    /// <summary>
    /// The reported position is not used; the motor is simply driven to the stored X again.
    /// </summary>
    private void SystemProvider_TraversingCamera_CalibrationReady(double currentPositionInMm)
    {
      this.SetStepperMotorTargetPosition(0);
    }

    /// <summary>
    /// Receives partial and complete sequences, usually off the UI thread. Only complete ones reach
    /// CreateReferenceImageAndRefreshView.
    /// </summary>
    private void OnReferenceImageSequenceReady(bool useSequence, ExclusiveNativeBuffer referenceImageSequence,
      int currentImage, int totalImages, bool complete, ExclusiveNativeBuffer ringBuffer, int repeatTopLine, int ledCodeTopLine, int usedRows, int usedColumns)
    {
      // Set before any guard, so the flag follows every call even while the form is closing.
      this.referenceImageSequenceAcquisitionPending = !complete; // to check still some simultanously updates
      if (!this.IsHandleCreated)
      {
        return;
      }

      if (this._closing)
      {
        return;
      }

      if (!GD.TCProduction.TakeNewReferenceImageSequence)
      {
        return;
      }

      // Example: image 3 of 12 gives 25. The value is stored here and applied by
      // timerProgress_Tick on the UI thread.
      this.progressBarValue = (int)((double)(currentImage) / (double)totalImages * 100);

      // Incomplete images after the first return before Invoke, so only the first partial image
      // and the final one cause UI-thread work.
      if (!complete && currentImage > 1)
      {
        return; // referenceimagesequence not complete yet
      }

      if (this.InvokeRequired)
      {
        try
        {
          this.Invoke(
            new Action(() =>
            {
              this.OnReferenceImageSequenceReady(useSequence, referenceImageSequence, currentImage, totalImages, complete, ringBuffer, repeatTopLine, ledCodeTopLine, usedRows, usedColumns);
            }));
        }
        catch (ObjectDisposedException)
        {
          // If the dialog is disposed while we are trying to invoke we get this exception. Swallow it.
        }

        return;
      }

      if (complete)
      {
        this.CreateReferenceImageAndRefreshView(useSequence, referenceImageSequence, ringBuffer, repeatTopLine, ledCodeTopLine, usedRows, usedColumns);
      }
    }

    /// <summary>
    /// The OR assignment can only set the request, and only when stabilization is off; an existing
    /// request is never cleared here.
    /// </summary>
    private void GrabNewTraversingCameraReferenceImage()
    {
      GD.TCProduction.TakeReferenceImage |= !GD.TCProduction.ImageStabilizationEnabled;
    }

    private void SystemProvider_ToggleDebugButtons(bool showButtons)
    {
      this.ShowDebugButtons(showButtons);
    }

    /// <summary>
    /// The live/reference button is the only debug button shown here; its caption is refreshed
    /// together with its visibility.
    /// </summary>
    private void ShowDebugButtons(bool showButtons)
    {
      this.button_ShowLiveRef.Visible = showButtons;
      this.SetupDebugButtons();
    }

    /// <summary>
    /// The caption shows the image that is currently displayed, "Live" or "Ref.".
    /// </summary>
    private void SetupDebugButtons()
    {
      this.button_ShowLiveRef.Text = GD.TCProduction.ActiveVisibleRegistrationImage ==
                                     tsTCProductionData.VisibleRegistrationImage.Live
        ? "Live"
        : "Ref.";
    }

    /// <summary>
    /// Handles each new camera frame: it shifts the detail view by the registration offset and
    /// copies the live or reference image into the detail bitmap.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void GD_Vision_NewTraversingCameraImageEvent(int newTraversingCameraImageIndex, int registrationY)
    {
      if (this.calibrationActive)
      {
        return;
      }

      if (!this.IsHandleCreated)
      {
        return;
      }

      if (this._closing)
      {
        return;
      }

      if (this.InvokeRequired)
      {
        try
        {
          this.Invoke(new Action(() => { this.GD_Vision_NewTraversingCameraImageEvent(newTraversingCameraImageIndex, registrationY); }));
        }
        catch (ObjectDisposedException)
        {
          // If the dialog is disposed while we are trying to invoke we get this exception. Swallow it.
        }
      }
      else
      {
        // The registration offset arrives in traversing camera units and is converted to stripe
        // camera units before it moves the detail view.
        var transposer = new Transposer(
          new Resolution(this.traverseSettings.TraversingCameraResolution),
          new Resolution(this.traverseSettings.StripeCameraResolution));
        var subPixelDelata_mm = transposer.Convert(registrationY);
        {
          // Only offsets smaller than 20 in absolute value move the detail view. The sign is
          // flipped when SwapYPosition is set.
          if (Math.Abs(subPixelDelata_mm) < 20)
          {
            this.drawingContext.MoveDetailView(new Point(0, this.traverseSettings.SwapYPosition ? -subPixelDelata_mm : subPixelDelata_mm));
          }
        }

        // A new bitmap is created when none exists or the configured camera size has changed, and
        // it becomes the drawing context's detail image.
        if (this.traversingCameraBitmap == null || this.traversingCameraBitmap.Width != GD.SystemSettings.TraversingCameraConfiguration.CameraImage.ImageWidth ||
            this.traversingCameraBitmap.Height != GD.SystemSettings.TraversingCameraConfiguration.CameraImage.ImageHeight)
        {
          this.traversingCameraBitmap = new Bitmap(GD.SystemSettings.TraversingCameraConfiguration.CameraImage.ImageWidth,
            GD.SystemSettings.TraversingCameraConfiguration.CameraImage.ImageHeight, PixelFormat.Format32bppRgb);
          this.traversingCameraBitmapRectangle = new Rectangle(0, 0, GD.SystemSettings.TraversingCameraConfiguration.CameraImage.ImageWidth,
            GD.SystemSettings.TraversingCameraConfiguration.CameraImage.ImageHeight);
          this.drawingContext.UpdateDetailImage(
            this.traversingCameraBitmap);
        }

        if (GD.TCProduction.ActiveVisibleRegistrationImage == tsTCProductionData.VisibleRegistrationImage.Live)
        {
          this.ShowLiveImage(newTraversingCameraImageIndex);
        }
        else
        {
          this.ShowReferenceImage(newTraversingCameraImageIndex);
        }
      }
    }

    /// <summary>
    /// A read lock timeout of 0 means no waiting: if a writer holds the frame, it is skipped and a
    /// trace warning is logged.
    /// </summary>
    private void ShowLiveImage(int imageIndex)
    {
      if (GD.Memory.TraversingCameraImageReaderWriterLockSlims[imageIndex].TryEnterReadLock(0))
      {
        try
        {
          this.UpdateBitmapData(GD.Memory.TraversingCameraImages[imageIndex]);
        }
        finally
        {
          GD.Memory.TraversingCameraImageReaderWriterLockSlims[imageIndex].ExitReadLock();
        }
      }
      else
      {
        nqLog.LogTraceWarning(
          "Traversing camera image with index {0} can't be locked and processed inside TraversingCameraControlWindow.GD_Vision_NewTraversingCameraImageEvent",
          imageIndex);
      }
    }

    /// <summary>
    /// The reference image is copied while GD.Memory.TraversingCameraReferenceImageLock is held.
    /// </summary>
    private void ShowReferenceImage(int imageIndex)
    {
      lock (GD.Memory.TraversingCameraReferenceImageLock)
      {
        this.UpdateBitmapData(GD.Memory.TraversingCameraReferenceImage);
      }
    }

    /// <summary>
    /// The buffer is written straight into the locked pixel memory at Scan0, so its contents must
    /// fit the locked rectangle and the 32-bit pixel format. Unlocking happens in finally, so a
    /// failed copy or redraw does not leave the bitmap locked.
    /// </summary>
    private void UpdateBitmapData(ExclusiveNativeBuffer aBuffer)
    {
      BitmapData dstBmpData = null;
      try
      {
        dstBmpData = this.drawingContext.DetailViewImage.LockBits(this.traversingCameraBitmapRectangle,
          ImageLockMode.WriteOnly, this.traversingCameraBitmap.PixelFormat);
        aBuffer.ToIntPtr(dstBmpData.Scan0);
        this.drawingContext.RedrawDetailImage();
      }
      finally
      {
        if (dstBmpData != null)
        {
          this.traversingCameraBitmap.UnlockBits(dstBmpData);
        }
      }
    }

    /// <summary>
    /// Draws a two-pixel red frame. Widths are reduced by 1 and 3 because DrawRectangle covers
    /// width + 1 pixels.
    /// </summary>
    private void panel_WindowLocation_Paint(object sender, PaintEventArgs e)
    {
      e.Graphics.DrawRectangle(System.Drawing.Pens.Red, 0, 0, this.panel_WindowLocation.Width - 1,
        this.panel_WindowLocation.Height - 1);
      e.Graphics.DrawRectangle(System.Drawing.Pens.Red, 1, 1, this.panel_WindowLocation.Width - 3,
        this.panel_WindowLocation.Height - 3);
    }

    /// <summary>
    /// Draws the field of view in red and the AOI in blue, with the AOI offset relative to the
    /// field's top-left corner and inset by one pixel.
    /// </summary>
    private void
      PaintAoiLocationOnControl(Graphics graphics, int fovleft, int fovTop, int fovWidth, int fovHeight, int aoiLeft,
        int aoiTop, int aoiWidth, int aoiHeight)
    {
      graphics.DrawRectangle(Pens.Red, fovleft, fovTop, fovWidth - 1, fovHeight - 1);
      graphics.DrawRectangle(Pens.Blue, fovleft + aoiLeft + 1, fovTop + aoiTop + 1, aoiWidth - 3, aoiHeight - 3);
    }

    /// <summary>
    /// Brings the window preview controls in line with the ViewWindow settings, marshalling to the
    /// UI thread if needed.
    /// </summary>
    private void ConfigureComponents()
    {
      if (!this.IsHandleCreated)
      {
        return;
      }

      if (this._closing)
      {
        return;
      }

      if (this.InvokeRequired)
      {
        try
        {
          this.Invoke(new Action(() => { this.ConfigureComponents(); }));
        }
        catch (ObjectDisposedException)
        {
          // If the dialog is disposed while we are trying to invoke we get this exception. Swallow it.
        }

        return;
      }

      this.button_ShowWindow.Image =
        GD.SystemSettings.TraversingCameraConfiguration.ViewWindow.ViewEnabled
          ? Resources.butShowVideo
          : Resources.butHideVideo;

      this.panel_WindowLocation.Visible = GD.SystemSettings.TraversingCameraConfiguration.ViewWindow.ViewEnabled;
      // Enables each zoom button only while one more step in its direction stays within the
      // limits.
      this.button_WindowZoomIn.Enabled = GD.SystemSettings.TraversingCameraConfiguration.ViewWindow.ViewZoom <
                                         MaxTraversingCameraWindowWPFZoom;
      this.button_WindowZoomOut.Enabled = GD.SystemSettings.TraversingCameraConfiguration.ViewWindow.ViewZoom >
                                          MinTraversingCameraWindowWPFZoom;

      // Called directly so that the stabilization-dependent controls are refreshed as well.
      this.SystemProvider_TraversingCamera_ImageStabilizationEnabledChanged();
    }


    /// <summary>
    /// Builds the displayed reference image from a complete sequence, unless it is skipped or
    /// throttled.
    /// </summary>
    public void CreateReferenceImageAndRefreshView(
      bool useSequenceBuffer, 
      ExclusiveNativeBuffer aReferenceImageSequence, 
      ExclusiveNativeBuffer ringBuffer, 
      int repeatTopLine, 
      int ledCodeTopLine, 
      int usedRows, 
      int usedColumns
      )

    {
      if (ringBuffer == null)
      {
        return;
      }

      // Consumes the skip requested by OnDetailViewPositionChanged, so exactly one sequence is
      // dropped.
      if (skipNextReferenceSequence)
      {
        skipNextReferenceSequence = false;
        return;
      }

      // Example with an interval of 5 seconds: after one accepted sequence, a sequence 3 seconds
      // later is dropped and one 6 seconds later is taken, which restarts the stopwatch.
      var updateIntervall = this.SecondsToWaitForSequenceUpdate;
      var dontAcceptManualInput = updateIntervall > 0;
      if (dontAcceptManualInput)
      {
        if (!this.referenceSequenceImageUpdateStopWatch.IsRunning)
        {
          this.referenceSequenceImageUpdateStopWatch.Start();
        }

        if (this.referenceSequenceImageUpdateStopWatch.Elapsed.TotalSeconds < updateIntervall &&
            this.ReferenceSequenceTakenOnce)
        {
          return;
        }
      }

      if (useSequenceBuffer)
      {
        if (this.referenceBitmap != null)
        {
          this.referenceBitmap.Dispose();
          this.referenceBitmap = null;
        }
        // In this branch useSequenceBuffer is true, so the ternaries pass 0 and
        // ReferenceImageSequenceHeight as the row range.
        this.referenceBitmap = aReferenceImageSequence.ToBitmap(false, useSequenceBuffer?0:(int?) null,useSequenceBuffer? this.traverseSettings.ReferenceImageSequenceHeight:(int?)null);
      }
      else
      {
        ExclusiveNativeSnapshootBuffer fullSequenceSnapShot;
        if (traverseSettings.IsContinuousReferenceImagesSequenceCreationEnabled)
        {

          // In continuous mode the snapshot starts at the LED code top line and is shifted by the
          // stored line offset minus usedRows. Otherwise it starts at the repeat top line.
          fullSequenceSnapShot = ringBuffer.CreateCircularSnapShot(ledCodeTopLine, usedRows);
          fullSequenceSnapShot.Shift(this.lineOffsetDuringContinousSequenceCreation - usedRows);

        }
        else
        {
          fullSequenceSnapShot = ringBuffer.CreateCircularSnapShot(repeatTopLine, usedRows);

        }
        // Passing referenceBitmap by ref lets ToBitmap2 reuse the previous bitmap.
        this.referenceBitmap = fullSequenceSnapShot.ToBitmap2(
          ref this.referenceBitmap,
          false,
          0,
          this.traverseSettings.ReferenceImageSequenceHeight,
          0,
          usedColumns
        );

        if (GD.Settings.GenerateDebugImages)
        {
          // Debug images get a timestamp in their file name so that earlier ones are not
          // overwritten.
          this.referenceBitmap.Save(
            Path.Combine(nqDirectory.pathDebug, "Shift_" + DateTime.Now.ToString("yyyyMMdd_hhmmss@fff") + "_" + nqFile.ReferenceImageSequenceFileName),
            ImageFormat.Bmp);
        }
      }

      // Only the ReferenceImageSize area from the top-left corner is shown.
      var cropedRect = new Rectangle(new Point(0, 0), this.traverseSettings.ReferenceImageSize);
      var cropedBitmap = this.referenceBitmap.Clone(cropedRect, this.referenceBitmap.PixelFormat);
      this.drawingContext.SetImageConsideringOrientation(cropedBitmap);

      // für Zoomed/FullSize-Button
      if (!this.ReferenceSequenceTakenOnce)
      {
        // Only CompleteUpdate resets the zoom; UpdateWithoutZoomReset keeps the current view.
        if (this.newSequenceUpdateBehavior.HasFlag(SequenceImageUpdateBehavior.CompleteUpdate))
        {
          this.drawingContext.Zoom();
        }

        this.lineOffsetDuringContinousSequenceCreation = 0;
        // Re-centres on the middle line. For a height of 2000, the centre becomes 1000 and the
        // continuous-mode offset -1000.
        var yPosition_lines = this.traverseSettings.ReferenceImageSequenceHeight / 2;
        traversingCameraImageCenterY = yPosition_lines;
        lineOffsetDuringContinousSequenceCreation =
          - yPosition_lines;

        }

      this.UpdateTraversingImage();

      this.drawingContext.Redraw();
      // Stabilization can be switched again now that a reference sequence is on screen.
      this.button_TraversingCameraImageStabilizationEnabled.Enabled = true;

      // Marks the sequence as taken, so further sequences are throttled until something requests
      // an update.
      this.newSequenceUpdateBehavior = SequenceImageUpdateBehavior.NoUpdate;
      if (dontAcceptManualInput)
      {
        this.referenceSequenceImageUpdateStopWatch.Restart();
      }
    }

    /// <summary>
    /// The drawing context decides whether the detail view may follow the stored centre line.
    /// </summary>
    private void UpdateTraversingImage()
    {
      if (this.drawingContext.AllowUpdateDetailPosition)
      {
        this.drawingContext.MoveDetailView(this.GetValidTraversingImagePosition(this.traversingCameraImageCenterY));
      }
    }

    private Rectangle CalculateTraversingImagePosition(int yPosition_lines)
    {
      var traversingCameraImageSizeInReferenceImageCoordinates =
        this.traverseSettings.TraversingCameraImageSizeInReferenceImageCoordinates;
      int xPosition = this.traverseSettings.TraversingCameraImageCenterX -
                      traversingCameraImageSizeInReferenceImageCoordinates.Width / 2;
      int yPosition = yPosition_lines - traversingCameraImageSizeInReferenceImageCoordinates.Height / 2;
      var referenceImageSize = this.traverseSettings.ReferenceImageSize;
      yPosition = GD.SystemSettings.TraversingCameraCalibrationSettings.CalculateYPosition(yPosition);
      return new Rectangle(xPosition, yPosition, traversingCameraImageSizeInReferenceImageCoordinates.Width,
        traversingCameraImageSizeInReferenceImageCoordinates.Height);
    }

    /// <summary>
    /// Maps the WPF window's location and zoomed size onto the small preview panel. Example:
    /// ViewZoom 0.5, image width 1280 and scale 0.1 give a panel width of 64.
    /// </summary>
    private void Layout_panel_WindowLocation()
    {
      this.panel_WindowLocation.Left =
        (int)(GD.SystemSettings.TraversingCameraConfiguration.ViewWindow.ViewLocationX *
              this.panel_WindowLocationSelection_ScaleFactorX);
      this.panel_WindowLocation.Top =
        (int)(GD.SystemSettings.TraversingCameraConfiguration.ViewWindow.ViewLocationY *
              this.panel_WindowLocationSelection_ScaleFactorY);
      this.panel_WindowLocation.Width = (int)(GD.SystemSettings.TraversingCameraConfiguration.ViewWindow.ViewZoom *
                                              GD.SystemSettings.TraversingCameraConfiguration.CameraImage.ImageWidth *
                                              this.panel_WindowLocationSelection_ScaleFactorX);
      this.panel_WindowLocation.Height = (int)(GD.SystemSettings.TraversingCameraConfiguration.ViewWindow.ViewZoom *
                                               GD.SystemSettings.TraversingCameraConfiguration.CameraImage
                                                 .ImageHeight *
                                               this.panel_WindowLocationSelection_ScaleFactorY);
      this.panel_WindowLocationSelection.Refresh();
      this.LayoutTraversingCameraWindowWPF();
    }

    /// <summary>
    /// Places the WPF window at the configured location. LeftOffset is added to X only, and the
    /// size is the zoomed camera image size.
    /// </summary>
    private void LayoutTraversingCameraWindowWPF()
    {
      this.traversingCameraWindowWPF.Visibility =
        GD.SystemSettings.TraversingCameraConfiguration.ViewWindow.ViewEnabled
          ? Visibility.Visible
          : Visibility.Hidden;
      this.traversingCameraWindowWPF.Left =
        GD.SystemSettings.TraversingCameraConfiguration.ViewWindow.ViewLocationX +
        this.traversingCameraWindowWPF.LeftOffset;
      this.traversingCameraWindowWPF.Top = GD.SystemSettings.TraversingCameraConfiguration.ViewWindow.ViewLocationY;
      this.traversingCameraWindowWPF.MinWidth = GD.SystemSettings.TraversingCameraConfiguration.ViewWindow.ViewZoom *
                                                GD.SystemSettings.TraversingCameraConfiguration.CameraImage.ImageWidth;
      this.traversingCameraWindowWPF.MinHeight =
        GD.SystemSettings.TraversingCameraConfiguration.ViewWindow.ViewZoom *
        GD.SystemSettings.TraversingCameraConfiguration.CameraImage.ImageHeight;
      // Width and height follow MinWidth and MinHeight, so the window size always equals the
      // zoomed camera size.
      this.traversingCameraWindowWPF.Width = this.traversingCameraWindowWPF.MinWidth;
      this.traversingCameraWindowWPF.Height = this.traversingCameraWindowWPF.MinHeight;
    }

    /// <summary>
    /// Lists the cylinders in sorted order, then the single-image and edit entries. The stored
    /// cylinder is selected, or single image if the name is not found. If a name occurs twice, the
    /// last match wins.
    /// </summary>
    private void Refresh_comboBox_Cylinder_Items()
    {
      this.nqComboBox_Cylinder.Items.Clear();
      int selectedCylNameIndex = -1;
      int i = 0;
      foreach (nqCylinderSetting cylinder in GD.SystemSettings.CylinderSettings.ToSortedList())
      {
        this.nqComboBox_Cylinder.Items.Add(cylinder.Name);
        if (cylinder.Name == GD.Settings.TraversingCameraSelectedCylinderName)
        {
          selectedCylNameIndex = i;
        }

        ++i;
      }

      this.nqComboBox_Cylinder.Items.Add(UserMessages.SINGLE_IMAGE);
      this.nqComboBox_Cylinder.Items.Add(UserMessages.EDIT);
      if (selectedCylNameIndex >= 0)
      {
        VisualHelper.SetIndexProgrammatically(
          this.nqComboBox_Cylinder,
          this.nqComboBox_Cylinder_SelectedIndexChanged,
          selectedCylNameIndex);
      }
      else
      {
        VisualHelper.SetIndexProgrammatically(this.nqComboBox_Cylinder,
          this.nqComboBox_Cylinder_SelectedIndexChanged, this.nqComboBox_Cylinder.Items.Count - 2);
      }
    }

    /// <summary>
    /// Keeps the WPF window on the secondary monitor. Example: a 1920-wide monitor and a zoomed
    /// width of 1280 give maxX 640, so a desired X of 700 becomes 640. A zoomed width of 2400 gives
    /// -480, and the bounds become -480 to 0. In both branches the smaller bound is passed first.
    /// </summary>
    private void ChangeChangeTraversingCameraWindowWPFLocation(int desiredX, int desiredY)
    {
      var maxX = (int)(nqSystemConst.RealSecondaryMonitorWidth -
                       GD.SystemSettings.TraversingCameraConfiguration.ViewWindow.ViewZoom *
                       GD.SystemSettings.TraversingCameraConfiguration.CameraImage.ImageWidth);
      var maxY = (int)(nqSystemConst.RealSecondaryMonitorHeight -
                       GD.SystemSettings.TraversingCameraConfiguration.ViewWindow.ViewZoom *
                       GD.SystemSettings.TraversingCameraConfiguration.CameraImage.ImageHeight);
      if (maxX < 0)
      {
        GD.SystemSettings.TraversingCameraConfiguration.ViewWindow.ViewLocationX =
          AuxMath.LimitValue(desiredX, maxX, 0);
      }
      else
      {
        GD.SystemSettings.TraversingCameraConfiguration.ViewWindow.ViewLocationX =
          AuxMath.LimitValue(desiredX, 0, maxX);
      }

      if (maxY < 0)
      {
        GD.SystemSettings.TraversingCameraConfiguration.ViewWindow.ViewLocationY =
          AuxMath.LimitValue(desiredY, maxY, 0);
      }
      else
      {
        GD.SystemSettings.TraversingCameraConfiguration.ViewWindow.ViewLocationY =
          AuxMath.LimitValue(desiredY, 0, maxY);
      }
    }

    /// <summary>
    /// Zooms by 1.25 around the window centre. Example: X 100, zoom 0.5 and width 1280 give centre
    /// 420; zooming in gives 0.625, and the new X is 420 - 400 = 20. ViewZoom itself is not clamped
    /// here; the buttons are disabled at the limits instead.
    /// </summary>
    private void ChangeTraversingCameraWindowWPFZoom(bool increaseZoom)
    {
      const double zoomDelta = 1.25;
      var centerX =
        (int)(GD.SystemSettings.TraversingCameraConfiguration.ViewWindow.ViewLocationX +
              GD.SystemSettings.TraversingCameraConfiguration.ViewWindow.ViewZoom *
              GD.SystemSettings.TraversingCameraConfiguration.CameraImage.ImageWidth / 2.0);
      var centerY = (int)(GD.SystemSettings.TraversingCameraConfiguration.ViewWindow.ViewLocationY +
                          GD.SystemSettings.TraversingCameraConfiguration.ViewWindow.ViewZoom *
                          GD.SystemSettings.TraversingCameraConfiguration.CameraImage.ImageHeight / 2.0);
      if (increaseZoom)
      {
        GD.SystemSettings.TraversingCameraConfiguration.ViewWindow.ViewZoom *= zoomDelta;
      }
      else
      {
        GD.SystemSettings.TraversingCameraConfiguration.ViewWindow.ViewZoom /= zoomDelta;
      }

      this.ChangeChangeTraversingCameraWindowWPFLocation(
        (int)(centerX - GD.SystemSettings.TraversingCameraConfiguration.ViewWindow.ViewZoom *
              GD.SystemSettings.TraversingCameraConfiguration.CameraImage.ImageWidth / 2.0),
        (int)(centerY - GD.SystemSettings.TraversingCameraConfiguration.ViewWindow.ViewZoom *
              GD.SystemSettings.TraversingCameraConfiguration.CameraImage.ImageHeight / 2.0));
      this.ZoomChanged();
    }

    /// <summary>
    /// AoiZoom changes by the same factor but stays between the current ViewZoom and
    /// MaxTraversingCameraAoiZoom.
    /// </summary>
    private void ChangeTraversingCameraAoiZoom(bool increaseZoom)
    {
      const double zoomDelta = 1.25;

      if (increaseZoom)
      {
        GD.SystemSettings.TraversingCameraConfiguration.ViewWindow.AoiZoom = AuxMath.LimitValue(
          GD.SystemSettings.TraversingCameraConfiguration.ViewWindow.AoiZoom * zoomDelta,
          GD.SystemSettings.TraversingCameraConfiguration.ViewWindow.ViewZoom, MaxTraversingCameraAoiZoom);
      }
      else
      {
        GD.SystemSettings.TraversingCameraConfiguration.ViewWindow.AoiZoom = AuxMath.LimitValue(
          GD.SystemSettings.TraversingCameraConfiguration.ViewWindow.AoiZoom / zoomDelta,
          GD.SystemSettings.TraversingCameraConfiguration.ViewWindow.ViewZoom, MaxTraversingCameraAoiZoom);
      }

      this.ZoomChanged();
    }

    /// <summary>
    /// Refreshes the button states, the detail rectangle and the preview panel after any zoom
    /// change.
    /// </summary>
    private void ZoomChanged()
    {
      this.ConfigureComponents();
      this.UpdateTraversingImage();
      this.Layout_panel_WindowLocation();
    }

    /// <summary>
    /// Starts a background motor move to the stored X centre. A move that is still running is
    /// cancelled first. The label stays cyan until the progress callback reports that the drive has
    /// finished.
    /// </summary>
    private void SetStepperMotorTargetPosition(int currentTryCounter)
    {
      if (this.traversingCameraStepperMotorSetTargetPositionInMMTask != null &&
          !this.traversingCameraStepperMotorSetTargetPositionInMMTask.IsCompleted)
      {
        this.cancellationTokenSource.Cancel();
      }
      this.label_InputCameraPosition_mm.BackColor = Color.Cyan;
      var position = this.TransposeImageCoordinateToStepperMotorPosition(GD.Settings.TraversingCameraPositionCenterX);
      GD.SystemProvider.TraversingCamera.RaiseStepperMotorStartedEvent(position);
      this.cancellationTokenSource = new CancellationTokenSource();
      this.traversingCameraStepperMotorSetTargetPositionInMMTask = Task.Run(() =>
        {
          GD.Vision.TraversingCameraStepperMotor.SetTargetPositionInMM(
            currentTryCounter,
            position, 
            this.cancellationTokenSource.Token, ActualiseStepperMotorTargetPosition);
        },
        this.cancellationTokenSource.Token);
    }

    /// <summary>
    /// Example with SwapXPosition and width 4000: position 100 mirrors to 3899 before it is
    /// converted to millimetres.
    /// </summary>
    private double TransposeImageCoordinateToStepperMotorPosition(int imageXCoordinate)
    {
      var position = GD.SystemSettings.TraversingCameraCalibrationSettings.CalculateXPosition(imageXCoordinate);
      if (this.traverseSettings.SwapXPosition)
      {
        position = this.traverseSettings.ReferenceImageWidth - 1 - position;
      }

      return new Resolution(this.traverseSettings.StripeCameraResolution).FromSubPixelToMillimeter(position);
    }

    /// <summary>
    /// Shows the reported position in millimetres. The cyan background is cleared only when the
    /// drive has finished.
    /// </summary>
    private void SetCameraPosition(double aPositionInMm, bool finishedDrive)
    {
      this.label_InputCameraPosition_mm.Text = aPositionInMm.ToString("0.000");
      if (finishedDrive)
      {
        this.label_InputCameraPosition_mm.BackColor = Color.Transparent;
      }
    }

    /// <summary>
    /// Progress callback from the motor task. The stopped event is raised before any guard, so it
    /// fires even if the form is closing.
    /// </summary>
    private void ActualiseStepperMotorTargetPosition(double aPositionInMm, bool finishedDrive,
      int currentTryCounter)
    {
      if (finishedDrive)
      {
        GD.SystemProvider.TraversingCamera.RaiseStepperMotorStoppedEvent(aPositionInMm);
      }

      if (!this.IsHandleCreated)
      {
        // Without a handle, the label is set directly only when the call is already on a thread
        // that needs no marshalling.
        if (!this.InvokeRequired)
        {
          this.SetCameraPosition(aPositionInMm, finishedDrive);
        }

        return;
      }

      if (this._closing)
      {
        return;
      }

      if (this.InvokeRequired)
      {
        try
        {
          this.Invoke(new Action(() =>
          {
            this.ActualiseStepperMotorTargetPosition(aPositionInMm, finishedDrive, currentTryCounter);
          }));
        }
        catch (ObjectDisposedException)
        {
          // If the dialog is disposed while we are trying to invoke we get this exception. Swallow it.
          return;
        }
      }
      else
      {
        this.SetCameraPosition(aPositionInMm, finishedDrive);
      }
    }

    /// <summary>
    /// Sends a relative trigger offset together with the current image distance, resolution mode
    /// and encoder resolution.
    /// </summary>
    private void ChangeTraversingCameraTriggerOffset_mm(double delta_mm)
    {
      if (GD.TCProduction != null && GD.TCProduction.SoundJokeModeOn)
      {
        strMedia.Seek(0, SeekOrigin.Begin);
        snd.Play();
      }

      GD.SystemProvider.TraversingCamera.RaiseChangeTriggerOffsetInMmEvent(delta_mm,
        GD.Settings.TraversingCamera_DistanceBetweenImages_mm, GD.Settings.TraversingCamera_IsHardwareFullResolutionMode,
        GD.SystemSettings.EncoderResolution_mm);
    }

    private void panel_WindowLocation_MouseDown(object sender, MouseEventArgs e)
    {
      this.mouseDownWindowLocation = true;
      this.mouseDownPositionX = Control.MousePosition.X;
      this.mouseDownPositionY = Control.MousePosition.Y;
    }

    /// <summary>
    /// Example: a 5-pixel drag at scale 0.1 moves the window 50 monitor pixels, still clamped to
    /// the monitor.
    /// </summary>
    private void panel_WindowLocation_MouseMove(object sender, MouseEventArgs e)
    {
      if (this.mouseDownWindowLocation)
      {
        var currentPositionX = Control.MousePosition.X;
        var currentPositionY = Control.MousePosition.Y;
        var deltaX = (currentPositionX - this.mouseDownPositionX) / this.panel_WindowLocationSelection_ScaleFactorX;
        var deltaY = (currentPositionY - this.mouseDownPositionY) / this.panel_WindowLocationSelection_ScaleFactorY;
        this.ChangeChangeTraversingCameraWindowWPFLocation(
          (int)(GD.SystemSettings.TraversingCameraConfiguration.ViewWindow.ViewLocationX + deltaX),
          (int)(GD.SystemSettings.TraversingCameraConfiguration.ViewWindow.ViewLocationY + deltaY));
        this.mouseDownPositionX = currentPositionX;
        this.mouseDownPositionY = currentPositionY;
        this.Layout_panel_WindowLocation();
      }
    }

    private void panel_WindowLocation_MouseUp(object sender, MouseEventArgs e)
    {
      this.mouseDownWindowLocation = false;
    }

    private void button_AoiZoomOut_Click(object sender, EventArgs e)
    {
      this.ChangeTraversingCameraAoiZoom(false);
    }

    private void button_AoiZoomIn_Click(object sender, EventArgs e)
    {
      this.ChangeTraversingCameraAoiZoom(true);
    }

    /// <summary>
    /// The window zoom buttons change the AOI zoom too, whose lower clamp is the ViewZoom just
    /// changed.
    /// </summary>
    private void button_WindowZoomOut_Click(object sender, EventArgs e)
    {
      this.ChangeTraversingCameraWindowWPFZoom(false);
      this.ChangeTraversingCameraAoiZoom(false);
    }

    private void button_WindowZoomIn_Click(object sender, EventArgs e)
    {
      this.ChangeTraversingCameraWindowWPFZoom(true);
      this.ChangeTraversingCameraAoiZoom(true);
    }

    /// <summary>
    /// Toggles the preview window and then updates both the buttons and the WPF window visibility.
    /// </summary>
    private void button_ShowWindow_Click(object sender, EventArgs e)
    {
      GD.SystemSettings.TraversingCameraConfiguration.ViewWindow.ViewEnabled =
        !GD.SystemSettings.TraversingCameraConfiguration.ViewWindow.ViewEnabled;
      this.ConfigureComponents();
      this.LayoutTraversingCameraWindowWPF();
    }

    /// <summary>
    /// Returns the list index of the first item whose text equals the name, or -1.
    /// </summary>
    private int GetCylinderSettingsByName(string name)
    {
      foreach (object item in this.nqComboBox_Cylinder.Items)
      {
        if (item.ToString() == name)
        {
          return this.nqComboBox_Cylinder.Items.IndexOf(item);
        }
      }

      return -1;
    }

    /// <summary>
    /// Returns true if a cylinder is selected after editing. It stores the dialog's choice, keeps a
    /// stored name that still exists, or clears a stored name that no longer exists.
    /// </summary>
    private bool ValidateCylinderAfterEdit(nqCylinderSetting cylinder)
    {
      if (cylinder != null)
      {
        GD.Settings.TraversingCameraSelectedCylinderName = cylinder.Name;
        return true;
      }
      else if (GD.Settings.TraversingCameraSelectedCylinderName == null)
      {
        return false;
      }
      else if (GD.SystemSettings.CylinderSettings.ElementFromName(GD.Settings.TraversingCameraSelectedCylinderName) !=
               null)
      {
        return true;
      }
      else
      {
        GD.Settings.TraversingCameraSelectedCylinderName = null;
        return false;
      }
    }

    /// <summary>
    /// Index -1 is ignored. The last entry opens the cylinder editor, the second-last selects
    /// single image, and any other entry selects that cylinder by name. Each path ends by raising
    /// the cylinder-changed event.
    /// </summary>
    private void nqComboBox_Cylinder_SelectedIndexChanged(object sender, EventArgs e)
    {
      int numberOfLabelsOnCylinder = GD.Settings.TraversingCamera_NumberOfLabelsOnCylinder;

      int newlySelectedIndex = this.nqComboBox_Cylinder.SelectedIndex;
      if (newlySelectedIndex >= 0)
      {
        if (newlySelectedIndex == this.nqComboBox_Cylinder.Items.Count - 1)
        {
          var cylinderDialog = new nqSelectCylinderWindow();
          if (cylinderDialog.ShowDialog() == DialogResult.OK)
          {
            // Marks the next sequence for a full update with zoom reset and raises the
            // deactivate-inspection event before the cylinder changes.
            this.
              HandleReferenceImageSequenceHeightWillBeChanged(true);
            if (this.ValidateCylinderAfterEdit(cylinderDialog.SelectedCylinder))
            {
              var selectedcylinderSetting = GD.Settings.CurrentCylinderSetting;
              this.label_LengthOffset_mm.Text = selectedcylinderSetting.LengthOffset_mm.ToString("0.000");
            }

            GD.SystemProvider.TraversingCamera.RaiseSendDistanceBetweenImagesEvent(
              ResetTriggerOffsetControl.tocDontChange);
            GD.SaveCylinderSettings();
          }
          else
          {
            // A cancelled editor reloads the saved cylinder settings, discarding the dialog's
            // edits.
            GD.LoadCylinderSettings();
          }

          // Rebuilding the list moves the selection off the edit entry, onto the stored cylinder
          // or single image.
          this.Refresh_comboBox_Cylinder_Items();
        }
        else
        {
          this.
            HandleReferenceImageSequenceHeightWillBeChanged(
              true);
          if (newlySelectedIndex == this.nqComboBox_Cylinder.Items.Count - 2)
          {
            GD.Settings.TraversingCameraSelectedCylinderName = null;
            this.label_LengthOffset_mm.Text = GD.Settings.LengthOffset_mm.ToString("0.000");
          }
          else
          {
            GD.Settings.TraversingCameraSelectedCylinderName = this.nqComboBox_Cylinder.SelectedItem.ToString();
            var selectedCylinder = GD.Settings.CurrentCylinderSetting;
            this.label_LengthOffset_mm.Text = selectedCylinder.LengthOffset_mm.ToString("0.000");
          }

          GD.SystemProvider.TraversingCamera.RaiseSendDistanceBetweenImagesEvent(
            ResetTriggerOffsetControl.tocDontChange);
        }

        GD.SystemProvider.TraversingCamera.RaiseCylinderSettingsChangedEvent();
      }
    }

    /// <summary>
    /// Line offset applied to the circular snapshot in continuous mode. It is set from detail view
    /// moves and reset when a first sequence is shown.
    /// </summary>
    private int lineOffsetDuringContinousSequenceCreation;
    /// <summary>
    /// Set by OnDetailViewPositionChanged and consumed by CreateReferenceImageAndRefreshView.
    /// </summary>
    private bool skipNextReferenceSequence;

    /// <summary>
    /// Puts the view into a waiting state with an empty image and a disabled stabilization button
    /// until the next complete sequence is shown.
    /// </summary>
    private void SetUIStateNeedReferenceImageSequenceGrab()
    {
      this.drawingContext.SetNewEmptyImage(this.traverseSettings.ReferenceImageSize);

      this.lineOffsetDuringContinousSequenceCreation = 0;

      this.UpdateTraversingImage();
      this.button_TraversingCameraImageStabilizationEnabled.Enabled = false;
      this.drawingContext.Redraw();
      this.UpdateControls();
    }
    private void OnDiscardReferenceImageSequence()
    {
      this.SetUIStateNeedReferenceImageSequenceGrab();
    }

    /// <summary>
    /// Either value makes ReferenceSequenceTakenOnce false, so the next sequence bypasses the
    /// interval; only CompleteUpdate also resets the zoom.
    /// </summary>
    private void HandleReferenceImageSequenceHeightWillBeChanged(bool resetZoom)
    {
      this.newSequenceUpdateBehavior = resetZoom
        ? SequenceImageUpdateBehavior.CompleteUpdate
        : SequenceImageUpdateBehavior.UpdateWithoutZoomReset;
      GD.SystemProvider.RaiseDeactivateInspectionEvent(true);
    }


    /// <summary>
    /// Changes the image distance by aValue encoder impulses, clamped to 0..max, and stores the
    /// result as a length offset. Example: 300.0 mm plus one impulse at 0.05 gives 300.05; against
    /// a 300 mm cylinder the offset is 0.05. With neither a cylinder nor single image selected, the
    /// label shows 0.000.
    /// </summary>
    private void AdjustLengthOffset(int aValue)
    {
      var newValue = aValue;
      this.HandleReferenceImageSequenceHeightWillBeChanged(false);

      // Example: current 100 and max 100 with +1 make newValue 0.
      if (GD.Settings.TraversingCamera_DistanceBetweenImages_EncoderImpulses + newValue >
          GD.Settings.TraversingCamera_MaxDistanceBetweenImages_EncoderImpulses)
      {
        newValue = GD.Settings.TraversingCamera_MaxDistanceBetweenImages_EncoderImpulses -
                   GD.Settings.TraversingCamera_DistanceBetweenImages_EncoderImpulses;
      }

      // This branch is reached only with current 0 and -1, and it sets newValue to 0.
      if (GD.Settings.TraversingCamera_DistanceBetweenImages_EncoderImpulses + newValue < 0)
      {
        newValue = GD.Settings.TraversingCamera_DistanceBetweenImages_EncoderImpulses;
      }

      double newTriggerDistance_mm =
        GD.Settings.TraversingCamera_DistanceBetweenImages_mm + newValue *
        GD.SystemSettings.EncoderResolution_mm;

      double cylinderLength;
      double lengthOffset = 0;

      if (GD.Settings.CurrentCylinderSetting != null)
      {
        var currentCylinder = GD.Settings.CurrentCylinderSetting;
        cylinderLength = currentCylinder.UserEnteredLength_mm;
        lengthOffset = newTriggerDistance_mm - cylinderLength;
        currentCylinder.LengthOffset_mm = lengthOffset;
      }
      else if (this.nqComboBox_Cylinder.SelectedIndex == this.nqComboBox_Cylinder.Items.Count - 2)
      {
        cylinderLength = GD.Settings.PhysicalRepeatHeight_mm;
        lengthOffset = newTriggerDistance_mm - cylinderLength;
        GD.Settings.LengthOffset_mm = lengthOffset;
      }

      this.label_LengthOffset_mm.Text = lengthOffset.ToString("0.000");
      GD.SystemProvider.TraversingCamera.RaiseSendDistanceBetweenImagesEvent(
        ResetTriggerOffsetControl.tocResetToZero);
    }

    private void button_IncrementLengthOffset_mm_Click(object sender, EventArgs e)
    {
      this.AdjustLengthOffset(1);
    }

    private void button_DecrementLengthOffset_mm_Click(object sender, EventArgs e)
    {
      this.AdjustLengthOffset(-1);
    }

    /// <summary>
    /// Switching stabilization on also requests a fresh reference image.
    /// </summary>
    private void button_TraversingCameraImageStabilizationEnabled_Click(object sender, EventArgs e)
    {
      if (GD.TCProduction.ImageStabilizationEnabled)
      {
        GD.TCProduction.ImageStabilizationEnabled = false;
      }
      else
      {
        GD.TCProduction.ImageStabilizationEnabled = true;
        GD.TCProduction.TakeReferenceImage = true;
      }
    }

    /// <summary>
    /// Swaps between the live and the reference image and updates the button caption.
    /// </summary>
    private void button_ShowLiveRef_Click(object sender, EventArgs e)
    {
      switch (GD.TCProduction.ActiveVisibleRegistrationImage)
      {
        case tsTCProductionData.VisibleRegistrationImage.Live:
          GD.TCProduction.ActiveVisibleRegistrationImage = tsTCProductionData.VisibleRegistrationImage.Reference;
          break;
        case tsTCProductionData.VisibleRegistrationImage.Reference:
          GD.TCProduction.ActiveVisibleRegistrationImage = tsTCProductionData.VisibleRegistrationImage.Live;
          break;
      }

      this.SetupDebugButtons();
    }

    /// <summary>
    /// A cancelled keyboard returns no value and changes nothing. Otherwise the offset is stored on
    /// the cylinder or as the global single-image offset.
    /// </summary>
    private void label_LengthOffset_mm_Click(object sender, EventArgs e)
    {
      double? newOffset = nqNumKeyboard.GetDoubleFromNumericalKeyboard();
      if (newOffset.HasValue)
      {
        double lengthOffset = newOffset.Value;
        if (GD.Settings.CurrentCylinderSetting != null)
        {
          var currentCylinder = GD.Settings.CurrentCylinderSetting;
          var cylinderLength = currentCylinder.UserEnteredLength_mm;
          currentCylinder.LengthOffset_mm = lengthOffset;
        }
        else if (this.nqComboBox_Cylinder.SelectedIndex == this.nqComboBox_Cylinder.Items.Count - 2)
        {
          var cylinderLength = GD.Settings.PhysicalRepeatHeight_mm;
          GD.Settings.LengthOffset_mm = lengthOffset;
        }

        this.label_LengthOffset_mm.Text = lengthOffset.ToString("0.000");
        GD.SystemProvider.TraversingCamera.RaiseSendDistanceBetweenImagesEvent(
          ResetTriggerOffsetControl.tocResetToZero);
      }
    }

    /// <summary>
    /// The typed millimetre value is converted to stripe pixels, stored as the X centre, and sent
    /// to the motor.
    /// </summary>
    private void label_InputCameraPosition_mm_Click(object sender, EventArgs e)
    {
      double? newPosition = nqNumKeyboard.GetDoubleFromNumericalKeyboard();
      if (newPosition.HasValue)
      {
        Resolution r = new Resolution(this.traverseSettings.StripeCameraResolution);
        GD.Settings.TraversingCameraPositionCenterX = r.FromMillimeterToPixel(newPosition.Value);
        this.SetStepperMotorTargetPosition(0);
      }
    }

    /// <summary>
    /// Set in OnClosing and checked by every marshalling handler before it calls Invoke.
    /// </summary>
    private bool _closing;
    private bool suppressPostitioningOnRowSelection;

    protected override void OnClosing(CancelEventArgs e)
    {
      base.OnClosing(e);
      this._closing = true;
    }

    /// <summary>
    /// Draws the letter centred, starting at a font size equal to the height and shrinking it until
    /// it fits.
    /// </summary>
    private static void DrawLetter(string letter, Graphics g, Size ClientRectangle)
    {
      var clientRectangleWidth = (float)ClientRectangle.Width;
      var clientRectangleHeight = (float)ClientRectangle.Height;
      var initialFontSize = clientRectangleHeight;

      Font stringFont = new Font(FontFamily.GenericSansSerif, initialFontSize, FontStyle.Regular);

      //Measure string.
      stringFont = FindBestFitFont(g, letter, stringFont, ClientRectangle);

      var stringSize = g.MeasureString(letter, stringFont);
      //Draw the string in center of the rectangle
      g.DrawString(letter, stringFont, new SolidBrush(Color.Black), (clientRectangleWidth - stringSize.Width) / 2,
        (clientRectangleHeight - stringSize.Height) / 2);
    }

    /// <summary>
    /// Shrinks the font by 10 % per step, for example 100 to 90 to 81, and disposes each font it
    /// replaces. If the passed font already fits, it is returned unchanged.
    /// </summary>
    private static Font FindBestFitFont(Graphics g, String text, Font font, Size proposedSize)
    {
      // Compute actual size, shrink if need. 
      while (true)
      {
        var size = g.MeasureString(text, font);
        if (size.Height <= proposedSize.Height && size.Width <= proposedSize.Width)
        {
          return font;
        }
        var oldFont = font;
        font = new Font(font.Name, (float)(font.Size * .90), font.Style);
        oldFont.Dispose();
      }
    }

    private void butReferenceSequence_Click(object sender, EventArgs e)
    {
      this.InitiateNewReferenceImageSequenceGrab(false);
    }

    /// <summary>
    /// The stabilization button stays disabled until CreateReferenceImageAndRefreshView shows the
    /// sequence. Without a reference image, one is requested first, and a machine that is not
    /// running gets no sequence request.
    /// </summary>
    private void InitiateNewReferenceImageSequenceGrab(bool grabAlsoReferenceImage)
    {
      this.button_TraversingCameraImageStabilizationEnabled.Enabled = false;

      var shallReleaseMachine = !GD.Vision.IsSCRunning || GD.Production.MachineStopped;
      if (grabAlsoReferenceImage || !GD.Production.ReferenceImagePresent)
      {
        grabAlsoReferenceImage = false;
        GD.SystemProvider.RaiseGrabNewReferenceImageEvent();

        if (shallReleaseMachine)
          // In case the user want to see the new reference image. Then he only wants a new reference image and not the sequence
        {
          return;
        }
      }

      GD.SystemProvider.RaiseGrabNewReferenceImageSequenceEvent();
    }

    private void buttonBestFitCurrentRepeat_Click(object sender, EventArgs e)
    {
      this.drawingContext.BestFitCurrentRepeat();
    }

    private void buttonZoomInReferenceImage_Click(object sender, EventArgs e)
    {
      this.drawingContext.Zoom(false);
    }

    private void buttonZoomOutReferenceImage_Click(object sender, EventArgs e)
    {
      this.drawingContext.Zoom(true);
    }

    private void buttonZoom100ReferenceImage_Click(object sender, EventArgs e)
    {
      this.drawingContext.Zoom();
    }

    /// <summary>
    /// Zoom in is always enabled; zoom out and full size follow CanZoomOut.
    /// </summary>
    private void ButtonStateChangedAction(ButtonsActiveState states)
    {
      if (!this.IsHandleCreated)
      {
        return;
      }

      if (this._closing)
      {
        return;
      }

      if (this.InvokeRequired)
      {
        try
        {
          this.Invoke(new Action(() => { this.ButtonStateChangedAction(states); }));
        }
        catch (ObjectDisposedException)
        {
          // If the dialog is disposed while we are trying to invoke we get this exception. Swallow it.
        }

        return;
      }

      this.buttonZoomInReferenceImage.Enabled = true;
      this.buttonZoomOutReferenceImage.Enabled = states.CanZoomOut;
      this.buttonZoom100ReferenceImage.Enabled = states.CanZoomOut;
      this.UpdateControls();
    }

    /// <summary>
    /// Enables the controls according to the inspection and stabilization state, marshalling to the
    /// UI thread if needed. The offset steps work only when inspection and stabilization are both
    /// off.
    /// </summary>
    private void UpdateControls()
    {
      if (!this.IsHandleCreated)
      {
        return;
      }

      if (this._closing)
      {
        return;
      }

      if (this.InvokeRequired)
      {
        try
        {
          this.Invoke(new Action(() => { this.UpdateControls(); }));
        }
        catch (ObjectDisposedException)
        {
          // If the dialog is disposed while we are trying to invoke we get this exception. Swallow it.
        }

        return;
      }

      this.UpdateRepeatLabel();
      // Repeat navigation is enabled only when the cylinder has more than one label.
      var enableLabels = GD.Settings.TraversingCamera_NumberOfLabelsOnCylinder > 1;
      this.panelRepeatSteps.Enabled = enableLabels;
      var enable = !GD.Production.InspectionEnabled;
      this.label_DistanceBetweenTraversingCameraImages_mm.Enabled = enable;
      this.nqComboBox_Cylinder.Enabled = enable;
      this.panelTrackingSteps.Enabled = enable && !GD.TCProduction.ImageStabilizationEnabled;
      this.button_TraversingCameraImageStabilizationEnabled.Image =
        GD.TCProduction.ImageStabilizationEnabled ? Resources.butTrackingOn : Resources.butTrackingOff;
    }

    /// <summary>
    /// Shows the current repeat against the label count, for example "2 / 4".
    /// </summary>
    private void UpdateRepeatLabel()
    {
      this.labelCurrentRepeat.Text =
        string.Format("{0} / {1}", this.drawingContext.CurrentVisibleRepeatIndex,
          GD.Settings.TraversingCamera_NumberOfLabelsOnCylinder);
    }

    /// <summary>
    /// Each time the form becomes visible, the offset label, the controls and the drawing are
    /// refreshed.
    /// </summary>
    private void TraversingCameraControlWindowNew_VisibleChanged(object sender, EventArgs e)
    {
      if (this.Visible)
      {
        this.label_LengthOffset_mm.Text =
          GD.Settings.CurrentCylinderSetting != null
            ? GD.Settings.CurrentCylinderSetting.LengthOffset_mm.ToString("0.000")
            : GD.Settings.LengthOffset_mm.ToString("0.000");
        this.UpdateControls();
        this.drawingContext.Redraw();
      }
    }

    /// <summary>
    /// Opens a single adjust window, or reloads and raises the window that is already open.
    /// </summary>
    private void buttonAdjustTraverseImage_Click(object sender, EventArgs e)
    {
      if (this.traverseImageAdjustWindow == null)
      {
        this.traverseImageAdjustWindow = new nqTraverseImageAdjust();
        this.traverseImageAdjustWindow.OnZoomChangedAction = this.OnTraversingCameraZoomChanged;
        this.traverseImageAdjustWindow.FormClosed += this.TraverseImageAdjustWindowFormClosed;
        this.traverseImageAdjustWindow.Show();
      }
      else
      {
        this.traverseImageAdjustWindow.Reload();
      }

      this.traverseImageAdjustWindow.BringToFront();
    }

    /// <summary>
    /// An invalid zoom area clears the overlay. A valid area is converted from traversing camera to
    /// stripe camera coordinates.
    /// </summary>
    private void OnTraversingCameraZoomChanged()
    {
      var zoomConfiguration = GD.SystemSettings.TraversingCameraConfiguration.ViewWindow;

      if (!zoomConfiguration.CanZoomOut || zoomConfiguration.ZoomWidth < 1 ||
          zoomConfiguration.ZoomHeight < 1) // in case of invalid input - clear the area
      {
        this.drawingContext.ClearZoomAreaOnDetailView();
        return;
      }

      var transposer = new Transposer(
        new Resolution(this.traverseSettings.TraversingCameraResolution),
        new Resolution(this.traverseSettings.StripeCameraResolution));
      var left = zoomConfiguration.ZoomLeft;
      var top =
        zoomConfiguration.ZoomTop;
      var fullSequenceRect = new Rectangle(left, top, zoomConfiguration.ZoomWidth, zoomConfiguration.ZoomHeight);
   
      {
        this.drawingContext.SetZoomAreaOnDetailView(transposer.Convert(fullSequenceRect));
      }
    }

    /// <summary>
    /// Unsubscribes and clears the reference so that the next click opens a new window.
    /// </summary>
    private void TraverseImageAdjustWindowFormClosed(object sender, FormClosedEventArgs e)
    {
      this.traverseImageAdjustWindow.FormClosed -= this.TraverseImageAdjustWindowFormClosed;
      this.traverseImageAdjustWindow = null;
    }

    private void buttonPreviousRepeat_Click(object sender, EventArgs e)
    {
      this.drawingContext.BestFitPreviousRepeat();
    }

    private void buttonNextRepeat_Click(object sender, EventArgs e)
    {
      this.drawingContext.BestFitNextRepeat();
    }

    /// <summary>
    /// Starts or ends position calibration. While it is active, continuous sequence capture and
    /// most controls are off. When it ends, a new sequence is requested, the motor X follows the
    /// detail centre, and the sorted rows are saved.
    /// </summary>
    private void buttonCalibratePosition_Click(object sender, EventArgs e)
    {
      this.calibrationActive = !this.calibrationActive;
      GD.TCProduction.IsContinuousTakeNewReferenceImageSequence = !this.calibrationActive;
      this.panelUserMode.Enabled = !this.calibrationActive;
      this.button_Close.Enabled = !this.calibrationActive;
      this.buttonAddCalibrationPosition.Enabled = !this.calibrationActive;
      this.buttonDeleteCalibrationPosition.Enabled = !this.calibrationActive;
      this.dataGridViewPositionCalibration.Enabled = !this.calibrationActive;

      if (this.calibrationActive)
      {
        this.buttonCalibratePosition.Image = Resources.butEVCalibOn;
      }
      else
      {
        GD.TCProduction.IsContinuousTakeNewReferenceImageSequence = true;
        GD.TCProduction.TakeNewReferenceImageSequence = true;
        this.SetTraverseXPositionFromImagePoint(this.drawingContext.DetailViewBoxCenter.X);
        // Sorting reorders rows, so selection events are suppressed to avoid moving the motor.
        this.suppressDataGridViewEvent = true;
        this.calibrationPositionViewer.Sort();
        this.suppressDataGridViewEvent = false;
        this.ExportCalibrationSettings();
        this.buttonCalibratePosition.Image = Resources.butEVCalibOff;
      }
    }

    private void ExportCalibrationSettings()
    {
      GD.SystemSettings.TraversingCameraCalibrationSettings.SupportingPoints =
        this.calibrationPositionViewer.Export();
    }

    /// <summary>
    /// Adding a row is done with both flags set. SelectLastRow runs after they are cleared, so its
    /// selection change is handled normally.
    /// </summary>
    private void buttonAddCalibrationPosition_Click(object sender, EventArgs e)
    {
      this.suppressPostitioningOnRowSelection = true;
      this.suppressDataGridViewEvent = true;
      this.calibrationPositionViewer.AddRow();
      this.suppressPostitioningOnRowSelection = false;
      this.suppressDataGridViewEvent = false;
      this.calibrationPositionViewer.SelectLastRow();
    }

    /// <summary>
    /// Positioning on selection is suppressed while a row is deleted. The remaining points are
    /// saved and the motor is re-driven to the stored X.
    /// </summary>
    private void buttonDeleteCalibrationPosition_Click(object sender, EventArgs e)
    {
      this.suppressPostitioningOnRowSelection = true;
      this.calibrationPositionViewer.DeleteSelectedRow();
      this.ExportCalibrationSettings();
      this.SetStepperMotorTargetPosition(0);
      this.suppressPostitioningOnRowSelection = false;
    }

    /// <summary>
    /// Ignored before the first Shown and during programmatic changes. A single selected cell opens
    /// the value editor instead of positioning.
    /// </summary>
    private void dataGridViewPositionCalibration_SelectionChanged(object sender, EventArgs e)
    {
      if (!this.windowWasShownOnce || this.suppressDataGridViewEvent)
      {
        return;
      }

      if (this.ProcessSingleDataGridViewCell())
      {
        this.UpdateTraversingImage();
        return;
      }

      var selectedCalibrationPosition = this.calibrationPositionViewer.SelectedPosition;
      this.buttonCalibratePosition.Enabled = selectedCalibrationPosition != null;
      // Rows that are empty or selected while positioning is suppressed do not move the motor.
      if (this.suppressPostitioningOnRowSelection || selectedCalibrationPosition == null ||
          this.calibrationPositionViewer.SelectedRowIsEmpty)
      {
        return;
      }

      this.SetTraverseXPositionFromImagePoint(selectedCalibrationPosition.XPosition);
      this.UpdateTraversingImage();
      this.drawingContext.MoveZoomToDetailCenter();
      this.SetStepperMotorTargetPosition(0);
    }

    /// <summary>
    /// Returns true whenever exactly one cell is selected, whether or not the value changed. A
    /// changed X cell in column 0 also drives the motor, and every change is saved.
    /// </summary>
    private bool ProcessSingleDataGridViewCell()
    {
      if (this.dataGridViewPositionCalibration.SelectedCells.Count != 1)
      {
        return false;
      }

      var cell = this.dataGridViewPositionCalibration.SelectedCells[0];

      int? newValue = nqNumKeyboard.GetIntFromNumericalKeyboard(cell.Value.ToString(), true);
      if (newValue.HasValue)
      {
        if (int.Parse(cell.Value.ToString()) != newValue.Value)
        {
          cell.Value = newValue.Value;

          if (cell.ColumnIndex == 0) // first column is x calibration
          {
            this.SetTraverseXPositionFromImagePoint(newValue.Value);
            this.SetStepperMotorTargetPosition(0);
          }

          this.ExportCalibrationSettings();
          // Selecting the whole row afterwards raises SelectionChanged again.
          this.dataGridViewPositionCalibration.Rows[cell.RowIndex].Selected = true;
        }
      }

      return true;
    }


    private void buttonSwitchToUserMode_Click(object sender, EventArgs e)
    {
      this.panelUserMode.Visible = true;
      this.panelServiceMode.Visible = false;
    }

    private void buttonSwitchToServiceMode_Click(object sender, EventArgs e)
    {
      this.panelUserMode.Visible = false;
      this.panelServiceMode.Visible = true;
    }

    private void TraversingCameraControlWindow_Shown(object sender, EventArgs e)
    {
      this.windowWasShownOnce = true;
    }

    /// <summary>
    /// While sequences are throttled, the bar is held full. Otherwise the latest percentage is
    /// applied only if it is above Minimum and at most Maximum; with 0 and 100, a value of 25 is
    /// shown and 0 is ignored.
    /// </summary>
    private void timerProgress_Tick(object sender, EventArgs e)
    {
      var updateIntervall = this.SecondsToWaitForSequenceUpdate;
      if (updateIntervall > 0 &&
          this.referenceSequenceImageUpdateStopWatch.IsRunning &&
          this.ReferenceSequenceTakenOnce &&
          this.referenceSequenceImageUpdateStopWatch.Elapsed.TotalSeconds < updateIntervall)
      {
        this.progressBarSequenceUpdate.Value = this.progressBarSequenceUpdate.Maximum;
        this.progressBarValue = this.progressBarSequenceUpdate.Maximum;
      }
      else
      {
        var newVal = this.progressBarValue;
        if (newVal > progressBarSequenceUpdate.Minimum && newVal <= progressBarSequenceUpdate.Maximum)
        {
          progressBarSequenceUpdate.Value = newVal;
        }
      }
    }
  }
}
