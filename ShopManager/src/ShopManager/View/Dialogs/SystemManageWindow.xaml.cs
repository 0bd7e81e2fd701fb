using System.Windows;

namespace ShopManager.View.Dialogs
{
    /// <summary>
    /// The System Manager: its tool panes on the left, the setup documents they open on the right.
    /// </summary>
    public partial class SystemManageWindow : Window
    {
        public SystemManageWindow()
        {
            InitializeComponent();
        }
    }
}
