using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Threading;
using ALRATRA.Logging;
using NorraZo.Models;

namespace NorraZo
{
    /// <summary>
    /// Fetches new versions from the update server (FTP, UpdateSettings.FtpServer): the shop list names
    /// the suite versions that this shop (UpdateSettings.AarShopCode) runs, the suite list the version
    /// of each application in them; an application whose local version differs is replaced by its zip.
    /// </summary>
    public static class WebUpdateHelper
    {
        private static Timer _timer;
        private static List<AppVersion> _applications;

        /// <summary>
        /// (Re)starts the daily check at UpdateSettings.UpdateTime (none while it isn't set); refresh
        /// runs after each check.
        /// </summary>
        public static void StartWebUpdateChecker(List<AppVersion> applications, Action refresh)
        {
            _applications = applications;
            // The old timer is disposed before a new one is made, so a restart never leaves two
            // daily checks scheduled.
            _timer?.Dispose();
            _timer = null;

            var time = UpdateSettings.UpdateTime;
            if (time == null) return;

            // Example: at 14:00 with UpdateTime 06:00, due is -8h. It is moved to 16h, so the
            // first check runs at 06:00 the next day.
            var due = DateTime.Today + time.Value - DateTime.Now;
            if (due < TimeSpan.Zero) due += TimeSpan.FromDays(1);
            // The callback runs on a thread-pool thread, and refresh is called whether or not the
            // check succeeded.
            _timer = new Timer(_ => { CheckForWebUpdates(); refresh(); }, null, due, TimeSpan.FromDays(1));
            Logger.LogInfo($"Web update check scheduled in {due}.");
        }

        public static bool CheckForWebUpdates()
        {
            try
            {
                using (var client = new WebClient { Credentials = UpdateSettings.Credentials })
                {
                    var root = "ftp://" + UpdateSettings.FtpServer + "/" + UpdateSettings.UpdaterPath + "/";
                    var shop = UpdateShopList.FromXML(client.DownloadString(root + UpdateSettings.ShopListFileName))
                        .FirstOrDefault(s => s.AarShopCode == UpdateSettings.AarShopCode);
                    if (shop == null)
                    {
                        Logger.LogInfo($"Shop {UpdateSettings.AarShopCode} not in the shop list.");
                        return false;
                    }
                    var suites = UpdateSuiteList.FromXML(client.DownloadString(root + UpdateSettings.SuiteListFileName));

                    foreach (var shopSuite in shop.Suites)
                    {
                        var version = suites.FirstOrDefault(s => s.Name == shopSuite.SuiteName)?.Versions.FirstOrDefault(v => v.Version == shopSuite.Version);
                        // A suite or version missing from the suite list is skipped without a log
                        // entry.
                        foreach (var app in version?.Apps ?? new List<UpdateApp>())
                        {
                            var local = _applications?.FirstOrDefault(a => a.Name == app.Name);
                            // Applications not in the local list are skipped. Any difference in
                            // the version string, older or newer, triggers an install.
                            if (local == null || local.Version == app.Version) continue;

                            Logger.LogInfo($"Installing {app.Name} {app.Version} from {app.FileName}.");
                            using (var zip = new ZipArchive(new MemoryStream(client.DownloadData(root + app.FileName))))
                            {
                                // Entries with an empty Name are directory entries. Paths
                                // containing ".." are skipped. Existing files are overwritten.
                                foreach (var entry in zip.Entries.Where(e => e.Name != "" && !e.FullName.Contains("..")))
                                {
                                    var path = Path.Combine(local.FolderPath, entry.FullName);
                                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                                    entry.ExtractToFile(path, true);
                                }
                            }
                            // Set only after every entry is extracted. Any exception ends the
                            // whole check with false, and the remaining apps wait for the next
                            // run.
                            local.Version = app.Version;
                        }
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("Web update check failed.");
                Logger.LogException(ex);
                return false;
            }
        }
    }
}
