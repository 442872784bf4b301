/*
 * Reads the start parameters into GD.StartParams before any form is created, then runs the main
 * form on the STA UI thread. After the form closes, it starts an immediate Windows shutdown if the
 * main form requests it.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using TubeBase;

namespace TubeScan
{
    static class Program
    {
        /// <summary>
        /// Starts TubeScan. Start parameters:
        /// -simulation, -realcameras, -stream=pattern ({0} = camera number), -delay=ms, -pixelwidth=n, -simulationmenu, -tcguisimulation
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            ReadStartParams(args, GD.StartParams);

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            TubeScanMain mainForm = new TubeScanMain();
            Application.Run(mainForm);

            if (mainForm.ShouldShutdownSystem)
            {
                // "/s /t 0" shuts the machine down with no delay.
                Process.Start("shutdown", "/s /t 0");
            }
        }

        internal static void ReadStartParams(string[] args, nqStartParams startParams)
        {
            foreach (string arg in args)
            {
                // A leading '-' or '/' is dropped, and the split count of 2 keeps any further '='
                // in the value: "-stream=a=b{0}.raw" gives the name "stream" and the value
                // "a=b{0}.raw".
                string[] parts = arg.TrimStart('-', '/').Split(new[] { '=' }, 2);
                string value = parts.Length > 1 ? parts[1] : "";
                switch (parts[0].ToLowerInvariant())
                {
                    // -simulation clears IsUseRealCameras, and a later -realcameras sets it again,
                    // so the order of the arguments decides the result.
                    case "simulation": startParams.UseSimulation = true; startParams.IsUseRealCameras = false; break;
                    case "realcameras": startParams.IsUseRealCameras = true; break;
                    case "stream": startParams.InputSimulationStreamFileNamePattern = value; break;
                    // A missing or non-numeric value ("-delay" gives "") makes int.Parse throw.
                    // Like an unknown name, this stops the start before any window opens.
                    case "delay": startParams.InputSimulationDelayMS = int.Parse(value); break;
                    case "pixelwidth": startParams.InputSimulationPixelWidth = int.Parse(value); break;
                    case "simulationmenu": startParams.UseSimulationMenu = true; break;
                    case "tcguisimulation": startParams.TcGuiSimulation = true; break;
                    default: throw new ArgumentException("Unknown start parameter: " + arg);
                }
            }
        }
    }
}
