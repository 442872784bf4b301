/*
 * Defines where scale ticks go: top, bottom, both sides, or none.
 */
using System.Windows;

namespace TubeWpfControls.RollMap
{
	public enum nqWPFTicksPlacement
	{
		Top,
		Bottom,
		Both,
		None
	}
}
