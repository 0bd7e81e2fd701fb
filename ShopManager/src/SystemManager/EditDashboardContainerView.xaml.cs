/*
 * Code-behind for a WPF user control whose two selection handlers scroll a ListBox so that the
 * chosen item stays visible.
 */
using System.Windows.Controls;
using ShopManager.Annotations;
using BRIRAVIK.Common;
using BRIRAVIK.Services.ViewModels;

namespace SystemManager
{
	/// <summary>
	/// Interaction logic for EditDashboardContainerView.xaml
	/// </summary>
	public partial class EditDashboardContainerView : UserControl
	{
        public EditDashboardContainerView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Scrolls the sender's current SelectedItem into view, treating the sender as a ListBox.
        /// </summary>
        private void Selector_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            {
                (sender as ListBox).ScrollIntoView((sender as ListBox).SelectedItem);
            }
        }

	    private void SelectedPeriodChanged(object sender, SelectionChangedEventArgs e)
	    {
            ListBox listBox = sender as ListBox;
            // Deselection raises this event with no added items, so scrolling is skipped then;
            // otherwise the first newly selected item is scrolled into view.
            if (e.AddedItems.Count > 0)
            {
                listBox?.ScrollIntoView(e.AddedItems[0]);
            }
        }
    }
}
