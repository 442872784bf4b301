/*
 * Shows operator messages in front of other windows: the standard message box is parented to a
 * temporary top-most form, and that form is disposed as soon as the box returns its result.
 */
using System.Windows.Forms;

namespace TubeControls
{
    /// <summary>
    /// The program's message box: a top-most message for the operator.
    /// </summary>
    public static class nqMessageBox
    {
        public enum nqMessageBoxButtons { OK }

        public static DialogResult Show(string text)
        {
            return Show(text, nqMessageBoxButtons.OK);
        }

        public static DialogResult Show(string text, nqMessageBoxButtons buttons)
        {
            using (var owner = new Form() { TopMost = true })
            {
                return MessageBox.Show(owner, text, Application.ProductName, MessageBoxButtons.OK);
            }
        }
    }
}
