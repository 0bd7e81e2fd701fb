/*
 * Window code-behind that gives date-range searches a default range of today when their panel
 * loads, and closes the enclosing popup button when a button inside it is clicked.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;
using BRIRAVIK.Services.Search;

namespace BRIRAVIK.Common.Views.Dialogs
{
	/// <summary>
	/// Interaction logic for MergeComponentDialog.xaml
	/// </summary>
	public partial class MergeComponentDialog : Window
	{
		public MergeComponentDialog()
		{
			InitializeComponent();
		}

		private void DateSearchLoaded(object sender, RoutedEventArgs e)
		{
			var item = sender as StackPanel;
			if (item == null) return;

			var dateSearchContext = item.DataContext as DateSearchContext;

			if (dateSearchContext == null) return;
			// Only unset dates are filled, so a range already chosen, say one starting a week ago,
			// is kept. An empty range becomes today to today.
			if (!dateSearchContext.SearchStartDate.HasValue) dateSearchContext.SearchStartDate = DateTime.Today;
			if (!dateSearchContext.SearchEndDate.HasValue) dateSearchContext.SearchEndDate = DateTime.Today;
		}

		private void SearchConditionField_OnSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
		{
		}

		private void ButtonBase_OnClick(object sender, RoutedEventArgs e)
		{
			var item = sender as FrameworkElement;
			var popupButton = item.GetVisualParent<ALRATRA.WpfControls.PopupButton>();
			popupButton.IsOpen = false;
		}
	} // End of class


} // End of namespace
