/*
 * Lists camera error counters, and I2C counters when they are given, as name-value lines by
 * reflecting over the public fields of the counter objects. A one-second timer repeats the same
 * rebuild so the box follows the live counts, and the form disposes that timer with itself.
 */
using System;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using TubeControls;
using TubeSystem;

namespace TubeForms
{
    /// <summary>
    /// Shows the error counters of a camera (and of its I2C transfers), refreshed every second.
    /// </summary>
    public class nqCameraErrorsForm : Form
    {
        private readonly tsCameraErrors.CameraErrors cameraErrors;
        private readonly tsI2CErrors i2cErrors;
        internal TextBox tbxErrors;
        private Timer refreshTimer;

        public nqCameraErrorsForm(tsCameraErrors.CameraErrors aCameraErrors, tsI2CErrors aI2CErrors)
        {
            cameraErrors = aCameraErrors;
            i2cErrors = aI2CErrors;
            InitializeComponent();
            // Filled once here so the box is not empty for the first second before the timer
            // ticks.
            ShowErrors(null, EventArgs.Empty);
        }

        private void ShowErrors(object sender, EventArgs e)
        {
            var text = new StringBuilder();
            AppendCounters(text, "", cameraErrors);
            text.AppendFormat("Other errors: {0}\r\n", cameraErrors.OtherErrors);
            // I2C counters are optional; when they are null, only the camera lines appear.
            if (i2cErrors != null)
            {
                AppendCounters(text, "I2C ", i2cErrors);
            }
            tbxErrors.Text = text.ToString();
        }

        private static void AppendCounters(StringBuilder aText, string aPrefix, object aCounters)
        {
            // Each int field becomes one line; any other non-null value is walked recursively with
            // the field name added to the prefix, so an int "Timeouts" inside a field "Rx" prints
            // "I2C Rx Timeouts: 3". Null fields are skipped.
            foreach (FieldInfo field in aCounters.GetType().GetFields())
            {
                object value = field.GetValue(aCounters);
                if (value is int)
                {
                    aText.AppendFormat("{0}{1}: {2}\r\n", aPrefix, field.Name, value);
                }
                else if (value != null)
                {
                    AppendCounters(aText, aPrefix + field.Name + " ", value);
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                refreshTimer.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            nqControlFactory.Dialog(this, "Camera Errors", 480, 520);
            tbxErrors = nqControlFactory.Place(this, new TextBox() { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical }, 10, 10, 460, 440);
            nqControlFactory.Button(this, "Close", 185, 460, 110, 50, (sender, e) => Close());
            refreshTimer = new Timer() { Interval = 1000, Enabled = true };
            refreshTimer.Tick += ShowErrors;
        }
    }
}
