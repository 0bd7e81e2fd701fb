namespace BRIRAVIK.Services
{
    using System;
    using System.Collections.Generic;
    using System.Windows;
    using BRIRAVIK.Common;
    using BRIRAVIK.Services.ViewModels;
    using System.Threading;
    using System.Linq;
    using ShopManager;
    using ShopManager.View;

    /// <summary>
    /// Shows the dialogs and windows registered for view models.
    /// </summary>
    public class DialogService : IDialogService
    {
        /// <summary>
        /// Gets or sets the view types registered by view model type.
        /// </summary>
        private Dictionary<Type, Type> Dialogs { get; set; }

        /// <summary>
        /// Gets the main window for this application.
        /// </summary>
        /// <value>
        /// The main window.
        /// </value>
        private Window MainWindow
        {
            get
            {
                // Application.Current is read on every access, so a main window set or replaced
                // after this service is built is still picked up; this returns null until one is
                // set.
                return Application.Current.MainWindow;
            }
        }
        
        /// <summary>
        /// Constructor
        /// </summary>
        public DialogService()
        {
            Dialogs = new Dictionary<Type, Type>();
        }

        /// <summary>
        /// Registers the specified view model type.
        /// </summary>
        /// <param name="viewModelType">Type of the view model.</param>
        /// <param name="viewType">Type of the view.</param>
        public void Register(Type viewModelType, Type viewType)
        {
            // Registering a view model type again replaces its view rather than throwing, so the
            // last registration wins.
            if (this.Dialogs.ContainsKey(viewModelType))
            {
                this.Dialogs[viewModelType] = viewType;
            }
            else
            {
                this.Dialogs.Add(viewModelType, viewType);
            }
        }

        /// <summary>
        /// Checks whether a view with the specified type is registered or not
        /// </summary>
        /// <param name="viewModelType"></param>
        /// <returns></returns>
        public bool HasDialog(Type viewModelType)
        {
            return this.Dialogs.ContainsKey(viewModelType);
        }

        /// <summary>
        /// Shows the dialog registered for the specified view model.
        /// </summary>
        /// <param name="viewModel"></param>
        /// <returns></returns>
        public bool? ShowDialog(object viewModel, bool topMost = false)
        {
            return Application.Current.Dispatcher.Invoke(() =>
                {
                    // The lookup uses the runtime type exactly, so a view registered for a base
                    // class is not found for a derived view model and the result is false.
                    if (this.Dialogs.ContainsKey(viewModel.GetType()))
                    {
                        // Get the type to create
                        var dialogType = this.Dialogs[viewModel.GetType()];

                        // Create the dialog
                        var dialog = Activator.CreateInstance(dialogType) as Window;

                        // A registered type that is not a Window makes the cast yield null, and
                        // the call returns false without showing anything.
                        if (dialog != null)
                        {
                            if (topMost)
                                dialog.Topmost = true;

                            // Show the dialog
                            return this.ShowDialog(viewModel, dialog);
                        }                       
                    }

                    // False here means "nothing was shown", which callers cannot tell apart from a
                    // dialog the user declined.
                    return false;
                });
        }

        /// <summary>
        /// The overload is chosen from the argument's static type, so an ICloseable passed as
        /// object goes to the other overload and never gets its close request wired.
        /// </summary>
        public bool? ShowDialog(ICloseable viewModel, bool topMost = false)
        {
            return Application.Current.Dispatcher.Invoke(() =>
            {
                if (this.Dialogs.ContainsKey(viewModel.GetType()))
                {
                    // Get the type to create
                    var dialogType = this.Dialogs[viewModel.GetType()];

                    // Create the dialog
                    var dialog = Activator.CreateInstance(dialogType) as Window;

                    if (dialog != null)
                    {
                        if (topMost)
                            dialog.Topmost = true;

                        // Show the dialog
                        return this.ShowDialog(viewModel, dialog);
                    }
                }

                return false;
            });
        }

        /// <summary>
        /// Shows the specified view model
        /// </summary>
        /// <param name="viewModel"></param>
        /// <param name="dialog"></param>
        /// <returns></returns>
        public bool? ShowDialog(object viewModel, Window dialog)
        {
            return Application.Current.Dispatcher.Invoke(() =>
                {
                    dialog.DataContext = viewModel;

                    // A hidden main window cannot own a dialog, so it is only used as the owner
                    // while visible; otherwise the dialog centres on the screen.
                    if (this.MainWindow != null && this.MainWindow.IsVisible)
                    {
                        dialog.Owner = this.MainWindow;
                        dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    }
                    else
                    {
                        dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                    }
                  
                    return dialog.ShowDialog();
                });
        }

        /// <summary>
        /// Shows the specified view model
        /// </summary>
        /// <param name="viewModel"></param>
        /// <param name="dialog"></param>
        /// <returns></returns>
        public bool? ShowDialog(ICloseable viewModel, Window dialog)
        {
            return Application.Current.Dispatcher.Invoke(() =>
            {
                dialog.DataContext = viewModel;

                if (this.MainWindow != null && this.MainWindow.IsVisible)
                {
                    dialog.Owner = this.MainWindow;
                    dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                }
                else
                {
                    dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                }

                // The handler is declared before it is assigned so that it can unsubscribe itself;
                // without that the view model would keep the closed dialog alive and close it
                // again on a later request.
                EventHandler<bool?> closeHandler = null;
                closeHandler = (s, e) =>
                {
                    viewModel.OnCloseDialog -= closeHandler;

                    // Setting DialogResult throws when the window was not shown modally or is
                    // already closing; the error is swallowed so that Close in finally still runs.
                    // The close request can come from any thread, so this runs on the window's
                    // thread.
                    dialog.Dispatcher.Invoke(() =>
                    {
                        try { dialog.DialogResult = e; }catch { }
                        finally
                        {
                            dialog.Close();
                        }
                    });
                };
                viewModel.OnCloseDialog += closeHandler;

                // ShowDialog blocks until the window closes, and its result is the value set from
                // the view model's close event.
                return dialog.ShowDialog();
            });
        }

        /// <summary>
        /// Shows the specified view model
        /// </summary>
        /// <param name="viewModel"></param>
        public void Show(object viewModel, bool maximized = false)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (this.Dialogs.ContainsKey(viewModel.GetType()))
                {
                    // Get the type to create
                    var dialogType = this.Dialogs[viewModel.GetType()];

                    // Create the dialog
                    var dialog = Activator.CreateInstance(dialogType) as Window;

                    if (dialog != null)
                    {
                        // Show the dialog
                        this.Show(viewModel, dialog, maximized);
                    }
                }
            });
        }

        /// <summary>
        /// Shows the window registered for the specified view model.
        /// </summary>
        /// <param name="viewModel"></param>
        public void Show(ICloseable viewModel, bool maximized = false)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (this.Dialogs.ContainsKey(viewModel.GetType()))
                {
                    // Get the type to create
                    var dialogType = this.Dialogs[viewModel.GetType()];

                    // Create the dialog
                    var dlg = Activator.CreateInstance(dialogType) as Window;

                    if (dlg != null)
                    {
                        EventHandler<bool?> closeHandler = null;
                        closeHandler = (s, e) =>
                        {
                            viewModel.OnCloseDialog -= closeHandler;
                            // The close request can come from any thread, so Close is marshalled
                            // to the thread that owns the window.
                            dlg.Dispatcher.Invoke(() => dlg.Close());
                        };
                        viewModel.OnCloseDialog += closeHandler;

                        // Show the dialog
                        this.Show(viewModel, dlg, maximized);
                    }
                }
            });            
        }

        /// <summary>
        /// Shows the specified view model
        /// </summary>
        /// <param name="viewModel"></param>
        /// <param name="dialog"></param>
        public void Show(object viewModel, Window dialog, bool maximized = false)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                dialog.DataContext = viewModel;

                if (this.MainWindow != null && this.MainWindow.IsVisible)
                {
                    dialog.Owner = this.MainWindow;
                    dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                }
                else
                {
                    dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                }

                if (maximized)
                    dialog.WindowState = WindowState.Maximized;
                dialog.Show();
            });
        }

        /// <summary>
        /// Shows the specified view model
        /// </summary>
        /// <param name="viewModel"></param>
        /// <param name="dialog"></param>
        public void Show(ICloseable viewModel, Window dialog, bool maximized = false)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                dialog.DataContext = viewModel;

                if (this.MainWindow != null && this.MainWindow.IsVisible)
                {
                    dialog.Owner = this.MainWindow;
                    dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                }
                else
                {
                    dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                }

                if (maximized)
                    dialog.WindowState = WindowState.Maximized;

                // The handler is attached before Show so that a close request raised while the
                // window opens is not missed.
                EventHandler<bool?> closeHandler = null;
                closeHandler = (s, e) =>
                {
                    viewModel.OnCloseDialog -= closeHandler;
                    dialog.Dispatcher.Invoke(() => dialog.Close());
                };
                viewModel.OnCloseDialog += closeHandler;

                dialog.Show();
            });
        }


        /// <summary>
        /// Shows the login dialog.
        /// </summary>
        /// <param name="useOnScreenKeyboard"></param>
        /// <param name="allowCancel"></param>
        /// <param name="canRememberUser"></param>
        /// <returns></returns>
        public bool? ShowLoginDialog(bool useOnScreenKeyboard, bool allowCancel = false, bool canRememberUser = false)
        {
            return Application.Current.Dispatcher.Invoke(() =>
            {
                if (useOnScreenKeyboard)
                {
                    var dialog = new LogonTouchWindow("BRIRAVIK Application", allowCancel);
                    this.SetOwner(dialog);
                    return dialog.ShowDialog();
                }
                else
                {
                    var dialog = new LogonWindow("BRIRAVIK Application", true, true, canRememberUser, allowCancel);
                    this.SetOwner(dialog);
                    return dialog.ShowDialog();
                }
            });
        }

        /// <summary>
        /// Shows the connection settings dialog.
        /// </summary>
        /// <returns></returns>
        public bool? ShowConnectionSettingsDialog()
        {
            return Application.Current.Dispatcher.Invoke(() =>
                {
                    var dialog = new ConnectionSettingsWindow(true, true);
                    this.SetOwner(dialog);
                    return dialog.ShowDialog();
                });
        }

        /// <summary>
        /// Sets the owner to the specified dialog.
        /// </summary>
        /// <param name="dialog">The dialog.</param>
        private void SetOwner(Window dialog)
        {
            // Only a null main window is tested here, unlike the ShowDialog overloads; assigning a
            // main window that cannot be an owner throws, and the catch falls back to screen
            // centring.
            if (this.MainWindow == null)
            {
                dialog.Owner = null;
                dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
            else
            {
                try
                {
                    dialog.Owner = this.MainWindow;
                    dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                }
                catch
                {
                    dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                }
            }
        }

        /// <summary>
        /// Shows the change password dialog.
        /// </summary>
        /// <returns></returns>
        public bool? ShowChangePasswordDialog()
        {
            // This runs on the calling thread, not through the dispatcher, so it must be called
            // from the UI thread.
            var dialog = new ChangePasswordWindow();
            this.SetOwner(dialog);
            return dialog.ShowDialog();
        }

        /// <summary>
        /// Shows the progress dialog.
        /// </summary>
        /// <param name="viewModel">The view model.</param>
        public void ShowProgressDialog(ProgressViewModel viewModel)
        {
            // This flag is written on the progress thread and read by the polling loop below.
            bool progressShown = false;

            // The progress window runs on its own STA thread with its own dispatcher, so it keeps
            // updating while the UI thread is busy.
            var progressThread = new Thread(() =>
            {
                Window dialog;

                if (this.Dialogs.ContainsKey(viewModel.GetType()))
                {
                    // Get the type to create
                    var dialogType = this.Dialogs[viewModel.GetType()];

                    // Create the dialog
                    dialog = (Window)Activator.CreateInstance(dialogType);
                    dialog.DataContext = viewModel;
                    dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                }
                else
                {
                    dialog = new ProgressPopup()
                    {
                        DataContext = viewModel,
                        WindowStartupLocation = WindowStartupLocation.CenterScreen
                    };
                }

                EventHandler<bool?> closeHandler = null;
                closeHandler = (s, e) => {
                    viewModel.OnCloseDialog -= closeHandler;
                    // Send priority closes the window before the dispatcher is shut down on the
                    // next line; shutting down ends Dispatcher.Run and lets the thread finish.
                    dialog.Dispatcher.Invoke(() => dialog.Close(), System.Windows.Threading.DispatcherPriority.Send);
                    dialog.Dispatcher.InvokeShutdown();
                };
                viewModel.OnCloseDialog += closeHandler;

                dialog.Loaded += (sender, e) =>
                {
                    progressShown = true;
                };
                dialog.Show();

                // This pumps messages for the progress window until the close handler calls
                // InvokeShutdown.
                System.Windows.Threading.Dispatcher.Run();
            });

            progressThread.SetApartmentState(ApartmentState.STA);
            // As a background thread, it does not keep the process alive if the progress dialog is
            // never closed.
            progressThread.IsBackground = true;
            progressThread.Start();

            // The caller blocks until the window has loaded, so a close request cannot arrive
            // before the window exists; if the window never loads, this loop never ends.
            while (!progressShown)
            {
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Shows the message box.
        /// </summary>
        /// <param name="text">The text.</param>
        /// <param name="caption">The caption.</param>
        /// <param name="buttons">The buttons.</param>
        /// <param name="icon">The icon.</param>
        /// <param name="defaultButtonIndex">Index of the default button.</param>
        /// <returns></returns>
        public string ShowMessageBox(string text, string caption, string[] buttons, MessageDialogIcon icon, int defaultButtonIndex = 0)
        {
            return Application.Current.Dispatcher.Invoke(() =>
            {
                var dialogViewModel = new MessageDialogViewModel
                                          {
                                              Text = text,
                                              Buttons = new List<MessageDialogButton>(buttons.Select(x => new MessageDialogButton(x))),
                                              Caption = caption,
                                              Icon = icon
                                          };

                // An index outside the button list throws in ElementAt; the error is ignored, so
                // no button is marked as default.
                try
                {
                    // Mark the default button.
                    dialogViewModel.Buttons.ElementAt(defaultButtonIndex).IsDefault = true;
                }
                catch
                {
                    // ignored.
                }

                var dialog = new MessageDialogWindow() { 
                    DataContext = dialogViewModel 
                };
                // A modal result other than true, such as closing the window, yields null instead
                // of a button text.
                return Application.Current.Dispatcher.Invoke(() =>
                {
                    SetOwner(dialog);
                    return dialog.ShowDialog();
                }) == true ? dialogViewModel.Result : null;
            });
        }

        /// <summary>
        /// Shows the message box.
        /// </summary>
        /// <param name="text">The text.</param>
        /// <param name="caption">The caption.</param>
        /// <param name="buttons">The buttons.</param>
        /// <returns></returns>
        public string ShowMessageBox(string text, string caption, params string[] buttons)
        {
            return this.ShowMessageBox(text, caption, buttons, MessageDialogIcon.None);
        }

        /// <summary>
        /// Shows the message box.
        /// </summary>
        /// <param name="text">The text.</param>
        /// <param name="caption">The caption.</param>
        /// <param name="icon">The icon.</param>
        /// <returns></returns>
        public string ShowMessageBox(string text, string caption, MessageDialogIcon icon)
        {
            return this.ShowMessageBox(text, caption, new [] { "Ok" }, icon);
        }

        /// <summary>
        /// Shows the message box.
        /// </summary>
        /// <param name="text">The text.</param>
        /// <param name="caption">The caption.</param>
        /// <returns></returns>
        public string ShowMessageBox(string text, string caption)
        {
            return this.ShowMessageBox(text, caption, new [] { "Ok" });
        }

        /// <summary>
        /// Shows the message box.
        /// </summary>
        /// <param name="text">The text.</param>
        /// <returns></returns>
        public string ShowMessageBox(string text)
        {
            return this.ShowMessageBox(text, string.Empty);
        }

        /// <summary>
        /// Shows the import report dialog.
        /// </summary>
        /// <returns></returns>
        public bool? ShowImportReportDialog()
        {
            // This Windows Forms dialog gets no owner and is shown on the calling thread.
            RENBEVIA.Reports.formImportReport dialog = new RENBEVIA.Reports.formImportReport();
            dialog.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            dialog.ShowInTaskbar = false;
            var result = dialog.ShowDialog();
            // Any other DialogResult, such as None, Retry or Ignore, leaves the result null.
            bool? dialogResult = null;

            if (result == System.Windows.Forms.DialogResult.OK
                || result == System.Windows.Forms.DialogResult.Yes)
                dialogResult = true;

            if (result == System.Windows.Forms.DialogResult.No
                || result == System.Windows.Forms.DialogResult.Cancel
                || result == System.Windows.Forms.DialogResult.Abort)
                dialogResult = false;
                
               
            return dialogResult;
        }
        
        
    }
}
