/*
 * Borderless WinForms dialog offering three choices: cancel, exit the program, or start a
 * TeamViewer client. The TeamViewer parameters are read once in the static constructor and stay
 * null if that read fails. A null value disables the TeamViewer button and is checked again in its
 * handler. The picture box toggles GD.Production.GotoOSOnExit and shows its state. Exiting only
 * raises EventExitProgram and leaves the shutdown to its subscribers.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;



using TubeBase;
using TubeLog;

using TubeSystem;

using System.Threading;


namespace TubeScan
{
    public class ExitWindow : Form
    {
        private static nqTeamViewer.Parameters TeamViewerParams;

        private IContainer components;
        internal Label lblGotoOS;
        internal PictureBox pbxGotoOS;
        internal Button butCancel;
        internal Label lblTitle;
        internal Button butExitProgram;
        internal Button butTeamViewer;

		/// <summary>
		/// Runs once before the first instance is created. An exception is logged and leaves
		/// TeamViewerParams null instead of propagating.
		/// </summary>
		static ExitWindow()
		{
			// get teamviewer parameters from registry
			try
			{
				TeamViewerParams = nqTeamViewer.GetParameters();
			}
            catch (Exception ex)
            {
                const string message = "Can't retrieve Team Viewer registry entries.";
                nqLog.LogExceptionWithCustomMessageWithID(ex, message, 0);
                string threadName = Thread.CurrentThread.Name;
            }
		}

        public delegate void SenderHandler();
        public event SenderHandler EventExitProgram;

        public ExitWindow()
        {
            InitializeComponent();

			if (TeamViewerParams == null)
			{
				butTeamViewer.Enabled = false;
			}
        }

        private void pbxGotoOS_Click(object sender, EventArgs e)
        {
            // Toggles the shared production flag, then picks the checked or unchecked image from
            // the new value.
            GD.Production.GotoOSOnExit = !GD.Production.GotoOSOnExit; 
            pbxGotoOS.Image = GD.Production.GotoOSOnExit ? Properties.Resources.butChecked : Properties.Resources.butUnchecked;
        }

        private void ExitWindow_Load(object sender, EventArgs e)
        {
            pbxGotoOS.Image = GD.Production.GotoOSOnExit ? Properties.Resources.butChecked : Properties.Resources.butUnchecked;
        }

        /// <summary>
        /// Hides instead of closing, so the same form instance can be shown again.
        /// </summary>
        private void butCancel_Click(object sender, EventArgs e)
        {
            this.Hide();
        }

        /// <summary>
        /// Raises the event only when a handler is attached; otherwise the click does nothing.
        /// </summary>
        private void butExitProgram_Click(object sender, EventArgs e)
        {
            if (EventExitProgram != null)
            {
                EventExitProgram();
            }
        }

        private void butTeamViewer_Click(object sender, EventArgs e)
        {
            // The generic message is replaced with one naming the executable path once that path
            // is known, so the catch block logs the most specific text available.
            string message = "An attempt to start TeamViewer client is failed.";
			try
			{
                if (TeamViewerParams == null)
                {
                    nqLog.LogWarning("Team Viewer seems not to be installed on this maschine.");
                    nqExceptionBox.Show("Team Viewer seems not to be installed on this maschine.", "Team Viewer", nqExceptionBox.nqMessageBoxButtons.OK);
                    Hide();
                    return;
                }

				string installationPath = System.IO.Path.Combine(TeamViewerParams.InstallationDirectory, TubeSystem.nqFile.TeamViewerExeFileName);
				message = string.Format("An attempt to start TeamViewer client {0} is failed.", installationPath);
				nqLog.LogInfo(string.Format("TeamViewer client {0} will be started.", installationPath));
				// Uses the installation directory as the working directory of the started process.
				System.Diagnostics.Process.Start(new ProcessStartInfo(installationPath, TubeSystem.nqFile.TeamViewerExeParams)
				{
					WorkingDirectory = TeamViewerParams.InstallationDirectory
				});
			}
			catch (Exception ex)
            {
                nqLog.LogExceptionWithCustomMessageWithID(ex, message, 0);
                nqExceptionHandler.HandleMessageWithExceptionWithID(Thread.CurrentThread.Name, message, ex, 0);
			}

            // Hides the dialog whether the start succeeded or failed.
            this.Hide();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The designer image set here is unchecked; ExitWindow_Load replaces it from the current
        /// GotoOSOnExit value.
        /// </summary>
        private void InitializeComponent()
        {
            this.lblGotoOS = new Label();
            this.lblTitle = new Label();
            this.pbxGotoOS = new PictureBox();
            this.butCancel = new Button();
            this.butExitProgram = new Button();
            this.butTeamViewer = new Button();
            ((ISupportInitialize)(this.pbxGotoOS)).BeginInit();
            this.SuspendLayout();

            // lblGotoOS
            this.lblGotoOS.AutoSize = true;
            this.lblGotoOS.Font = new Font("Microsoft Sans Serif", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.lblGotoOS.Location = new Point(257, 23);
            this.lblGotoOS.Name = "lblGotoOS";
            this.lblGotoOS.Size = new Size(27, 16);
            this.lblGotoOS.TabIndex = 86;
            this.lblGotoOS.Text = "OS";

            // lblTitle
            this.lblTitle.AutoSize = true;
            this.lblTitle.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.lblTitle.ForeColor = Color.White;
            this.lblTitle.Location = new Point(12, 9);
            this.lblTitle.Name = "lblTitle";
            this.lblTitle.Size = new Size(159, 20);
            this.lblTitle.TabIndex = 82;
            this.lblTitle.Text = "Shut Down or Cancel";

            // pbxGotoOS
            this.pbxGotoOS.ErrorImage = null;
            this.pbxGotoOS.Image = Properties.Resources.butUnchecked;
            this.pbxGotoOS.InitialImage = null;
            this.pbxGotoOS.Location = new Point(210, 10);
            this.pbxGotoOS.Name = "pbxGotoOS";
            this.pbxGotoOS.Size = new Size(40, 40);
            this.pbxGotoOS.TabIndex = 85;
            this.pbxGotoOS.TabStop = false;
            this.pbxGotoOS.Click += new EventHandler(this.pbxGotoOS_Click);

            // butCancel
            this.butCancel.BackColor = Color.Transparent;
            this.butCancel.Cursor = Cursors.Hand;
            this.butCancel.FlatAppearance.BorderSize = 0;
            this.butCancel.FlatStyle = FlatStyle.Flat;
            this.butCancel.Font = new Font("Microsoft Sans Serif", 14F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.butCancel.Image = Properties.Resources.butCancel;
            this.butCancel.Location = new Point(110, 65);
            this.butCancel.Name = "butCancel";
            this.butCancel.Size = new Size(71, 71);
            this.butCancel.TabIndex = 83;
            this.butCancel.UseVisualStyleBackColor = false;
            this.butCancel.Click += new EventHandler(this.butCancel_Click);

            // butExitProgram
            this.butExitProgram.BackColor = Color.Transparent;
            this.butExitProgram.Cursor = Cursors.Hand;
            this.butExitProgram.FlatAppearance.BorderSize = 0;
            this.butExitProgram.FlatStyle = FlatStyle.Flat;
            this.butExitProgram.Font = new Font("Microsoft Sans Serif", 14F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.butExitProgram.Image = Properties.Resources.but_turnoff;
            this.butExitProgram.Location = new Point(210, 65);
            this.butExitProgram.Name = "butExitProgram";
            this.butExitProgram.Size = new Size(71, 71);
            this.butExitProgram.TabIndex = 81;
            this.butExitProgram.UseVisualStyleBackColor = false;
            this.butExitProgram.Click += new EventHandler(this.butExitProgram_Click);

            // butTeamViewer
            this.butTeamViewer.BackColor = Color.Transparent;
            this.butTeamViewer.Cursor = Cursors.Hand;
            this.butTeamViewer.FlatAppearance.BorderSize = 0;
            this.butTeamViewer.FlatStyle = FlatStyle.Flat;
            this.butTeamViewer.Font = new Font("Microsoft Sans Serif", 14F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.butTeamViewer.Image = Properties.Resources.butTeamViewer;
            this.butTeamViewer.Location = new Point(16, 65);
            this.butTeamViewer.Name = "butTeamViewer";
            this.butTeamViewer.Size = new Size(71, 71);
            this.butTeamViewer.TabIndex = 83;
            this.butTeamViewer.UseVisualStyleBackColor = false;
            this.butTeamViewer.Click += new EventHandler(this.butTeamViewer_Click);

            // ExitWindow
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.FromArgb(240, 50, 50);
            this.ClientSize = new Size(295, 150);
            this.Controls.Add(this.lblGotoOS);
            this.Controls.Add(this.pbxGotoOS);
            this.Controls.Add(this.butTeamViewer);
            this.Controls.Add(this.butCancel);
            this.Controls.Add(this.lblTitle);
            this.Controls.Add(this.butExitProgram);
            this.FormBorderStyle = FormBorderStyle.None;
            this.Name = "ExitWindow";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "ExitWindow";
            this.Load += new EventHandler(this.ExitWindow_Load);
            ((ISupportInitialize)(this.pbxGotoOS)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
	}
}
