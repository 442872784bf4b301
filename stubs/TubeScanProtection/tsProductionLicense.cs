// Stand-in: the production licence feature flags read from the licence dongle (TubeScanProtection).
// A flag is on only when the licence interface is installed and the licence holds the feature; the stand-in never installs.
using TubeScanProtection;

namespace TubeBase
{
    public static class tsProductionLicense
    {
        private static bool Has(int bit)
        {
            return (tsLicense.InstalledCode == LicenseInstallationCode.HardwareProtectionInterfaceInstalled || tsLicense.InstalledCode == LicenseInstallationCode.EmergencyOperationInstalled)
                && (tsLicense.Features & (1UL << bit)) != 0;
        }

        public static bool LicenseFeatureCoarseInspection { get { return Has(0); } }
        public static bool LicenseFeatureFineInspectionAndMaskEditor { get { return Has(1); } }
        public static bool LicenseFeatureDistanceMonitoring { get { return Has(2); } }
        public static bool LicenseFeatureReportManagement { get { return Has(3); } }
        public static bool LicenseFeatureWebMonitoring { get { return Has(4); } }
        public static bool LicenseFeaturePlacementQueueAndDefectQueueWindow { get { return Has(5); } }
        public static bool LicenseFeatureJobManagement { get { return Has(6); } }
        public static bool LicenseFeatureDynamicRollMap { get { return Has(7); } }
        public static bool LicenseFeatureSpeedStrobe { get { return Has(8); } }
    }
}
