using System.Windows.Forms;
using TubeControls;

namespace TubeForms
{
    /// <summary>
    /// The operator confirms that the report is created; OK and Cancel go to the main form with the report window as owner.
    /// </summary>
    public class nqSelectOperatorWindow : Form
    {
        public event FormAction2 OK;
        public event FormAction Cancel;

        public nqSelectOperatorWindow()
        {
            nqControlFactory.Dialog(this, "Operator", 360, 130);
            ControlBox = false;
            nqControlFactory.Label(this, "Create the PDF report now?", 10, 20, 340).Font = nqControlFactory.ButtonFont;
            nqControlFactory.Button(this, "OK", 60, 65, 110, 55, (sender, e) => OK?.Invoke(Owner as nqCreateReportWindow, this));
            nqControlFactory.Button(this, "Cancel", 190, 65, 110, 55, (sender, e) => Cancel?.Invoke(Owner, this));
        }
    }
}
