using System;
using System.Collections.Generic;

namespace TubeBase
{
    /// <summary> Production state of the traversing camera (GD.TCProduction) </summary>
    public class tsTCProductionData
    {
        public enum VisibleRegistrationImage
        {
            Live,
            Reference,
        }

        public VisibleRegistrationImage ActiveVisibleRegistrationImage { get; set; }
        public bool SoftwareTriggerEnabled { get; set; }
        public bool SoundJokeModeOn { get; set; }
        /// <summary> the sync LEDs are read when a traversing camera is there or simulated </summary>
        public bool ReadSyncLedsState { get { return GD.SystemSettings.TraversingCameraExpected || GD.StartParams.TcGuiSimulation; } }
        public int CameraSyncLedsState { get; set; }
        public Queue<AbsLine_TopLine> TriggerAbsolutePositions_lines { get; } = new Queue<AbsLine_TopLine>();
        public long CurrentTriggerAbsolutePosition_lines { get; set; }
        public int TriggerPosition_lines { get; set; }

        #region Image stabilisation
        private bool imageStabilizationEnabled = true;
        public bool ImageStabilizationEnabled
        {
            get { return imageStabilizationEnabled; }
            set { imageStabilizationEnabled = value; GD.SystemProvider.TraversingCamera.RaiseImageStabilizationEnabledChangedEvent(); }
        }
        public double ImageStabilizationRegistrationQuality { get; set; }
        public int ImageStabilizationRegistrationY { get; set; }
        public bool TakeReferenceImage { get; set; } = true;
        // partial line averages of the live and the reference image (native Int32 arrays, passed by ref to the traversing camera code)
        public IntPtr LiveImagePartialLineAverage;
        public int LiveImagePartialLineAverage_Length;
        public IntPtr ReferenceImagePartialLineAverage;
        public int ReferenceImagePartialLineAverage_Length;

        public int NumberOfImages { get; private set; }
        public void IncrementNumberOfImages() { NumberOfImages++; }
        public void ResetImageStatistic() { NumberOfImages = 0; }

        private int numberOfReferenceImagesTakenSinceLastProgramReset;
        public int NumberOfReferenceImagesTakenSinceLastProgramReset
        {
            get { return numberOfReferenceImagesTakenSinceLastProgramReset; }
            set { numberOfReferenceImagesTakenSinceLastProgramReset = value; GD.SystemProvider.TraversingCamera.RaiseNumberOfReferenceImagesTakenSinceLastProgramResetChangedEvent(); }
        }
        #endregion

        #region Reference image sequence
        public bool TakeNewReferenceImageSequence { get; set; }
        public bool IsContinuousTakeNewReferenceImageSequence { get; set; }
        public int CurrentReferenceImageSequenceLength { get; private set; }
        /// <summary> repeat counter at the start of the current sequence </summary>
        public int SequenceStartRepeatCounter { get; private set; }

        public void IncrementReferenceImageSequenceLength() { CurrentReferenceImageSequenceLength++; }
        public void ResetReferenceImageSequenceLength()
        {
            CurrentReferenceImageSequenceLength = 0;
            SequenceStartRepeatCounter = GD.Production.RepeatCounterTotal;
        }
        /// <summary> the repeat counter restarts at zero: the sequence start becomes relative to it </summary>
        public void RevertRepeatCounterRelativeOfSequenceStart(int aRepeatCounterTotal) { SequenceStartRepeatCounter -= aRepeatCounterTotal; }
        #endregion
    }
}
