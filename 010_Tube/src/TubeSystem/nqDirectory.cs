/*
 * Builds the program's folder paths once, on first use of the class, from the process's current
 * directory at that moment. A later change of the current directory does not move them, and
 * nothing here creates the folders.
 */
using System;
using System.IO;

namespace TubeSystem
{
    /// <summary>
    /// Folders of TubeScan below the program's working folder
    /// </summary>
    public static class nqDirectory
    {
        /// <summary>
        /// Declared first because static initialisers run in text order: placed below the others,
        /// it would still be null when Path.Combine uses it, and that call would throw.
        /// </summary>
        static readonly string sRoot = Environment.CurrentDirectory;

        public static readonly string pathRenlatixConfig = Path.Combine(sRoot, "RenlatixConfig");
        public static readonly string pathConfigArchive = Path.Combine(pathRenlatixConfig, "Archive");
        public static readonly string pathJobs = Path.Combine(sRoot, "Jobs");
        public static readonly string pathNoJobInJobs = Path.Combine(pathJobs, "NoJob");
        public static readonly string pathInputSim = Path.Combine(sRoot, "InputSim");
        public static readonly string pathReports = Path.Combine(sRoot, "Reports");
        public static readonly string pathLog = Path.Combine(sRoot, "Log");
        public static readonly string pathDebug = Path.Combine(sRoot, "Debug");
        public static readonly string pathSnapshot = Path.Combine(sRoot, "Snapshot");
    }
}
