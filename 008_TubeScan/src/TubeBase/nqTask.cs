using System.Collections.Concurrent;

namespace TubeBase
{
    public enum nqTaskType
    {
        Default,
        End,
        FilterAttach,
        LiveShow,
        New,
        DefectQueueShow,
        SpecialProcessDefectQueueBuffer,
        SpecialProcessFromRollMapFreeze,
        SpecialProcessFromRollMapContinue,
        TESTNEW,
        ResetDigitalDataProcessors,
        DeactivateInspection,
        CORRECT_CAPTURE_AREA_EXPANSION_START,
        BRIGHTNESS_MODE,
        REFERENCE,
    }

    /// <summary> A task for the data processing thread; producers add it to the shared queue ConcurrentTasks </summary>
    public class nqTask
    {
        public static readonly BlockingCollection<nqTask> ConcurrentTasks = new BlockingCollection<nqTask>();
        public static readonly nqTask Default = new nqTask(nqTaskType.Default);

        public nqTaskType TaskType;

        // new stripes (camera thread)
        public int[] AcquiredLines;
        public long[] AccumulatedLines;
        public int MaxCorrectionLines;
        public int[] MasterCorrectionLines;
        public bool EmergencyError;

        // special processing of a stored position (defect queue, roll map)
        public long DataLine;
        public int RegX;
        public int RegY;
        public double RegQuality;

        public nqTask(nqTaskType aTaskType)
        {
            TaskType = aTaskType;
        }

        public override string ToString()
        {
            return TaskType.ToString();
        }
    }

    public delegate void SenderHandler();
}
