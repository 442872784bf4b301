/*
 * Shows the file name of a report and, on Open, hands the full path to the shell, which opens it
 * in the program associated with PDF files; the window itself renders nothing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using TubeControls;

namespace TubeForms
{
    /// <summary>
    /// Shows a PDF report: its file, opened in the PDF viewer of the system.
    /// </summary>
    public class nqPdfViewerControlWindow : Form
    {
        private readonly string pdfFileName;

        public nqPdfViewerControlWindow(string aPdfFileName)
        {
            pdfFileName = aPdfFileName;
            nqControlFactory.Dialog(this, "PDF Report", 520, 130);
            nqControlFactory.Label(this, Path.GetFileName(aPdfFileName), 10, 15, 500, 40).Font = nqControlFactory.ButtonFont;
            nqControlFactory.Button(this, "Open", 140, 65, 110, 50, butOpen_Click);
            nqControlFactory.Button(this, "Close", 270, 65, 110, 50, (sender, e) => Close());
        }

        private void butOpen_Click(object sender, EventArgs e)
        {
            // UseShellExecute is needed to open a document by association rather than start it as
            // an executable.
            Process.Start(new ProcessStartInfo(pdfFileName) { UseShellExecute = true });
        }
    }
}
