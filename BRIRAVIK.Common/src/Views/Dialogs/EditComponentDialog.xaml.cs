/*
 * Window code-behind that shows the on-screen keyboard for the editable TextBox under an input
 * event, using the same visual-tree walk as the assembly dialog.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ALRATRA;
using ALRATRA.Logging;
using ALRATRA.OnScreenKeyboard;
using ALRATRA.WpfControls;

namespace BRIRAVIK.Common.Views.Dialogs
{
	/// <summary>
	/// Interaction logic for EditComponentDialog.xaml
	/// </summary>
	public partial class EditComponentDialog : Window
	{
		public EditComponentDialog()
		{
			InitializeComponent();
		}

		private void ShowOnScreenKeyboard(object sender, RoutedEventArgs e)
		{
			try
			{
				// A missing setting counts as true, so the keyboard is shown by default.
				if (!MachineSettings.GetBool("ShowOnScreenKeyboard", true)) return;

				DependencyObject element = e.OriginalSource as UIElement;
				while (element != null && !(element is TextBox))
				{
					element = VisualTreeHelper.GetParent(element);
				}

				if (element == null) return;
				var input = (TextBox) element;
				if (input.IsReadOnly) return;

				var kbStyle = KeyboardDialog.GetKeyboardStyle(input);
				KeyboardDialog.ShowKeyboard(input, kbStyle);
			}
			catch (Exception ex)
			{
				// Failures are only logged, so an input event never fails because of the keyboard.
				Logger.LogError("Failed to show OSK:" + ex.Message);
			}
		}
	} // End of class
} // End of namespace
