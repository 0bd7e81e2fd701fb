using System.Windows;

namespace ShopManager.AssemblyBuilder
{
    /// <summary>
    /// Interaction logic for AssemblyBuilderDialog.xaml
    /// </summary>
    public partial class AssemblyBuilderDialog : Window
    {
        public AssemblyBuilderDialog()
        {
            InitializeComponent();
        }
    }
}
