/*
 * Code-behind for a view whose constructor only loads its XAML markup.
 */
using System.Windows;

namespace ShopManager.System_Manager.Documents.Components_and_Elements.Views {

    public partial class EditComponentRecallView {

        public EditComponentRecallView() {
            this.InitializeComponent();
        }
    }
}
