/*
 * Lists the job folders of one directory, chosen at construction from the simulation start flag,
 * and leaves loading and saving to the JobUpdate subscriber. Select needs a selection. Save fires
 * even with nothing selected, passing null as the job name, and then refreshes the list so a newly
 * saved folder appears.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using TubeBase;
using TubeControls;
using TubeSystem;

namespace TubeForms
{
    public enum nqJobUpdateMode { Select, Save }

    public delegate void nqJobUpdateHandler(nqJobUpdateMode aUpdateMode, string aJobName);

    /// <summary>
    /// Lists the jobs (the simulation jobs with the simulation menu) and reports Select or Save to the main form.
    /// </summary>
    public class nqJobsWindow : Form
    {
        public event nqJobUpdateHandler JobUpdate;

        private readonly string jobsDirectory;
        internal ListBox lbxJobs;
        internal Button butSelect;
        internal Button butSave;

        /// <summary>
        /// Reads the simulation input folder when the simulation menu is on, otherwise the normal
        /// jobs folder.
        /// </summary>
        public nqJobsWindow() : this(GD.StartParams.UseSimulationMenu ? nqDirectory.pathInputSim : nqDirectory.pathJobs)
        {
        }

        internal nqJobsWindow(string aJobsDirectory)
        {
            jobsDirectory = aJobsDirectory;
            InitializeComponent();
            FillJobs();
        }

        /// <summary>
        /// Lists the job folders, sorted by name.
        /// </summary>
        internal void FillJobs()
        {
            lbxJobs.Items.Clear();
            if (Directory.Exists(jobsDirectory))
            {
                lbxJobs.Items.AddRange(Directory.GetDirectories(jobsDirectory).Select(Path.GetFileName).OrderBy(name => name).ToArray());
            }
        }

        private void butSelect_Click(object sender, EventArgs e)
        {
            if (lbxJobs.SelectedItem != null)
            {
                JobUpdate?.Invoke(nqJobUpdateMode.Select, (string)lbxJobs.SelectedItem);
            }
        }

        private void butSave_Click(object sender, EventArgs e)
        {
            // The refill runs right after the handlers return, so it shows only folders they
            // created synchronously.
            JobUpdate?.Invoke(nqJobUpdateMode.Save, (string)lbxJobs.SelectedItem);
            FillJobs();
        }

        private void InitializeComponent()
        {
            nqControlFactory.Dialog(this, "Jobs", 400, 420);
            lbxJobs = nqControlFactory.Place(this, new ListBox() { Font = nqControlFactory.ButtonFont }, 10, 10, 380, 340);
            butSelect = nqControlFactory.Button(this, "Select", 10, 360, 120, 50, butSelect_Click);
            butSave = nqControlFactory.Button(this, "Save", 140, 360, 120, 50, butSave_Click);
            nqControlFactory.Button(this, "Close", 270, 360, 120, 50, (sender, e) => Close());
        }
    }
}
