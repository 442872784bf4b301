namespace TubeHardware
{
	/// <summary>
	/// Bestimmt, was nach einer Konfigurationsänderung der Triggeroffset für die Traversierenden Kamera gesetzt werden soll.
	/// </summary>
	public enum ResetTriggerOffsetControl : int
	{
		tocDontChange = 0,
		tocResetToZero = 1,
		tocSetToMaxValue = 2
	}

	/// <summary>
	/// encoderPulses is an int here, while nqIHardwareInfo exposes pulse counts as ushort (0 to
	/// 65535).
	/// </summary>
	public delegate void NotifyUpdateDistanceBetweenImagesHandler(bool fullResolution, int encoderPulses, ResetTriggerOffsetControl resetTriggerOffsetControl);
	public delegate void NotifyUpdateSpecialModesHandler(bool fullResolution, ushort currentDistanceBetweenImages_EncoderPulses);
	public delegate void NotifyUpdateTriggerOffsetHandler(bool fullResolution, int encoderPulses);
}
