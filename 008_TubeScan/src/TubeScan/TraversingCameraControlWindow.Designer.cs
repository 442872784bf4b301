namespace TubeScan
{
  partial class TraversingCameraControlWindow
  {
    private System.ComponentModel.IContainer components;

    protected override void Dispose(bool disposing)
    {
      if (disposing && this.components != null)
      {
        this.components.Dispose();
      }

      base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TraversingCameraControlWindow));
      this.panel_WindowLocationSelection = new System.Windows.Forms.Panel();
      this.panel_WindowLocation = new System.Windows.Forms.Panel();
      this.pictureBox_Monitor = new System.Windows.Forms.PictureBox();
      this.button_ShowWindow = new System.Windows.Forms.Button();
      this.pictureBoxReferenceImage = new System.Windows.Forms.PictureBox();
      this.button_Close = new System.Windows.Forms.Button();
      this.button_WindowZoomOut = new System.Windows.Forms.Button();
      this.button_WindowZoomIn = new System.Windows.Forms.Button();
      this.label_DistanceBetweenTraversingCameraImages_mm = new System.Windows.Forms.Label();
      this.label_NumberOfTraversingCameraReferenceImagesTakenSinceLastProgramReset = new System.Windows.Forms.Label();
      this.label_LengthOffset_mm = new System.Windows.Forms.Label();
      this.button_DecrementLengthOffset_mm = new System.Windows.Forms.Button();
      this.button_IncrementLengthOffset_mm = new System.Windows.Forms.Button();
      this.button_TraversingCameraImageStabilizationEnabled = new System.Windows.Forms.Button();
      this.label_ImageStabilization = new System.Windows.Forms.Label();
      this.button_ShowLiveRef = new System.Windows.Forms.Button();
      this.label_CameraPosition = new System.Windows.Forms.Label();
      this.label_InputCameraPosition_mm = new System.Windows.Forms.Label();
      this.butReferenceSequence = new System.Windows.Forms.Button();
      this.buttonZoomInReferenceImage = new System.Windows.Forms.Button();
      this.buttonZoomOutReferenceImage = new System.Windows.Forms.Button();
      this.buttonZoom100ReferenceImage = new System.Windows.Forms.Button();
      this.buttonBestFitCurrentRepeat = new System.Windows.Forms.Button();
      this.panelUserMode = new System.Windows.Forms.Panel();
      this.buttonSwitchToServiceMode = new System.Windows.Forms.Button();
      this.panelRepeatSteps = new System.Windows.Forms.Panel();
      this.labelRepeat = new System.Windows.Forms.Label();
      this.labelCurrentRepeat = new System.Windows.Forms.Label();
      this.buttonPreviousRepeat = new System.Windows.Forms.Button();
      this.buttonNextRepeat = new System.Windows.Forms.Button();
      this.panelTrackingSteps = new System.Windows.Forms.Panel();
      this.nqComboBox_Cylinder = new TubeControls.nqComboBox();
      this.buttonAdjustTraverseImage = new System.Windows.Forms.Button();
      this.buttonCalibratePosition = new System.Windows.Forms.Button();
      this.panelServiceMode = new System.Windows.Forms.Panel();
      this.buttonSwitchToUserMode = new System.Windows.Forms.Button();
      this.dataGridViewPositionCalibration = new System.Windows.Forms.DataGridView();
      this.buttonDeleteCalibrationPosition = new System.Windows.Forms.Button();
      this.buttonAddCalibrationPosition = new System.Windows.Forms.Button();
      this.label5 = new System.Windows.Forms.Label();
      this.tubeScanVersionStructBindingSource = new System.Windows.Forms.BindingSource();
      this.cameraCalibrationPositionBindingSource = new System.Windows.Forms.BindingSource();
      this.progressBarSequenceUpdate = new System.Windows.Forms.ProgressBar();
      this.timerProgress = new System.Windows.Forms.Timer();
      this.panel_WindowLocationSelection.SuspendLayout();
      ((System.ComponentModel.ISupportInitialize)this.pictureBox_Monitor).BeginInit();
      ((System.ComponentModel.ISupportInitialize)this.pictureBoxReferenceImage).BeginInit();
      this.panelUserMode.SuspendLayout();
      this.panelRepeatSteps.SuspendLayout();
      this.panelTrackingSteps.SuspendLayout();
      this.panelServiceMode.SuspendLayout();
      ((System.ComponentModel.ISupportInitialize)this.dataGridViewPositionCalibration).BeginInit();
      ((System.ComponentModel.ISupportInitialize)this.tubeScanVersionStructBindingSource).BeginInit();
      ((System.ComponentModel.ISupportInitialize)this.cameraCalibrationPositionBindingSource).BeginInit();
      this.SuspendLayout();
      // 
      // panel_WindowLocationSelection
      // 
      this.panel_WindowLocationSelection.BackColor = System.Drawing.Color.White;
      this.panel_WindowLocationSelection.Controls.Add(this.panel_WindowLocation);
      resources.ApplyResources(this.panel_WindowLocationSelection, "panel_WindowLocationSelection");
      this.panel_WindowLocationSelection.Name = "panel_WindowLocationSelection";
      // 
      // panel_WindowLocation
      // 
      this.panel_WindowLocation.BackColor = System.Drawing.Color.FromArgb(172, 177, 181);
      resources.ApplyResources(this.panel_WindowLocation, "panel_WindowLocation");
      this.panel_WindowLocation.Name = "panel_WindowLocation";
      this.panel_WindowLocation.Paint += new System.Windows.Forms.PaintEventHandler(this.panel_WindowLocation_Paint);
      this.panel_WindowLocation.MouseDown += new System.Windows.Forms.MouseEventHandler(this.panel_WindowLocation_MouseDown);
      this.panel_WindowLocation.MouseMove += new System.Windows.Forms.MouseEventHandler(this.panel_WindowLocation_MouseMove);
      this.panel_WindowLocation.MouseUp += new System.Windows.Forms.MouseEventHandler(this.panel_WindowLocation_MouseUp);
      // 
      // pictureBox_Monitor
      // 
      this.pictureBox_Monitor.Image = TubeScan.Properties.Resources.panelMonitor;
      resources.ApplyResources(this.pictureBox_Monitor, "pictureBox_Monitor");
      this.pictureBox_Monitor.Name = "pictureBox_Monitor";
      this.pictureBox_Monitor.TabStop = false;
      // 
      // button_ShowWindow
      // 
      this.button_ShowWindow.BackColor = System.Drawing.Color.Transparent;
      this.button_ShowWindow.FlatAppearance.BorderSize = 0;
      resources.ApplyResources(this.button_ShowWindow, "button_ShowWindow");
      this.button_ShowWindow.Image = TubeScan.Properties.Resources.butShowVideo;
      this.button_ShowWindow.Name = "button_ShowWindow";
      this.button_ShowWindow.UseVisualStyleBackColor = false;
      this.button_ShowWindow.Click += new System.EventHandler(this.button_ShowWindow_Click);
      // 
      // pictureBoxReferenceImage
      // 
      this.pictureBoxReferenceImage.BackColor = System.Drawing.Color.FromArgb(172, 177, 181);
      resources.ApplyResources(this.pictureBoxReferenceImage, "pictureBoxReferenceImage");
      this.pictureBoxReferenceImage.Name = "pictureBoxReferenceImage";
      this.pictureBoxReferenceImage.TabStop = false;
      // 
      // button_Close
      // 
      this.button_Close.BackColor = System.Drawing.Color.Transparent;
      this.button_Close.FlatAppearance.BorderSize = 0;
      resources.ApplyResources(this.button_Close, "button_Close");
      this.button_Close.Image = TubeScan.Properties.Resources.button_ok;
      this.button_Close.Name = "button_Close";
      this.button_Close.UseVisualStyleBackColor = false;
      this.button_Close.Click += new System.EventHandler(this.button_Close_Click);
      // 
      // button_WindowZoomOut
      // 
      this.button_WindowZoomOut.BackColor = System.Drawing.Color.Transparent;
      this.button_WindowZoomOut.FlatAppearance.BorderSize = 0;
      resources.ApplyResources(this.button_WindowZoomOut, "button_WindowZoomOut");
      this.button_WindowZoomOut.Image = TubeScan.Properties.Resources.butZoomOutSmall;
      this.button_WindowZoomOut.Name = "button_WindowZoomOut";
      this.button_WindowZoomOut.UseVisualStyleBackColor = false;
      this.button_WindowZoomOut.Click += new System.EventHandler(this.button_WindowZoomOut_Click);
      // 
      // button_WindowZoomIn
      // 
      this.button_WindowZoomIn.BackColor = System.Drawing.Color.Transparent;
      this.button_WindowZoomIn.FlatAppearance.BorderSize = 0;
      resources.ApplyResources(this.button_WindowZoomIn, "button_WindowZoomIn");
      this.button_WindowZoomIn.Image = TubeScan.Properties.Resources.butZoomInSmall;
      this.button_WindowZoomIn.Name = "button_WindowZoomIn";
      this.button_WindowZoomIn.UseVisualStyleBackColor = false;
      this.button_WindowZoomIn.Click += new System.EventHandler(this.button_WindowZoomIn_Click);
      // 
      // label_DistanceBetweenTraversingCameraImages_mm
      // 
      resources.ApplyResources(this.label_DistanceBetweenTraversingCameraImages_mm, "label_DistanceBetweenTraversingCameraImages_mm");
      this.label_DistanceBetweenTraversingCameraImages_mm.BackColor = System.Drawing.Color.Transparent;
      this.label_DistanceBetweenTraversingCameraImages_mm.ForeColor = System.Drawing.Color.FromArgb(36, 109, 183);
      this.label_DistanceBetweenTraversingCameraImages_mm.Name = "label_DistanceBetweenTraversingCameraImages_mm";
      // 
      // label_NumberOfTraversingCameraReferenceImagesTakenSinceLastProgramReset
      // 
      this.label_NumberOfTraversingCameraReferenceImagesTakenSinceLastProgramReset.BackColor = System.Drawing.Color.Transparent;
      resources.ApplyResources(this.label_NumberOfTraversingCameraReferenceImagesTakenSinceLastProgramReset, "label_NumberOfTraversingCameraReferenceImagesTakenSinceLastProgramReset");
      this.label_NumberOfTraversingCameraReferenceImagesTakenSinceLastProgramReset.ForeColor = System.Drawing.Color.FromArgb(90, 90, 90);
      this.label_NumberOfTraversingCameraReferenceImagesTakenSinceLastProgramReset.Name = "label_NumberOfTraversingCameraReferenceImagesTakenSinceLastProgramReset";
      // 
      // label_LengthOffset_mm
      // 
      this.label_LengthOffset_mm.BackColor = System.Drawing.Color.Transparent;
      resources.ApplyResources(this.label_LengthOffset_mm, "label_LengthOffset_mm");
      this.label_LengthOffset_mm.ForeColor = System.Drawing.Color.FromArgb(90, 90, 90);
      this.label_LengthOffset_mm.Name = "label_LengthOffset_mm";
      this.label_LengthOffset_mm.Click += new System.EventHandler(this.label_LengthOffset_mm_Click);
      // 
      // button_DecrementLengthOffset_mm
      // 
      this.button_DecrementLengthOffset_mm.BackColor = System.Drawing.Color.Transparent;
      this.button_DecrementLengthOffset_mm.FlatAppearance.BorderSize = 0;
      resources.ApplyResources(this.button_DecrementLengthOffset_mm, "button_DecrementLengthOffset_mm");
      this.button_DecrementLengthOffset_mm.Image = TubeScan.Properties.Resources.butDownSlow;
      this.button_DecrementLengthOffset_mm.Name = "button_DecrementLengthOffset_mm";
      this.button_DecrementLengthOffset_mm.UseVisualStyleBackColor = false;
      this.button_DecrementLengthOffset_mm.Click += new System.EventHandler(this.button_DecrementLengthOffset_mm_Click);
      // 
      // button_IncrementLengthOffset_mm
      // 
      this.button_IncrementLengthOffset_mm.BackColor = System.Drawing.Color.Transparent;
      this.button_IncrementLengthOffset_mm.FlatAppearance.BorderSize = 0;
      resources.ApplyResources(this.button_IncrementLengthOffset_mm, "button_IncrementLengthOffset_mm");
      this.button_IncrementLengthOffset_mm.Image = TubeScan.Properties.Resources.butUpSlow;
      this.button_IncrementLengthOffset_mm.Name = "button_IncrementLengthOffset_mm";
      this.button_IncrementLengthOffset_mm.UseVisualStyleBackColor = false;
      this.button_IncrementLengthOffset_mm.Click += new System.EventHandler(this.button_IncrementLengthOffset_mm_Click);
      // 
      // button_TraversingCameraImageStabilizationEnabled
      // 
      this.button_TraversingCameraImageStabilizationEnabled.BackColor = System.Drawing.Color.Transparent;
      this.button_TraversingCameraImageStabilizationEnabled.FlatAppearance.BorderSize = 0;
      resources.ApplyResources(this.button_TraversingCameraImageStabilizationEnabled, "button_TraversingCameraImageStabilizationEnabled");
      this.button_TraversingCameraImageStabilizationEnabled.Image = TubeScan.Properties.Resources.butTrackingOn;
      this.button_TraversingCameraImageStabilizationEnabled.Name = "button_TraversingCameraImageStabilizationEnabled";
      this.button_TraversingCameraImageStabilizationEnabled.UseVisualStyleBackColor = false;
      this.button_TraversingCameraImageStabilizationEnabled.Click += new System.EventHandler(this.button_TraversingCameraImageStabilizationEnabled_Click);
      // 
      // label_ImageStabilization
      // 
      resources.ApplyResources(this.label_ImageStabilization, "label_ImageStabilization");
      this.label_ImageStabilization.BackColor = System.Drawing.Color.Transparent;
      this.label_ImageStabilization.ForeColor = System.Drawing.Color.FromArgb(36, 109, 183);
      this.label_ImageStabilization.Name = "label_ImageStabilization";
      // 
      // button_ShowLiveRef
      // 
      this.button_ShowLiveRef.BackColor = System.Drawing.SystemColors.Control;
      this.button_ShowLiveRef.FlatAppearance.BorderSize = 0;
      resources.ApplyResources(this.button_ShowLiveRef, "button_ShowLiveRef");
      this.button_ShowLiveRef.Name = "button_ShowLiveRef";
      this.button_ShowLiveRef.UseVisualStyleBackColor = false;
      this.button_ShowLiveRef.Click += new System.EventHandler(this.button_ShowLiveRef_Click);
      // 
      // label_CameraPosition
      // 
      resources.ApplyResources(this.label_CameraPosition, "label_CameraPosition");
      this.label_CameraPosition.BackColor = System.Drawing.Color.Transparent;
      this.label_CameraPosition.ForeColor = System.Drawing.Color.FromArgb(36, 109, 183);
      this.label_CameraPosition.Name = "label_CameraPosition";
      // 
      // label_InputCameraPosition_mm
      // 
      this.label_InputCameraPosition_mm.BackColor = System.Drawing.Color.Transparent;
      resources.ApplyResources(this.label_InputCameraPosition_mm, "label_InputCameraPosition_mm");
      this.label_InputCameraPosition_mm.ForeColor = System.Drawing.Color.FromArgb(90, 90, 90);
      this.label_InputCameraPosition_mm.Name = "label_InputCameraPosition_mm";
      this.label_InputCameraPosition_mm.Click += new System.EventHandler(this.label_InputCameraPosition_mm_Click);
      // 
      // butReferenceSequence
      // 
      this.butReferenceSequence.BackColor = System.Drawing.Color.Transparent;
      this.butReferenceSequence.FlatAppearance.BorderSize = 0;
      resources.ApplyResources(this.butReferenceSequence, "butReferenceSequence");
      this.butReferenceSequence.Image = TubeScan.Properties.Resources.butReference;
      this.butReferenceSequence.Name = "butReferenceSequence";
      this.butReferenceSequence.UseVisualStyleBackColor = false;
      this.butReferenceSequence.Click += new System.EventHandler(this.butReferenceSequence_Click);
      // 
      // buttonZoomInReferenceImage
      // 
      this.buttonZoomInReferenceImage.BackColor = System.Drawing.Color.Transparent;
      this.buttonZoomInReferenceImage.FlatAppearance.BorderSize = 0;
      resources.ApplyResources(this.buttonZoomInReferenceImage, "buttonZoomInReferenceImage");
      this.buttonZoomInReferenceImage.Image = TubeScan.Properties.Resources.butZoomInSmall;
      this.buttonZoomInReferenceImage.Name = "buttonZoomInReferenceImage";
      this.buttonZoomInReferenceImage.UseVisualStyleBackColor = false;
      this.buttonZoomInReferenceImage.Click += new System.EventHandler(this.buttonZoomInReferenceImage_Click);
      // 
      // buttonZoomOutReferenceImage
      // 
      this.buttonZoomOutReferenceImage.BackColor = System.Drawing.Color.Transparent;
      this.buttonZoomOutReferenceImage.FlatAppearance.BorderSize = 0;
      resources.ApplyResources(this.buttonZoomOutReferenceImage, "buttonZoomOutReferenceImage");
      this.buttonZoomOutReferenceImage.Image = TubeScan.Properties.Resources.butZoomOutSmall;
      this.buttonZoomOutReferenceImage.Name = "buttonZoomOutReferenceImage";
      this.buttonZoomOutReferenceImage.UseVisualStyleBackColor = false;
      this.buttonZoomOutReferenceImage.Click += new System.EventHandler(this.buttonZoomOutReferenceImage_Click);
      // 
      // buttonZoom100ReferenceImage
      // 
      this.buttonZoom100ReferenceImage.BackColor = System.Drawing.Color.Transparent;
      this.buttonZoom100ReferenceImage.FlatAppearance.BorderSize = 0;
      resources.ApplyResources(this.buttonZoom100ReferenceImage, "buttonZoom100ReferenceImage");
      this.buttonZoom100ReferenceImage.Image = TubeScan.Properties.Resources.ZoomFull_40x40;
      this.buttonZoom100ReferenceImage.Name = "buttonZoom100ReferenceImage";
      this.buttonZoom100ReferenceImage.UseVisualStyleBackColor = false;
      this.buttonZoom100ReferenceImage.Click += new System.EventHandler(this.buttonZoom100ReferenceImage_Click);
      // 
      // buttonBestFitCurrentRepeat
      // 
      this.buttonBestFitCurrentRepeat.BackColor = System.Drawing.Color.Transparent;
      this.buttonBestFitCurrentRepeat.FlatAppearance.BorderSize = 0;
      resources.ApplyResources(this.buttonBestFitCurrentRepeat, "buttonBestFitCurrentRepeat");
      this.buttonBestFitCurrentRepeat.Name = "buttonBestFitCurrentRepeat";
      this.buttonBestFitCurrentRepeat.UseVisualStyleBackColor = false;
      this.buttonBestFitCurrentRepeat.Click += new System.EventHandler(this.buttonBestFitCurrentRepeat_Click);
      // 
      // panelUserMode
      // 
      this.panelUserMode.Controls.Add(this.buttonSwitchToServiceMode);
      this.panelUserMode.Controls.Add(this.panelRepeatSteps);
      this.panelUserMode.Controls.Add(this.panelTrackingSteps);
      this.panelUserMode.Controls.Add(this.button_TraversingCameraImageStabilizationEnabled);
      this.panelUserMode.Controls.Add(this.nqComboBox_Cylinder);
      this.panelUserMode.Controls.Add(this.label_DistanceBetweenTraversingCameraImages_mm);
      this.panelUserMode.Controls.Add(this.button_ShowWindow);
      resources.ApplyResources(this.panelUserMode, "panelUserMode");
      this.panelUserMode.Name = "panelUserMode";
      // 
      // buttonSwitchToServiceMode
      // 
      this.buttonSwitchToServiceMode.BackColor = System.Drawing.Color.Transparent;
      this.buttonSwitchToServiceMode.FlatAppearance.BorderSize = 0;
      resources.ApplyResources(this.buttonSwitchToServiceMode, "buttonSwitchToServiceMode");
      this.buttonSwitchToServiceMode.Image = TubeScan.Properties.Resources.butEmpty40x40;
      this.buttonSwitchToServiceMode.Name = "buttonSwitchToServiceMode";
      this.buttonSwitchToServiceMode.UseVisualStyleBackColor = false;
      this.buttonSwitchToServiceMode.Click += new System.EventHandler(this.buttonSwitchToServiceMode_Click);
      // 
      // panelRepeatSteps
      // 
      this.panelRepeatSteps.Controls.Add(this.labelRepeat);
      this.panelRepeatSteps.Controls.Add(this.labelCurrentRepeat);
      this.panelRepeatSteps.Controls.Add(this.buttonPreviousRepeat);
      this.panelRepeatSteps.Controls.Add(this.buttonNextRepeat);
      resources.ApplyResources(this.panelRepeatSteps, "panelRepeatSteps");
      this.panelRepeatSteps.Name = "panelRepeatSteps";
      // 
      // labelRepeat
      // 
      resources.ApplyResources(this.labelRepeat, "labelRepeat");
      this.labelRepeat.BackColor = System.Drawing.Color.Transparent;
      this.labelRepeat.ForeColor = System.Drawing.Color.FromArgb(36, 109, 183);
      this.labelRepeat.Name = "labelRepeat";
      // 
      // labelCurrentRepeat
      // 
      this.labelCurrentRepeat.BackColor = System.Drawing.Color.Transparent;
      resources.ApplyResources(this.labelCurrentRepeat, "labelCurrentRepeat");
      this.labelCurrentRepeat.ForeColor = System.Drawing.Color.FromArgb(90, 90, 90);
      this.labelCurrentRepeat.Name = "labelCurrentRepeat";
      // 
      // buttonPreviousRepeat
      // 
      this.buttonPreviousRepeat.BackColor = System.Drawing.Color.Transparent;
      this.buttonPreviousRepeat.FlatAppearance.BorderSize = 0;
      resources.ApplyResources(this.buttonPreviousRepeat, "buttonPreviousRepeat");
      this.buttonPreviousRepeat.Image = TubeScan.Properties.Resources.butDownSlow;
      this.buttonPreviousRepeat.Name = "buttonPreviousRepeat";
      this.buttonPreviousRepeat.UseVisualStyleBackColor = false;
      this.buttonPreviousRepeat.Click += new System.EventHandler(this.buttonPreviousRepeat_Click);
      // 
      // buttonNextRepeat
      // 
      this.buttonNextRepeat.BackColor = System.Drawing.Color.Transparent;
      this.buttonNextRepeat.FlatAppearance.BorderSize = 0;
      resources.ApplyResources(this.buttonNextRepeat, "buttonNextRepeat");
      this.buttonNextRepeat.Image = TubeScan.Properties.Resources.butUpSlow;
      this.buttonNextRepeat.Name = "buttonNextRepeat";
      this.buttonNextRepeat.UseVisualStyleBackColor = false;
      this.buttonNextRepeat.Click += new System.EventHandler(this.buttonNextRepeat_Click);
      // 
      // panelTrackingSteps
      // 
      this.panelTrackingSteps.Controls.Add(this.label_ImageStabilization);
      this.panelTrackingSteps.Controls.Add(this.label_LengthOffset_mm);
      this.panelTrackingSteps.Controls.Add(this.button_DecrementLengthOffset_mm);
      this.panelTrackingSteps.Controls.Add(this.button_IncrementLengthOffset_mm);
      resources.ApplyResources(this.panelTrackingSteps, "panelTrackingSteps");
      this.panelTrackingSteps.Name = "panelTrackingSteps";
      // 
      // nqComboBox_Cylinder
      // 
      this.nqComboBox_Cylinder.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
      resources.ApplyResources(this.nqComboBox_Cylinder, "nqComboBox_Cylinder");
      this.nqComboBox_Cylinder.FormattingEnabled = true;
      this.nqComboBox_Cylinder.LimitDropDownWidthToParentWindowWidth = true;
      this.nqComboBox_Cylinder.Name = "nqComboBox_Cylinder";
      this.nqComboBox_Cylinder.SelectedIndexChanged += new System.EventHandler(this.nqComboBox_Cylinder_SelectedIndexChanged);
      // 
      // buttonAdjustTraverseImage
      // 
      this.buttonAdjustTraverseImage.BackColor = System.Drawing.Color.Transparent;
      this.buttonAdjustTraverseImage.FlatAppearance.BorderSize = 0;
      resources.ApplyResources(this.buttonAdjustTraverseImage, "buttonAdjustTraverseImage");
      this.buttonAdjustTraverseImage.Image = TubeScan.Properties.Resources.butZoom;
      this.buttonAdjustTraverseImage.Name = "buttonAdjustTraverseImage";
      this.buttonAdjustTraverseImage.UseVisualStyleBackColor = false;
      this.buttonAdjustTraverseImage.Click += new System.EventHandler(this.buttonAdjustTraverseImage_Click);
      // 
      // buttonCalibratePosition
      // 
      this.buttonCalibratePosition.BackColor = System.Drawing.Color.Transparent;
      resources.ApplyResources(this.buttonCalibratePosition, "buttonCalibratePosition");
      this.buttonCalibratePosition.FlatAppearance.BorderSize = 0;
      this.buttonCalibratePosition.Image = TubeScan.Properties.Resources.butEVCalibOff;
      this.buttonCalibratePosition.Name = "buttonCalibratePosition";
      this.buttonCalibratePosition.UseVisualStyleBackColor = false;
      this.buttonCalibratePosition.Click += new System.EventHandler(this.buttonCalibratePosition_Click);
      // 
      // panelServiceMode
      // 
      this.panelServiceMode.Controls.Add(this.buttonSwitchToUserMode);
      this.panelServiceMode.Controls.Add(this.dataGridViewPositionCalibration);
      this.panelServiceMode.Controls.Add(this.buttonDeleteCalibrationPosition);
      this.panelServiceMode.Controls.Add(this.buttonAddCalibrationPosition);
      this.panelServiceMode.Controls.Add(this.label5);
      this.panelServiceMode.Controls.Add(this.buttonCalibratePosition);
      resources.ApplyResources(this.panelServiceMode, "panelServiceMode");
      this.panelServiceMode.Name = "panelServiceMode";
      // 
      // buttonSwitchToUserMode
      // 
      this.buttonSwitchToUserMode.BackColor = System.Drawing.Color.Transparent;
      this.buttonSwitchToUserMode.FlatAppearance.BorderSize = 0;
      resources.ApplyResources(this.buttonSwitchToUserMode, "buttonSwitchToUserMode");
      this.buttonSwitchToUserMode.Image = TubeScan.Properties.Resources.butEmpty40x40;
      this.buttonSwitchToUserMode.Name = "buttonSwitchToUserMode";
      this.buttonSwitchToUserMode.UseVisualStyleBackColor = false;
      this.buttonSwitchToUserMode.Click += new System.EventHandler(this.buttonSwitchToUserMode_Click);
      // 
      // dataGridViewPositionCalibration
      // 
      this.dataGridViewPositionCalibration.AllowUserToAddRows = false;
      this.dataGridViewPositionCalibration.AllowUserToDeleteRows = false;
      this.dataGridViewPositionCalibration.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.ColumnHeader;
      this.dataGridViewPositionCalibration.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
      this.dataGridViewPositionCalibration.EditMode = System.Windows.Forms.DataGridViewEditMode.EditProgrammatically;
      resources.ApplyResources(this.dataGridViewPositionCalibration, "dataGridViewPositionCalibration");
      this.dataGridViewPositionCalibration.MultiSelect = false;
      this.dataGridViewPositionCalibration.Name = "dataGridViewPositionCalibration";
      this.dataGridViewPositionCalibration.ShowEditingIcon = false;
      this.dataGridViewPositionCalibration.SelectionChanged += new System.EventHandler(this.dataGridViewPositionCalibration_SelectionChanged);
      // 
      // buttonDeleteCalibrationPosition
      // 
      this.buttonDeleteCalibrationPosition.BackColor = System.Drawing.Color.Transparent;
      this.buttonDeleteCalibrationPosition.BackgroundImage = TubeScan.Properties.Resources.butEmpty40x40;
      this.buttonDeleteCalibrationPosition.FlatAppearance.BorderSize = 0;
      resources.ApplyResources(this.buttonDeleteCalibrationPosition, "buttonDeleteCalibrationPosition");
      this.buttonDeleteCalibrationPosition.Name = "buttonDeleteCalibrationPosition";
      this.buttonDeleteCalibrationPosition.UseVisualStyleBackColor = false;
      this.buttonDeleteCalibrationPosition.Click += new System.EventHandler(this.buttonDeleteCalibrationPosition_Click);
      // 
      // buttonAddCalibrationPosition
      // 
      this.buttonAddCalibrationPosition.BackColor = System.Drawing.Color.Transparent;
      this.buttonAddCalibrationPosition.BackgroundImage = TubeScan.Properties.Resources.butEmpty40x40;
      this.buttonAddCalibrationPosition.FlatAppearance.BorderSize = 0;
      resources.ApplyResources(this.buttonAddCalibrationPosition, "buttonAddCalibrationPosition");
      this.buttonAddCalibrationPosition.Name = "buttonAddCalibrationPosition";
      this.buttonAddCalibrationPosition.UseVisualStyleBackColor = false;
      this.buttonAddCalibrationPosition.Click += new System.EventHandler(this.buttonAddCalibrationPosition_Click);
      // 
      // label5
      // 
      resources.ApplyResources(this.label5, "label5");
      this.label5.BackColor = System.Drawing.Color.Transparent;
      this.label5.ForeColor = System.Drawing.Color.FromArgb(36, 109, 183);
      this.label5.Name = "label5";
      // 
      // tubeScanVersionStructBindingSource
      // 
      this.tubeScanVersionStructBindingSource.DataSource = typeof(TubeScanVersionStruct);
      // 
      // progressBarSequenceUpdate
      // 
      resources.ApplyResources(this.progressBarSequenceUpdate, "progressBarSequenceUpdate");
      this.progressBarSequenceUpdate.Name = "progressBarSequenceUpdate";
      // 
      // timerProgress
      // 
      this.timerProgress.Enabled = true;
      this.timerProgress.Tick += new System.EventHandler(this.timerProgress_Tick);
      // 
      // TraversingCameraControlWindow
      // 
      resources.ApplyResources(this, "$this");
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.BackColor = System.Drawing.Color.White;
      this.ControlBox = false;
      this.Controls.Add(this.progressBarSequenceUpdate);
      this.Controls.Add(this.panelServiceMode);
      this.Controls.Add(this.panelUserMode);
      this.Controls.Add(this.button_ShowLiveRef);
      this.Controls.Add(this.buttonAdjustTraverseImage);
      this.Controls.Add(this.buttonBestFitCurrentRepeat);
      this.Controls.Add(this.buttonZoom100ReferenceImage);
      this.Controls.Add(this.buttonZoomOutReferenceImage);
      this.Controls.Add(this.butReferenceSequence);
      this.Controls.Add(this.buttonZoomInReferenceImage);
      this.Controls.Add(this.label_CameraPosition);
      this.Controls.Add(this.label_InputCameraPosition_mm);
      this.Controls.Add(this.label_NumberOfTraversingCameraReferenceImagesTakenSinceLastProgramReset);
      this.Controls.Add(this.panel_WindowLocationSelection);
      this.Controls.Add(this.pictureBox_Monitor);
      this.Controls.Add(this.button_Close);
      this.Controls.Add(this.button_WindowZoomOut);
      this.Controls.Add(this.button_WindowZoomIn);
      this.Controls.Add(this.pictureBoxReferenceImage);
      this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
      this.Name = "TraversingCameraControlWindow";
      this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.TraversingCameraControlWindow_FormClosing);
      this.Load += new System.EventHandler(this.TraversingCameraControlWindow_Load);
      this.Shown += new System.EventHandler(this.TraversingCameraControlWindow_Shown);
      this.VisibleChanged += new System.EventHandler(this.TraversingCameraControlWindowNew_VisibleChanged);
      this.panel_WindowLocationSelection.ResumeLayout(false);
      ((System.ComponentModel.ISupportInitialize)this.pictureBox_Monitor).EndInit();
      ((System.ComponentModel.ISupportInitialize)this.pictureBoxReferenceImage).EndInit();
      this.panelUserMode.ResumeLayout(false);
      this.panelUserMode.PerformLayout();
      this.panelRepeatSteps.ResumeLayout(false);
      this.panelRepeatSteps.PerformLayout();
      this.panelTrackingSteps.ResumeLayout(false);
      this.panelTrackingSteps.PerformLayout();
      this.panelServiceMode.ResumeLayout(false);
      this.panelServiceMode.PerformLayout();
      ((System.ComponentModel.ISupportInitialize)this.dataGridViewPositionCalibration).EndInit();
      ((System.ComponentModel.ISupportInitialize)this.tubeScanVersionStructBindingSource).EndInit();
      ((System.ComponentModel.ISupportInitialize)this.cameraCalibrationPositionBindingSource).EndInit();
      this.ResumeLayout(false);
      this.PerformLayout();
    }

    private System.Windows.Forms.Panel panel_WindowLocationSelection;
    private System.Windows.Forms.Panel panel_WindowLocation;
    private System.Windows.Forms.Button button_WindowZoomIn;
    private System.Windows.Forms.Button button_WindowZoomOut;
    private System.Windows.Forms.Button button_Close;
    private System.Windows.Forms.PictureBox pictureBoxReferenceImage;
    private System.Windows.Forms.Button button_ShowWindow;
    private System.Windows.Forms.PictureBox pictureBox_Monitor;
    private System.Windows.Forms.Label label_DistanceBetweenTraversingCameraImages_mm;
    private TubeControls.nqComboBox nqComboBox_Cylinder;
    private System.Windows.Forms.Label label_NumberOfTraversingCameraReferenceImagesTakenSinceLastProgramReset;
    private System.Windows.Forms.Label label_LengthOffset_mm;
    private System.Windows.Forms.Button button_DecrementLengthOffset_mm;
    private System.Windows.Forms.Button button_IncrementLengthOffset_mm;
    private System.Windows.Forms.Button button_TraversingCameraImageStabilizationEnabled;
    private System.Windows.Forms.Label label_ImageStabilization;
    private System.Windows.Forms.Button button_ShowLiveRef;
    private System.Windows.Forms.Label label_CameraPosition;
    private System.Windows.Forms.Label label_InputCameraPosition_mm;
    internal System.Windows.Forms.Button butReferenceSequence;
    private System.Windows.Forms.Button buttonResetY;
    private System.Windows.Forms.Button buttonResetX;
    private System.Windows.Forms.Button buttonZoomInReferenceImage;
    private System.Windows.Forms.Button buttonZoomOutReferenceImage;
    private System.Windows.Forms.Button buttonZoom100ReferenceImage;
    private System.Windows.Forms.Button buttonBestFitCurrentRepeat;
    private System.Windows.Forms.Panel panelUserMode;
    internal System.Windows.Forms.Button buttonAdjustTraverseImage;
    private System.Windows.Forms.Label labelRepeat;
    private System.Windows.Forms.Label labelCurrentRepeat;
    private System.Windows.Forms.Button buttonPreviousRepeat;
    private System.Windows.Forms.Button buttonNextRepeat;
    private System.Windows.Forms.Button buttonCalibratePosition;
    private System.Windows.Forms.Panel panelRepeatSteps;
    private System.Windows.Forms.Panel panelTrackingSteps;
    private System.Windows.Forms.Panel panelServiceMode;
    private System.Windows.Forms.Button buttonDeleteCalibrationPosition;
    private System.Windows.Forms.Button buttonAddCalibrationPosition;
    private System.Windows.Forms.Label label5;
    private System.Windows.Forms.BindingSource tubeScanVersionStructBindingSource;
    private System.Windows.Forms.DataGridView dataGridViewPositionCalibration;
    private System.Windows.Forms.BindingSource cameraCalibrationPositionBindingSource;
    private System.Windows.Forms.Button buttonSwitchToServiceMode;
    private System.Windows.Forms.Button buttonSwitchToUserMode;
    private System.Windows.Forms.ProgressBar progressBarSequenceUpdate;
    private System.Windows.Forms.Timer timerProgress;
  }
}
