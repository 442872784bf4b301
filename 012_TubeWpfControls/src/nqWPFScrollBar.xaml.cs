/*
 * Extends ScrollBar with a bookmarks adorner drawn over its Track. The adorner is created once on
 * Loaded, made transparent to hit tests and resized with the Track. It shows only while both
 * BookmarksVisibility and the bar's own visibility are true. Before Loaded, setting
 * BookmarksVisibility only stores the flag, and Loaded applies it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Documents;

namespace TubeWpfControls
{
    public class nqWPFScrollBar : ScrollBar
    {
        public nqWPFScrollBar()
            : base()
        {
            this.Loaded += new RoutedEventHandler(nqWPFScrollBar_Loaded);
            this.IsVisibleChanged += new DependencyPropertyChangedEventHandler(nqWPFScrollBar_IsVisibleChanged);
        }

        public nqWPFBookmarksAdorner sbAdorner;
        bool bookmarksVisibility = false;
        public bool BookmarksVisibility
        {
            get
            {
                return bookmarksVisibility;
            }
            set
            { 
                // Only a real change triggers the update.
                if (value != bookmarksVisibility) 
                {
                    bookmarksVisibility = value;
                    BookmarkVisibilityChanged();
                }
            }
        }
        private void BookmarkVisibilityChanged() 
        {
            if (sbAdorner != null)
            {
                // The adorner may only be touched on its UI thread, so calls from other threads
                // are sent there synchronously.
                if (this.Dispatcher.CheckAccess())
                {
                    // This path checks the Visibility property, while the visibility-changed
                    // handler uses IsVisible.
                    Visibility myVisibility = (bookmarksVisibility && this.Visibility == Visibility.Visible) ? Visibility.Visible : Visibility.Hidden;
                    sbAdorner.Visibility = myVisibility;
                    sbAdorner.InvalidateVisual();
                }
                else
                    this.Dispatcher.Invoke(new Action(BookmarkVisibilityChanged), DispatcherPriority.Normal);
            }
        }

        void SetAdornerVisibility(bool myVisibility)
        {
            sbAdorner.Visibility = (myVisibility && bookmarksVisibility) ? Visibility.Visible : Visibility.Hidden;
        }

        void nqWPFScrollBar_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (sbAdorner != null)
            {
                SetAdornerVisibility((bool)e.NewValue);
            }
        }

        void nqWPFScrollBar_Loaded(object sender, RoutedEventArgs e)
        {
            this.Loaded -= new RoutedEventHandler(nqWPFScrollBar_Loaded);
            // The Track is only built from the template by Loaded, so the adorner is attached here
            // rather than in the constructor.
            AdornerLayer l = AdornerLayer.GetAdornerLayer(this.Track);
            sbAdorner = new nqWPFBookmarksAdorner(this.Track, true);
            SetAdornerVisibility(this.IsVisible);
            l.Add(sbAdorner);
            sbAdorner.IsHitTestVisible = false;

            Track.SizeChanged += new SizeChangedEventHandler(Track_SizeChanged);
        }

        void Track_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Keeps the adorner the same size as the Track it covers.
            sbAdorner.Width = e.NewSize.Width;
            sbAdorner.Height = e.NewSize.Height;
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
        }
    }
}
