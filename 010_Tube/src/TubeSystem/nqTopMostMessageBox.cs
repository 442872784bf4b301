using System.Drawing;
using System.Windows.Forms;

namespace TubeSystem
{
    /// <summary>
    /// Top most message window that stays open while the work goes on; the caller closes it
    /// </summary>
    public static class nqTopMostMessageBox
    {
        public static Form ShowAsync(string aText, string aTitle)
        {
            Form form = new Form
            {
                Text = aTitle,
                TopMost = true,
                ControlBox = false,
                ShowInTaskbar = false,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterScreen,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink
            };
            form.Controls.Add(new Label { Text = aText, AutoSize = true, Padding = new Padding(20), Location = new Point(0, 0) });
            form.Show();
            form.Refresh();
            return form;
        }
    }
}
