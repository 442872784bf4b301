/*
 * Lists the PDF files of nqDirectory.pathReports by name, newest write time first, and rebuilds
 * the full path from the folder and the selected name when needed. Show, also triggered by a
 * double-click, opens the viewer window modally; Delete removes the file after a Yes and refills
 * the list.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using TubeControls;
using TubeSystem;

namespace TubeForms
{
    /// <summary>
    /// Lists the PDF reports of the reports folder (newest first), shows or deletes them.
    /// </summary>
    public class nqReportManagementWindow : Form
    {
        private ListBox lbxReports;

        public nqReportManagementWindow()
        {
            InitializeComponent();
            FillReports();
        }

        private void FillReports()
        {
            lbxReports.Items.Clear();
            if (Directory.Exists(nqDirectory.pathReports))
            {
                // Only the top level of the folder is searched.
                lbxReports.Items.AddRange(new DirectoryInfo(nqDirectory.pathReports).GetFiles("*.pdf").OrderByDescending(file => file.LastWriteTime).Select(file => file.Name).ToArray());
            }
        }

        /// <summary>
        /// Null while nothing is selected; both buttons check this before acting.
        /// </summary>
        private string SelectedReportPath { get { return lbxReports.SelectedItem == null ? null : Path.Combine(nqDirectory.pathReports, (string)lbxReports.SelectedItem); } }

        private void butShow_Click(object sender, EventArgs e)
        {
            if (SelectedReportPath != null)
            {
                using (var viewer = new nqPdfViewerControlWindow(SelectedReportPath))
                {
                    // The using block disposes the viewer once its modal loop ends.
                    viewer.ShowDialog(this);
                }
            }
        }

        private void butDelete_Click(object sender, EventArgs e)
        {
            if (SelectedReportPath != null && MessageBox.Show(this, string.Format("Delete report {0}?", lbxReports.SelectedItem), Text, MessageBoxButtons.YesNo) == DialogResult.Yes)
            {
                File.Delete(SelectedReportPath);
                FillReports();
            }
        }

        private void InitializeComponent()
        {
            nqControlFactory.Dialog(this, "Reports", 530, 420);
            lbxReports = nqControlFactory.Place(this, new ListBox() { Font = nqControlFactory.ButtonFont }, 10, 10, 510, 340);
            lbxReports.DoubleClick += butShow_Click;
            nqControlFactory.Button(this, "Show", 10, 360, 160, 50, butShow_Click);
            nqControlFactory.Button(this, "Delete", 185, 360, 160, 50, butDelete_Click);
            nqControlFactory.Button(this, "Close", 360, 360, 160, 50, (sender, e) => Close());
        }
    }
}
