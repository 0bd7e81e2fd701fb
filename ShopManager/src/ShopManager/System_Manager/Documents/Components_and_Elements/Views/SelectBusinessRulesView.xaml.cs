/*
 * Code-behind for a view that keeps the vertical scroll positions of its TreeViewDb and
 * TreeViewXml trees in step. On load it finds the ScrollViewer inside each tree and attaches one
 * shared handler to both, then detaches them on closing.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ShopManager.System_Manager.Documents.Components_and_Elements.Views {

    public partial class SelectBusinessRulesView {

        /// <summary>
        /// Both viewers must be found for the handler to sync anything.
        /// </summary>
        private ScrollViewer scrollView;
        private ScrollViewer scrollView2;

        public SelectBusinessRulesView() {
            this.InitializeComponent();
        }

        /// <summary>
        /// Runs on Loaded because a tree's templated ScrollViewer is only in the visual tree by
        /// then.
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
        /// Depth-first search that returns the first ScrollViewer among dep's descendants, in child
        /// order, or null if there is none.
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
        /// Pushes the offset of whichever viewer raised the event onto both, so scrolling one tree
        /// to 120 moves the other to 120.
        /// </summary>
        private void scrollView_ScrollChanged(object sender, ScrollChangedEventArgs e) {
            var verticalOffset = e.VerticalOffset;
            if ((this.scrollView != null) && (this.scrollView2 != null)) {
                this.scrollView.ScrollToVerticalOffset(verticalOffset);
                this.scrollView2.ScrollToVerticalOffset(verticalOffset);
            }
        }

        private void SelectBusinessRulesView_OnClosing(object sender, CancelEventArgs e) {
            this.scrollView.ScrollChanged -= this.scrollView_ScrollChanged;
            this.scrollView2.ScrollChanged -= this.scrollView_ScrollChanged;
        }
    }
}
