/*
 * Code-behind for a dialog whose constructor only builds its XAML content.
 */
using System.Windows;

namespace ShopManager.System_Manager.Documents.Components_and_Elements.Views {

    public partial class TestBusinessRuleDialog {

        public TestBusinessRuleDialog() {
            this.InitializeComponent();
        }
    }
}
