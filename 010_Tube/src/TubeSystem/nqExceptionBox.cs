/*
 * Wraps MessageBox.Show with the error icon and a default "TubeScan" caption. nqMessageBoxButtons
 * takes the WinForms value, so the cast passes it through unchanged.
 */
using System.Windows.Forms;

namespace TubeSystem
{
    /// <summary>
    /// Message box for errors
    /// </summary>
    public static class nqExceptionBox
    {
        public enum nqMessageBoxButtons
        {
            OK = MessageBoxButtons.OK
        }

        public static DialogResult Show(string aText, nqMessageBoxButtons aButtons)
        {
            return Show(aText, "TubeScan", aButtons);
        }

        public static DialogResult Show(string aText, string aCaption, nqMessageBoxButtons aButtons)
        {
            return MessageBox.Show(aText, aCaption, (MessageBoxButtons)aButtons, MessageBoxIcon.Error);
        }
    }
}
