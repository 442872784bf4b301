using TubeLog;
using TubeUtilities;
using System;

namespace TubeHardware
{
	/// <summary>
	/// Public const values are copied into calling assemblies at compile time, so a change here
	/// reaches them only after they are rebuilt.
	/// </summary>
	public static class nqHardwareConst
	{
		/// <summary>
		/// Die Anzahl Versuche die Motoren zu kalibrieren.
		/// </summary>
		public const int TryCalibrationCounter = 3;

		public const int HardwareTrigger = 4097;
		/// <summary>
		/// Model for camera stripe cameras Diagnostic Mode (simulation mode) 
		/// </summary>
		public const string StripeCameraModelForSimulationMode = @"UI124xLE-C";

		/// <summary>
		/// Width of single camera stripe Diagnostic Mode (Simulation Mode)
		/// </summary>
		public const int StripeWidthPerCameraForSimulationMode = 1280;

		/// <summary>
		///  Werden im Simulationsmodus als Sensorgröße für die Streifenkameras verwendet
		///  1280x1024
		/// </summary>
		public const int CameraSensorHeightOfStripeCamerasForSimulationMode = 1024;

		/// <summary>
		/// Model for overview camera Diagnostic Mode (Simulation Mode)
		/// </summary>
		public const string TraversingCameraModelForSimulationMode = @"UI124xLE-C";
		/// <summary>
		/// Width of image of overview camera Diagnostic Mode (Simulation Mode)
		/// 1280x1024
		/// </summary>
		public const int TraversingCameraImageWidthForSimulationMode = 1280;
		/// <summary>
		/// Height of image of overview camera Diagnostic Mode (Simulation Mode)
		/// </summary>
		public const int TraversingCameraImageHeightForSimulationMode = 1024;

		public const uint TriggerTimeout = 429496729;
		/// <summary>
		/// Das Warte-Timeout für den StreifenSchleifen Thread beenden.
		/// </summary>
		public const int DefaultThreadJoinTimeout = 5000;

		/// <summary>
		/// The speed for a NQ1832-02 at 57.5683865452787 [pulses per meter] meaning 2100 RPM. m/sec
		/// </summary>
		public const double MinSpeedMissedTriggerDetect_m_per_sec = 0.8333333333333334;// m/sec

		public const int MasterCameraID = 1;
		/// <summary>
		/// Derived from MasterCameraID so the two stay in step; with ID 1 this is 0.
		/// </summary>
		public const int MasterCameraIDMinus1 = MasterCameraID - 1;

		/// <summary>
		/// Dieser Parameter erlaubt TriggersSinceLastMachineStopCounter bis zu diesem Wert hochzLhlen. Dies dient der Stabilitat, falls Rechenfehler passieren.
		/// </summary>
		public const long TriggersSinceLastMachineStopCounterResetPreventValue = 5;

		public const int SkipIdsTimingMeasureForMissedTriggerAfterStart = 3;

		/// <summary>
		/// Equals MinMissedTriggerAsEmergencyError and has to stay within the range of 1 to 4 set
		/// below.
		/// </summary>
		public const int MissedTriggerAsEmergencyError = 1;

		#region ---- IO Expander cameras
		/// <summary>
		/// Thirteen data bits hold at most 0x1FFF, that is 8191, the same value as
		/// MaxHardwareEncoderImpulsesFullResolutionMode.
		/// </summary>
		public const int IOExpanderOfCamera4NumberOfDataBits = 13;
		#endregion

		#region - nqIMachineMovementInfo
		/// <summary>
		/// Der Maximale Wert der vom Motor-Hardware-Encoder bis 4095 hochzählen kann, wenn die Dual Slit Beleuchtung betrieben wird und bis 8191, für die Single Slit Beleuchtung.
		/// Muss später keinen Abbruch führen, sondern wird nur bis zu diesem Wert intern von der Software verwendet, wenn die Hardware vollausgelastet ist.
		/// </summary>
		public const int MaxHardwareEncoderImpulsesFullResolutionMode = 8191;
		#endregion

		#region Instructions
		/// <summary>
		/// Covers the top three bits of a ushort. The clock flag and the instruction flags below
		/// all lie inside this mask, which leaves the low 13 bits (up to 8191) for data.
		/// </summary>
		internal const ushort InstructionValidationPattern = 0xE000;
		internal const ushort InstructionFlagClockSignal = 0x8000;
		/// <summary>
		/// Zero sets no bit, so this instruction is told apart only by bits 13 and 14 both being
		/// clear.
		/// </summary>
		public const ushort InstructionFlag_TraversingCameraDistanceBetweenImages = 0;
		public const ushort InstructionFlag_TraversingCameraTriggerOffset = 0x2000;
		public const ushort InstructionFlag_SpecialModes = 0x4000;
		#endregion

		#region ----------- Missed trigger error count Allocation

		/// <summary>
		/// Die Anzahl der False-Negative Trigger, die maximal zulässig sind.
		/// </summary>
		public const int MinMissedTriggerAsEmergencyError = 1;
		/// <summary>
		/// Die Anzahl der False-Negative Trigger, bei der eine Warnung erzeugt wird.
		/// </summary>
		public const int MaxMissedTriggerAsEmergencyError = 4;
		#endregion
	}

	/// <summary>
	/// Die Mindestanforderung eines Hardware- / Kamera-Objekt für VerofligtPositionInPixel ist jenen Daten hier zu bieten.
	/// </summary>
	public interface nqIHardwareInfo
	{
		ushort CurrentSpecialModes { get; }
		double CurrentDistanceBetweenImages_mm { get; }
		double CurrentCurrentTriggerOffset_mm { get; }
		ushort CurrentDistanceBetweenImages_EncoderPulses { get; }
		ushort CurrentTriggerOffset_EncoderPulses { get; }
		/// <summary>
		/// Specifies, whether full or half resolution mode is produced by hardware
		/// </summary>
		bool IsHardwareFullResolutionMode { get; }
	}
}
