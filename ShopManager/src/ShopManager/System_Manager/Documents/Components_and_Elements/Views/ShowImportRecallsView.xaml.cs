/*
 * Code-behind for a view that scrolls its TreeViewDb and TreeViewXml trees together vertically.
 * Once loaded, it finds each tree's inner ScrollViewer and attaches one shared handler to both,
 * then detaches it when the view closes.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ShopManager.System_Manager.Documents.Components_and_Elements.Views {

    public partial class ShowImportRecallsView {

        /// <summary>
        /// Set in Window_Loaded, and syncing needs both to be non-null.
        /// </summary>
        private ScrollViewer scrollView;
        private ScrollViewer scrollView2;

        public ShowImportRecallsView() {
            this.InitializeComponent();
        }

        /// <summary>
        /// Waits for Loaded so that each tree's template has built its ScrollViewer.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e) {
            this.scrollView = this.getScrollbar(this.TreeViewDb);
            this.scrollView2 = this.getScrollbar(this.TreeViewXml);
            if (this.scrollView != null) {
                this.scrollView.ScrollChanged += this.scrollView_ScrollChanged;
            }
            if (this.scrollView2 != null) {
                this.scrollView2.ScrollChanged += this.scrollView_ScrollChanged;
            }
        }

        /// <summary>
        /// Recursively walks the visual tree and returns the first ScrollViewer found below dep,
        /// depth-first, or null if none exists.
        /// </summary>
        private ScrollViewer getScrollbar(DependencyObject dep) {
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(dep); i++) {
                var child = VisualTreeHelper.GetChild(dep, i);
                if ((child != null) && (child is ScrollViewer)) {
                    return (ScrollViewer) child;
                }
                var scrollViewer = this.getScrollbar(child);
                if (scrollViewer != null) {
                    return scrollViewer;
                }
            }
            return null;
        }

        /// <summary>
        /// Copies the sender's vertical offset to both viewers, so scrolling either tree to 80 puts
        /// both at 80.
        /// </summary>
        private void scrollView_ScrollChanged(object sender, ScrollChangedEventArgs e) {
            var verticalOffset = e.VerticalOffset;
            if ((this.scrollView != null) && (this.scrollView2 != null)) {
                this.scrollView.ScrollToVerticalOffset(verticalOffset);
                this.scrollView2.ScrollToVerticalOffset(verticalOffset);
            }
        }

        private void ShowImportRecallsView_OnClosing(object sender, CancelEventArgs e) {
            this.scrollView.ScrollChanged -= this.scrollView_ScrollChanged;
            this.scrollView2.ScrollChanged -= this.scrollView_ScrollChanged;
        }
    }
}
