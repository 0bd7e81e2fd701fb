using System.Windows;

namespace ShopManager.View.Dialogs
{
    /// <summary>
    /// Interaction logic for ComponentNotes.xaml
    /// </summary>
    public partial class ComponentNotes : Window
    {
        public ComponentNotes()
        {
            InitializeComponent();
        }
    }
}
