namespace TubeWpfControls
{
	/// <summary>
	/// Enum for closing a window.
	/// </summary>
	public enum CloseAction
	{
		/// <summary>
		/// Closes the window.
		/// </summary>
		ReallyClose,
		/// <summary>
		/// Iconizes the window.
		/// </summary>
		DrawIconized,
		/// <summary>
		/// Hides the window.
		/// </summary>
		OnlyHide
	}
}
