/*
 * Lets a user set a new password, typed twice, optionally after proving the old one, and saves its
 * hash to the database. The constructors open a database context and load the target user by name;
 * the submit handler compares hashes, updates that record, clears its change-required flag and
 * saves.
 */
using System;
using System.ComponentModel;
using System.Windows;
using BRIRAVIK.Data;
using BRIRAVIK.Security;

namespace BRIRAVIK.Common
{
	/// <summary>
	/// Interaction logic for ChangePasswordWindow.xaml
	/// </summary>
	public partial class ChangePasswordWindow : Window
	{
		private LORRANIA6Entities db;
		private bool _requireOldPwd = true;
		private User myUser = null;        
		public ChangePasswordWindow()
			: this(true)
		{
		}

		public ChangePasswordWindow(bool requireOldPwd)
		{
			try
			{
				db = Database.getEntities();
			}
			catch (Exception ex)
			{
				throw ex;
			}

			InitializeComponent();
			myUser = db.Users.Find(CurrentUser.Username);
			// With no old password required, its box is disabled and the submit check skips the
			// comparison.
			OldPwdBox.IsEnabled = requireOldPwd;
			_requireOldPwd = requireOldPwd;
		}

		public ChangePasswordWindow(User user, bool requireOldPwd)
		{
			try
			{
				db = Database.getEntities();
			}
			catch (Exception ex)
			{
				throw ex;
			}

			InitializeComponent();
			myUser = db.Users.Find(user.Name);
			OldPwdBox.IsEnabled = requireOldPwd;
			_requireOldPwd = requireOldPwd;
		}

		private void Button_Submit_Click(object sender, RoutedEventArgs e)
		{
			if (!_requireOldPwd || CurrentUser.HashPassword(OldPwdBox.Password) == myUser.Password)
			{
				if (NewPwdBox.Password == ConfirmPwdBox.Password)
				{
					myUser.Password = CurrentUser.HashPassword(NewPwdBox.Password);
					myUser.PasswordChangeRequired = false;
					db.SaveChanges(CurrentUser.Username);
					DialogResult = true;
					this.Close();
				}
				else
				{
					MessageBox.Show("Passwords do not match.", "Password Mismatch");
				}
			}
			else
			{
				MessageBox.Show("Old password is invalid.", "Invalid Password");
			}
		}

		private void Window_Closing_1(object sender, CancelEventArgs e)
		{
			// Any close but a successful submit reports false; the catch covers a window not shown
			// with ShowDialog, where setting DialogResult throws.
			if (DialogResult != true)
			{
				try
				{
					DialogResult = false;
				}
				catch
				{
				}
			}
		}

		private void Window_Loaded_1(object sender, RoutedEventArgs e)
		{
		}

		private void Button_Cancel_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				DialogResult = false;
				this.Close();
			}
			catch
			{
			}
		}

	}
}
