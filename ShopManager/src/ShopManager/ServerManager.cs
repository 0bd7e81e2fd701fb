/*
 * Holds the process-wide list of database servers and the current selection, loaded from machine
 * settings when the class is first used. The static constructor fills Servers and selects the one
 * named by the LastServer setting, or the first one, so a selection exists before any window reads
 * it. Each assignment to SelectedServer raises ServerChanged with a null sender.
 * SaveServerSettings rewrites the stored servers from the list, so callers replace Servers first
 * and then save.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using ALRATRA.Logging;
using ShopManager.ViewModel;

namespace ShopManager
{
	public static class ServerManager
	{
		private static DatabaseConnectionViewModel _selectedServer;

		/// <summary>
		/// A public field that callers may replace outright; LoadServerSettings appends to whatever
		/// list it holds, without clearing it.
		/// </summary>
		public static List<DatabaseConnectionViewModel> Servers = new List<DatabaseConnectionViewModel>();

		public static DatabaseConnectionViewModel SelectedServer
		{
			get => _selectedServer;
			// There is no equality check, so the event fires on every assignment, including the
			// same server or null.
			set
			{
				_selectedServer = value;
				OnServerChanged(_selectedServer);
			}
		}

		public static event EventHandler<ServerChangedEventArgs> ServerChanged;

		static void OnServerChanged(DatabaseConnectionViewModel newServer)
		{
			ServerChanged?.Invoke(null, new ServerChangedEventArgs(newServer));
		}

		static ServerManager()
		{
			LoadServerSettings();

			SelectedServer =
				Servers.FirstOrDefault(s => s.Name == ALRATRA.MachineSettings.GetString("LastServer", null)) ??
				Servers.FirstOrDefault();
		}

		/// <summary>
		/// Loads the list of servers and connection strings from the registry
		/// </summary>
		public static void LoadServerSettings()
		{
			try
			{
				// Load the servers from the machine settings
				var connections = ALRATRA.MachineSettings.GetSubGroupNames("Servers");
				// Newest format: one subgroup per server, holding its connection string and
				// service address.
				foreach (var con in connections)
				{
					var name = con;
					var connection = ALRATRA.MachineSettings.GetString($@"Servers\{con}\ConnectionString", null);
					var service = ALRATRA.MachineSettings.GetString($@"Servers\{con}\Lorrania6ServiceAddress", null);
					var loggerUrl = ALRATRA.MachineSettings.GetString(@"Servers\" + con + @"\Lorrania6CallbackAddress", null);
					var loggerPort = ALRATRA.MachineSettings.GetString(@"Servers\" + con + @"\Lorrania6CallbackPort", null);

					// An empty stored address becomes null, mirroring SaveServerSettings, which
					// writes null as an empty string, so a server saved without an address loads
					// back with null.
					if (service == string.Empty)
					{
						service = null;
					}

					Servers.Add(new DatabaseConnectionViewModel
					{
						Name = name,
						ConnectionString = connection,
						Lorrania6ServiceAddress = service
					});
				}
			}
			catch
			{
				// ignored
			}

			// Each fallback runs only when every earlier source produced no servers.
			if (Servers.Count == 0)
			{
				try
				{
					// Load the servers stored as plain values
					var connections = ALRATRA.MachineSettings.GetGroup("Servers");
					foreach (var connection in connections)
					{
						var name = connection.Key;
						// Older format: each value under Servers pairs a name with its connection
						// string; a value that is not a string gives a null connection string.
						var connect = connection.Value as string;
						Servers.Add(new DatabaseConnectionViewModel
						{
							Name = name,
							ConnectionString = connect,
							Lorrania6ServiceAddress = null
						});
					}
				}
				catch (Exception ex)
				{
					Logger.LogException(ex);
				}
			}
			// If none loaded, check for old connection string and user name and password
			if (Servers.Count == 0)
			{
				try
				{
					// Oldest format: a single connection string whose user and password are stored
					// separately as Unicode bytes and merged into it; the server is named after
					// its data source.
					string connectString = ALRATRA.MachineSettings.GetString(@"Database\ConnectString", null);

					

					if (connectString != null)
					{
						Logger.LogInfo("Connection string converted to Servers list");
						var userId = ALRATRA.MachineSettings.GetBinary(@"Database\UserID", null);
						var userName = userId != null ? Encoding.Unicode.GetString(userId) : "wsmslogin";
						var password = ALRATRA.MachineSettings.GetBinary(@"Database\Password", null);
						var passwd = password != null ? Encoding.Unicode.GetString(password) : "PASSWORD_PLACEHOLDER";
						var connectionStringBuilder = new SqlConnectionStringBuilder(connectString)
						{
							UserID = userName,
							Password = passwd
						};

						Servers.Add(new DatabaseConnectionViewModel
						{
							Name = connectionStringBuilder.DataSource,
							ConnectionString = connectionStringBuilder.ConnectionString
						});
					}
				}
				catch (Exception ex)
				{
					Logger.LogException(ex);
				}
			}
		}

		/// <summary>
		/// Saves the list of servers and connection strings to the registry
		/// </summary>
		public static void SaveServerSettings()
		{
			try
			{
				// Names stored as subgroups that no longer appear in Servers; for example stored A
				// and B with a list of A and C yields B for deletion, after which A is overwritten
				// and C added.
				var storedServerNames = ALRATRA.MachineSettings.GetSubGroupNames("Servers")?
																.Where(name => Servers.All(s => s.Name != name))
																.Select(name => name).ToList();

				if (storedServerNames != null && storedServerNames.Any())
				{
					// Get rid of anything that we have passed over
					foreach (var name in storedServerNames)
					{
						try
						{
							// Each deletion failure is swallowed so one missing key does not stop
							// the rest.
							ALRATRA.MachineSettings.RootKey.OpenSubKey(ALRATRA.MachineSettings.AppKey)?.OpenSubKey(@"Servers", Microsoft.Win32.RegistryKeyPermissionCheck.ReadWriteSubTree)?.DeleteSubKey(name);
						}
						catch (Exception)
						{
							// Ignore if key doesn't exist (never existed or deleted)
						}
					}
				}

				// Every plain value under Servers is removed, since servers are written back only
				// as subgroups below.
				storedServerNames = ALRATRA.MachineSettings.GetGroup("Servers").Select(kvp => kvp.Key).ToList();
				if (storedServerNames.Any())
				{
					// Get rid of older stuffs
					foreach (var name in storedServerNames)
					{
						try
						{
							ALRATRA.MachineSettings.RootKey.OpenSubKey(ALRATRA.MachineSettings.AppKey)?.OpenSubKey("Servers", Microsoft.Win32.RegistryKeyPermissionCheck.ReadWriteSubTree)?.DeleteValue(name);
						}
						catch (Exception)
						{
							// Ignore if key doesn't exist (never existed or deleted)
						}
					}
				}
			}
			catch (Exception)
			{
				// Ignore if key doesn't exist (never existed or deleted)
			}

			// Servers with empty names are not written; null connection strings and addresses are
			// stored as empty strings.
			foreach (var server in Servers.Where(s => !string.IsNullOrEmpty(s.Name)))
			{
				var serverInfo = new Dictionary<string, object>
				                 {
					                 {"ConnectionString", server.ConnectionString ?? ""},
					                 {"Lorrania6ServiceAddress", server.Lorrania6ServiceAddress ?? ""}
				                 };

				ALRATRA.MachineSettings.SetGroup($@"Servers\{server.Name}", serverInfo);
			}
		}
	}

	/// <summary>
	/// Carries the newly selected server, which may be null.
	/// </summary>
	public class ServerChangedEventArgs : EventArgs
	{
		private readonly DatabaseConnectionViewModel _server;

		public DatabaseConnectionViewModel NewServer => _server;

		public ServerChangedEventArgs(DatabaseConnectionViewModel server)
		{
			_server = server;
		}
	}
}
