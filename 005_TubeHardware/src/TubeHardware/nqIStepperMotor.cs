using System;
namespace TubeHardware
{
	/// <summary>
	/// The tryCounter given to a calibration or move is handed back unchanged as currentTryCounter
	/// of the ActualisationToken, so each callback can be matched to the attempt that started it.
	/// CalibrateAsync runs in the background, and WaitForCalibrate blocks until it ends and returns
	/// its status.
	/// </summary>
	public interface nqIStepperMotor
	{
		/// <summary>
		/// Kalibriert den Motor synchron!.
		/// </summary>
		/// <param name="showMessage">Wenn true, wird eine Message angezeigt, dass die Maschine noch nicht zitiert ist.</param>
		/// <param name="currentTryCounter">Ein Zähler, um das Timing der Befehle besser einordnen zu können.</param>
		StallDetectionResult CalibrateSync(bool showMessage, int currentTryCounter, ActualisationToken aActualisationToken);
		/// <summary>
		/// Kalibriert den Motor asynchron!.
		/// </summary>
		/// <param name="showMessage">Wenn true, wird eine Message angezeigt, dass die Maschine noch nicht zitiert ist.</param>
		/// <param name="currentTryCounter">Ein Zähler, um das Timing der Befehle besser einordnen zu können.</param>
		StallDetectionResult CalibrateAsync(bool showMessage, int currentTryCounter, ActualisationToken aActualisationToken);

		/// <summary>
		/// Wartet bis das Kalibrieren im Hintergrund zu Ende ist.
		/// </summary>
		/// <param name="tryCounter">Versuchszähler (wird an available Parameter übergeben)</param>
		/// <param name="actualisationToken">Ein Object an den Motorkalibrierprozeß, mit dem es die aktuelle Position (in mm) abfragen kann.</param>
		/// <returns>aktueller Status des Kalibriervorgangs</returns>
		StallDetectionResult WaitForCalibrate(int tryCounter, ActualisationToken actualisationToken);

		/// <summary>
		/// Steht im Mittelpunkt der Kommunikation aus diesem Programm zum Einstellen der (Trigger)Modi an der Hardware und Ausführung der Instruction Befehle.
		/// </summary>
		nqEye CameraProvidingI2C { get; set; }

		/// <summary>
		/// FullDistanceInSteps below is a short, so the modelled travel range cannot exceed 32767
		/// steps. The finishedDrive flag reported to ActualisationToken is estimated from the time
		/// a full travel takes, so it can stay false for targets outside this range.
		/// </summary>
		double FullDistanceInMM { get; }
		/// <summary>
		/// Definiert den Vollen Verfahrbereich in Steps.
		/// </summary>
		short FullDistanceInSteps { get; set; }

		/// <summary>
		/// Counterpart of Uninitialize.
		/// </summary>
		void Initialize();

		/// <summary>
		/// Definiert die Schrittweise des Motors in mm.
		/// </summary>
		double ResolutionInMM { get; set; }

		/// <summary>
		/// Die Drehrichtung des Motors.
		/// </summary>
		bool ReversedDirection { get; set; }

		/// <summary>
		/// Setzt die Thresholds für die Bewegung in positive oder negative Richtung.
		/// </summary>
		/// <param name="reversedDirection">true: zeigt die Bewegung in negative Richtung an</param>
		/// <param name="thresholdsByte">Der Thresholdbyte</param>
		void SetStallDetectionThresholds(bool reversedDirection, byte thresholdsByte);

		/// <summary>
		/// Aktualisiert die Bewegung synchron.
		/// Bewirkt die Änderung einer Member-Variable (in der Klasse, die dieses Interface implementiert), die dann von einem Array verwendet wird.
		/// Dadurch ist das Setzen der Stepsize, die in aktuellen Systemen über die Software-Beleuchtungsparameter 16x10um oder 4x20um steuerbar ist auch während des Betriebs möglich.
		/// </summary>
		/// <param name="currentTryCounter">Wird über die Softwarevariable tryCounter an das Argument übergeben (nur für den ActualisationToken relevant).</param>
		/// <param name="targetPositionInMM">Die Position in mm.</param>
		/// <param name="actualisationToken">Betreibt die Softwarevariable update_MachineMotorPosition</param>
		void SetTargetPositionInMM(int currentTryCounter, double targetPositionInMM, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken), ActualisationToken actualisationToken = null);

		/// <summary>
		/// Der Motor wird angehalten.
		/// </summary>
		/// <param name="hardStop">
		/// Bei Motoren der Version 1.7 keine besondere Bedeutung. Bei 2.5 fährt er durch, ohne hardStop gebremst.
		/// </param>
		void Stop(bool hardStop = false);

		void Uninitialize();
	}
}
