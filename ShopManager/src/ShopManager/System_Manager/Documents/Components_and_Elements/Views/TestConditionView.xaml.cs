/*
 * Code-behind whose constructor only loads the view's XAML-defined content.
 */
using System.Windows.Controls;

namespace ShopManager.System_Manager.Documents.Components_and_Elements.Views {

    public partial class TestConditionView {

        public TestConditionView() {
            this.InitializeComponent();
        }
    }
}
