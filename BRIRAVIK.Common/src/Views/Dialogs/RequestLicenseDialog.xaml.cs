using System.Diagnostics.CodeAnalysis;
using System.Windows;

namespace BRIRAVIK.Common.Views.Dialogs
{
	/// <summary>
	/// Interaction logic for RequestLicenseDialog.xaml
	/// </summary>
	public partial class RequestLicenseDialog : Window
	{
		public RequestLicenseDialog()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Closes without setting DialogResult, so a ShowDialog caller gets false.
		/// </summary>
		private void ButtonBase_OnClick(object sender, RoutedEventArgs e)
		{
			Close();
		}
	} // End of class
} // End of namespace
