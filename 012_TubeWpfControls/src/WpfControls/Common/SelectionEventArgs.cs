using System;

namespace TubeWpfControls
{
	/// <summary>
	/// The symbol of a selection.
	/// </summary>
	public enum SelectionSymbol
	{
		none,
		plus,
		minus
	}

	/// <summary>
	/// A class to store selection event arguments.
	/// </summary>
	public sealed class SelectionEventArgs : EventArgs
	{
		/// <summary>
		/// Popuplates to following values to this class before invoking the event.
		/// </summary>
		public SelectionSymbol Symbol;
	}

	/// <summary>
	/// The definition of the event to be invoked when a defect has been right-clicked.
	/// </summary>
	public delegate void SelectionEventHandler(SelectionEventArgs e);
}
