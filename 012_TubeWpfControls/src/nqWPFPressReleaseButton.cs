/*
 * A Button with one extra dependency property, PressReleaseState, that this class never sets
 * itself; styles, bindings or callers drive it, and it defaults to Released.
 */
using System.Windows;
using System.Windows.Controls;

namespace TubeWpfControls
{
	public class nqWPFPressReleaseButton : Button
	{
		public nqWPFPressReleaseButton()
		{ }

		public enum State
		{
			Released,
			Pressed
		};

		#region PressReleaseStateProperty
		public State PressReleaseState
		{
			get { return (State)GetValue(PressReleaseStateProperty); }
			set { SetValue(PressReleaseStateProperty, value); } 
		}
		public static readonly DependencyProperty PressReleaseStateProperty =
			DependencyProperty.Register("PressReleaseState", typeof(State), typeof(nqWPFPressReleaseButton));
		#endregion
	}
}
