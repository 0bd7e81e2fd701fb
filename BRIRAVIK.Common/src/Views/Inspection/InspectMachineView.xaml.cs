/*
 * Loads a machine inspection layout at runtime. On load it looks up the inspection definition,
 * fetches the custom view XAML for this shop and the chosen view name, parses it and puts the
 * resulting UserControl in InspectionViewArea. Any failure is logged and shown in a message box
 * naming the view.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using ALRATRA;
using ALRATRA.Logging;
using BRIRAVIK.Common.ViewModels.Inspection;
using BRIRAVIK.Services;
using BRIRAVIK.Services.Resources;
using BRIRAVIK.Services.Services;
using BRIRAVIK.Services.ViewModels;

namespace BRIRAVIK.Common.Views.Inspection
{
	/// <summary>
	/// Interaction logic for InspectMachineView.xaml
	/// </summary>
	public partial class InspectMachineView : UserControl
	{
		public InspectMachineView()
		{
			InitializeComponent();
		}

		private void InspectView_Loaded(object sender, RoutedEventArgs e)
		{
			// Nothing is loaded while the feature-disabled group box is showing.
			if (GroupBoxFeatureDisabled.Visibility == Visibility.Visible) return;

			var ivm = DataContext as InspectMachineViewModel;
			if (ivm == null) return;

			try
			{
				var service = ServiceLocator.Instance.GetService<IMachineInspectionService>();
				var def = (MachineInspectionDefinitionViewModel) service.GetInspectionDefinition(ivm.InspectionOption.DefinitionId);

				if (def == null) return;

				var customViewService = ServiceLocator.Instance.GetService<ICustomViewService>();
				var customViewViewModel = customViewService.GetCustomViewViewModel(MachineSettings.AARShopCode, ivm.InspectionOption.InspectionView);

				var xamlData = customViewViewModel?.XamlData;

				if (xamlData != null)
				{
					var controls = XamlReader.Parse(xamlData);

					if (controls != null)
					{
						InspectionViewArea.Children.Clear();
						// A parsed root that isn't a UserControl throws here, so it reaches the
						// catch and the message box. The old content has already been cleared by
						// then.
						InspectionViewArea.Children.Add(controls as UserControl ?? throw new InvalidOperationException());
					}
				}
			}
			catch (Exception ex)
			{
				Logger.LogException(ex);
				ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox(ResourceStrings.FailedToLoadView + " '" + ivm.InspectionOption.InspectionView + "'. ", ResourceStrings.ErrorOccurred, MessageDialogIcon.Error);
			}
		}
	} // End of class
} // End of namespace
