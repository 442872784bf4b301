using Microsoft.Win32;

namespace TubeSystem
{
    /// <summary>
    /// Where TeamViewer is installed, read from the registry (the 32-bit entry on 64-bit Windows as well).
    /// </summary>
    public static class nqTeamViewer
    {
        public class Parameters
        {
            public string InstallationDirectory;
        }

        /// <summary>
        /// The installation parameters, or null when TeamViewer is not installed.
        /// </summary>
        public static Parameters GetParameters()
        {
            foreach (string keyName in new[] { @"SOFTWARE\TeamViewer", @"SOFTWARE\WOW6432Node\TeamViewer" })
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyName))
                {
                    string directory = key == null ? null : key.GetValue("InstallationDirectory") as string;
                    if (!string.IsNullOrEmpty(directory))
                    {
                        return new Parameters() { InstallationDirectory = directory };
                    }
                }
            }
            return null;
        }
    }
}
