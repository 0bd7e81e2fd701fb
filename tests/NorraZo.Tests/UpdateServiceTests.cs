/*
 * Runs the update service end to end. One Host, shared by every test in the class, serves TestApp,
 * ZipApp and SubApp. Each test drives it either through station AppDomains running the real
 * Updater, or through WCF channels to its Update and Controller endpoints. Results are checked in
 * the apps root, the host folder, the registry shared with the service, and the mail queued by the
 * host's SMTP sink. Because the Host is shared, whatever one test changes there, such as ZipApp's
 * version or a saved setting, stays in place for the tests that follow.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using ALRATRA;
using ALRATRA.UpdateClient;
using NorraZo.Models;
using UpdateServiceController.UpdateService1;
using Xunit;

namespace NorraZo.Tests
{
    public partial class UpdateServiceTests : IClassFixture<Host>
    {
        /// <summary>
        /// The class fixture, created once for the class and disposed after its last test.
        /// </summary>
        private readonly Host _host;

        public UpdateServiceTests(Host host)
        {
            _host = host;
        }

        /// <summary>
        /// Emits TestApp.exe of the given version into folder, by default a new
        /// station-&lt;Guid&gt; folder under the host's Dir, and connects its Updater to the Update
        /// endpoint before returning the station.
        /// </summary>
        private Station Station(string version, string folder = null)
        {
            var station = Tests.Station.Start(folder ?? Path.Combine(_host.Dir, "station-" + Guid.NewGuid()), version);
            station.Connect(Address);
            return station;
        }

        private string Address => _host.BaseAddress + "Update";

        [Fact]
        public void TellsAStationTheCurrentVersionAndWhetherAnUpdateWaits()
        {
            var older = Station("1.0.0.0");
            Assert.Equal("2.0.0.0", older.Run(() => Updater.GetCurrentVersionNumber("TestApp", null, "ABC")));
            Assert.True(older.Run(() => Updater.UpdateIsAvailable("TestApp", null, "ABC")));

            var newer = Station("3.0.0.0");
            Assert.False(newer.Run(() => Updater.UpdateIsAvailable("TestApp", null, "ABC")));
            // With Rollback set in the registry the service shares, the older served version
            // counts as an update too; the finally removes the value so later tests see no
            // rollback.
            MachineSettings.Set("Rollback", 1);
            try
            {
                Assert.True(newer.Run(() => Updater.UpdateIsAvailable("TestApp", null, "ABC")));
            }
            finally
            {
                MachineSettings.Set("Rollback", null);
            }
        }

        [Fact]
        public void HandsAnAppsFilesToAStation()
        {
            // A fixed folder, so the files handed to the station can be read back from a known
            // path.
            var folder = Path.Combine(_host.Dir, "station");
            var station = Station("1.0.0.0", folder);
            // DoUpdate runs in the station's domain and writes into folder, because the
            // TestApp.exe there is that domain's entry assembly.
            Assert.True(station.Run(() => Updater.DoUpdate("TestApp", null, "ABC", (percent, message) => true)));

            Assert.Equal(File.ReadAllBytes(Path.Combine(_host.RootDir, "TestApp", "TestApp.exe")), File.ReadAllBytes(Path.Combine(folder, "TestApp.exe")));
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(folder, "Lib", "Extra.dll")));
            // A file two folders down keeps its path, in the list of names and in the files handed on
            Assert.Equal(new byte[] { 4, 5 }, File.ReadAllBytes(Path.Combine(folder, "Lib", "Sub", "Deep.dll")));
            // The name list is read straight from the service; the expected name is built with
            // this platform's separator, giving Lib/Sub/Deep.dll here.
            Assert.Contains(Path.Combine("Lib", "Sub", "Deep.dll"), _host.Channel<IUpdateServiceApp>("Update").GetFileNames("TestApp"));
            // The station's previous TestApp.exe is kept beside the new one as TestApp.exe.old.
            Assert.True(File.Exists(Path.Combine(folder, "TestApp.exe.old")));
        }

        [Fact]
        public void ReceivesANewVersionAsAZipAndRestoresTheBackupWhenTheInstallFails()
        {
            var service = _host.Channel<IUpdateServiceApp>("Update");
            var app = Path.Combine(_host.RootDir, "ZipApp");
            var old = File.ReadAllBytes(Path.Combine(app, "ZipApp.exe"));
            var upload = Path.Combine(_host.Dir, "upload");
            Host.EmitApp(Path.Combine(upload, "ZipApp.exe"), "1.1.0.0");
            File.WriteAllBytes(Path.Combine(upload, "Broken.dll"), new byte[1]);
            var zip = Path.Combine(_host.Dir, "ZipApp.zip");
            ZipFile.CreateFromDirectory(upload, zip);

            // A file that can't be moved (chattr +i, as a locked file on Windows) stops the backup
            // after ZipApp.exe is moved: it goes back in place
            var locked = Path.Combine(Directory.CreateDirectory(Path.Combine(app, "Lib")).FullName, "Locked.dll");
            File.WriteAllBytes(locked, new byte[1]);
            // chattr +i makes the file immutable, which needs Linux and the right to set that
            // flag; the finally clears the flag so the Lib folder can be deleted.
            System.Diagnostics.Process.Start("chattr", "+i " + locked).WaitForExit();
            try
            {
                Assert.False(service.PutNewVersion("ZipApp", "1.1.0.0", File.ReadAllBytes(zip)));
                Assert.Equal(old, File.ReadAllBytes(Path.Combine(app, "ZipApp.exe")));
            }
            finally
            {
                System.Diagnostics.Process.Start("chattr", "-i " + locked).WaitForExit();
                Directory.Delete(Path.Combine(app, "Lib"), true);
            }

            // A folder in the way of Broken.dll makes the install fail after the backup
            Directory.CreateDirectory(Path.Combine(app, "Broken.dll"));
            Assert.False(service.PutNewVersion("ZipApp", "1.1.0.0", File.ReadAllBytes(zip)));
            Assert.Equal(old, File.ReadAllBytes(Path.Combine(app, "ZipApp.exe")));

            // The third upload succeeds: the new exe replaces the old one, whose bytes are now
            // under Backup, and the service reports 1.1.0.0.
            Assert.True(service.PutNewVersion("ZipApp", "1.1.0.0", File.ReadAllBytes(zip)));
            Assert.Equal(File.ReadAllBytes(Path.Combine(upload, "ZipApp.exe")), File.ReadAllBytes(Path.Combine(app, "ZipApp.exe")));
            Assert.Equal(old, File.ReadAllBytes(Path.Combine(app, "Backup", "ZipApp.exe")));
            Assert.Equal("1.1.0.0", service.GetCurrentVersionNumber("ZipApp", null, "ABC"));

            // A file of the override tool replaces the one of the same name
            Assert.True(service.PutNewVersion("OVERRIDE", "Tool.zip", new byte[] { 1, 2, 3 }));
            Assert.True(service.PutNewVersion("OVERRIDE", "Tool.zip", new byte[] { 4 }));
            Assert.Equal(new byte[] { 4 }, File.ReadAllBytes(Path.Combine(_host.RootDir, "Uploads", "Tool.zip")));
        }

        [Fact]
        public void KeepsTheStationList()
        {
            var station = Station("1.0.0.0");
            var controller = _host.Channel<IUpdateServiceController>("Controller");
            // Connecting the station registered it with the service as active, and the list was
            // saved as UpdateStations.xml in the service's working folder.
            Assert.Contains(controller.GetUpdateStations(), s => s.Application == "TestApp" && s.ComputerName == Environment.MachineName && s.Active);
            Assert.Contains("TestApp", File.ReadAllText(Path.Combine(_host.HostDir, "UpdateStations.xml")));

            // Run needs a result, so the shutdown call is wrapped to return true.
            station.Run(() => { Updater.NotifyStationShutdown(); return true; });
            var service = _host.Channel<IUpdateServiceApp>("Update");
            // Only the computer name and application are given, and the station now reads as
            // inactive.
            Assert.False(service.GetUpdateStation(null, null, null, Environment.MachineName, null, "TestApp").Active);
        }

        [Fact]
        public void AddsAStationWhenTheSavedStationListCannotBeRead()
        {
            var folder = Directory.CreateDirectory(Path.Combine(_host.Dir, "station-list-unreadable")).FullName;
            // A malformed station list, placed in the station's folder beside its TestApp.exe.
            File.WriteAllText(Path.Combine(folder, "UpdateStations.xml"), "<not a station list");
            var station = Tests.Station.Start(folder, "1.0.0.0");
            Assert.True(station.Run(() =>
            {
                // The manager runs inside the station domain, whose entry assembly is the
                // TestApp.exe in folder; Load must not throw on the bad file, and the added
                // station must then be found by computer name and application.
                var manager = new UpdateStationManager();
                manager.Load();
                manager.AddOrUpdate(new UpdateStation { ComputerName = "PRESS-4", Application = "TestApp", LastStartup = DateTimeOffset.Now });
                return manager.Get(null, null, null, "PRESS-4", null, "TestApp") != null;
            }));
        }

        [Fact]
        public void GetsAndSavesSettings()
        {
            var controller = _host.Channel<IUpdateServiceController>("Controller");
            // Saving keeps the same root, so later tests still find the apps; the restart is
            // needed before the service serves the saved values.
            Assert.True(controller.SaveSettings(_host.RootDir, new TimeSpan(3, 30, 0), "help@example.test"));
            _host.Restart();

            var settings = controller.GetSettings();
            Assert.Equal(_host.RootDir, settings.RootDir);
            Assert.Equal(new TimeSpan(3, 30, 0), settings.UpdateTime);
            Assert.Equal("help@example.test", settings.SupportEmail);
        }

        [Fact]
        public void StartsWhenTheRootFolderIsMissing()
        {
            // The root is moved aside while the service restarts, and the root setting must still
            // be reported unchanged.
            Directory.Move(_host.RootDir, _host.RootDir + "-away");
            try
            {
                _host.Restart();
                Assert.Equal(_host.RootDir, _host.Channel<IUpdateServiceController>("Controller").GetSettings().RootDir);
            }
            finally
            {
                // Moving the root back and restarting again gives later tests a service that sees
                // the apps.
                Directory.Move(_host.RootDir + "-away", _host.RootDir);
                _host.Restart();
            }
        }

        [Fact]
        public void MailsAHelpRequestWithTheStationsLogs()
        {
            var station = Station("1.0.0.0");
            // The first StationInfo entry becomes the mail's subject.
            Assert.True(station.Run(() => Updater.GetHelp(new GetHelpRequest { StationInfo = new[] { "Press 4 stopped" } },
                true, false, null, null, "Tess Ter", "tess@example.test")));

            // Single fails if the queue shared by all tests holds no matching mail or more than
            // one; the mail must name the submitter and carry Logs.zip.
            var mail = _host.Mail.Messages.Single(m => m.Contains("Subject: Press 4 stopped"));
            Assert.Contains("Submitted by: Tess Ter", mail);
            Assert.Contains("Logs.zip", mail);
        }

        [Fact]
        public void MailsAFeatureRequest()
        {
            var station = Station("1.0.0.0");
            Assert.True(station.Run(() => Updater.RequestFeature(new GetRequestFeature
            {
                Name = "Tess Ter", UserEmail = "tess@example.test", Phone = "555", StationInfo = new[] { "A bigger font" }
            })));

            // The feature request mail is found by the submitter's name followed by Feature
            // Request, and it must hold the StationInfo text.
            var mail = _host.Mail.Messages.Single(m => m.Contains("Tess Ter Feature Request"));
            Assert.Contains("A bigger font", mail);
        }
    }
}
