using System.Windows;
using BRIRAVIK.Common;
using BRIRAVIK.Services;
using BRIRAVIK.Services.ViewModels;

namespace ShopManager
{
    /// <summary>
    /// Interaction logic for AssociationHistoryDialog.xaml
    /// </summary>
    public partial class AssociationHistoryDialog : Window
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public AssociationHistoryDialog()
        {
            InitializeComponent();
        }
    }
}
