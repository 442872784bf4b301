/*
 * Lists each lane's defect counter, or "off" for a disabled lane, and rebuilds the label from
 * GD.Settings every half second while the window is open; the timer is disposed with the form.
 */
using System;
using System.Text;
using System.Windows.Forms;
using TubeBase;
using TubeControls;

namespace TubeForms
{
    /// <summary>
    /// Defect counters of the lanes.
    /// </summary>
    public class nqDefectCountWindow : Form
    {
        private Label lblCounters;
        private Timer refreshTimer;

        public nqDefectCountWindow()
        {
            InitializeComponent();
            ShowCounters(null, EventArgs.Empty);
        }

        private void ShowCounters(object sender, EventArgs e)
        {
            var text = new StringBuilder();
            // The loop runs to NumberOfLanes, and lanes are numbered from 1 on screen, so index 0
            // shows as "Lane 1".
            for (int i = 0; i < GD.Settings.NumberOfLanes; i++)
            {
                text.AppendFormat("Lane {0}: {1}\r\n", i + 1, GD.Settings.Lanes[i].enabled ? GD.Settings.Lanes[i].defect_count.ToString() : "off");
            }
            lblCounters.Text = text.ToString();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                refreshTimer.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            nqControlFactory.Dialog(this, "Defect Count", 300, 560);
            lblCounters = nqControlFactory.Label(this, "", 10, 10, 280, 470);
            lblCounters.Font = nqControlFactory.ButtonFont;
            nqControlFactory.Button(this, "Close", 95, 495, 110, 55, (sender, e) => Close());
            refreshTimer = new Timer() { Interval = 500, Enabled = true };
            refreshTimer.Tick += ShowCounters;
        }
    }
}
