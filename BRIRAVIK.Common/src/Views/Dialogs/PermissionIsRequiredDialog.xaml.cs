using System.Windows;
using BRIRAVIK.Common.ViewModels;

namespace BRIRAVIK.Common.Views.Dialogs
{
	/// <summary>
	/// Interaction logic for PermissionIsRequiredDialog.xaml
	/// </summary>
	public partial class PermissionIsRequiredDialog : Window
	{
		public PermissionIsRequiredDialog()
		{
			InitializeComponent();
		}

		/// <summary>
		/// PasswordBox.Password cannot be bound, so each change is pushed to the view model here.
		/// </summary>
		private void PasswordBox_Password_PasswordChanged(object sender, RoutedEventArgs e)
		{
			(DataContext as PermissionIsRequiredViewModel).SetPassword = (sender as System.Windows.Controls.PasswordBox)?.Password;
		}
	} // End of class
} // End of namespace
