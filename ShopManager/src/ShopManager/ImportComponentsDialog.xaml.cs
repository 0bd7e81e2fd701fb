/*
 * Handles events in the import dialog that sets up the combo boxes for picking component elements.
 * Each combo box builds its own filtered view of the view model's ComponentElements when it loads.
 * Opening a drop-down refreshes the shared "componentElements" resource view so its filter runs
 * again.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using BRIRAVIK.Services.ViewModels;

namespace ShopManager
{
    /// <summary>
    /// Interaction logic for ImportComponentsDialog.xaml
    /// </summary>
    public partial class ImportComponentsDialog : Window
    {
        private string FilterType = null;
        public ImportComponentsDialog()
        {
            InitializeComponent();
        }

        private void ComboBox_OnDropDownOpened(object sender, EventArgs e)
        {
            ComboBox cBox = sender as ComboBox;
            var pair = cBox.DataContext as ElementPair;
            var viewModel = this.DataContext as ImportComponentsViewModel;
            var componentElements = this.FindResource("componentElements") as CollectionViewSource;
            // Refresh runs the filter again over every item.
            componentElements.View.Refresh();
        }

        private void ListOnFilter(object sender, FilterEventArgs e)
        {
            ElementListItem elem = e.Item as ElementListItem;
            // An item is accepted only when its ComponentType equals FilterType.
            if(elem.ComponentType == FilterType)
            {
                e.Accepted = true;
                return;
            }

            e.Accepted = false;
        }

        private void FrameworkElement_OnLoaded(object sender, RoutedEventArgs e)
        {
            // Each combo box gets a separate view, so each can filter the same list in its own
            // way.
            CollectionViewSource cvs = new CollectionViewSource();
            cvs.Source = (DataContext as ImportComponentsViewModel).ComponentElements;
            ComboBox cBox = sender as ComboBox;

            cvs.Filter += delegate (object o, FilterEventArgs args)
            {
                ElementListItem elem = args.Item as ElementListItem;
                // The filter reads the combo box's DataContext each time it runs. It keeps the
                // elements of the row's key component type and the "UNMAPPED" entry.
                if (elem.ComponentType == (cBox.DataContext as ElementPair)?.Key.ComponentType || elem.DisplayName == "UNMAPPED")
                {
                    args.Accepted = true;
                    return;
                }

                args.Accepted = false;
            };

            cBox.ItemsSource = cvs.View;

            cBox.DisplayMemberPath = "FullName";
        }
    }
}
