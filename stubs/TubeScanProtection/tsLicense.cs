// Stand-in for the TubeScan licence dongle interface (TubeScanProtection, hardware protection key).
// There is no dongle here: installing the interface always refuses, so no licence feature is ever unlocked.
using System;

namespace TubeScanProtection
{
    public enum LicenseInstallationCode
    {
        NoLicenseFound,
        HardwareProtectionInterfaceInstalled,
        EmergencyOperationInstalled,
    }

    public static class tsLicense
    {
        /// <summary> Result of the last installation; refused until a dongle answers </summary>
        public static LicenseInstallationCode InstalledCode { get; private set; }

        /// <summary> Feature bits of the installed licence (none without a dongle) </summary>
        public static ulong Features { get { return 0UL; } }

        public static LicenseInstallationCode InstallInterface()
        {
            return InstallInterface(new string[0]);
        }

        public static LicenseInstallationCode InstallInterface(string[] cameraSerials)
        {
            InstalledCode = LicenseInstallationCode.NoLicenseFound;
            return InstalledCode;
        }
    }
}
