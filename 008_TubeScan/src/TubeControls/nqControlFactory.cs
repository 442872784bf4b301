/*
 * Builds windows in code. Place sets a control's bounds, optional text and parent, and returns the
 * same control with its type kept; the Button, Label and TextBox helpers create a control, set its
 * defaults and go through Place. Dialog turns a form into a fixed-size dialog centered on the
 * screen.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TubeControls
{
    /// <summary>
    /// Creates and places the controls of the TubeScan windows (they are laid out in code, without designer resources).
    /// </summary>
    internal static class nqControlFactory
    {
        /// <summary>
        /// One shared font object for every button made here.
        /// </summary>
        internal static readonly Font ButtonFont = new Font("Microsoft Sans Serif", 12F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));

        internal static T Place<T>(Control aParent, T aControl, int x, int y, int width, int height, string text = null) where T : Control
        {
            aControl.SetBounds(x, y, width, height);
            // Null leaves the control's text as it is, while an empty string clears it.
            if (text != null)
            {
                aControl.Text = text;
            }
            aParent.Controls.Add(aControl);
            return aControl;
        }

        internal static Button Button(Control aParent, string text, int x, int y, int width, int height, EventHandler click)
        {
            Button button = Place(aParent, new Button(), x, y, width, height, text);
            button.Font = ButtonFont;
            // The handler is added next to any others; a null handler adds nothing.
            button.Click += click;
            return button;
        }

        internal static Label Label(Control aParent, string text, int x, int y, int width, int height = 20)
        {
            return Place(aParent, new Label(), x, y, width, height, text);
        }

        internal static TextBox TextBox(Control aParent, int x, int y, int width, int height = 20)
        {
            // Text boxes made here are read-only and right-aligned.
            return Place(aParent, new TextBox() { ReadOnly = true, TextAlign = HorizontalAlignment.Right }, x, y, width, height);
        }

        internal static void Dialog(Form aForm, string title, int width, int height)
        {
            aForm.Text = title;
            aForm.ClientSize = new Size(width, height);
            aForm.FormBorderStyle = FormBorderStyle.FixedDialog;
            aForm.MaximizeBox = false;
            aForm.MinimizeBox = false;
            aForm.StartPosition = FormStartPosition.CenterScreen;
        }
    }
}
