/*
 * Search view code-behind that runs the view model's FindCommand on touch or mouse input when the
 * ShowOnScreenKeyboard setting is on, closes popup buttons from inside them, and scrolls a
 * ScrollViewer by hand on the mouse wheel.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ALRATRA;
using ALRATRA.WpfControls;
using Telerik.Windows.Controls;
using BRIRAVIK.Common.ViewModels.Search;
using BRIRAVIK.Services.Search;

namespace BRIRAVIK.Common.Views.Search
{
	/// <summary>
	/// Interaction logic for SearchView.xaml
	/// </summary>
	public partial class SearchView : UserControl
	{
		public SearchView()
		{
			InitializeComponent();
		}

		private void ButtonBase_OnClick(object sender, RoutedEventArgs e)
		{
			var item = sender as FrameworkElement;
			var popupButton = item.GetVisualParent<PopupButton>();
			popupButton.IsOpen = false;
		}

		private void SearchView_OnTouchKeyDown(object sender, TouchEventArgs e)
		{
			var model = DataContext;

			if (model is SearchViewModel)
			{
				var viewModel = model as SearchViewModel;

				if (MachineSettings.GetBool("ShowOnScreenKeyboard", true))
					viewModel.FindCommand.Execute(null);
			}
		}

		private void SearchView_OnMouseDown(object sender, MouseButtonEventArgs e)
		{
			var model = DataContext;

			if (model is SearchViewModel)
			{
				var viewModel = model as SearchViewModel;

				// If the selected context is a CID, WIP ID or serial number search whose value is
				// empty, the click returns without searching. Any other context type goes straight
				// to the setting check.
				var cidSearchContext = viewModel.SelectedSearchContext as CidSearchContext;

				if (cidSearchContext != null)
					if (string.IsNullOrEmpty(cidSearchContext.Cid))
						return;

				var wipIdSearchContext = viewModel.SelectedSearchContext as WipIdSearchContext;

				if (wipIdSearchContext != null)
					if (string.IsNullOrEmpty(wipIdSearchContext.WipId))
						return;

				var serialNumberSearchContext = viewModel.SelectedSearchContext as SerialNumberSearchContext;

				if (serialNumberSearchContext != null)
					if (string.IsNullOrEmpty(serialNumberSearchContext.SerialNumber))
						return;

				if (MachineSettings.GetBool("ShowOnScreenKeyboard", true))
					viewModel.FindCommand.Execute(null);
			}
		}

		private void UIElement_OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
		{
			var scroll = (ScrollViewer) sender;
			// Delta is positive when the wheel rolls up, so an offset of 300 with a Delta of 120
			// becomes 180. Marking the event handled stops it routing further, so no other element
			// scrolls as well.
			scroll.ScrollToVerticalOffset(scroll.VerticalOffset - e.Delta);
			e.Handled = true;
		}
	} // End of class
} // End of namespace
