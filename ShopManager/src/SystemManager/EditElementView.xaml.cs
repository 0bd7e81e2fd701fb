/*
 * Code-behind for a WPF user control whose two selection-changed handlers scroll the sending
 * ListBox so the newly selected entry comes into view.
 */
using System.Windows.Controls;
using UserControl = System.Windows.Controls.UserControl;

namespace SystemManager
{
    /// <summary>
    /// Interaction logic for EditElementView.xaml
    /// </summary>
    public partial class  EditElementView: UserControl
    {
        public EditElementView()
        {
            InitializeComponent();
        }

        private void Selector_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            (sender as ListBox).ScrollIntoView((sender as ListBox).SelectedItem);
        }

        private void SelectedLookupChanged(object sender, SelectionChangedEventArgs e)
        {
            var lookupList = sender as ListBox;
            // Takes the first added item rather than SelectedItem, and scrolls nothing when a
            // change only removes items.
            if (e.AddedItems.Count > 0)
                lookupList?.ScrollIntoView(e.AddedItems[0]);
        }
    }
}
