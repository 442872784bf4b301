/*
 * Collects free text on an on-screen QWERTY pad built from keyRows. Each key button stores its
 * character in Tag and goes through PressKey, which appends it or, for backspace, drops the last
 * character. The static entry shows the pad modally over the given owner and returns the text only
 * on OK.
 */
using System;
using System.Windows.Forms;

namespace TubeControls
{
    /// <summary>
    /// On-screen text keyboard: returns the text typed, or null on cancel.
    /// </summary>
    public class nqTextKeyboard : Form
    {
        /// <summary>
        /// Each string becomes one row of at most ten buttons; '\b' is labelled "&lt;-" and acts as
        /// backspace.
        /// </summary>
        private static readonly string[] keyRows = { "1234567890", "QWERTYUIOP", "ASDFGHJKL-", "ZXCVBNM_.\b" };
        internal TextBox tbxText;
        internal Button butOK;

        internal nqTextKeyboard(string aCaption)
        {
            InitializeComponent(aCaption ?? "Enter text");
        }

        public static string GetStringFromTextKeyboard(IWin32Window aOwner, string aCaption)
        {
            using (var keyboard = new nqTextKeyboard(aCaption))
            {
                return keyboard.ShowDialog(aOwner) == DialogResult.OK ? keyboard.tbxText.Text : null;
            }
        }

        internal void PressKey(char aKey)
        {
            if (aKey == '\b')
            {
                if (tbxText.Text.Length > 0)
                {
                    tbxText.Text = tbxText.Text.Substring(0, tbxText.Text.Length - 1);
                }
            }
            else
            {
                tbxText.AppendText(aKey.ToString());
            }
        }

        private void Key_Click(object sender, EventArgs e)
        {
            PressKey((char)((Button)sender).Tag);
        }

        private void InitializeComponent(string aCaption)
        {
            const int size = 56, gap = 6;
            nqControlFactory.Dialog(this, aCaption, 10 * (size + gap) + gap, 6 * (size + gap) + 50);
            tbxText = nqControlFactory.Place(this, new TextBox() { Font = new System.Drawing.Font("Microsoft Sans Serif", 20F) }, gap, gap, 10 * (size + gap) - gap, 40);
            for (int row = 0; row < keyRows.Length; row++)
            {
                for (int i = 0; i < keyRows[row].Length; i++)
                {
                    char key = keyRows[row][i];
                    nqControlFactory.Button(this, key == '\b' ? "<-" : key.ToString(), gap + i * (size + gap), 50 + gap + row * (size + gap), size, size, Key_Click).Tag = key;
                }
            }
            int y = 50 + gap + 4 * (size + gap);
            nqControlFactory.Button(this, "Space", gap, y, 6 * (size + gap) - gap, size, Key_Click).Tag = ' ';
            butOK = nqControlFactory.Button(this, "OK", gap + 6 * (size + gap), y, 2 * size + gap, size, null);
            butOK.DialogResult = DialogResult.OK;
            Button butCancel = nqControlFactory.Button(this, "Cancel", gap + 8 * (size + gap), y, 2 * size + gap, size, null);
            butCancel.DialogResult = DialogResult.Cancel;
            AcceptButton = butOK;
            CancelButton = butCancel;
            TopMost = true;
        }
    }
}
