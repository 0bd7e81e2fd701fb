using System.Windows;

namespace ShopManager.View.Dialogs
{
    /// <summary>
    /// Interaction logic for InboundShipmentView.xaml
    /// </summary>
    public partial class InboundShipmentView : Window
    {
        public InboundShipmentView()
        {
            InitializeComponent();
        }
    }
}
