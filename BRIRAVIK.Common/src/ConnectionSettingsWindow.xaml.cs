/*
 * Backs a WPF dialog where the user edits a SQL Server connection string, then picks a shop and a
 * machine from that database and saves all of them. The window is its own DataContext, so the XAML
 * binds to the properties here, and each setter raises PropertyChanged to refresh the controls.
 * The ConnectionSettings property converts between the separate fields and a
 * SqlConnectionStringBuilder in both directions. Dropdown handlers re-query the database with
 * whatever is currently entered. The OK handler tests the connection, writes the shop, machine and
 * connection string to MachineSettings, and closes with a true result.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using ALRATRA.Logging;
using BRIRAVIK.Common.Annotations;
using BRIRAVIK.Data;
using MessageBox = System.Windows.MessageBox;
using MachineSettings = ALRATRA.MachineSettings;
using Assembly = System.Reflection.Assembly;

#nullable enable

namespace BRIRAVIK.Common
{
	/// <summary>
	/// Interaction logic for ConnectionSettingsWindow.xaml
	/// </summary>
	public partial class ConnectionSettingsWindow : Window, INotifyPropertyChanged
	{
		private List<PocoMachine?>? machines;
		private List<PocoShop?>? shops;
		private PocoShop? selectedShop;
		private PocoMachine? selectedMachine;
		private bool    integratedSecurity;
		private string? userID;
		private string? password;
		private string? dataSource;
		private string? selectedCatalog;
		private List<string>? catalogs;
		
		/// <summary>
		/// Built fresh from the bound fields on every read, so it always reflects current input.
		/// Editing the returned builder changes nothing unless it is assigned back through the
		/// setter.
		/// </summary>
		private SqlConnectionStringBuilder ConnectionSettings
		{
			get
			{
				SqlConnectionStringBuilder builder = new()
				                                     {
					                                     DataSource = DataSource,
					                                     UserID = UserID,
					                                     Password = Password,
					                                     IntegratedSecurity = IntegratedSecurity,
					                                     InitialCatalog = SelectedCatalog
				                                     };
				return builder;
			}
			set
			{
				DataSource             = value?.DataSource;
				// A null builder leaves every field null and turns integrated security on.
				IntegratedSecurity     = value?.IntegratedSecurity ?? true;
				UserID                 = value?.UserID;
				Password               = value?.Password;
				// Assigned last because setting the catalog clears the selected shop and machine.
				// Those must be picked after assigning this property, as ConnectionSettings_Load
				// does.
				SelectedCatalog        = value?.InitialCatalog;
			}
		}
		public bool IncludeMachine { get; set; }
		public bool IncludeShop { get; set; }
		
		public string? DataSource
		{
			get => dataSource;
			set 
			{ 
				dataSource = value; 
				this.OnPropertyChanged(); 
			}
		}

		

		public bool IntegratedSecurity
		{
			get => integratedSecurity;
			set
			{
				integratedSecurity = value;
				this.OnPropertyChanged();
			}
		}

		public string? UserID
		{
			get => userID;
			set
			{
				userID = value;
				this.OnPropertyChanged();
			}
		}

		public string? Password
		{
			get => password;
			set
			{
				password = value;
				this.OnPropertyChanged();
			}
		}

        public string? SelectedCatalog
		{
			get => selectedCatalog;
			set
			{
				selectedCatalog = value;
				this.OnPropertyChanged();
				//when catalog changes set seelcted shop and machine to null since theyre in the db
				this.SelectedShop    = null;
				this.SelectedMachine = null;
			}
		}

		public PocoShop? SelectedShop
		{
			get => selectedShop;
			set
			{
				// PocoShop does not override Equals, so this is a reference check. A freshly
				// loaded shop with the same code still counts as a change.
				if (Equals(value, selectedShop))
					return;
				selectedShop = value;
				this.OnPropertyChanged();
			}
		}

		public PocoMachine? SelectedMachine
		{
			get => selectedMachine;
			set
			{
				if (Equals(value, selectedMachine))
					return;
				selectedMachine = value;
				this.OnPropertyChanged();
			}
		}

        public List<PocoMachine?>? Machines
		{
			get => this.machines;
			private set
			{
				if (Equals(value, this.machines))
					return;
				this.machines = value;
				this.OnPropertyChanged();
			}
		}

        public List<PocoShop?>? Shops
		{
			get => this.shops;
			private set
			{
				if (Equals(value, this.shops))
					return;
				this.shops = value;
				this.OnPropertyChanged();
			}
		}

		public List<string>? Catalogs
		{
			get                 => catalogs;
			set
			{
				catalogs = value;
				this.OnPropertyChanged();
			}
		}

		/// <summary>
		/// Both flags default to true and are stored as properties on the window.
		/// </summary>
		public ConnectionSettingsWindow(bool includeShop = true, bool includeMachine = true)
		{
			InitializeComponent();
			this.IncludeShop = includeShop;
			this.IncludeMachine = includeMachine;
			// Makes the window its own binding source, which is why every property setter here
			// raises PropertyChanged.
			this.DataContext = this;
		}
		
		
		private void ConnectionSettings_Load(object sender, EventArgs e)
		{
			// With no saved connection string, the fields are seeded from a fixed string that
			// holds only credentials. Server and catalog stay blank for the user to fill in, and
			// integrated security stays off.
			if (string.IsNullOrEmpty(Database.sqlConnectionString))
			{
				SqlConnectionStringBuilder builder = new(" User ID=wsmslogin; Password=PASSWORD_PLACEHOLDER");
				//set the values
				ConnectionSettings = builder;
			}
			else
			{
				ConnectionSettings = new SqlConnectionStringBuilder(Database.sqlConnectionString);
				// Without a server or catalog there is nothing to query, so the shop and machine
				// lists are not loaded.
				if (string.IsNullOrEmpty(ConnectionSettings.DataSource) || string.IsNullOrEmpty(ConnectionSettings.InitialCatalog))
					return;
				try
				{
					// Opening the connection first makes an unreachable server fail here, inside
					// the try, before any list is loaded.
					using (var entities = Database.getEntities(ConnectionSettings))
					{
						if (entities.Database.Connection.State != System.Data.ConnectionState.Open)
						{
							entities.Database.Connection.Open();
						}
					}

					// Shops must be loaded and selected before machines, because GetMachineNames
					// filters by the selected shop's code. The saved shop code and machine number
					// from MachineSettings become the initial selections.
					GetShopNames();
					this.SelectedShop = this.Shops.FirstOrDefault(s => s.ShopCode == MachineSettings.AARShopCode);
					GetMachineNames();
					this.SelectedMachine = this.Machines.FirstOrDefault(m => m.Number == MachineSettings.MachineNumber);
				}
				catch
				{
					var loggedSettings = new SqlConnectionStringBuilder(Database.sqlConnectionString);
					// The password is removed so it does not reach the log.
					loggedSettings.Remove("Password");
					Logger.LogError($"Failed to connect to database with current connection settings: {loggedSettings.ConnectionString}");
				}
			}
		}

		/// <summary>
		/// Each dropdown re-queries the database, so the list follows any connection fields edited
		/// since the last load.
		/// </summary>
		private void comboBox_ShopName_DropDown(object? sender, EventArgs e)
		{
			this.GetShopNames();
		}

		private void comboBox_MachineName_DropDown(object? sender, EventArgs e)
		{
			this.GetMachineNames();
		}

		private void GetShopNames()
		{
			try
			{
				using var entities = Database.getEntities(this.ConnectionSettings.ConnectionString);

				// Each call replaces Shops with new PocoShop objects, so the next line matches the
				// previous selection by shop code rather than by reference. If no loaded shop has
				// that code, the selection becomes null.
				this.Shops = entities.Shops!.Select(s => new PocoShop() {Name = s.ShopName, ShopCode = s.AARShopCode})
				                     .ToList();
				this.SelectedShop = this.Shops.FirstOrDefault(s => s.ShopCode == this.SelectedShop?.ShopCode);
			}
			catch
			{
				// Any failure, such as a bad connection string, empties the list rather than
				// showing an error.
				this.Shops = null;
			}
		}

		private void GetMachineNames()
		{
			try
			{
				// Only machines whose ApplicationType equals the running executable's assembly
				// name and whose shop code matches the selected shop are listed.
				var appName = Assembly.GetEntryAssembly()!.GetName().Name;
				using var entities = Database.getEntities(this.ConnectionSettings.ConnectionString);
				var shopcode = this.SelectedShop?.ShopCode;
				this.Machines = entities.Machines
				                        .Where(m => m.AARShopCode == shopcode && m.ApplicationType == appName)
				                        .Select(m => new PocoMachine() {Name = m.MachineName, Number = m.MachineNumber})
				                        .ToList();

				// Re-selects by machine number. For example, if machine 3 was selected and the new
				// list has a machine numbered 3, that new object becomes the selection; otherwise
				// nothing is selected.
				this.SelectedMachine = this.Machines.FirstOrDefault(m => m.Number == this.SelectedMachine?.Number);
			}
			catch
			{
				this.Machines = null;
			}
		}



		private void ComboBox_Databases_DropDownOpened(object sender, EventArgs e)
		{
			this.GetCatalogs();
		}

		private void GetCatalogs()
		{
			List<string> result = new();
			try
			{
				// Lists every database on the server using the current settings. The names are
				// sorted, and on any failure the dropdown gets an empty list.
				SqlDataAdapter catalogAdapter = new("SELECT name FROM sys.databases", this.ConnectionSettings.ConnectionString);

				DataTable catalogs = new DataTable();
				catalogAdapter.Fill(catalogs);
				foreach (DataRow catalog in catalogs.Rows)
				{
					result.Add(catalog.Field<string>("name"));
				}

				result.Sort();
				this.Catalogs = result;
			}
			catch
			{
				this.Catalogs = new List<string>();
			}
		}

		private void button_OK_Click(object sender, RoutedEventArgs e)
		{
			var result = MessageBox.Show("The application may require a restart for connection settings to take effect. Do you wish to continue?", "Restart Required",
			                             MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes);

			// Answering No to the restart prompt leaves the dialog open with nothing saved.
			if (result == MessageBoxResult.Yes)
			{
				//test the connection then save it.
				try
				{
					using (var entities = Database.getEntities(this.ConnectionSettings.ConnectionString))
					{
						if (entities.Database.Connection.State != System.Data.ConnectionState.Open)
						{
							entities.Database.Connection.Open();
						}
					}
				}

				catch
				{
					// A failed connection test offers a choice: Yes returns to the dialog without
					// saving, and No carries on and saves the untested settings.
					var result_2 = MessageBox.Show(this, "Database connection failed.  Press 'Yes' to edit your changes before saving.  Press 'No' to continue with your existing changes.",
					                               "Database connection failed.", MessageBoxButton.YesNo, MessageBoxImage.Exclamation,
					                               MessageBoxResult.Yes);

					if (result_2 == MessageBoxResult.Yes)
					{
						return;
					}
				}


				try
				{
					// A failure here is only logged, so the connection string is still written
					// below.
					SaveMachineSettings();
				}
				catch( Exception err)
				{
					Logger.LogException(err);
				}

				if (this.ConnectionSettings != null )
				{
					try
					{
						// Stored under Database\ConnectString in MachineSettings. If this fails, a
						// message is shown, but the dialog still closes with a true result.
						MachineSettings.Set($@"Database\ConnectString", this.ConnectionSettings.ConnectionString);
					}
					catch
					{
						MessageBox.Show($@"Failed to save settings. Check your permission settings and try again.");
						Logger.LogError(@"Failed to save settings to registry, check registry permission settings.");
					}
				}

				this.DialogResult = true;
				this.Close();
			}
		}

		/// <summary>
		/// This method will simply save off the selected settings
		/// </summary>
		private void SaveMachineSettings()
		{
			try
			{
				// These comparisons only decide what gets logged. The values are written after the
				// try block regardless.
				if (this.SelectedShop?.ShopCode != MachineSettings.AARShopCode)
				{
					Logger.LogInfo(@"Shop Information Updated", @"SaveMachineSettings");
					Logger.LogInfo($"Shop Name = {this.SelectedShop?.Name}", @"SaveMachineSettings");
					Logger.LogInfo($"Shop Code = {this.SelectedShop?.ShopCode}", @"SaveMachineSettings");
				}

				if (this.SelectedMachine?.Number != MachineSettings.MachineNumber)
				{
					Logger.LogInfo(@"Machine Information Updated", @"SaveMachineSettings");
					Logger.LogInfo($"Machine Name = {this.SelectedMachine?.Name}", @"SaveMachineSettings");
					Logger.LogInfo($"Machine Number = {this.SelectedMachine?.Number}", @"SaveMachineSettings");
				}
			}
			catch
			{
				Logger.LogError($"Database connection failed, cannot verify: AARShopCode - {this.SelectedShop?.ShopCode}, MachineNumber = {this.SelectedMachine?.Number}");
			}

			MachineSettings.AARShopCode = this.SelectedShop?.ShopCode;

			// A missing machine, or one with a null number, is stored as 0.
			MachineSettings.MachineNumber = this.SelectedMachine?.Number ?? 0;
		}

		private void button_Cancel_Click(object sender, RoutedEventArgs e)
		{
			this.DialogResult = false;
			this.Close();
		}

		public event PropertyChangedEventHandler? PropertyChanged;

		[NotifyPropertyChangedInvocator]
		protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
		{
			this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		private void Button_TestConnection_Click(object sender, RoutedEventArgs e)
		{
			// Uses a plain SqlConnection instead of the entity layer, so it only checks that the
			// server accepts the connection string. On failure, the exception text is shown to the
			// user.
			SqlConnection connection = new SqlConnection(ConnectionSettings.ConnectionString);
			try
			{
				connection.Open();
				MessageBox.Show("Test Connection Succeeded");
				connection.Close();
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message);
			}
		}
	}

	/// <summary>
	/// Bindable shop row. Only Name and ShopCode raise PropertyChanged; the remaining
	/// auto-properties do not notify.
	/// </summary>
	public class PocoShop : INotifyPropertyChanged
	{
		private string? _name;
		private string? _shopCode;
		

		public string? Name
		{
			get => _name;
			set
			{
				if (Equals(value, _name))
					return;
				_name = value;
				this.OnPropertyChanged();
			}
		}

        public string? ShopCode
		{
			get => _shopCode;
			set
			{
				if (Equals(value, _shopCode))
					return;
				_shopCode = value;
				this.OnPropertyChanged();
			}
		}

		public string? SPLC { get; set; }

		public string? PerformerCode { get; set; }

		public string? Address { get; set; }

		public string? ReportName { get; set; }

		public event PropertyChangedEventHandler? PropertyChanged;

		protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
		{
			this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
	}

	/// <summary>
	/// Bindable machine row with a nullable Number. Each of its four properties raises
	/// PropertyChanged only when the value actually changes.
	/// </summary>
	public class PocoMachine : INotifyPropertyChanged
	{
		private string? _name;
		private short?  _number;
		private bool    _isSelected;
		private string? _shopCode;

		public string? ShopCode
		{
			get => _shopCode;
			set
			{
				if (Equals(value, _shopCode))
					return;
				_shopCode = value;
				this.OnPropertyChanged();
			}
		}

        public string? Name
		{
			get => _name;
			set
			{
				if (Equals(value, _name))
					return;
				_name = value;
				this.OnPropertyChanged();
			}
		}

        public short? Number
		{
			get => _number;
			set
			{
				if (Equals(value, _number))
					return;
				_number = value;
				this.OnPropertyChanged();
			}
		}

		public bool IsSelected
		{
			get => _isSelected;
			set
			{
				if (Equals(value, _isSelected))
					return;
				_isSelected = value;
				this.OnPropertyChanged();
			}
		}

		public event PropertyChangedEventHandler? PropertyChanged;

		protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
		{
			this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
	}


}
