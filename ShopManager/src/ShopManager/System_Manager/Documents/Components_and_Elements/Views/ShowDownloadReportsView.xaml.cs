/*
 * Code-behind for a view whose menu-item click closes the window hosting it.
 */
using System.Windows;
using System.Windows.Controls;

namespace ShopManager.System_Manager.Documents.Components_and_Elements.Views {

    public partial class ShowDownloadReportsView {

        public ShowDownloadReportsView() {
            this.InitializeComponent();
        }

        private void MenuItem_OnClick(object sender, RoutedEventArgs e) {
            // Null when the view has no hosting window.
            var window = Window.GetWindow(this);
            window?.Close();
        }
    }
}
