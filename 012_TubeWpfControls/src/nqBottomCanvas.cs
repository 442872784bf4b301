using System.Windows;
using System.Windows.Controls;

namespace TubeWpfControls {
	/// <summary>
	/// Canvas de base pour mettre le bandeau des boutons plage.
	/// </summary>
	public class nqBottomCanvas : Canvas {
		/// <summary>
		/// Read-only from outside, because only this class holds the key. It is NaN until the first
		/// render size change.
		/// </summary>
		internal static readonly DependencyPropertyKey SmallWidthPropertyKey = DependencyProperty.RegisterReadOnly(
		"SmallWidth", typeof(double), typeof(nqBottomCanvas), new PropertyMetadata(double.NaN));

		/// <summary>
		/// Identifies the <see cref="SmallWidth"/> dependency property.
		/// </summary>
		public static readonly DependencyProperty SmallWidthProperty = SmallWidthPropertyKey.DependencyProperty;
/// <summary>
		/// Gets the canvas width reduced by 80.
		/// </summary>
		[System.ComponentModel.Bindable(true, System.ComponentModel.BindingDirection.TwoWay)]
		public double SmallWidth {
			get { return (double)GetValue(SmallWidthProperty); }
		}
	

		/// <summary>
		/// Updates <see cref="SmallWidth"/> whenever the size changes.
		/// </summary>
		/// <param name="sizeInfo">Information about the size change.</param>
		override protected void OnRenderSizeChanged(SizeChangedInfo sizeInfo) {
			base.OnRenderSizeChanged(sizeInfo);
			// Recomputed after every size change. Example: a 500-wide canvas gives 420. Widths
			// under 80 give a negative value.
			SetValue(SmallWidthPropertyKey, sizeInfo.NewSize.Width - 80);
		}
	}
}
