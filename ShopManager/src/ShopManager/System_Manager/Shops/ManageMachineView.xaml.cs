using System.Windows.Controls;

namespace ShopManager.System_Manager.Shops
{
    /// <summary>
    /// The view of a machine's document (ManageMachineViewModel) in the System Manager.
    /// </summary>
    public partial class ManageMachineView : UserControl
    {
        public ManageMachineView()
        {
            InitializeComponent();
        }
    }
}
