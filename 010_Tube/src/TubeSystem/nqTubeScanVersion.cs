using System.Reflection;
using System.Windows.Forms;

namespace TubeSystem
{
    /// <summary>
    /// Version of the running TubeScan program
    /// </summary>
    public static class nqTubeScanVersion
    {
        /// <summary>TubeScanVersionStruct's version (and extension) of the program; the product version when the program has none</summary>
        public static string TubeScanVersion
        {
            get
            {
                Assembly program = Assembly.GetEntryAssembly();
                System.Type version = program == null ? null : program.GetType("TubeScanVersionStruct");
                if (version == null)
                {
                    return Application.ProductVersion;
                }
                BindingFlags flags = BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;
                return (string)version.GetField("TubeScanVersion", flags).GetValue(null) + (string)version.GetField("TubeScanVersionExtension", flags).GetValue(null);
            }
        }

        /// <summary>True when the cameras have the hardware timer that allows missing trigger detection</summary>
        public static bool HasHardwareCameraTimer { get; set; }
    }
}
