using System;
using System.Collections.Concurrent;
using System.Threading;
using TubeBase;
using TubeLog;
using TubeRecorder.DefectFile;

namespace TubeScan
{
    /// <summary>
    /// Dynamic roll map processing: a defect selected in the roll map (its defect storage entry) is read back by the class' own thread from
    /// the defect storage file into GD.Memory's roll map buffers (defect image, defect mask, reference), then the data processing shows it
    /// (task SpecialProcessFromRollMapFreeze with the entry's registration).
    /// </summary>
    public class nqDynamicRollMapProcessingClass : IDisposable
    {
        private readonly nqDefectFile defectFile;
        private readonly bool ownsDefectFile;
        private readonly BlockingCollection<int> selections = new BlockingCollection<int>();
        private readonly Thread thread;
        private nqDefectFile reader;

        /// <summary> aDefectFile: the storage being written (null: nothing to read); aOwnsDefectFile: disposed with this class </summary>
        public nqDynamicRollMapProcessingClass(nqDefectFile aDefectFile, bool aOwnsDefectFile)
        {
            defectFile = aDefectFile;
            ownsDefectFile = aOwnsDefectFile;
            thread = new Thread(Process) { Name = "Dynamic roll map processing", IsBackground = true };
            thread.Start();
        }

        public void SelectDefectStorage(int aIndex)
        {
            selections.Add(aIndex);
        }

        private void Process()
        {
            foreach (int index in selections.GetConsumingEnumerable())
            {
                try
                {
                    if (defectFile == null || index < 0) continue;
                    reader = reader ?? defectFile.CreateSharedReadOnlyInstance();
                    if (!reader.GotoAndReadEntry((ulong)index)) continue;
                    nqDefectFile.EntryData entry = reader.CurrentEntry;
                    entry.AsDefectImageToBuffer(GD.Memory.mRollMapDefectImageBuffer);
                    entry.AsDefectMaskToBgraBuffer(GD.Memory.mRollMapDefectMaskBuffer);
                    entry.AsReferenceImageToBuffer(GD.Memory.mRollMapDefectReferenceBuffer);
                    nqTask.ConcurrentTasks.Add(new nqTask(nqTaskType.SpecialProcessFromRollMapFreeze)
                    {
                        DataLine = (long)entry.CurrentProcessedLine, RegX = entry.RegX, RegY = entry.RegY, RegQuality = entry.RegQuality
                    });
                }
                catch (Exception e)
                {
                    nqLog.LogException(e);
                }
            }
        }

        public void Dispose()
        {
            selections.CompleteAdding();
            thread.Join();
            selections.Dispose();
            reader?.Dispose();
            if (ownsDefectFile) defectFile?.Dispose();
        }
    }
}
