using System;

namespace TubeWpfControls
{
	/// <summary>
	/// The symbol of a selection.
	/// </summary>
	public enum SelectionSymbol
	{
		/// <summary>
		/// First member, so it is the value a default SelectionSymbol holds.
		/// </summary>
		none,
		plus,
		minus
	}

	/// <summary>
	/// The definition of the event to be invoked when a defect has been right-clicked.
	/// </summary>
	public delegate void SelectionEventHandler(SelectionEventArgs e);
}
