/*
 * Declares feature command 96, which SetE2VSensorStartOverflowCompensation sends through
 * DeviceFeature.
 */
namespace TubeHardware
{
    public partial class nqEye
    {
        private static class uEye472
        {
            public const int IS_DEVICE_FEATURE_CMD_96 = 96;
        }
    }
}
