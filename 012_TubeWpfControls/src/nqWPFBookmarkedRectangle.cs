/*
 * Overlays a bookmarks adorner on a Border once it is loaded, and registers that adorner with the
 * bookmarks provider singleton so provider updates redraw it. The adorner is shown only while both
 * the border is visible and BookmarksVisibility is true. On unload the adorner is disposed and the
 * load handler is reattached, so a later load builds a new one.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace TubeWpfControls {
	/// <summary>
	/// Rectangle usuel avec un adorner pour visualiser les bookmarks.
	/// </summary>
	public class nqWPFBookmarkedRectangle : System.Windows.Controls.Border {
		public nqWPFBookmarksAdorner rectAdorner;

		private bool bookmarksVisibility = true;
		public bool BookmarksVisibility {
			get { return bookmarksVisibility; }
			set {
				if (value != bookmarksVisibility) {
					bookmarksVisibility = value;
					BookmarkVisibilityChanged();
				}
			}
		}

		private void BookmarkVisibilityChanged() {
			if (rectAdorner != null) {
				// The setter may run off the UI thread, so the update is re-run synchronously on
				// the dispatcher thread.
				if (this.Dispatcher.CheckAccess() == true) {
					// This thread has access to the Dispatcher, it can directly invoke the method.
					rectAdorner.Visibility = bookmarksVisibility && Visibility == Visibility.Visible ? Visibility.Visible : Visibility.Hidden;
					rectAdorner.InvalidateVisual();
				}
				else {
					// Call this method again but this time on the Dispatcher thread.
					Dispatcher.Invoke(new System.Action(BookmarkVisibilityChanged), System.Windows.Threading.DispatcherPriority.Normal);
				}
			}
		}

		public nqWPFBookmarkedRectangle() {
			this.Loaded += nqWPFBookmarkedRectangle_Loaded;
			this.Unloaded += nqWPFBookmarkedRectangle_Unloaded;
			this.IsVisibleChanged += nqWPFBookmarkedRectangle_IsVisibleChanged;
		}

		private void SetAdornerVisibility(bool myVisibility) {
			rectAdorner.Visibility = myVisibility && bookmarksVisibility ? Visibility.Visible : Visibility.Hidden;
		}

		/// <summary>
		/// e.NewValue is the new IsVisible; this does nothing before Loaded has created the
		/// adorner.
		/// </summary>
		void nqWPFBookmarkedRectangle_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e) {
			if (rectAdorner != null)
				SetAdornerVisibility((bool)e.NewValue);
		}

		void nqWPFBookmarkedRectangle_Loaded(object sender, RoutedEventArgs e) {
			// Detaching makes the adorner get created once per load.
			this.Loaded -= nqWPFBookmarkedRectangle_Loaded;
			var myLayer = AdornerLayer.GetAdornerLayer(this);
			rectAdorner = new nqWPFBookmarksFullAdorner(this, true);
			SetAdornerVisibility(this.IsVisible);
			myLayer.Add(rectAdorner);
			// Turning off hit testing lets mouse input reach the border.
			rectAdorner.IsHitTestVisible = false;
			this.SizeChanged += new SizeChangedEventHandler(nqWPFBookmarkedRectangle_SizeChanged);
			nqDefectBookmarksProvider.Instance.RegisterPresenter(rectAdorner);
		}

		void nqWPFBookmarkedRectangle_Unloaded(object sender, RoutedEventArgs e) {
			this.Loaded += nqWPFBookmarkedRectangle_Loaded;
			this.SizeChanged -= nqWPFBookmarkedRectangle_SizeChanged;
			if (rectAdorner != null) {
				rectAdorner.Dispose();
				rectAdorner = null;
			}
		}
		/// <summary>
		/// This is subscribed only after the adorner exists, so rectAdorner is set here.
		/// </summary>
		void nqWPFBookmarkedRectangle_SizeChanged(object sender, SizeChangedEventArgs e) {
			rectAdorner.Width = e.NewSize.Width;
			rectAdorner.Height = e.NewSize.Height;
		}
	}
}
