/*
 * Lists the program's file names as constants, plus a settable activity-log name that nqLog reads
 * on every write. Changing that name sends later log lines to another file. One helper builds the
 * inspection-zones image name from the two inspection flags. Another replaces the characters that
 * Path.GetInvalidFileNameChars lists for the running platform.
 */
using System.IO;

namespace TubeSystem
{
    /// <summary>
    /// File names of TubeScan
    /// </summary>
    public static class nqFile
    {
        /// <summary>Activity log; TubeScan adds the start time to the name</summary>
        public static string ActivityLogFileName { get; set; } = "ActivityLog.txt";

        public const string DefaultCameraIniFilenamePrefix = "uEye";
        public const string DefaultWhiteBalanceFilenamePrefix = "whtbal";
        public const string DefinitionUserSettingsFileName = "definition.xml";
        /// <summary>
        /// {0} is filled by string.Format, e.g. 2 gives InputSimulationStream2.bin.
        /// </summary>
        public const string InputSimulationStreamFileNamePattern = "InputSimulationStream{0}.bin";

        public const string ReferenceFileName = "Reference.bmp";
        public const string ReferenceImageSequenceFileName = "ReferenceImageSequence.bmp";
        public const string DefectFileName = "Defect.bmp";
        public const string LiveFileName = "Live.bmp";
        public const string MinRedFileName = "MinRed.bmp";
        public const string MinGreenFileName = "MinGreen.bmp";
        public const string MinBlueFileName = "MinBlue.bmp";
        public const string MaxRedFileName = "MaxRed.bmp";
        public const string MaxGreenFileName = "MaxGreen.bmp";
        public const string MaxBlueFileName = "MaxBlue.bmp";
        public const string MinCombinedFileName = "MinCombined.bmp";
        public const string MaxCombinedFileName = "MaxCombined.bmp";
        public const string HRInspectionFeatureMapFileName = "HRInspectionFeatureMap.bmp";

        public const string TeamViewerExeFileName = "TeamViewer.exe";
        public const string TeamViewerExeParams = "";

        public const string TraverseCameraReferenceImageFileName = "TraverseCameraReference.bmp";
        public const string TraverseCameraReferenceComputationFileName = "TraverseCameraReferenceComputation.txt";
        public const string TraverseCameraLiveImageFileName = "TraverseCameraLive.bmp";
        public const string TraversingCameraSyncLedsOffImageFileName = "TraversingCameraSyncLedsOff.bmp";
        public const string TraversingCameraSyncLedsOnImageFileName = "TraversingCameraSyncLedsOn.bmp";

        /// <summary>Image of the inspection zones of the inspection types that run</summary>
        public static string GetInspectionZonesFileName(bool aCoarseInspection, bool aFineInspection)
        {
            // (true, true) gives InspectionZonesCoarseFine.bmp, (false, true) gives
            // InspectionZonesFine.bmp and (false, false) gives InspectionZones.bmp.
            return "InspectionZones" + (aCoarseInspection ? "Coarse" : "") + (aFineInspection ? "Fine" : "") + ".bmp";
        }

        /// <summary>Replaces the characters a file name must not hold by aReplacement</summary>
        public static string MakeSafeFileName(string aName, char aReplacement)
        {
            // Null comes back as null, and an empty name comes back empty.
            if (aName == null)
            {
                return null;
            }
            // The set depends on the platform. On Windows it includes ':' and '*', while on
            // Unix-like runtimes it holds only '/' and the null character, so "a:b" changes on
            // Windows only.
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                aName = aName.Replace(c, aReplacement);
            }
            return aName;
        }
    }
}
