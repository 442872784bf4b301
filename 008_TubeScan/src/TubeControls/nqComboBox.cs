/*
 * Widens the drop-down list, when enabled, just before it opens. The width fits the longest item
 * text, can be clipped to the space left on the form, and is never below the control's own width.
 */
using System;
using System.Windows.Forms;

namespace TubeControls
{
    /// <summary>
    /// A combo box whose drop-down list can grow to the width of its longest item.
    /// </summary>
    public class nqComboBox : ComboBox
    {
        public bool ExpandWidthOnDropDown { get; set; }

        public bool LimitDropDownWidthToParentWindowWidth { get; set; }

        protected override void OnDropDown(EventArgs e)
        {
            if (ExpandWidthOnDropDown)
            {
                int width = Width;
                foreach (object item in Items)
                {
                    // Each item adds the scroll bar width to its measured text.
                    width = Math.Max(width, TextRenderer.MeasureText(GetItemText(item), Font).Width + SystemInformation.VerticalScrollBarWidth);
                }

                Form form = FindForm();
                if (LimitDropDownWidthToParentWindowWidth && form != null)
                {
                    // Limits the list to the room from the box's left edge to the form's right
                    // client edge: a client width of 800 with the box at x 650 leaves 150.
                    width = Math.Min(width, form.ClientSize.Width - form.PointToClient(Parent.PointToScreen(Location)).X);
                }
                DropDownWidth = Math.Max(Width, width);
            }
            base.OnDropDown(e);
        }
    }
}
