using System.Windows.Forms;

namespace TubeLog
{
    /// <summary>
    /// Shows a message to the user and writes it to the log
    /// </summary>
    public static class nqShowMessage
    {
        public static void Show(string aText)
        {
            nqLog.LogInfo("Message to the user: {0}", aText);
            MessageBox.Show(aText, "TubeScan", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
