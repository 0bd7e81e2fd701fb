using System.IO;
using System.IO.Compression;
using System.Linq;
using ALRATRA.UpdateClient;
using NorraZo.Models;
using UpdateServiceController.UpdateService1;
using Xunit;

namespace NorraZo.Tests
{
    /// <summary>
    /// A new version's files in subfolders, the backup that stations aren't sent, and the offline help request's PDF.
    /// </summary>
    public partial class UpdateServiceTests
    {
        [Fact]
        public void InstallsANewVersionsSubfoldersAndSendsStationsNoBackup()
        {
            var service = _host.Channel<IUpdateServiceApp>("Update");
            var app = Path.Combine(_host.RootDir, "SubApp");
            var upload = Path.Combine(_host.Dir, "SubApp-upload");
            Host.EmitApp(Path.Combine(upload, "SubApp.exe"), "1.1.0.0");
            Directory.CreateDirectory(Path.Combine(upload, "Lib", "Sub"));
            File.WriteAllBytes(Path.Combine(upload, "Lib", "Sub", "New.dll"), new byte[] { 7 });
            // The zip is written beside the upload folder, not into the folder being zipped.
            ZipFile.CreateFromDirectory(upload, upload + ".zip");
            var zip = File.ReadAllBytes(upload + ".zip");

            // A folder in the way of Lib/Sub/New.dll makes the install fail: the old version's subfolder files come back
            Directory.CreateDirectory(Path.Combine(app, "Lib", "Sub", "New.dll"));
            // The install fails, and the old version's file is back in Lib.
            Assert.False(service.PutNewVersion("SubApp", "1.1.0.0", zip));
            Assert.Equal(new byte[] { 9 }, File.ReadAllBytes(Path.Combine(app, "Lib", "Old.dll")));

            // The same zip now installs, so the failed attempt left nothing in the way.
            Assert.True(service.PutNewVersion("SubApp", "1.1.0.0", zip));
            Assert.Equal(new byte[] { 7 }, File.ReadAllBytes(Path.Combine(app, "Lib", "Sub", "New.dll")));
            // The old version's files go under Backup, keeping their subfolders.
            Assert.Equal(new byte[] { 9 }, File.ReadAllBytes(Path.Combine(app, "Backup", "Lib", "Old.dll")));

            var folder = Path.Combine(_host.Dir, "station-subapp");
            Assert.True(Station("1.0.0.0", folder).Run(() => Updater.DoUpdate("SubApp", null, "ABC", (percent, message) => true)));
            Assert.Equal(new byte[] { 7 }, File.ReadAllBytes(Path.Combine(folder, "Lib", "Sub", "New.dll")));
            // Backup stays on the server and is never handed on.
            Assert.False(Directory.Exists(Path.Combine(folder, "Backup")));
        }

        [Fact]
        public void MailsAnOfflineHelpRequestWithItsPdf()
        {
            var controller = _host.Channel<IUpdateServiceController>("Controller");
            Assert.True(controller.PutOfflineGetHelpRequest(new GetHelpRequest
            {
                Name = "Tess Ter", UserEmail = "tess@example.test", StationInfo = new[] { "Offline at press 2" },
                SupportFiles = new[] { new SupportFile { Name = "Press 2 Log.pdf", Data = new byte[] { 37, 80, 68, 70 } } }
            }));

            // All tests share one sink, so each looks up its mail by a subject no other test uses;
            // Single fails on none or on two.
            Assert.Contains("Press 2 Log.pdf", _host.Mail.Messages.Single(m => m.Contains("Subject: Offline at press 2")));
        }
    }
}
