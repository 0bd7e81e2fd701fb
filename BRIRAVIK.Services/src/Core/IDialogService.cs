using System;
using System.Windows;
using BRIRAVIK.Services.ViewModels;

namespace BRIRAVIK.Services
{
    /// <summary>
    /// Shows the windows registered for view models, message boxes and the program's own dialogs.
    /// </summary>
    public interface IDialogService
    {
        /// <summary>
        /// Register pairs a view model type with its window type; HasDialog tells whether such a
        /// pair exists.
        /// </summary>
        void Register(Type viewModelType, Type viewType);
        bool HasDialog(Type viewModelType);
        /// <summary>
        /// An argument whose static type is ICloseable picks the ICloseable overloads as the more
        /// specific match; cast it to object to pick these.
        /// </summary>
        bool? ShowDialog(object viewModel, bool topMost = false);
        bool? ShowDialog(ICloseable viewModel, bool topMost = false);
        bool? ShowDialog(object viewModel, Window dialog);
        bool? ShowDialog(ICloseable viewModel, Window dialog);
        void Show(object viewModel, bool maximized = false);
        void Show(ICloseable viewModel, bool maximized = false);
        void Show(object viewModel, Window dialog, bool maximized = false);
        void Show(ICloseable viewModel, Window dialog, bool maximized = false);
        bool? ShowLoginDialog(bool useOnScreenKeyboard, bool allowCancel = false, bool canRememberUser = false);
        bool? ShowConnectionSettingsDialog();
        bool? ShowChangePasswordDialog();
        void ShowProgressDialog(ProgressViewModel viewModel);
        /// <summary>
        /// defaultButtonIndex is an index into buttons, 0 by default.
        /// </summary>
        string ShowMessageBox(string text, string caption, string[] buttons, MessageDialogIcon icon, int defaultButtonIndex = 0);
        string ShowMessageBox(string text, string caption, params string[] buttons);
        string ShowMessageBox(string text, string caption, MessageDialogIcon icon);
        string ShowMessageBox(string text, string caption);
        string ShowMessageBox(string text);
        bool? ShowImportReportDialog();
    }
}
