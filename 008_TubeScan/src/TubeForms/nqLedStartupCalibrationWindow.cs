using System.Windows.Forms;
using TubeControls;

namespace TubeForms
{
    /// <summary>
    /// Shown while the sync LEDs of the traversing camera are calibrated.
    /// </summary>
    public class nqLedStartupCalibrationWindow : Form
    {
        public nqLedStartupCalibrationWindow()
        {
            nqControlFactory.Dialog(this, "LED Calibration", 360, 80);
            nqControlFactory.Label(this, "Sync LED calibration in progress ...", 10, 30, 340);
            TopMost = true;
        }
    }
}
