using System;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using ALRATRA.Logging;
using ALRATRA;
using ALRATRA.UpdateClient;
using IronBarCode;
using ShopManager.Service;
using ShopManager.View;
using ShopManager.ViewModel;
using BRIRAVIK.Security;
using BRIRAVIK.Services;
using BRIRAVIK.Services.CommonServices.Implementations;
using BRIRAVIK.Services.Services.Interfaces;


namespace ShopManager
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        public App()
        {

            var currentDomain = AppDomain.CurrentDomain;

            currentDomain.AssemblyResolve += MyResolveEventHandler;

            IronBarCode.License.LicenseKey = "YOUR-IRONBARCODE-LICENSE-KEY";

            // Using the global exception handling in case something slips through
            currentDomain.UnhandledException += CurrentDomainOnUnhandledException;
            Current.DispatcherUnhandledException += CurrentOnDispatcherUnhandledException;
        }

        private void CurrentOnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs args)
        {
            Logger.LogException(args.Exception, "Dispatcher Unhandled Exception");
            // Marking the exception handled keeps the application running after it is logged
            // instead of closing.
            args.Handled = true;
        }

        private void CurrentDomainOnUnhandledException(object sender, System.UnhandledExceptionEventArgs args)
        {
            // This event cannot stop the process from ending, so the exception is only logged.
            Logger.LogException((Exception)args.ExceptionObject, "Domain Unhandled Exception");
        }

        /// <summary>
        /// Falls back to the Plugins folder for assemblies the runtime cannot find that this
        /// assembly does not reference directly.
        /// </summary>
        System.Reflection.Assembly MyResolveEventHandler(object sender, System.ResolveEventArgs args)
        {
            try
            {
                string[] argNameSplit = args.Name.Split(',');
                string assemblyName = argNameSplit[0];
                // The third comma-separated part of a full name is the culture; a short name with
                // fewer parts gives an empty culture.
                string cultureName = argNameSplit.Length >= 3 ? argNameSplit[2] : string.Empty;
                if (assemblyName.EndsWith("XmlSerializers"))
                {
                    return null; //serializers are created on the fly in .net 4.0. these aren't included and should be ignored or will throw exceptions
                }

                // A resource request whose culture part does not end in "neutral" also returns
                // null.
                if (assemblyName.EndsWith(".resources") && !cultureName.EndsWith("neutral")) //don't try to load the resources of another culture.
                {
                    return null; // shopmanager doesn't have resources and the auto-attempts to load them will take some time
                }

                // Only names that differ from every referenced full name, version and key
                // included, are loaded from Plugins; an exact match returns null and leaves the
                // failure to the runtime.
                if (Assembly.GetExecutingAssembly()?.GetReferencedAssemblies().Select(a => a.FullName).Contains(args.Name) == false)
                {
                    // The path is built from the application's base folder, so it does not depend
                    // on the current working directory.
                    return Assembly.LoadFrom(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Plugins", argNameSplit[0] + ".dll"));
                }
                return null;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }
        }

        void CurrentUser_LogoutOccurred(object sender, LogoutEventArgs e)
        {
            Logger.LogInfo("User logged out: " + e.Message);

            // Clearing the stored user name means the next logon prompt starts without the
            // previous user filled in.
            MachineSettings.Set("StoredUserName", string.Empty);
            // Showing the logon again after a logout keeps the application from being used without
            // a signed-in user.
            ShowLogon();
        }

        /// <summary>
        /// Handles the Loaded message
        /// </summary>
        void OnLoaded(LoadedMessage obj)
        {
            ShowLogon();
        }

        private static void ShowLogon()
        {
            // The import offer appears only when no server is configured; choosing manual
            // configuration goes straight on to the logon window.
            if (!ServerManager.Servers.Any())
            {
                var result = ServiceLocator.Instance.GetService<IDialogService>()
                .ShowMessageBox("Welcome to Shop Manager." + Environment.NewLine + Environment.NewLine +
                                "It looks like you haven't configured your server yet" + Environment.NewLine + Environment.NewLine +
                                "Export the connection settings from another computer so you can import them here. Or select 'Manual configuration' to set up the server manually",
                    "Import Connections?",
                    new[] { "Import", "Manual Configuration" });

                if (result == "Import")
                {
                    ImportConnection();
                    // Settings are saved only after an import, so imported connections persist to
                    // the next start.
                    ServerManager.SaveServerSettings();
                }
            }

            // Centred over and owned by the main window; ShowDialog blocks until the logon window
            // closes.
            var logonDialog = new LogonWindow(true, true, true) {Owner = Application.Current.MainWindow, WindowStartupLocation = WindowStartupLocation.CenterOwner};
            if (logonDialog.ShowDialog() == true)
            {
                // The station registers with the update service and installs a newer version
                // (then restarts) once the shop's settings can be read.
                _ = BRIRAVIK.Common.UpdateHelper.CheckForUpdate();
            }
        }

        private static void ImportConnection()
        {
            // The XML service is registered on first use, and an existing registration is left as
            // it is.
            if (ServiceLocator.Instance.GetService<IXmlService>() == null)
            {
                ServiceLocator.Instance.AddService<IXmlService>(new XmlService());
            }

            var connectionViewModels = ServiceLocator.Instance.GetService<IXmlService>().ImportXml<ConnectionViewModel>(new ConnectionViewModel(), true);

            // A cancelled or empty import adds nothing.
            if (connectionViewModels == null || !connectionViewModels.Any())
            {
                return;
            }

            foreach (var connection in connectionViewModels)
            {
                ServerManager.Servers.Add(new DatabaseConnectionViewModel
                {
                    Name = connection.Name,
                    ConnectionString = connection.ConnectionString,
                    Lorrania6ServiceAddress = connection.Lorrania6ServiceAddress
                });
            }
        }

        private void App_OnStartup(object sender, StartupEventArgs e)
        {
            // Dialog services must be registered before any window or view model that asks the
            // locator for them is created.
            var dialogService = new DialogService();
            ServiceLocator.Instance.AddService<BRIRAVIK.Services.IDialogService>(dialogService);
            ServiceInjector.ConfigureDialogServices();

            MainWindow mainWindow = new MainWindow();

            Logger.LogInfo(string.Format("{0} - Version {1}", "Application startup", Assembly.GetEntryAssembly().GetName().Version));

            try
            {
                // force all windows to inherit the current culture (cultureinfo is unaware of language encoding in .NET so we need to set this in all windows)
                FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement), new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(System.Globalization.CultureInfo.CurrentCulture.IetfLanguageTag)));
            }
            catch (Exception exception)
            {
                Logger.LogException(exception);
            }
            // Registered before the window is shown so the LoadedMessage sent from MainWindow's
            // Loaded handler reaches this handler and opens the logon.
            Messenger.Register<LoadedMessage>(OnLoaded);

            // Listen for logouts as we don't want to be able to stay in ShopManager.
            CurrentUser.LogoutOccurred += CurrentUser_LogoutOccurred;
            // The services are built for the user who logs on (their shop code); registered on
            // each logon, before the main window's menu (subscribed next) asks them what it offers.
            CurrentUser.LoginOccurred += (s, args) => ServiceInjector.InjectServices();
            MainWindowViewModel mainWindowViewModel = new MainWindowViewModel();
            mainWindow.DataContext = mainWindowViewModel;
            
            mainWindow.Show();
            
        }
        
        protected override void OnExit(ExitEventArgs e)
        {
            Updater.NotifyStationShutdown();

            base.OnExit(e);
        }

        /// <summary>
        /// Attached to controls through CopyTextOnClickStyle; blank or whitespace-only text leaves
        /// the clipboard unchanged, and other control types do nothing.
        /// </summary>
        private void CopyTextOnClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is TextBox textBox)
            {
                if (!string.IsNullOrWhiteSpace(textBox.Text))
                {
                    Clipboard.SetText(textBox.Text);
                }

                return;
            }

            if (sender is Label label)
            {
                if (!string.IsNullOrWhiteSpace(label.Content?.ToString()))
                {
                    Clipboard.SetText(label.Content.ToString());
                }

                return;
            }

            if (sender is ComboBox comboBox)
            {
                if (!string.IsNullOrWhiteSpace(comboBox.Text))
                {
                    Clipboard.SetText(comboBox.Text);
                }
                
                return;
            }
        }
    }
}
