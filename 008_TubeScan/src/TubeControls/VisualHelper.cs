using System;
using System.Windows.Forms;

namespace TubeControls
{
    public static class VisualHelper
    {
        /// <summary>
        /// Selects an item of a combo box without running the given SelectedIndexChanged handler.
        /// </summary>
        public static void SetIndexProgrammatically(ComboBox aComboBox, EventHandler aHandlerToSuspend, int aIndex)
        {
            aComboBox.SelectedIndexChanged -= aHandlerToSuspend;
            try
            {
                aComboBox.SelectedIndex = aIndex;
            }
            finally
            {
                aComboBox.SelectedIndexChanged += aHandlerToSuspend;
            }
        }
    }
}
