using System;
using TubeLog;

namespace TubeHardware
{
    /// <summary>
    /// Instructions over the I2C bus of a camera: to the controller board behind the master stripe camera
    /// (IO outputs, stripe height, flash and encoder configuration) and to the IO expander of camera 4, the traversing camera
    /// (16 bit words: instruction flags, <see cref="nqHardwareConst.IOExpanderOfCamera4NumberOfDataBits"/> data bits, clock signal).
    /// </summary>
    public class I2C
    {
        #region Constants
        private const int ControllerBoardAddress = 0x40;
        private const int RegisterOutputs = 0x01;
        private const int RegisterOutputsSpecialStrobed = 0x02;
        private const int RegisterPhysicalStripeHeight = 0x03;
        private const int RegisterConfiguration = 0x04;
        private const byte ConfigurationInvertEncoderDirection = 0x80;
        private const int IOExpanderOfCamera4Address = 0x42;
        private const int RegisterIOExpanderOutputs = 0x02;
        private const int StatusInvalidParameter = 125;

        [Flags]
        private enum Outputs : byte
        {
            GlobalTriggerDisable = 0x01,
            InspectionActive = 0x02,
            Defect = 0x04,
            FinalStop = 0x08,
            SlowDown = 0x10
        }
        #endregion

        private readonly nqEye camera;
        private readonly object outputsLock = new object();
        private Outputs outputs;

        public I2C(nqEye aCamera)
        {
            camera = aCamera;
        }

        #region Controller board
        public int SetGlobalTriggerDisableIO() { return ChangeOutput(Outputs.GlobalTriggerDisable, true, true); }

        public int ResetGlobalTriggerDisableIO() { return ChangeOutput(Outputs.GlobalTriggerDisable, false, true); }

        public int SetInspectionActiveIO(bool aRefresh) { return ChangeOutput(Outputs.InspectionActive, true, aRefresh); }

        public int ResetInspectionActiveIO(bool aRefresh) { return ChangeOutput(Outputs.InspectionActive, false, aRefresh); }

        public int ResetDefectIO(bool aRefresh) { return ChangeOutput(Outputs.Defect, false, aRefresh); }

        public int ResetFinalStopIO(bool aRefresh) { return ChangeOutput(Outputs.FinalStop, false, aRefresh); }

        public int ResetSlowDownIO(bool aRefresh) { return ChangeOutput(Outputs.SlowDown, false, aRefresh); }

        /// <summary> outputs the signal queues of the production switch (defect, final stop, slow down) </summary>
        public int SetDefectIO(bool aRefresh) { return ChangeOutput(Outputs.Defect, true, aRefresh); }

        public int SetFinalStopIO(bool aRefresh) { return ChangeOutput(Outputs.FinalStop, true, aRefresh); }

        public int SetSlowDownIO(bool aRefresh) { return ChangeOutput(Outputs.SlowDown, true, aRefresh); }

        /// <summary>
        /// Sends the current state of all IO outputs to the controller board.
        /// </summary>
        public int RefreshIO(bool aEnablePolling)
        {
            return camera.WriteI2C(ControllerBoardAddress, RegisterOutputs, aEnablePolling, new byte[] { (byte)outputs });
        }

        /// <summary>
        /// Sends the special outputs (e.g. the UV light), which the controller board switches with the next flash strobe.
        /// </summary>
        public int RefreshIOSpecialStrobed(byte aOutputsSpecial)
        {
            return camera.WriteI2C(ControllerBoardAddress, RegisterOutputsSpecialStrobed, false, new byte[] { aOutputsSpecial });
        }

        /// <summary>
        /// Sends the encoder pulses per stripe, after which the controller board triggers the stripe cameras.
        /// </summary>
        public int SendPhysicalStripeHeight(int aEncoderStripeHeight_pulses)
        {
            return camera.WriteI2C(ControllerBoardAddress, RegisterPhysicalStripeHeight, false, new byte[] { (byte)(aEncoderStripeHeight_pulses >> 8), (byte)aEncoderStripeHeight_pulses });
        }

        /// <summary>
        /// One time initialization of the controller board: flash duration index and encoder direction, then the IO outputs.
        /// </summary>
        public int SendMasterInitialI2CInstructions(int aFlashDurationIndex, bool aInvertEncoderDirection)
        {
            byte configuration = (byte)((aFlashDurationIndex & ~ConfigurationInvertEncoderDirection) | (aInvertEncoderDirection ? ConfigurationInvertEncoderDirection : 0));
            int result = camera.WriteI2C(ControllerBoardAddress, RegisterConfiguration, false, new byte[] { configuration });
            return result != 0 ? result : RefreshIO(false);
        }

        private int ChangeOutput(Outputs aOutput, bool aActive, bool aRefresh)
        {
            lock (outputsLock)
            {
                outputs = aActive ? outputs | aOutput : outputs & ~aOutput;
            }
            return aRefresh ? RefreshIO(false) : 0;
        }
        #endregion

        #region IO expander of camera 4
        /// <summary>
        /// Sends an instruction (<see cref="nqHardwareConst.InstructionFlag_TraversingCameraDistanceBetweenImages"/>, ...TriggerOffset, ...SpecialModes)
        /// with its value to the IO expander of camera 4; the expander takes the word over on the falling edge of the clock signal.
        /// </summary>
        /// <returns>125 (invalid parameter) if the value does not fit into the data bits.</returns>
        public int SendIOExpanderOfCamera4InstructionWithClockSignal(int aInstruction, ushort aValue)
        {
            if ((aValue & nqHardwareConst.InstructionValidationPattern) != 0)
            {
                nqLog.LogError("I2C: value {0} of instruction {1:X} exceeds the {2} data bits of the IO expander.", aValue, aInstruction, nqHardwareConst.IOExpanderOfCamera4NumberOfDataBits);
                return StatusInvalidParameter;
            }
            ushort word = (ushort)(aInstruction | aValue);
            int result = WriteIOExpanderOfCamera4((ushort)(word | nqHardwareConst.InstructionFlagClockSignal));
            return result != 0 ? result : WriteIOExpanderOfCamera4(word);
        }

        private int WriteIOExpanderOfCamera4(ushort aWord)
        {
            return camera.WriteI2C(IOExpanderOfCamera4Address, RegisterIOExpanderOutputs, false, new byte[] { (byte)aWord, (byte)(aWord >> 8) });
        }
        #endregion
    }
}
