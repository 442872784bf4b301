/*
 * Shows the current roll number and the repeat and label counters of GD.Production's active roll
 * history, and refreshes them every 500 ms with a timer and once on construction. The Reset and
 * PDF Report buttons only raise events, and the window's owner does the actual work.
 */
using System;
using System.Windows.Forms;
using TubePDFHistory;
using TubeBase;
using TubeControls;

namespace TubeForms
{
    /// <summary>
    /// Total counters of the current roll, with the roll reset and the PDF report.
    /// </summary>
    public class nqTotalCountWindow : Form
    {
        /// <summary>
        /// When several handlers are attached, only the return value of the last one decides
        /// whether the counters are refreshed at once.
        /// </summary>
        public event Func<bool> ResetEvent;
        public event Action CreateAndShowPdfReportEvent;

        private Label lblCounters;
        private Timer refreshTimer;

        public nqTotalCountWindow()
        {
            InitializeComponent();
            ShowCounters(null, EventArgs.Empty);
        }

        private void ShowCounters(object sender, EventArgs e)
        {
            PdfRollDefectHistory history = GD.Production.ActiveRollDefectHistory;
            lblCounters.Text = string.Format("Roll: {0}\r\n\r\nRepeats: {1}\r\n  good: {2}\r\n  defective: {3}\r\n\r\nLabels: {4}\r\n  good: {5}\r\n  defective: {6}",
                GD.Production.RollCounter, history.RepeatCounterTotal, history.GoodRepeatCounterTotal, history.DefectiveRepeatCounterTotal,
                history.LabelCounterTotal, history.GoodLabelCounterTotal, history.DefectiveLabelCounterTotal);
        }

        private void butReset_Click(object sender, EventArgs e)
        {
            // The counters are redrawn at once only when a handler exists and it returns true;
            // otherwise the next timer tick redraws them.
            if (ResetEvent != null && ResetEvent())
            {
                ShowCounters(null, EventArgs.Empty);
            }
        }

        private void butPdfReport_Click(object sender, EventArgs e)
        {
            CreateAndShowPdfReportEvent?.Invoke();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The timer is disposed here, so Tick stops calling ShowCounters after the form is
                // gone.
                refreshTimer.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            nqControlFactory.Dialog(this, "Total Count", 360, 330);
            lblCounters = nqControlFactory.Label(this, "", 10, 10, 340, 240);
            lblCounters.Font = nqControlFactory.ButtonFont;
            nqControlFactory.Button(this, "Reset", 10, 265, 105, 55, butReset_Click);
            nqControlFactory.Button(this, "PDF Report", 125, 265, 110, 55, butPdfReport_Click);
            nqControlFactory.Button(this, "Close", 245, 265, 105, 55, (sender, e) => Close());
            refreshTimer = new Timer() { Interval = 500, Enabled = true };
            refreshTimer.Tick += ShowCounters;
        }
    }
}
