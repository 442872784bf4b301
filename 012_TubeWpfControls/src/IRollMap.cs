using System.Windows;

namespace TubeWpfControls
{
	/// <summary>
	/// <see cref="IWpfRollMapControlState"/>
	/// is used to read the public state of a roll map control.
	/// </summary>
	public interface IWpfRollMapControlState
	{
		/// <summary>
		/// The width of the shown data. Relevant in FFT and CSCAN applications.
		/// </summary>
		double DefectSize { get; }

		/// <summary>
		/// Height of The area from which data is shown.
		/// The data outside this area is gone forever.
		/// </summary>
		double VirtualWidth { get; }

		/// <summary>
		/// Maximum value in the horizontal scroll bar.
		/// </summary>
		double hsMaximum { get; }

		/// <summary>
		/// Value taking the horisontal scale into account.
		/// </summary>
		double XScaleFactor { get; }

		/// <summary>
		/// Maximum mapped value.
		/// </summary>
		double Maximum { get; }

		/// <summary>
		/// Minimum mapped value.
		/// </summary>
		double Minimum {get;}
	}
}
