using System.Windows;

namespace BRIRAVIK.Common.Views.Dialogs
{
	/// <summary>
	/// Interaction logic for RequestFeatureDialog.xaml
	/// </summary>
	public partial class RequestFeatureDialog : Window
	{
		public RequestFeatureDialog()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Closes without setting DialogResult, so ShowDialog returns false.
		/// </summary>
		private void ButtonBase_OnClick(object sender, RoutedEventArgs e)
		{
			Close();
		}
	} // End of class
} // End of namespace
