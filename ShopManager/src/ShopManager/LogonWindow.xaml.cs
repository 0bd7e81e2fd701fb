/*
 * Shows a logon dialog that lets the user pick a database server, fills the user name list from
 * it, checks the database version against the application's major and minor version, and signs the
 * user in. Choosing or using a server writes its connection string into
 * BRIRAVIK.Data.Database.sqlConnectionString and sets ServerManager.SelectedServer. On Loaded the
 * server list is bound, the last used server is selected, and a remembered user name is logged on
 * without a password. The window refuses to close until a login succeeds or Cancel shuts the
 * application down, because Closing is cancelled while allowClose is false.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ShopManager.ViewModel;
using BRIRAVIK.Services;
using BRIRAVIK.Services.CommonServices.Implementations;
using BRIRAVIK.Services.Services.Interfaces;

namespace ShopManager
{
  /// <summary>
  /// Logon Window
  /// </summary>
  public partial class LogonWindow : Window
  {
    /// <summary>
    /// True to allow closing, false otherwise.
    /// </summary>
    bool allowClose = false;

    /// <summary>
    /// When true, the user name list is limited to users of the shop code stored in machine
    /// settings.
    /// </summary>
    public bool FilterUsersByShopCode { get; set; }
    public bool LoginToLocalShop { get; set; }
    /// <summary>
    /// CanRememberUser turns the stored-name feature on; RememberUser starts true when a non-blank
    /// name is already stored, and if both are true at Loaded that name is logged on without a
    /// password.
    /// </summary>
    public bool CanRememberUser { get; set; }
    public bool RememberUser { get; set; }
    /// <summary>
    /// Indicates if the Cancel button will show or not.
    /// </summary>
    public bool AllowCancel { get; set; }

    /// <summary>
    /// Indicates if the export button will show or not.
    /// </summary>
    public bool DisableExport
    {
      get { return (bool)GetValue(DisableExportProperty); }
      set { SetValue(DisableExportProperty, value); }
    }

    /// <summary>
    /// Registered as a dependency property, unlike the plain properties above, so bindings see
    /// changes made after load; Loaded sets it from whether the selected server's connection is
    /// local.
    /// </summary>
    public static readonly DependencyProperty DisableExportProperty = DependencyProperty.Register("DisableExport", typeof(bool),
  typeof(LogonWindow), new UIPropertyMetadata(false));

    /// <summary>
    /// Name of the process's entry assembly, used as the default heading; the second constructor
    /// replaces it with the caller's text.
    /// </summary>
    public string AssemblyName { get { return Assembly.GetEntryAssembly().GetName().Name; } }

    /// <summary>
    /// Instantiate a new logon window.
    /// </summary>
    public LogonWindow(bool filterUsersByShopCode = true, bool canRememberUser = false, bool allowCancel = false)
    {
      AllowCancel = allowCancel;
      FilterUsersByShopCode = filterUsersByShopCode;
      CanRememberUser = canRememberUser;
      // Points the shared data layer at the server ServerManager picked at startup, before any
      // control exists; a null selection leaves the string null.
      BRIRAVIK.Data.Database.sqlConnectionString = ServerManager.SelectedServer?.ConnectionString;
      if (CanRememberUser)
      {
        if (!string.IsNullOrWhiteSpace(ALRATRA.MachineSettings.GetString("StoredUserName", null)))
        {
          RememberUser = true;
        }
        else
        {
          RememberUser = false;
        }
      }

      InitializeComponent();

      // Makes the window its own binding source, so bindings resolve against the properties
      // declared here.
      DataContext = this;


      label_ClientType.Content = AssemblyName;
    }

    /// <summary>
    /// Instantiate a new logon window headed by the name of the application logging on.
    /// </summary>
    public LogonWindow(string clientType, bool filterUsersByShopCode, bool loginToLocalShop, bool canRememberUser, bool allowCancel)
      : this(filterUsersByShopCode, canRememberUser, allowCancel)
    {
      // Runs after the chained constructor's body, so the heading given here overrides the
      // assembly name set there.
      LoginToLocalShop = loginToLocalShop;
      label_ClientType.Content = clientType;
    }

    /// <summary>
    /// Log user in using the username and password specified
    /// </summary>
    void TryLogOn()
    {
      // The version check opens its own connection to the selected server, so a wrong or
      // unreachable server is reported before any credentials are sent.
      if (!VersionsCompatible())
        return;
            
      Mouse.OverrideCursor = Cursors.Wait;
      try
      {
        // Spaces are removed anywhere in the name, not only at the ends, and the cleaned text
        // stays in the box; for example "ab c" becomes "abc".
        textBox_UserName.Text = textBox_UserName.Text.Replace(" ", string.Empty);
        var server = comboBox_Servers.SelectedItem as DatabaseConnectionViewModel;
        // The login uses whatever server is selected in the combo box at this moment, and so does
        // the program after it (its title, the registration services).
        BRIRAVIK.Data.Database.sqlConnectionString = server?.ConnectionString;
        ServerManager.SelectedServer = server;
        // On false the window stays open and no setting is saved.
        bool success = BRIRAVIK.Security.CurrentUser.Login(textBox_UserName.Text, passwordBox_Password.Password, 0);
        Mouse.OverrideCursor = null;
        if (success)
        {
          // If the forced password change is not confirmed, the method returns before saving
          // settings or closing, so the user stays on the logon window.
          if (BRIRAVIK.Security.CurrentUser.PasswordChangeRequired)
          {
            if (ServiceLocator.Instance.GetService<IDialogService>().ShowChangePasswordDialog() != true)
            {
              Mouse.OverrideCursor = null;
              return;
            }
          }

          if (RememberUser)
          {
            ALRATRA.MachineSettings.Set("StoredUserName", BRIRAVIK.Security.CurrentUser.Username);
          }
          else if (CanRememberUser)
          {
            // Unticking the box clears the stored name, so the next start neither ticks it nor
            // signs in automatically.
            ALRATRA.MachineSettings.Set("StoredUserName", string.Empty);
          }
          // Stored so Loaded and ServerManager's static constructor preselect this server next
          // time; an empty name is stored when no server is selected.
          ALRATRA.MachineSettings.Set("LastServer", server?.Name ?? string.Empty);

          // allowClose must be set before DialogResult, because assigning DialogResult closes the
          // window and LogonWindow_OnClosing would otherwise cancel that close.
          allowClose = true;
          DialogResult = true;
        }
        else
        {
          Mouse.OverrideCursor = null;
        }
      }
      catch (Exception ex)
      {
        ALRATRA.Logging.Logger.LogException(ex);
        Mouse.OverrideCursor = null;
      }
    }

    /// <summary>
    /// Log user in using the username specified and a null password
    /// </summary>
    void TryLogOn(string userName)
    {
      if (!VersionsCompatible())
        return;

      Mouse.OverrideCursor = Cursors.Wait;
      try
      {
        // Uses the connection string already in place, normally set when Loaded selected the
        // server; unlike the other overload it saves no settings and does not read the combo box.
        bool success = BRIRAVIK.Security.CurrentUser.Login(userName, null);
        Mouse.OverrideCursor = null;

        if (success)
        {
          if (BRIRAVIK.Security.CurrentUser.PasswordChangeRequired)
          {
            if (ServiceLocator.Instance.GetService<IDialogService>().ShowChangePasswordDialog() != true)
            {
              Mouse.OverrideCursor = null;
              return;
            }
          }

          allowClose = true;
          DialogResult = success;
        }
        else
        {
          Mouse.OverrideCursor = null;
        }
      }
      catch (Exception ex)
      {
        ALRATRA.Logging.Logger.LogException(ex);
        Mouse.OverrideCursor = null;
      }
    }

    /// <summary>
    /// Guards LogonWindow_Loaded so a repeated Loaded event neither adds a second LoginFailed
    /// handler nor repeats the automatic logon.
    /// </summary>
    bool _initialized;

    void LogonWindow_Loaded(object sender, RoutedEventArgs e)
    {
      if (_initialized) 
        return;
      Mouse.OverrideCursor = null;
      // Detached again in LogonWindow_OnClosing, so the static event stops calling into this
      // window once it closes.
      BRIRAVIK.Security.CurrentUser.LoginFailed += Security_LoginFailed;

      comboBox_Servers.ItemsSource = ServerManager.Servers;
      // The handler is attached before SelectedItem is set, so selecting a server below runs
      // SelectedServerChanged, which sets the connection string and fills the user names before
      // any automatic logon.
      comboBox_Servers.SelectionChanged += SelectedServerChanged;
      // Prefers the server whose name matches the stored LastServer; if none matches, the first in
      // the list; with no servers, null.
      var lastServerConnection = ServerManager.Servers.FirstOrDefault(s => s.Name == ALRATRA.MachineSettings.GetString("LastServer", null)) ?? ServerManager.Servers.FirstOrDefault();
      comboBox_Servers.SelectedItem = lastServerConnection;
      ServerManager.SelectedServer = lastServerConnection;

      textBox_UserName.Focus();
      if (CanRememberUser && RememberUser)
      {
        string storedUserName = ALRATRA.MachineSettings.GetString("StoredUserName", null);
        if (!string.IsNullOrWhiteSpace(storedUserName))
        {
          TryLogOn(storedUserName);
        }
      }
      // DisableExport is set only here; later server changes toggle ButtonExport's visibility
      // instead.
      DisableExport = ContainsLocalConnection(ServerManager.SelectedServer?.ConnectionString);
      _initialized = true;
    }

    /// <summary>
    /// Parses the string with SqlConnection and tests its DataSource against a fixed,
    /// case-insensitive pattern whose alternatives are each anchored at both ends, so the whole
    /// data source must equal one of them. A null or blank string yields an empty ConnectionString
    /// and returns false.
    /// </summary>
    bool ContainsLocalConnection(string connection)
    {
      var connect = new SqlConnection(connection);
      if (string.IsNullOrWhiteSpace(connect.ConnectionString))
      {
        return false;
      }

      var match = System.Text.RegularExpressions.Regex.Match(connect.DataSource, @"(^Localhost$|^\\renbevia$|^localhost\\renbevia$|^127.0.0.1\\renbevia$|^127.0.0.1$|^.$)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
      return match.Success;
    }

    void SelectedServerChanged(object sender, SelectionChangedEventArgs selectionChangedEventArgs)
    {
      //Only hide the export for local Connections
      ButtonExport.Visibility = ContainsLocalConnection((comboBox_Servers.SelectedItem as DatabaseConnectionViewModel)?.ConnectionString)
                                  ? Visibility.Collapsed
                                  : Visibility.Visible;

      // Reloads the user list whenever the selection changes, including changes made by code.
      RefreshUsersAsync();
    }

    bool VersionsCompatible()
    {
      try
      {
        var server = comboBox_Servers.SelectedItem as DatabaseConnectionViewModel;
        using (var entities = new BRIRAVIK.Data.LORRANIA6Entities(server?.ConnectionString))
        {
          var dbVersion = new System.Data.Entity.Core.Objects.ObjectParameter("Version", typeof(decimal)) { Value = 1.00001 };
          entities.GetDatabaseVersion(dbVersion);
          // The decimal is formatted with an invariant culture so the decimal point parses as a
          // version separator, for example 6.2 gives Version 6.2; a whole number gets ".0".
          var versionText = Convert.ToDouble(dbVersion.Value).ToString(CultureInfo.InvariantCulture);
          Version siteDbVersion = new Version(versionText.Contains(".") ? versionText : versionText + ".0");
          Version appVersion = Assembly.GetExecutingAssembly().GetName().Version;
          if (siteDbVersion.CompareTo(new Version(appVersion.Major, appVersion.Minor)) != 0)
          {
            ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox(
            $"Looks like you may have an incompatible version of {Assembly.GetExecutingAssembly().GetName().Name}. The current application is designed for version {appVersion.Major}.{appVersion.Minor} but the database you are trying to connect to is {siteDbVersion.Major}.{siteDbVersion.Minor}",
            "Version Mismatch",
            MessageDialogIcon.Stop);
            return false;
          }

          return true;
        }
      }
      catch (Exception ex)
      {
        ALRATRA.Logging.Logger.LogException(ex);
        // Every failure is logged first; only a SqlException directly inside the caught exception
        // gets the detailed message, any other failure gets the generic text, and both return
        // false.
        var sqlException = ex.InnerException as SqlException;
        if (sqlException != null)
        {
          string message = string.Empty;
          message += "Unable to connect to master database." + Environment.NewLine;
          // Known error numbers add a fixed line; any other number falls back to the server's own
          // message.
          switch (sqlException.Number)
          {
            case 2:
              message += "Sql server nor found, offline or access denied" + Environment.NewLine;
              break;
            case 17:
              message += "Sql server does not exist or access denied" + Environment.NewLine;
              break;
            case 4060:
              message += "Offline or Invalid Database" + Environment.NewLine;
              break;
            case 18456:
              message += "Sql login failed" + Environment.NewLine;
              break;
            case 1205:
              message += "Sql deadlock victim" + Environment.NewLine;
              break;
            default:
              message += sqlException.Message + Environment.NewLine;
              break;
          }
          ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox(message);
          return false;
        }
        else
        {
          ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox("Error trying to connect. See Log files for more information");
          return false;
        }
      }
    }

    /// <summary>
    /// Refresh user names
    /// </summary>
    void RefreshUsersAsync()
    {
      // Repoints the shared connection string at the combo box selection, so changing servers
      // changes where later data calls go even before a logon.
      var server = comboBox_Servers.SelectedItem as DatabaseConnectionViewModel;
      BRIRAVIK.Data.Database.sqlConnectionString = server?.ConnectionString;
      // With no selection or an empty connection string the list is left as it was.
      if (!string.IsNullOrEmpty(BRIRAVIK.Data.Database.sqlConnectionString))
      {
        try
        {
          List<string> userNames;
          if (FilterUsersByShopCode)
          {
            userNames = BRIRAVIK.Security.Users.UserNames(ALRATRA.MachineSettings.AARShopCode);
          }
          else
          {
            userNames = BRIRAVIK.Security.Users.UserNames();
          }

          // The list is cleared only after the names are fetched, so a failed fetch keeps the
          // previous names.
          textBox_UserName.Items.Clear();
          foreach (var user in userNames)
          {
            textBox_UserName.Items.Add(user);
          }
        }
        catch (Exception ex)
        {
          ALRATRA.Logging.Logger.LogException(ex);
        }
      }
    }

    /// <summary>
    /// Shows the failure text, clears the password and returns focus to the user name; the finally
    /// block resets the wait cursor even if showing the message throws.
    /// </summary>
    void Security_LoginFailed(object sender, BRIRAVIK.Security.LoginFailedEventArgs e)
    {
      try
      {
        ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox(e.Message);
        passwordBox_Password.Password = "";
        textBox_UserName.Focus();
      }
      catch (Exception ex)
      {
        ALRATRA.Logging.Logger.LogException(ex);
      }
      finally
      {
        Mouse.OverrideCursor = null;
      }
    }

    void button_LogOn_Click(object sender, RoutedEventArgs e)
    {
      TryLogOn();
    }

    void textBox_UserName_KeyDown(object sender, KeyEventArgs e)
    {
      // Enter moves from a non-empty user name to the password box; it does not log on.
      if (e.Key == Key.Return && textBox_UserName.Text.Length > 0)
      {
        passwordBox_Password.Focus();
      }
    }

    void passwordBox_Password_KeyDown(object sender, KeyEventArgs e)
    {
      if (e.Key == Key.Return && passwordBox_Password.Password.Length > 0)
      {
        TryLogOn();
      }
      // Checked on every key press in the password box, so the warning appears or goes away on the
      // first key pressed after Caps Lock changes.
      if ((Keyboard.GetKeyStates(Key.Capital) & KeyStates.Toggled) == KeyStates.Toggled)
      {
        // The tooltip is built only once while Caps Lock stays on; later key presses leave the
        // open one in place.
        if (passwordBox_Password.ToolTip == null)
        {
          // The Caps Lock key is toggled, so show a warning.
          ToolTip caps = new ToolTip();
          caps.Content = "⚠\uFE0F Caps Lock is on";
          caps.PlacementTarget = sender as UIElement;
          caps.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
          caps.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.LightGoldenrodYellow);
          caps.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Black);
          caps.FontSize = 12;
          passwordBox_Password.ToolTip = caps;
          caps.IsOpen = true;
        }
      }
      else
      {
        if (passwordBox_Password.ToolTip is ToolTip toolTip)
        {
          toolTip.IsOpen = false;
        }
        // Clearing ToolTip lets the next time Caps Lock is found on build a fresh warning.
        passwordBox_Password.ToolTip = null;
      }
    }

    void button_Cancel_Click(object sender, RoutedEventArgs e)
    {
      allowClose = true;
      // Ends the whole application rather than just this dialog; allowClose is set first so the
      // Closing handler lets the window go.
      Application.Current.Shutdown();
    }

    void LogonWindow_OnClosing(object sender, CancelEventArgs e)
    {
      BRIRAVIK.Security.CurrentUser.LoginFailed -= Security_LoginFailed;
      // Closing by the title bar or keyboard is refused until a successful logon or Cancel sets
      // allowClose.
      if (!allowClose)
      {
        e.Cancel = true;
      }
    }

    private void button_ManageServers_Click(object sender, RoutedEventArgs e)
    {
      // Topmost is dropped so the server dialog can appear above this window; the finally block
      // restores it even if the dialog throws.
      Topmost = false;
      try
      {
        var vm = new ManageServersViewModel();
        // Preselects in the dialog the server whose name matches the combo box text.
        vm.SelectedServer = vm.Servers.FirstOrDefault(s => s.Name == comboBox_Servers.Text);
        if (ServiceLocator.Instance.GetService<IDialogService>().ShowDialog(vm, false) == true)
        {
          // Only a confirmed dialog replaces and saves the server list; the selection is then
          // matched by name, becomes null when no server in the new list has that name, and
          // setting it runs SelectedServerChanged.
          ServerManager.Servers = vm.Servers.ToList();
          ServerManager.SaveServerSettings();
          comboBox_Servers.ItemsSource = ServerManager.Servers;
          comboBox_Servers.SelectedItem = ServerManager.Servers.FirstOrDefault(s => s.Name == vm.SelectedServer?.Name);
        }
      }
      finally
      {
        Topmost = true;
      }
    }

    private void ButtonExport_OnClick(object sender, RoutedEventArgs e)
    {
      try
      {
        // Exports the server the combo box shows, the one whose connection decides whether the
        // Export button is offered.
        var server = (DatabaseConnectionViewModel)comboBox_Servers.SelectedItem;
        var dataSource = new ConnectionViewModel
        {
          Name = server.Name,
          ConnectionString = server.ConnectionString,
          Lorrania6ServiceAddress = server.Lorrania6ServiceAddress,
        };

        // An XmlService is registered on the first export when no IXmlService exists yet, and
        // reused after that.
        if (ServiceLocator.Instance.GetService<IXmlService>() == null)
        {
          ServiceLocator.Instance.AddService<IXmlService>(new XmlService());
        }

        ServiceLocator.Instance.GetService<IXmlService>()
                      .ExportXml(new List<ConnectionViewModel> { dataSource }, dataSource.Name);
      }
      catch (Exception ex)
      {
        ALRATRA.Logging.Logger.LogException(ex);
      }
    }
  }
}
