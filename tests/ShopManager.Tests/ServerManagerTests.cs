using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ALRATRA;
using ShopManager;
using ShopManager.ViewModel;
using Xunit;

namespace ShopManager.Tests
{
    /// <summary>
    /// ServerManager keeps the servers in the machine settings (the registry; under Mono the file
    /// registry), each test under its own application key.
    /// </summary>
    public class ServerManagerTests : IDisposable
    {
        /// <summary>
        /// A fresh key for each test keeps stored servers from passing between tests; the static
        /// list is cleared as well.
        /// </summary>
        public ServerManagerTests()
        {
            MachineSettings.AppKey = "ShopManager.Tests." + Guid.NewGuid().ToString("N");
            ServerManager.Servers.Clear();
        }

        public void Dispose()
        {
            MachineSettings.RootKey.DeleteSubKeyTree(MachineSettings.AppKey, false);
            ServerManager.Servers.Clear();
        }

        /// <summary>
        /// Clearing first means the list holds only what the settings give back.
        /// </summary>
        private static List<DatabaseConnectionViewModel> Reload()
        {
            ServerManager.Servers.Clear();
            ServerManager.LoadServerSettings();
            return ServerManager.Servers;
        }

        [Fact]
        public void SavedServersLoadBackAndRemovedOnesAreDeleted()
        {
            ServerManager.Servers.Add(new DatabaseConnectionViewModel { Name = "Shop", ConnectionString = "Data Source=shop;Initial Catalog=L6", Lorrania6ServiceAddress = "http://127.0.0.1:8000" });
            ServerManager.Servers.Add(new DatabaseConnectionViewModel { Name = "Test", ConnectionString = "Data Source=test" });
            // This server has no name, and only the named ones are expected to load back.
            ServerManager.Servers.Add(new DatabaseConnectionViewModel { ConnectionString = "Data Source=unnamed" });
            ServerManager.SaveServerSettings();

            // Server names are registry key names: they compare without case (Mono's registry gives
            // them in lower case).
            var loaded = Reload().OrderBy(s => s.Name).ToList();
            Assert.Equal(new[] { "Shop", "Test" }, loaded.Select(s => s.Name), StringComparer.OrdinalIgnoreCase);
            Assert.Equal("Data Source=shop;Initial Catalog=L6", loaded[0].ConnectionString);
            Assert.Equal("http://127.0.0.1:8000", loaded[0].Lorrania6ServiceAddress);
            // An empty address is saved as "" and read back as none.
            Assert.Null(loaded[1].Lorrania6ServiceAddress);

            // Saving after a removal must delete the removed server's stored entry as well.
            ServerManager.Servers.Remove(loaded[1]);
            ServerManager.SaveServerSettings();
            Assert.Equal(new[] { "Shop" }, Reload().Select(s => s.Name), StringComparer.OrdinalIgnoreCase);
        }

        [Fact]
        public void ServersStoredAsPlainValuesAreImportedAndRewrittenAsGroups()
        {
            // In the old layout, each server is a plain value in the Servers group, named after
            // the server and holding its connection string.
            MachineSettings.SetGroup("Servers", new Dictionary<string, object> { { "Old", "Data Source=old" } });

            var loaded = Reload();
            Assert.Equal("Old", loaded.Single().Name);
            Assert.Equal("Data Source=old", loaded.Single().ConnectionString);

            // Saving writes the servers as subgroups and leaves no plain values, yet they still
            // load back the same.
            ServerManager.SaveServerSettings();
            Assert.Empty(MachineSettings.GetGroup("Servers"));
            Assert.Equal(new[] { "Old" }, MachineSettings.GetSubGroupNames("Servers"), StringComparer.OrdinalIgnoreCase);
            Assert.Equal("Data Source=old", Reload().Single().ConnectionString);
        }

        [Fact]
        public void TheOldSingleConnectionIsImportedWithItsStoredCredentials()
        {
            // The user and password are stored as UTF-16 bytes, and the loaded server must have
            // them in its connection string.
            MachineSettings.Set(@"Database\ConnectString", "Data Source=legacy;Initial Catalog=L5");
            MachineSettings.Set(@"Database\UserID", Encoding.Unicode.GetBytes("operator"));
            MachineSettings.Set(@"Database\Password", Encoding.Unicode.GetBytes("secret"));

            var server = Reload().Single();
            // The imported server is named after the Data Source of the old connection string.
            Assert.Equal("legacy", server.Name);
            Assert.Contains("User ID=operator", server.ConnectionString);
            Assert.Contains("Password=secret", server.ConnectionString);
        }
    }
}
