/*
 * Manages the job folders directly under nqDirectory.pathJobs. Load sets the current job name and
 * raises the load event, Save as asks for a name on the text keyboard and saves under it, and
 * Delete removes the whole folder after a Yes. Every change refills the sorted list, which then
 * selects the loaded job if it is listed.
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
    /// <summary>
    /// Loads, saves and deletes the jobs in the jobs folder.
    /// </summary>
    public class nqJobManagementWindow : Form
    {
        private ListBox lbxJobs;

        public nqJobManagementWindow()
        {
            InitializeComponent();
            FillJobs();
        }

        private string SelectedJob { get { return lbxJobs.SelectedItem as string; } }

        private void FillJobs()
        {
            lbxJobs.Items.Clear();
            if (Directory.Exists(nqDirectory.pathJobs))
            {
                // Path.GetFileName on a directory path gives its last segment, which is shown as
                // the job name.
                lbxJobs.Items.AddRange(Directory.GetDirectories(nqDirectory.pathJobs).Select(Path.GetFileName).OrderBy(name => name).ToArray());
            }
            // If the name is not listed, the list stays unselected after the Clear above.
            lbxJobs.SelectedItem = GD.Production.CurrentlyLoadedJobName;
        }

        private void butLoad_Click(object sender, EventArgs e)
        {
            if (SelectedJob != null)
            {
                GD.Production.CurrentlyLoadedJobName = SelectedJob;
                GD.SystemProvider.RaiseLoadNewJobEvent();
            }
        }

        private void butSave_Click(object sender, EventArgs e)
        {
            string jobName = nqTextKeyboard.GetStringFromTextKeyboard(this, "Job name");
            if (!string.IsNullOrWhiteSpace(jobName))
            {
                // The name returned here is used both for saving and as the current job name, so
                // FillJobs can select the new entry.
                jobName = nqFile.MakeSafeFileName(jobName, '_');
                GD.SaveJob(jobName);
                GD.Production.CurrentlyLoadedJobName = jobName;
                FillJobs();
            }
        }

        private void butDelete_Click(object sender, EventArgs e)
        {
            if (SelectedJob != null && MessageBox.Show(this, string.Format("Delete job {0}?", SelectedJob), Text, MessageBoxButtons.YesNo) == DialogResult.Yes)
            {
                // The delete is recursive and takes every file of the job with it.
                Directory.Delete(Path.Combine(nqDirectory.pathJobs, SelectedJob), true);
                FillJobs();
            }
        }

        private void InitializeComponent()
        {
            nqControlFactory.Dialog(this, "Job Management", 530, 420);
            lbxJobs = nqControlFactory.Place(this, new ListBox() { Font = nqControlFactory.ButtonFont }, 10, 10, 510, 340);
            nqControlFactory.Button(this, "Load", 10, 360, 120, 50, butLoad_Click);
            nqControlFactory.Button(this, "Save as", 140, 360, 120, 50, butSave_Click);
            nqControlFactory.Button(this, "Delete", 270, 360, 120, 50, butDelete_Click);
            nqControlFactory.Button(this, "Close", 400, 360, 120, 50, (sender, e) => Close());
        }
    }
}
