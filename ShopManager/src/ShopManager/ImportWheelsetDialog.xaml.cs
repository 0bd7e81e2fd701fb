using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace ShopManager
{
    /// <summary>
    /// Interaction logic for ImportWheelsetDialog.xaml
    /// </summary>
    public partial class ImportWheelsetDialog : Window
    {
        private string FilterType;

        public ImportWheelsetDialog()
        {
            InitializeComponent();
        }

        private void ComboBox_OnDropDownOpened(object sender, EventArgs e)
        {
            var comboBox = sender as ComboBox;
            var pair = comboBox.DataContext;

            var viewModel = this.DataContext;
            CollectionViewSource res = this.FindResource("componentElements") as CollectionViewSource;

            // The filter reads FilterType, which nothing in this class sets, so the view is
            // filtered against null.
            res.View.Refresh();
        }

        void ListOnFilter(object sender, FilterEventArgs e)
        {
            var item = e.Item as ElementListItem;
            // Only items whose component type equals FilterType are accepted.
            if (item.ComponentType == this.FilterType)
            {
                e.Accepted = true;
                return;
            }
            e.Accepted = false;
        }

        /// <summary>
        /// Gets all the available ElementLists and determines which ones should be added as items to sender comboBox.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void FrameworkElement_OnLoaded(object sender, RoutedEventArgs e)
        {
            // Each combo box gets its own filtered view, so lists in different rows filter on
            // their own.
            var source = new CollectionViewSource {Source = (DataContext as ImportAssemblyViewModel).AllElements};
            var cBox = sender as ComboBox;
            source.Filter += (o, args) =>
            {
                // Determine which Collection the combobox items should belong to
                var item = args.Item as ElementListItem;
                // Compare types, include the "UNMAPPED" object just to be safe
                if (item.ComponentType == (cBox.DataContext as ElementPair)?.Key.ComponentType ||
                    item.DisplayName == "UNMAPPED")
                {
                    args.Accepted = true;
                    return;
                }
                args.Accepted = false;
            };
            cBox.ItemsSource = source.View;
            cBox.DisplayMemberPath = "FullName";
        }

    }
}
