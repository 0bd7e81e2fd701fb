/*
 * Code-behind for a WPF user control whose two selection handlers scroll list boxes so that the
 * newly selected item stays visible.
 */
using System.Windows;
using System.Windows.Controls;

namespace SystemManager
{
    /// <summary>
    /// Interaction logic for RunRateSetupView.xaml
    /// </summary>
    public partial class EditRunRateView : UserControl
    {
        public EditRunRateView()
        {
            InitializeComponent();
            
        }

        /// <summary>
        /// Scrolls to SelectedItem, which for a multi-select list is the first item selected.
        /// </summary>
        private void Selector_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            (sender as ListBox).ScrollIntoView((sender as ListBox).SelectedItem);
        }

        /// <summary>
        /// Scrolls to the first item just added. If the change only removed items, AddedItems is
        /// empty and nothing scrolls.
        /// </summary>
        private void SelectedExceptionChanged(object sender, SelectionChangedEventArgs e)
        {
            ListBox listBox = (sender as ListBox);

            if (e.AddedItems.Count > 0)
            {
                // The null-conditional call skips the scroll when the sender is not a ListBox.
                listBox?.ScrollIntoView(e.AddedItems[0]);
            }
        }
    }
}
