using System.Windows;

namespace BRIRAVIK.Common.Views.Dialogs
{
	/// <summary>
	/// Interaction logic for EditMachineInspectionDialog.xaml
	/// </summary>
	public partial class EditMachineInspectionDialog : Window
	{
		public EditMachineInspectionDialog()
		{
			InitializeComponent();
		}

		private void SaveButton_OnClick(object sender, RoutedEventArgs e)
		{
			try
			{
				// Setting DialogResult throws when the window wasn't opened with ShowDialog. Close
				// still runs either way.
				DialogResult = true;
			}
			catch
			{
				// ignored
			}

			Close();
		}

		private void CancelButton_OnClick(object sender, RoutedEventArgs e)
		{
			Close();
		}
	} // End of class
} // End of namespace
