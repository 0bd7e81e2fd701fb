/*
 * Lists a shop's custom views and lets a user open, create, delete, export and import them, with
 * every action except refresh and clear filter gated by the ManageCustomViews permission. Views
 * are loaded from ICustomViewService for CurrentShopCode into CustomViews. The default collection
 * view of CustomViews groups entries by ApplicationName and filters them by CustomViewFilter.
 * Opening or importing a view adds a CustomViewSetupViewModel document to the workspace and
 * activates it, and an already open document for the same view is reused. Export writes each
 * view's XAML to a chosen folder, and import reads the files back by the same name mapping, saves
 * them and reloads the list.
 */
using ALRATRA.Logging;
using ShopManager.System_Manager.Documents.CustomViews;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Data;
using System.Windows.Forms;
using BRIRAVIK.Common.Messages;
using BRIRAVIK.Security;
using BRIRAVIK.Common;
using BRIRAVIK.Services;
using BRIRAVIK.Services.Resources;
using BRIRAVIK.Services.Services;
using BRIRAVIK.Services.ViewModels;

namespace SystemManager
{
    public class ManageCustomViewsViewModel : ToolViewModel
	{
        #region Properties

        /// <summary>
        /// Shop whose views are shown; every service call here (load, delete, export all, import)
        /// is scoped to it.
        /// </summary>
        private string _currentShopCode;
        public string CurrentShopCode
		{
			get { return _currentShopCode; }
			set
			{
				if (value == _currentShopCode)
					return;

				_currentShopCode = value;
				OnPropertyChanged("CurrentShopCode");
			}
		}

		/// <summary>
		/// A plain List raises no change notifications, so in-place edits need an explicit refresh
		/// of its default collection view, while RefreshCustomViews swaps in a whole new list.
		/// </summary>
		private List<CustomViewViewModel> _customViews;
		public List<CustomViewViewModel> CustomViews
		{
			get { return _customViews; }
			set
			{
				if (Equals(value, _customViews))
					return;

				_customViews = value;
				OnPropertyChanged("CustomViews");
			}
		}

		#endregion

		#region ManageCustomViewCommand

		private DelegateCommand _manageCustomViewCommand;
		public DelegateCommand ManageCustomViewCommand
		{
			get
			{
				// Created on first access and reused afterwards, so bindings always see the same
				// command instance.
				return _manageCustomViewCommand ?? (_manageCustomViewCommand = new DelegateCommand(ManageCustomViewCommandExecute, ManageCustomViewCommandCanExecute));
			}
		}

		private bool ManageCustomViewCommandCanExecute(object obj)
		{
            return CurrentUser.HasPermission(Permission.ManageCustomViews);
        }

		private void ManageCustomViewCommandExecute(object obj)
		{
			try
			{
				CustomViewViewModel view = obj as CustomViewViewModel;
				if (view == null)
					return;

                // Matching by name as well as by reference finds a document opened from an earlier
                // list instance, since RefreshCustomViews replaces every view object.
                CustomViewSetupViewModel viewModel = _workspace.Documents.OfType<CustomViewSetupViewModel>().FirstOrDefault(d => d.SelectedView == view || (d.SelectedView?.Name == view.Name));

                //already open so bring it back into focus
                if (viewModel != null)
                {
                    _workspace.ActiveDocument = viewModel;
                    return;
                }

                //not open so create a new view and show it
                viewModel = new CustomViewSetupViewModel(view, _workspace);
				_workspace.Documents.Add(viewModel);
				_workspace.ActiveDocument = viewModel;
			}
			catch (Exception e)
			{
				Logger.LogError("Exception caught trying to load custom view from database.");
				Logger.LogException(e);
				ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox(ResourceStrings.ProblemLoadingView);
			}
		}

		/// <summary>
		/// Opens the custom view of this name for editing (EditCustomViewMessage).
		/// </summary>
		public void Edit(string customViewName)
		{
			// If the name is not found or the list is null, view is null; CanExecute only checks
			// permission, so Execute receives null and returns without opening anything.
			var view = CustomViews?.FirstOrDefault(v => v.Name == customViewName);
			if (ManageCustomViewCommand.CanExecute(view))
				ManageCustomViewCommand.Execute(view);
		}

		#endregion

		#region NewCustomViewCommand

		private DelegateCommand _newCustomViewCommand;
		public DelegateCommand NewCustomViewCommand
		{
			get { return _newCustomViewCommand ?? (_newCustomViewCommand = new DelegateCommand(NewCustomViewCommandExecute, CanAddCustomView)); }
		}

		private bool CanAddCustomView(object obj)
		{
			return CurrentUser.HasPermission(Permission.ManageCustomViews);
		}

		private void NewCustomViewCommandExecute(object obj)
		{
			// Unlike the edit path, no open document is looked up, so each call opens another
			// setup document.
			CustomViewSetupViewModel viewModel = new CustomViewSetupViewModel(this, _workspace);
			_workspace.Documents.Add(viewModel);
			_workspace.ActiveDocument = viewModel;
		}

		#endregion

		#region RemoveCustomViewCommand

		private DelegateCommand _removeCustomViewCommand;
		public DelegateCommand RemoveCustomViewCommand
		{
			get { return _removeCustomViewCommand ?? (_removeCustomViewCommand = new DelegateCommand(RemoveCustomViewExecute, CanRemoveCustomView)); }
		}

		private bool CanRemoveCustomView(object obj)
		{
			return CurrentUser.HasPermission(Permission.ManageCustomViews);
		}

		private void RemoveCustomViewExecute(object obj)
		{
			try
			{
				CustomViewViewModel view = obj as CustomViewViewModel;
				if (view == null)
					return;

				string result = ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox(string.Format(ResourceStrings.ConfirmDeleteCustomView, view.Name), string.Format(ResourceStrings.ConfirmDelete, view.Name), new[] { ResourceStrings.Yes, ResourceStrings.Cancel }, MessageDialogIcon.Question);
				// Only the exact Yes button text deletes; Cancel or any other result leaves
				// everything unchanged.
				if (result == ResourceStrings.Yes)
				{
					// The store is updated before the list, so if Delete throws the list keeps the
					// view and the error message is shown.
					ServiceLocator.Instance.GetService<ICustomViewService>().Delete(CurrentShopCode, view.Name);
					CustomViews.Remove(view);
					// Needed because List.Remove does not notify the bound view.
					CollectionViewSource.GetDefaultView(CustomViews).Refresh();
				}
			}
			catch (Exception e)
			{
				Logger.LogError("Exception caught trying to delete custom view from database.");
				Logger.LogException(e);
				ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox(ResourceStrings.ProblemDeletingView);
			}
		}

		#endregion

		#region ExportAllViewsCommand

		private DelegateCommand _exportAllViewsCommand;
		public DelegateCommand ExportAllViewsCommand
		{
			get { return _exportAllViewsCommand ?? (_exportAllViewsCommand = new DelegateCommand(ExportAllViewsExecute, CanExportViews)); }
		}

		private bool CanExportViews(object obj)
		{
			return CurrentUser.HasPermission(Permission.ManageCustomViews);
		}

        private void ExportAllViewsExecute(object obj)
		{
			try
			{
				List<CustomViewViewModel> views;
				CustomViewViewModel view = obj as CustomViewViewModel;
				// With no view parameter every view is reloaded from the service, ignoring the
				// current filter; a single view parameter exports just that one.
				if (view == null)
					views = ServiceLocator.Instance.GetService<ICustomViewService>().GetAllCustomViews(CurrentShopCode).ToList();
				else
				{
					views = new List<CustomViewViewModel>();
					views.Add(view);
				}

				using (var dialog = new FolderBrowserDialog())
				{
					dialog.Description = "Select a folder to save custom views to.";
					dialog.ShowNewFolderButton = true;
					// Any result other than Cancel goes on to export.
					if (dialog.ShowDialog() == DialogResult.Cancel)
						return;

                    string savePath = dialog.SelectedPath;
					if (!Directory.Exists(savePath))
						Directory.CreateDirectory(savePath);

					foreach (CustomViewViewModel viewModel in views)
					{
						// Path separators in a name become underscores, so a view named
						// "Sales/Daily" is written as "Sales_Daily.xaml"; the import path applies
						// the same mapping to match files back.
						using (StreamWriter writer = new StreamWriter(Path.Combine(savePath, viewModel.Name.Replace("\\", "_").Replace("/", "_") + ".xaml")))
						{
							writer.Write(viewModel.XamlData);
						}
					}
				}
			}
			catch (Exception e)
			{
				Logger.LogException(e);
				ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox(ResourceStrings.FailedToExportViews, ResourceStrings.ExportFailed, MessageDialogIcon.Error);
			}
		}

		#endregion

		#region ImportMultipleViewsCommand

		private DelegateCommand _importMultipleViewsCommand;
		public DelegateCommand ImportMultipleViewsCommand
		{
			get { return _importMultipleViewsCommand ?? (_importMultipleViewsCommand = new DelegateCommand(ImportMultipleViewsExecute, CanImportViews)); }
		}

		private bool CanImportViews(object obj)
		{
			return CurrentUser.HasPermission(Permission.ManageCustomViews);
		}

        private void ImportMultipleViewsExecute(object obj)
		{
			try
			{
				using (var dialog = new FolderBrowserDialog())
				{
					dialog.Description = "Select a folder that contains the custom views to import.";
					dialog.ShowNewFolderButton = false;
					if (dialog.ShowDialog() == DialogResult.Cancel)
						return;

                    string loadPath = dialog.SelectedPath;
                    ICustomViewService viewService = ServiceLocator.Instance.GetService<ICustomViewService>();
                    List<CustomViewViewModel> savedViews = viewService.GetAllCustomViews(CurrentShopCode).ToList();
					
					foreach (var file in Directory.GetFiles(loadPath, "*.xaml"))
					{
						string viewName = Path.GetFileNameWithoutExtension(file);
                        // File names are compared with saved names under the same mapping as
                        // export, so "Sales_Daily.xaml" matches "Sales/Daily"; files with no
                        // matching saved view are skipped, so import only updates existing views
                        // and never creates one.
                        CustomViewViewModel view = savedViews.FirstOrDefault(v => v.Name.Replace("\\", "_").Replace("/", "_") == viewName);

						//if we didn't find a custom view to import
						if (view == null)
							continue;

						using (StreamReader reader = new StreamReader(file))
						{
							string viewXaml = reader.ReadToEnd();
							view.XamlData = viewXaml;
						}

                        CustomViewSetupViewModel viewModel = _workspace.Documents.OfType<CustomViewSetupViewModel>().FirstOrDefault(d => d.SelectedView == view || (d.SelectedView?.Name == view.Name));

						//already open so bring it back into focus
						if (viewModel != null)
						{
							// An open document for this view has its text replaced by the file
							// contents, which overwrites any unsaved edits in it.
							viewModel.Document.Text = view.XamlData;
							_workspace.ActiveDocument = viewModel;
						}
						else
						{
							viewModel = new CustomViewSetupViewModel(view, _workspace);
							_workspace.Documents.Add(viewModel);
							_workspace.ActiveDocument = viewModel;
						}

						//save the changes to the database
						viewService.AddOrUpdate(view, CurrentShopCode);
					}
					
					// Reloads once after the loop so the list shows the imported XAML from the
					// store.
					RefreshCustomViews();
				}
			}
			catch (Exception e)
			{
				Logger.LogException(e);
				ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox(ResourceStrings.FailedToExportViews, ResourceStrings.ExportFailed, MessageDialogIcon.Error);
			}
		}

		#endregion

		#region RefreshCommand

		private DelegateCommand _refreshCommand;
		public DelegateCommand RefreshCommand
		{
			get { return _refreshCommand ?? (_refreshCommand = new DelegateCommand(RefreshCommandExecute)); }
		}

		private void RefreshCommandExecute(object obj)
		{
			RefreshShowingWaitCursor();
        }

        #endregion

        public ManageCustomViewsViewModel(SystemManagerViewModel workspace, string mibeniaShopCode)
			: base(workspace)
		{
			Title = "Custom Views";
			// Falls back to the user's own shop when none is given; this must happen before
			// RefreshCustomViews, which loads by CurrentShopCode.
			CurrentShopCode = mibeniaShopCode ?? CurrentUser.AARShopCode;
			RefreshCustomViews();
		}

		public void RefreshCustomViews()
		{
			ICustomViewService service = ServiceLocator.Instance.GetService<ICustomViewService>();
			CustomViews = service.GetAllCustomViews(CurrentShopCode).ToList();
			// A new list gets a new default view, so the grouping is added once per load and does
			// not pile up across refreshes.
			CollectionViewSource.GetDefaultView(CustomViews)
						.GroupDescriptions
						.Add(new PropertyGroupDescription("ApplicationName"));

			CollectionViewSource.GetDefaultView(CustomViews).Filter = FilterCustomViews;
		}

		private string _customViewFilter;
		public string CustomViewFilter
		{
			get { return _customViewFilter; }
			set
			{
				if (Equals(value, _customViewFilter))
					return;

				_customViewFilter = value;
				OnPropertyChanged("CustomViewFilter");
				// Re-runs FilterCustomViews over the items so the new text takes effect
				// immediately.
				CollectionViewSource.GetDefaultView(CustomViews).Refresh();
			}
		}

		private bool FilterCustomViews(object obj)
		{
			var view = obj as CustomViewViewModel;
			if (view == null)
				return false;

			if (string.IsNullOrEmpty(CustomViewFilter))
				return true;

			// Case-insensitive substring match, so the filter "sal" shows "Daily Sales" but hides
			// "Inventory".
			return view.Name.IndexOf(CustomViewFilter, StringComparison.OrdinalIgnoreCase) >= 0;
		}

		public override void Refresh()
		{
			RefreshCustomViews();
		}

		private DelegateCommand _clearFilterCommand;
		public DelegateCommand ClearFilterCommand
		{
			get { return _clearFilterCommand ?? (_clearFilterCommand = new DelegateCommand(ClearFilterExecute)); }
		}
		private void ClearFilterExecute(object obj)
		{
			// A null filter makes FilterCustomViews accept every view, so the full list is shown
			// again.
			CustomViewFilter = null;
		}

	}
}
