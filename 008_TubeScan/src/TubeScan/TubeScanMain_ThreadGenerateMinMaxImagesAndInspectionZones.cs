/*
 * Updates the UI around the background rebuild of min/max images and inspection zones. Starting
 * the rebuild disables the inspection button. The stop callback enables it again and sets the
 * master camera's inspection-active IO. Both steps move onto the UI thread through Invoke when
 * required and discard any exception.
 */
using AuxiliaryFunctions;
using System;
using System.Drawing.Text;
using System.Drawing.Imaging;
using System.Windows.Forms;
using TubeControls;
using TubeScan.Properties;
using System.Threading;
using TubeWpfControls;
using TubeHardware;
using TubeBase;
using TBase = TubeBase;
using TubeAlgorithms;
using Native;
using TubeSystem;
using System.Windows.Media.Media3D;
using TubeTraverse;
using TubeSpeedAlgorithms;
using TubeLog;

// 20170209, GenerateMinMaxImagesAndInspectionZones
namespace TubeScan
{
    partial class TubeScanMain
    {
        /// <summary>
        /// Sends synchronously through the given context when there is one, otherwise calls
        /// directly; aThreadId is not used.
        /// </summary>
        internal void GenerateMinMaxImagesAndInspectionZonesThreadStop(SynchronizationContext aUI, int aThreadId)
        {
            try
            {
                if (aUI != null)
                    aUI.Send((state) => { this._GenerateMinMaxImagesAndInspectionZonesThreadStop(); }, null);
                else
                    this._GenerateMinMaxImagesAndInspectionZonesThreadStop();
            }
            catch { }
        }

        internal void _GenerateMinMaxImagesAndInspectionZonesThreadStop()
        {
            try
            {
                // Re-enters itself on the UI thread, then returns so the controls are only touched
                // there.
                if (InvokeRequired) { Invoke((Action)(() => { _GenerateMinMaxImagesAndInspectionZonesThreadStop(); })); return; }
                button_Inspection.Enabled = true;
                mEyeThreadClassObject.MasterCamera.I2C.SetInspectionActiveIO(true);
            }
            catch { }
        }

        internal void _GenerateMinMaxImagesAndInspectionZonesThreadStart()
        {
            try
            {
                if (InvokeRequired) { Invoke((Action)(() => { _GenerateMinMaxImagesAndInspectionZonesThreadStart(); })); return; }
                button_Inspection.Enabled = false;
            }
            catch { }
        }
    }
}
