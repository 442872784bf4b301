/*
 * Puts five inspection settings objects on property pages and refreshes them each time the window
 * becomes visible, so a job loaded while it was hidden is shown. A close by the user is cancelled
 * and turned into Hide, which keeps the same instance alive for reuse.
 */
using System.Windows.Forms;
using TubeBase;

namespace TubeForms
{
    /// <summary>
    /// Edits the inspection settings of the job; closing only hides it (the main form keeps and shows it again).
    /// </summary>
    public class nqInspectionSettingsWindow : nqPropertyPagesWindow
    {
        public nqInspectionSettingsWindow() : base("Inspection Settings")
        {
            // Getters are stored rather than objects, so Reload picks up whatever objects
            // GD.Settings holds at that moment.
            AddPage("Defects", () => GD.Settings.DefectInspectionSetting);
            AddPage("Light", () => GD.Settings.LightInspectionSetting);
            AddPage("Colour", () => GD.Settings.ColorInspectionSetting);
            AddPage("Fine inspection", () => GD.Settings.HRDefectInspectionSetting);
            AddPage("Scan mode", () => GD.Settings.ScanModeInspectionSetting);
            VisibleChanged += (sender, e) => { if (Visible) Reload(); };
            FormClosing += nqInspectionSettingsWindow_FormClosing;
        }

        private void nqInspectionSettingsWindow_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
            }
        }
    }
}
