/*
 * Collects a number on a touch keypad. A static entry opens the dialog, and every key from an
 * on-screen button or the physical keyboard goes through PressKey, which edits the read-only text
 * box. After OK the text is parsed with the invariant culture, so callers get null both for Cancel
 * and for empty or unparsable text.
 */
using System;
using System.Globalization;
using System.Windows.Forms;

namespace TubeControls
{
    /// <summary>
    /// On-screen numeric keyboard: returns the number typed, or null on cancel or when the text is no valid number.
    /// </summary>
    public class nqNumKeyboard : Form
    {
        /// <summary>
        /// Counts digits only, not the sign or the point: "-12.5" counts as 3, so 9 more digits can
        /// be typed.
        /// </summary>
        internal const int MaxDigits = 12;

        private readonly bool allowDecimal;
        private readonly bool allowNegative;
        private bool replaceOnNextKey;
        internal TextBox tbxValue;
        internal Button butOK;
        internal Button butCancel;

        internal nqNumKeyboard(string aInitialValue, bool aAllowDecimal, bool aAllowNegative, string aTitle)
        {
            allowDecimal = aAllowDecimal;
            allowNegative = aAllowNegative;
            InitializeComponent(aTitle ?? "Enter value");
            tbxValue.Text = aInitialValue ?? string.Empty;
            replaceOnNextKey = aInitialValue != null;
        }

        #region static entries

        public static double? GetDoubleFromNumericalKeyboard()
        {
            using (var keyboard = new nqNumKeyboard(null, true, true, null))
            {
                return keyboard.ShowDialog() == DialogResult.OK ? ParseDouble(keyboard.tbxValue.Text) : null;
            }
        }

        public static int? GetIntFromNumericalKeyboard(string aInitialValue = null, bool aAllowNegative = false, string aTitle = null)
        {
            using (var keyboard = new nqNumKeyboard(aInitialValue, false, aAllowNegative, aTitle))
            {
                return keyboard.ShowDialog() == DialogResult.OK ? ParseInt(keyboard.tbxValue.Text) : null;
            }
        }

        internal static double? ParseDouble(string aText)
        {
            double value;
            return double.TryParse(aText, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value) ? value : (double?)null;
        }

        internal static int? ParseInt(string aText)
        {
            int value;
            // Twelve digits can exceed the int range; TryParse then fails and the result is null,
            // the same as for empty text.
            return int.TryParse(aText, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value) ? value : (int?)null;
        }

        #endregion

        /// <summary>
        /// Digits, '.', '-' (sign toggle), 'C' (clear) and '\b' (backspace); the first key after an initial value replaces it.
        /// </summary>
        internal void PressKey(char aKey)
        {
            string text = tbxValue.Text;
            bool isDigit = char.IsDigit(aKey);
            // Disabled keys return before replaceOnNextKey is cleared, so a rejected '.' or '-'
            // does not use up the replacement of the preset value.
            if ((aKey == '.' && !allowDecimal) || (aKey == '-' && !allowNegative))
            {
                return;
            }
            // Only a digit or the point wipes a preset value; '-', 'C' and backspace work on it,
            // and any accepted key ends replace mode.
            if (replaceOnNextKey && (isDigit || aKey == '.'))
            {
                text = string.Empty;
            }
            replaceOnNextKey = false;

            if (isDigit)
            {
                if (text.TrimStart('-').Replace(".", "").Length < MaxDigits)
                {
                    text += aKey;
                }
            }
            else if (aKey == '.' && !text.Contains("."))
            {
                // A point on empty or sign-only text becomes "0." or "-0.", so the text never
                // starts with a bare point.
                text += text.TrimStart('-').Length == 0 ? "0." : ".";
            }
            else if (aKey == '-')
            {
                // The sign toggles even on empty text, giving "-" alone, which both parse methods
                // turn into null.
                text = text.StartsWith("-") ? text.Substring(1) : "-" + text;
            }
            else if (aKey == 'C')
            {
                text = string.Empty;
            }
            else if (aKey == '\b' && text.Length > 0)
            {
                text = text.Substring(0, text.Length - 1);
            }
            tbxValue.Text = text;
        }

        private void Key_Click(object sender, EventArgs e)
        {
            PressKey((char)((Button)sender).Tag);
        }

        private void nqNumKeyboard_KeyPress(object sender, KeyPressEventArgs e)
        {
            // KeyPreview lets the form see keys before the text box. A comma is mapped to the
            // point and letters are upper-cased so 'c' clears; other keys are left unhandled.
            char key = e.KeyChar == ',' ? '.' : char.ToUpperInvariant(e.KeyChar);
            if (char.IsDigit(key) || key == '.' || key == '-' || key == 'C' || key == '\b')
            {
                PressKey(key);
                e.Handled = true;
            }
        }

        private void InitializeComponent(string aTitle)
        {
            const int size = 70, gap = 6;
            nqControlFactory.Dialog(this, aTitle, 4 * (size + gap) + gap, 4 * (size + gap) + 50 + gap);
            tbxValue = nqControlFactory.Place(this, new TextBox() { ReadOnly = true, TextAlign = HorizontalAlignment.Right, Font = new System.Drawing.Font("Microsoft Sans Serif", 20F) }, gap, gap, 4 * (size + gap) - gap, 40);

            string keys = "789\b456C123-0.";
            for (int i = 0; i < keys.Length; i++)
            {
                char key = keys[i];
                Button button = nqControlFactory.Button(this, key == '\b' ? "<-" : key.ToString(), gap + (i % 4) * (size + gap), 50 + gap + (i / 4) * (size + gap), size, size, Key_Click);
                button.Tag = key;
                button.Enabled = (key != '.' || allowDecimal) && (key != '-' || allowNegative);
            }
            butOK = nqControlFactory.Button(this, "OK", gap + 2 * (size + gap), 50 + gap + 3 * (size + gap), size, size, null);
            butOK.DialogResult = DialogResult.OK;
            butCancel = nqControlFactory.Button(this, "Cancel", gap + 3 * (size + gap), 50 + gap + 3 * (size + gap), size, size, null);
            butCancel.DialogResult = DialogResult.Cancel;
            butCancel.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold);

            AcceptButton = butOK;
            CancelButton = butCancel;
            KeyPreview = true;
            KeyPress += nqNumKeyboard_KeyPress;
            TopMost = true;
        }
    }
}
