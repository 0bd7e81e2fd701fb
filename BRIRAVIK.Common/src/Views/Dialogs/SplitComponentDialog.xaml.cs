using System.Diagnostics.CodeAnalysis;
using System.Windows;

namespace BRIRAVIK.Common.Views.Dialogs
{
	/// <summary>
	/// Interaction logic for SplitComponentDialog.xaml
	/// </summary>
	public partial class SplitComponentDialog : Window
	{
		/// <summary>
		/// This code-behind only loads the XAML and has no handlers.
		/// </summary>
		public SplitComponentDialog()
		{
			InitializeComponent();
		}
	} // End of class
} // End of namespace
