/*
 * Holds the program's fixed English texts as compile-time constants: captions and status texts in
 * UserMessages, and an error text in ErrorMessages. Entries holding {0} or {1} are composite
 * format strings. Passing one of them to string.Format with fewer arguments than its highest index
 * plus one throws a FormatException.
 */
namespace TubeResources
{
    /// <summary>
    /// Texts shown to the user
    /// </summary>
    public static class UserMessages
    {
        /// <summary>
        /// Being const, each text is copied into the assemblies that use it when they are built, so
        /// a changed text shows there only after they are rebuilt.
        /// </summary>
        public const string CAMERA_NOT_INITIALIZED_SHORT = "Camera not initialized";
        public const string CAMERA_READY = "Camera ready";
        /// <summary>
        /// {0} takes the code, e.g. 3 gives "The camera returned the error code 3.".
        /// </summary>
        public const string CAMERA_RETURNED_ERROR_CODE = "The camera returned the error code {0}.";
        public const string DEFECTIVE_LABELS = "Defective labels";
        public const string DEFECTIVE_REPEATS = "Defective repeats";
        public const string EDIT = "Edit";
        public const string GOOD_LABELS = "Good labels";
        public const string GOOD_REPEATS = "Good repeats";
        public const string INCORRECT_CODE_ACCESS_DENIED = "Incorrect code. Access denied.";
        public const string JOB_LOAD_IN_PROGRESS = "The job is being loaded. Please wait.";
        public const string JOB_LOAD_TITLE = "Load job";
        public const string NOTHING_TO_INSPECT = "There is nothing to inspect.";
        public const string NO_JOB = "No job";
        public const string NO_VALID_LICENSE_FOUND = "No valid license found.";
        public const string REPEATS_ON_CYLINDER = "Repeats on cylinder";
        public const string REPEAT_LENGTH = "Repeat length";
        public const string SINGLE_IMAGE = "Single image";
        public const string SPEED_FT_MIN = "Speed [ft/min]";
        public const string SPEED_M_MIN = "Speed [m/min]";
        /// <summary>
        /// {0} is the maximum and {1} the minimum; swapped arguments swap them in the text.
        /// </summary>
        public const string STALL_DETECTION_ERROR = "Stall detection error: maximum position found {0}, minimum position found {1}.";
        public const string SYSTEM_RUNNING_NO_SYNC = "System running, no synchronisation";
        public const string SYSTEM_RUNNING_SYNC_OK = "System running, synchronisation OK";
        public const string SYSTEM_STOPPED = "System stopped";
        public const string THE_SYSTEM_TIME_IS_INVALID = "The system time is invalid.";
        public const string TOTAL_LABELS = "Total labels";
        public const string TOTAL_REPEATS = "Total repeats";
        public const string TRAVERSE_CALIBRATION_IN_PROGRESS = "The traversing camera is being calibrated. Please wait.";
        public const string TRAVERSE_CALIBRATION_TITLE = "Traversing camera calibration";
        /// <summary>
        /// {0} is the expected count and {1} the found one: string.Format(WRONG_NUMBER_OF_CAMERAS,
        /// 2, 0) gives "Wrong number of cameras: 2 expected, 0 found.".
        /// </summary>
        public const string WRONG_NUMBER_OF_CAMERAS = "Wrong number of cameras: {0} expected, {1} found.";
    }

    /// <summary>
    /// Error texts
    /// </summary>
    public static class ErrorMessages
    {
        public const string CAMERA_NOT_INITIALIZED = "The camera could not be initialized.";
    }
}
