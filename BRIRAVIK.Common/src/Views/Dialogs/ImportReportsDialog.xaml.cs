/*
 * Lets the user pick a report path with a file dialog and writes it to the ImportReportsViewModel
 * in the DataContext. Without that view model no dialog opens.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using BRIRAVIK.Services;

namespace BRIRAVIK.Common.Views.Dialogs
{
    /// <summary>
    /// Interaction logic for ImportReportsDialog.xaml
    /// </summary>
    public partial class ImportReportsDialog : Window
    {
        public ImportReportsDialog()
        {
            InitializeComponent();
        }

	    private void BrowseFileClick(object sender, RoutedEventArgs e)
	    {
			var model = DataContext as ImportReportsViewModel;

			if (model == null) return;

		    // With CheckFileExists off, a typed name that doesn't exist yet is accepted, while
		    // CheckPathExists still requires its folder to exist.
		    var dialog = new OpenFileDialog
		    {
			    AddExtension = false,
			    CheckFileExists = false,
			    CheckPathExists = true,
			    Multiselect = false,
			    Title = "Select Report File/Folder"
		    };

		    var res = dialog.ShowDialog();

		    // A cancelled dialog leaves FilePath unchanged.
		    if (res == true)
		    {
			    model.FilePath = dialog.FileName;
		    }
	    }

	} // End of class
} // End of namespace
