namespace TubeHardware
{
	/// <summary>
	/// Erlaubt es, die Position des Schrittmotors abzufragen, obwohl die Befehlsübergabe multi-threaded ist.
	/// Damit wird eine einigermaßen dynamische Abfrage der Ist-Lage der Motoren ermöglicht.
	/// </summary>
	/// <param name="positionInMm">Gibt die aktuelle Position des Motors in mm an.</param>
	/// <param name="finishedDrive">Gibt an, ob der Motor am Ziel eingetroffen ist (true) oder noch fährt (false). Kann auch false sein, wenn der Motor außerhalb des modellierten Bereichs fahren sollte. Geschätzt basierend auf der Zeit für eine vollständige Verfahrung.</param>
	/// <param name="currentTryCounter">Der Parameter "tryCounter", der beim Start der Fahrt als Parameter vorgegeben wurde.</param>
	public delegate void ActualisationToken(double positionInMm, bool finishedDrive, int currentTryCounter);
}
