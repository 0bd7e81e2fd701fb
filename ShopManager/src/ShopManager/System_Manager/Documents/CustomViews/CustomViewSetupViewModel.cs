using System;
using System.Collections.ObjectModel;
using ALRATRA.Logging;
using BRIRAVIK.Common;
using BRIRAVIK.Security;
using BRIRAVIK.Services;
using BRIRAVIK.Services.Resources;
using BRIRAVIK.Services.Services;
using BRIRAVIK.Services.ViewModels;
using ICSharpCode.AvalonEdit.Document;
using SystemManager;

namespace ShopManager.System_Manager.Documents.CustomViews
{
    /// <summary>
    /// Edits one custom view of the shop: its XAML in the editor (Document) beside a preview that
    /// EditCustomViewView rebuilds when UpdateXamlPreview is raised. Saving stores the XAML in the
    /// view through the custom view service.
    /// </summary>
    public class CustomViewSetupViewModel : SystemManager.DocumentViewModel
    {
        private readonly string _shopCode;
        private bool _editorShown;
        private DelegateCommand _saveCommand;
        private DelegateCommand _toggleEditorCommand;
        private DelegateCommand _refreshPreviewCommand;

        /// <summary>
        /// Opens a saved view.
        /// </summary>
        public CustomViewSetupViewModel(CustomViewViewModel view, SystemManagerViewModel workspace)
            : this(view, workspace?.SettingsViewModel?.ManageCustomViewsViewModel?.CurrentShopCode ?? CurrentUser.AARShopCode, workspace)
        {
        }

        /// <summary>
        /// Starts a new view of the tool's shop.
        /// </summary>
        public CustomViewSetupViewModel(ManageCustomViewsViewModel tool, SystemManagerViewModel workspace)
            : this(new CustomViewViewModel { Name = "New View" }, tool.CurrentShopCode, workspace)
        {
            HasChanged = true;
        }

        private CustomViewSetupViewModel(CustomViewViewModel view, string shopCode, SystemManagerViewModel workspace)
            : base(workspace)
        {
            _shopCode = shopCode;
            SelectedView = view;
            Title = view.Name;
            Document = new TextDocument(view.XamlData ?? string.Empty);
            Document.TextChanged += (s, e) =>
            {
                HasChanged = true;
                SaveCommand.RaiseCanExecuteChanged();
            };
            HasBeenSaved = !HasChanged;
        }

        public CustomViewViewModel SelectedView { get; }

        /// <summary>
        /// The XAML being edited, bound to the editor.
        /// </summary>
        public TextDocument Document { get; }

        public string XamlString => Document.Text;

        /// <summary>
        /// The binding errors the last preview reported.
        /// </summary>
        public ObservableCollection<string> XamlBindingErrors { get; } = new ObservableCollection<string>();

        /// <summary>
        /// Raised to have the view parse XamlString again.
        /// </summary>
        public event EventHandler UpdateXamlPreview;

        /// <summary>
        /// Raised to show (true) or hide (false) the editor beside the preview.
        /// </summary>
        public event EventHandler<bool> ShowEditor;

        public DelegateCommand RefreshPreviewCommand => _refreshPreviewCommand ?? (_refreshPreviewCommand =
            new DelegateCommand(o => UpdateXamlPreview?.Invoke(this, EventArgs.Empty)));

        public DelegateCommand ToggleEditorCommand => _toggleEditorCommand ?? (_toggleEditorCommand = new DelegateCommand(o =>
        {
            _editorShown = !_editorShown;
            ShowEditor?.Invoke(this, _editorShown);
        }, o => CurrentUser.HasPermission(Permission.ManageCustomViews)));

        public DelegateCommand SaveCommand => _saveCommand ?? (_saveCommand = new DelegateCommand(o => Save(),
            o => HasChanged && CurrentUser.HasPermission(Permission.ManageCustomViews)));

        public override bool Save()
        {
            try
            {
                SelectedView.XamlData = XamlString;
                ServiceLocator.Instance.GetService<ICustomViewService>().AddOrUpdate(SelectedView, _shopCode);
                HasChanged = false;
                HasBeenSaved = true;
                SaveCommand.RaiseCanExecuteChanged();
                UpdateXamlPreview?.Invoke(this, EventArgs.Empty);
                _workspace?.SettingsViewModel?.ManageCustomViewsViewModel?.Refresh();
                return true;
            }
            catch (Exception e)
            {
                Logger.LogException(e);
                ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox(string.Format(ResourceStrings.ErrorOccurredWithMessage, e.Message), ResourceStrings.SaveFailed, MessageDialogIcon.Error);
                return false;
            }
        }
    }
}
