/*
 * Collects the job name and roll number for a report and leaves the decision to subscribers. OK
 * and Cancel raise events that pass the owner form and this window instead of closing it, so the
 * subscriber reads JobNameForReport, RollNumber and HistoryVersion and decides when to close. The
 * title bar has no close button.
 */
using System;
using System.Windows.Forms;
using TubeControls;

namespace TubeForms
{
    /// <summary>
    /// Handler signature for the OK and Cancel events: the owner form first, then the window that
    /// raised the event.
    /// </summary>
    public delegate void FormAction(Form owner, Form self);

    public delegate void FormAction2(nqCreateReportWindow owner, Form self);

    /// <summary>
    /// Asks for the job name and roll number of a PDF report; OK and Cancel go to the main form.
    /// </summary>
    public class nqCreateReportWindow : Form
    {
        public event FormAction OK;
        public event FormAction Cancel;

        internal TextBox tbxJobName;
        internal NumericUpDown nudRollNumber;

        public nqCreateReportWindow(int aRollCounter, string aJobName, int aHistoryVersion)
        {
            HistoryVersion = aHistoryVersion;
            nqControlFactory.Dialog(this, "Create Report", 400, 170);
            ControlBox = false;
            nqControlFactory.Label(this, "Job", 10, 18, 120);
            tbxJobName = nqControlFactory.Place(this, new TextBox() { Text = aJobName, Font = nqControlFactory.ButtonFont }, 130, 12, 260, 30);
            nqControlFactory.Label(this, "Roll number", 10, 58, 120);
            // Maximum is set before Value in the initializer, so counters above the default limit
            // of 100 are accepted. A negative counter is raised to 0 because Minimum stays at 0,
            // and a lower Value would throw.
            nudRollNumber = nqControlFactory.Place(this, new NumericUpDown() { Maximum = int.MaxValue, Value = Math.Max(0, aRollCounter), Font = nqControlFactory.ButtonFont }, 130, 52, 260, 30);
            nqControlFactory.Button(this, "OK", 80, 105, 110, 55, (sender, e) => OK?.Invoke(Owner, this));
            nqControlFactory.Button(this, "Cancel", 210, 105, 110, 55, (sender, e) => Cancel?.Invoke(Owner, this));
        }

        public string JobNameForReport { get { return tbxJobName.Text; } }

        public int RollNumber { get { return (int)nudRollNumber.Value; } }

        public int HistoryVersion { get; private set; }
    }
}
