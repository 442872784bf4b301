using AuxiliaryFunctions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TubePDFHistory
{
    /// <summary>
    /// Enables the storage of information on detected roll defects for each label. 
    /// Used in documentation function, neat pdf production and various GUI views.
    /// </summary>
    /// <remarks>The valid usage of this class requires five steps:
    /// 1. Create an instance of this class using a constructor
    /// 2. Call the Clear function to initialize it properly
    /// 3. Add each label's status via the method Set()
    /// 4. Call IncrementRepeatAndLabelCounters() after each repeat
    /// 5. Use it via its methods or properties
    /// </remarks>
    public class PdfRollDefectHistory
    {
        /// <summary>
        /// The various roll defect status enumerators
        /// </summary>
        public enum RollDefectTypes
        {
            /// <summary>
            /// Marker for inspection disabled section parts
            /// </summary>
            InspectionDisabled = 0,
            /// <summary>
            /// Marker for lane disabled section parts
            /// </summary>
            LaneDisabled = 1,
            /// <summary>
            /// Request for label line that exceeds MAX_NUMBER_OF_LABELLINES_PER_ROLL
            /// </summary>
            InvalidLabelLineRequested = 2,
            NoDefect = 3,
            Defect = 4
        }

        /// <summary>
        /// Cleared cells hold 0, which reads as InspectionDisabled rather than NoDefect until Set
        /// writes them.
        /// </summary>
        RollDefectTypes[,] rollDefectMatrix = null;
        int[] labelCounterOfLane = null;
        int[] defectiveLabelCounterOfLane = null;

        public struct RollDefectInterval
        {
            public int Start;
            public int Stop;
            /// <summary>
            /// Stop is inclusive, so Start 2 and Stop 4 give Length 3.
            /// </summary>
            public int Length { get { return Stop + 1 - Start; } }
        }
        /// <summary>
        /// Acquire the total repeat counter
        /// </summary>
        public int RepeatCounterTotal { get; private set; }
        /// <summary>
        /// Acquire the defective repeat counter
        /// </summary>
        public int DefectiveRepeatCounterTotal { get; private set; }
        /// <summary>
        /// Acquire the Good repeat counter computed as RepeatCounterTotal - DefectiveRepeatCounterTotal
        /// </summary>
        public int GoodRepeatCounterTotal { get { return RepeatCounterTotal - DefectiveRepeatCounterTotal; } }
        /// <summary>
        /// Acquire the total number of label lines, that is the number of repeats multiplied by the number of camera images per repeat
        /// No difference for general, single and duo lane inspections
        /// </summary>
        public int LabelLineCounter { get; private set; }
        /// <summary>
        /// Acquire the total number of labels (= label lines multiplied by the number of active lanes)
        /// </summary>
        public int LabelCounterTotal { get; private set; }
        /// <summary>
        /// Acquire the number of defective labels
        /// </summary>
        public int DefectiveLabelCounterTotal { get; private set; }
        /// <summary>
        /// Acquire the number of good labels computed as LabelCounterTotal - DefectiveLabelCounterTotal
        /// </summary>
        public int GoodLabelCounterTotal { get { return LabelCounterTotal - DefectiveLabelCounterTotal; } }
        /// <summary>
        /// The number of lanes the history can hold
        /// </summary>
        internal int MaxNumberOfLanes { get { return labelCounterOfLane.Length; } }

        /// <summary>
        /// Holds the RepeatCounterTotal of the last repeat that received a Defect, so several
        /// defective labels in one repeat count that repeat once; -1 lets repeat 0 count.
        /// </summary>
        int lastDefectiveRepeat = -1;

        public PdfRollDefectHistory(int maxNumberOfLabelLinesPerRoll, int maxNumberOfLanes)
        {
            // Dimensions are [label lines, lanes], so the row capacity and the lane count are both
            // fixed for the lifetime of the instance.
            rollDefectMatrix = (RollDefectTypes[,])Memory.CreateArrayAndForceMemoryAllocation(typeof(RollDefectTypes), new int[] {maxNumberOfLabelLinesPerRoll, maxNumberOfLanes});
            labelCounterOfLane= new int[maxNumberOfLanes];
            defectiveLabelCounterOfLane= new int[maxNumberOfLanes];
        }

        /// <summary>
        /// Retrieve the defect information for a specific index regarding a lane.
        /// </summary>
        /// <param name="labelLine">The label line to retrieve. Must be smaller than MAX_NUMBER_OF_LABELLINES_PER_ROLL, otherwise it returns RollDefectTypes.InvalidLabelLineRequested </param>
        /// <param name="laneID">The lane ID</param>
        /// <returns></returns>
        public RollDefectTypes Get(int labelLine, int laneID)
        {
            // Only the upper bound of labelLine is checked; a negative labelLine or an
            // out-of-range laneID throws IndexOutOfRangeException.
            if (labelLine < rollDefectMatrix.GetLength(0))
                return rollDefectMatrix[labelLine, laneID];
            else
                return RollDefectTypes.InvalidLabelLineRequested;
        }

        /// <summary>
        /// Call when a new label has been inspected; keeps track of statuses of this label for all lanes, if the user wants
        /// </summary>
        /// <param name="imageNumberWithinCurrentRepeat">From 0 up to inspection function's numberOfImagesPerRepeat - 1</param>
        /// <param name="laneID">The lane ID, used to keep track of statuses per lane</param>
        /// <param name="rollDefectType">The specific type of defect whose status summary must be updated</param>
        public void Set(int imageNumberWithinCurrentRepeat, int laneID, RollDefectTypes rollDefectType)
        {
            // Must be called before IncrementRepeatAndLabelCounters for the same repeat. Example:
            // after 3 repeats of 2 images, LabelLineCounter is 6, so image 1 goes to row 7.
            int relativeLabelPos = LabelLineCounter + imageNumberWithinCurrentRepeat; // relative to this repeat's first label line
            // This happens to very long labels and must be safely verified to avoid exceptions. We lose some information but it is safe anyway.
            if (relativeLabelPos < rollDefectMatrix.GetLength(0))                    
            {
                // Rows beyond capacity are dropped, and their defect counters are not incremented
                // either.
                rollDefectMatrix[relativeLabelPos, laneID] = rollDefectType;
                if (rollDefectType == RollDefectTypes.Defect)
                {
                    DefectiveLabelCounterTotal++;
                    defectiveLabelCounterOfLane[laneID]++;
                    if (RepeatCounterTotal != lastDefectiveRepeat)
                    {
                        DefectiveRepeatCounterTotal++;
                        lastDefectiveRepeat = RepeatCounterTotal;
                    }
                }
            }
        }

        /// <summary>
        /// Call after announcing the status of all labels of the repeat of interest
        /// </summary>
        /// <param name="numberOfImagesPerRepeat">The number of images per repeat. Use 1 for general and duo lane inspection modes.</param>
        /// <param name="activeLanes">Specifies the active lanes of the current repeat</param>
        /// <param name="incrementBadCounters">Whether the repeat's status is defective or not.</param>
        public void IncrementRepeatAndLabelCounters(int numberOfImagesPerRepeat, int[] activeLanes, bool incrementBadCounters)
        {
            RepeatCounterTotal++;
            // Advances the row base that Set adds the image number to.
            LabelLineCounter += numberOfImagesPerRepeat;
            if (incrementBadCounters)
                DefectiveRepeatCounterTotal++;
            // Every entry is counted, so a lane listed twice gets its labels added twice.
            foreach (int lane in activeLanes)
            {
                labelCounterOfLane[lane] += numberOfImagesPerRepeat;
                LabelCounterTotal += numberOfImagesPerRepeat;
                if (incrementBadCounters)
                    DefectiveLabelCounterTotal += numberOfImagesPerRepeat;
            }
        }

        /// <summary>
        /// Modifies all summaries and lane-related variables to 0 or false, enabling other functions to process a new set of labels
        /// </summary>
        public void Clear()
        {
            RepeatCounterTotal = 0;
            DefectiveRepeatCounterTotal = 0;
            LabelLineCounter = 0;
            LabelCounterTotal = 0;
            DefectiveLabelCounterTotal = 0;
            lastDefectiveRepeat = -1;

            // Zeroing sets every cell to InspectionDisabled (value 0).
            Array.Clear(rollDefectMatrix, 0, rollDefectMatrix.Length);
            Array.Clear(labelCounterOfLane, 0, labelCounterOfLane.Length);
            Array.Clear(defectiveLabelCounterOfLane, 0, defectiveLabelCounterOfLane.Length);
        }

        /// <summary>
        /// Create a copy of all information regarding roll defect history
        /// </summary>
        /// <param name="from">The object to make a copy from</param>
        public void CopyFrom(PdfRollDefectHistory from)
        {
            RepeatCounterTotal = from.RepeatCounterTotal;
            DefectiveRepeatCounterTotal = from.DefectiveRepeatCounterTotal;
            LabelLineCounter = from.LabelLineCounter;
            LabelCounterTotal = from.LabelCounterTotal;
            DefectiveLabelCounterTotal = from.DefectiveLabelCounterTotal;
            lastDefectiveRepeat = from.lastDefectiveRepeat;

            // Array.Copy works on the flattened row-major data, so rows line up only when both
            // instances share the lane count; a smaller source throws ArgumentException.
            Array.Copy(from.rollDefectMatrix, this.rollDefectMatrix, this.rollDefectMatrix.Length);
            Array.Copy(from.labelCounterOfLane, this.labelCounterOfLane, this.labelCounterOfLane.Length);
            Array.Copy(from.defectiveLabelCounterOfLane, this.defectiveLabelCounterOfLane, this.defectiveLabelCounterOfLane.Length);
        }

        /// <summary>
        /// Label counter of a specific lane
        /// </summary>
        /// <param name="laneID"></param>
        /// <returns></returns>
        public int GetLabelCounterOfLane(int laneID)
        {
            return labelCounterOfLane[laneID];
        }

        /// <summary>
        /// Defective label counter of a specific lane
        /// </summary>
        /// <param name="laneID"></param>
        /// <returns></returns>
        public int GetDefectiveLabelCounterOfLane(int laneID)
        {
            return defectiveLabelCounterOfLane[laneID];
        }

        /// <summary>
        /// Retrieves all consecutive label line intervals of the given lane that have the given status
        /// </summary>
        /// <param name="rollDefectType"></param>
        /// <param name="laneID"></param>
        /// <returns></returns>
        public RollDefectInterval[] GetRollDefectIntervals(RollDefectTypes rollDefectType, int laneID)
        {
            List<RollDefectInterval> intervals = new List<RollDefectInterval>();

            int relPos = 0;
            // Scans only rows already announced via IncrementRepeatAndLabelCounters, and never
            // past the matrix capacity.
            while (relPos < LabelLineCounter && relPos < rollDefectMatrix.GetLength(0))
            {
                if (rollDefectMatrix[relPos, laneID] == rollDefectType)
                {
                    RollDefectInterval interval = new RollDefectInterval();
                    interval.Start = relPos;
                    // Extends the run while the status stays the same; Stop is set to the last
                    // matching row.
                    do
                    {
                        relPos++;
                    } while (relPos < LabelLineCounter && relPos < rollDefectMatrix.GetLength(0) && rollDefectMatrix[relPos, laneID] == rollDefectType);
                    interval.Stop = relPos - 1;

                    intervals.Add(interval);
                }
                else
                {
                    relPos++;
                }
            }
            // Returns an empty array when the lane has no row with that status.
            return intervals.ToArray();
        }
    }
}
