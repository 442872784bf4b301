using System;

namespace TubeBase
{
    public static class nqConst
    {
        /// <summary> tick of the timer that blinks the defect image of the live view (on/off times are job settings) </summary>
        public static readonly TimeSpan StrobeWindowDefectImageBlinkingDispatcherTimerInterval = TimeSpan.FromMilliseconds(50);
    }

    public static class nqSystemConst
    {
        /// <summary> pixels of the secondary monitor that shows the live view and the traversing camera viewer </summary>
        public const int RealSecondaryMonitorWidth = 1920, RealSecondaryMonitorHeight = 1080;
    }
}
