using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.ServiceModel;
using NorraZo;
using NorraZo.Models;
using IUpdateServiceApp = UpdateServiceController.UpdateService1.IUpdateServiceApp;

namespace ALRATRA.UpdateClient
{
    /// <summary>
    /// A station's side of the update service (NorraZo, basic HTTP): the running program (the entry
    /// assembly) asks for its new version, installs it over its own folder, sends its logs for help,
    /// and keeps its entry in the service's station list.
    /// </summary>
    public static class Updater
    {
        private static BasicHttpBinding _binding;
        private static EndpointAddress _address;
        private static UpdateStation _station;

        public static Action<string> LogInfo { get; set; } = s => { };
        public static Action<Exception> LogException { get; set; } = ex => { };

        /// <summary>
        /// The version on the server, as the last GetCurrentVersionNumber found it.
        /// </summary>
        public static string Vos { get; private set; }

        /// <summary>
        /// Points the updater at the service and tells it that this station runs.
        /// </summary>
        public static void Connect(string address)
        {
            // An application's files come in one message
            _binding = new BasicHttpBinding
            {
                MaxReceivedMessageSize = int.MaxValue,
                SendTimeout = TimeSpan.FromMinutes(10),
                ReaderQuotas = { MaxArrayLength = int.MaxValue, MaxStringContentLength = int.MaxValue }
            };
            _address = new EndpointAddress(address);

            _station = new UpdateStation
            {
                AarShopCode = MachineSettings.AARShopCode,
                MachineNumber = MachineSettings.MachineNumber,
                Application = MachineSettings.ApplicationName,
                ComputerName = Environment.MachineName,
                CurrentVersion = GetLocalVersion(),
                LastStartup = Process.GetCurrentProcess().StartTime,
                Active = true
            };
            PutStation();
        }

        /// <summary>
        /// Tells the service that this station stops; does nothing when never connected.
        /// </summary>
        public static void NotifyStationShutdown()
        {
            if (_station == null) return;
            _station.Active = false;
            PutStation();
        }

        public static string GetLocalVersion()
        {
            return Assembly.GetEntryAssembly().GetName().Version.ToString();
        }

        public static bool UpdateIsAvailable(string appName, string machineId, string shopCode)
        {
            return Call(s => s.UpdateIsAvailable(appName, machineId, shopCode, GetLocalVersion()));
        }

        public static string GetCurrentVersionNumber(string appName, string machineId, string shopCode)
        {
            return Vos = Call(s => s.GetCurrentVersionNumber(appName, machineId, shopCode));
        }

        /// <summary>
        /// Writes the server's files of the application over the running program's folder. Files in
        /// use can't be overwritten, but can be renamed: each old file is kept as .old. The program
        /// restarts to run the new version.
        /// </summary>
        public static bool DoUpdate(string appName, string machineId, string shopCode, Func<double, string, bool> progress)
        {
            var files = Call(s => s.GetAppFiles(appName, machineId, shopCode));
            if (files == null) return false;

            var folder = AppFolder;
            var done = 0;
            foreach (var file in files)
            {
                progress?.Invoke(100.0 * done++ / files.Count, "Installing " + file.Key);
                var path = Path.Combine(folder, file.Key);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                if (File.Exists(path))
                {
                    File.Delete(path + ".old");
                    File.Move(path, path + ".old");
                }
                File.WriteAllBytes(path, file.Value);
            }
            progress?.Invoke(100, "Update installed.");
            LogInfo($"{appName} updated: {files.Count} files installed in {folder}.");
            return true;
        }

        /// <summary>
        /// Zips the program's .log files (those of its subfolders too, when asked).
        /// </summary>
        public static SupportFile GetLogs(bool includeSubfolders)
        {
            var folder = AppFolder;
            using (var stream = new MemoryStream())
            {
                using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
                {
                    foreach (var log in Directory.GetFiles(folder, "*.log", includeSubfolders ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly))
                    {
                        // The logger keeps today's file open
                        using (var file = File.Open(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        using (var entry = zip.CreateEntry(log.Substring(folder.Length).TrimStart(Path.DirectorySeparatorChar)).Open())
                        {
                            file.CopyTo(entry);
                        }
                    }
                }
                return new SupportFile { Name = $"{Environment.MachineName} Logs.zip", Data = stream.ToArray() };
            }
        }

        /// <summary>
        /// Sends a help request, with the program's logs if asked, for the service to mail to support.
        /// </summary>
        public static bool GetHelp(GetHelpRequest request, bool includeLogs, bool includeSubfolders, string ticketNumber, string ccList, string name, string email)
        {
            request.TicketNumber = ticketNumber;
            request.CcList = ccList;
            request.Name = name;
            request.UserEmail = email;
            request.SupportFiles = includeLogs ? new[] { GetLogs(includeSubfolders) } : new SupportFile[0];
            return Call(s => s.PutGetHelpRequest(request));
        }

        /// <summary>
        /// Sends a user's feature request for the service to mail to the feature request address.
        /// </summary>
        public static bool RequestFeature(GetRequestFeature request)
        {
            return Call(s => s.PutFeatureRequest(request));
        }

        private static string AppFolder => Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);

        private static void PutStation()
        {
            try
            {
                Call(s => s.PutUpdateStation(_station));
            }
            catch (Exception ex)
            {
                LogException(ex);
            }
        }

        private static T Call<T>(Func<IUpdateServiceApp, T> call)
        {
            // A factory for each call: under Mono, closing a channel closes its factory too
            var factory = new ChannelFactory<IUpdateServiceApp>(_binding, _address);
            try
            {
                return call(factory.CreateChannel());
            }
            finally
            {
                factory.Abort();
            }
        }
    }
}
