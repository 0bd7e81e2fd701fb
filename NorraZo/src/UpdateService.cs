using ALRATRA.Logging;
using NorraZo.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.ServiceModel;
using System.Text;

namespace NorraZo
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Single)]
    public class UpdateService : IUpdateServiceApp, IUpdateServiceController
    {
        private List<AppVersion>    _applications;
        private FileSystemWatcher   _exeWatcher;
        private UpdateStationManager    _stationManager;
        private UpdateStationList       _queuedUpdates;
        private DateTime                _lastRefresh;

        /// <summary>
        /// The update service instance
        /// </summary>
        public UpdateService()
        {
            Logger.LogInfo("Update Service Initializing.");
            ALRATRA.MachineSettings.AppKey = "Update Service";

            // Get list of managed applications
            UpdateLocalAppVersions();

            // Start web update checker with method to refresh app versions
            WebUpdateHelper.StartWebUpdateChecker(_applications, UpdateLocalAppVersions);

            // Create tablet updates manager
            _stationManager = new UpdateStationManager();
            _stationManager.Load();
        }

        /// <summary>
        /// Refreshes the list of managed applications and their current versions
        /// </summary>
        private void UpdateLocalAppVersions()
        {
            // Create a list of applications managed by the update service
            _applications = new List<AppVersion>();

            // Stop file watcher so it doesn't get triggered
            StopFileWatcher();

            // Loop through each folder within the service RootPath
            foreach (KeyValuePair<string, string> app in GetAppList() ?? new Dictionary<string, string>())
            {
                try
                {
                    // Get the first .exe file in folder
                    var exePath = Directory.GetFiles(app.Value, "*.exe", SearchOption.TopDirectoryOnly).FirstOrDefault();
                    if (exePath != null)
                    {
                        // Add applicatoin info to list
                        var application = new AppVersion()
                        {
                            Name        = app.Key,
                            ExePath     = exePath,
                            FolderPath  = app.Value,
                            Version     = GetExecutableVersion(exePath)
                        };

                        _applications.Add(application);
                        Logger.LogInfo($"Application {application.Name} current version {application.Version}");
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex);
                }
            }

            // Restart file watcher
            StartFileWatcher();
            _lastRefresh = DateTime.Now;
        }

        /// <summary>
        /// Returns the list of applications managed by the update service with their name and 
        /// folder path
        /// </summary>
        private Dictionary<string,string> GetAppList()
        {
            try
            {
                Dictionary<string, string> apps = new Dictionary<string, string>();

                var rootDirectory = new DirectoryInfo(UpdateSettings.RootPath);
                foreach (var folder in rootDirectory.GetDirectories())
                {
                    apps.Add(folder.Name, folder.FullName);
                }

                return apps;
            }
            catch (Exception ex)
            {
                Logger.LogError($"Failed to get app list from folder structure.");
                Logger.LogException(ex);
                return null;
            }
        }

        /// <summary>
        ///  Service method to retrieve current version number of the specified application
        /// </summary>
        public string GetCurrentVersionNumber(string appName, string machineId, string shopCode)
        {
            string version;
            try
            {
                version = _applications.FirstOrDefault(a => a.Name == appName)?.Version;
            }
            catch (Exception ex)
            {
                Logger.LogError($"Failed to get version number of {appName}");
                Logger.LogException(ex);
                version = null;
            }

            Logger.LogInfo($"Returning {appName} version = {version}");
            return version;
        }

        /// <summary>
        ///  Get the file path (name only) of each file in the applications folder path
        /// </summary>
        public List<string> GetFileNames(string appName)
        {
            // Update this.applications list
            UpdateLocalAppVersions();

            // Get local folder path
            var folderPath = _applications.First(a => a.Name == appName).FolderPath;

            var fileList = GetFileNames(basePath: folderPath, subdirectoryPath: null);

            return fileList;
        }

        /// <summary>
        /// Collects a list of file names recursively from the specified folder
        /// </summary>
        public static List<string> GetFileNames(string basePath, string subdirectoryPath)
        {
            var fileNames = new List<string>();

            try
            {
                var dirInfo = new DirectoryInfo(subdirectoryPath == null ? basePath : Path.Combine(basePath, subdirectoryPath));

                // Collect files in current folder
                var includeExtensions = new[] { ".exe", ".dll" };
                foreach (var file in dirInfo
                    .EnumerateFiles()
                    .Where(f => includeExtensions.Contains(f.Extension, StringComparer.OrdinalIgnoreCase)))
                {
                    fileNames.Add(file.Name);
                }

                var excludeDirectories = new[] { "Backup" };

                // Collect files in subdirectories recursively
                foreach (var dir in dirInfo.EnumerateDirectories()
                    .Where(d => !excludeDirectories.Contains(d.Name, StringComparer.OrdinalIgnoreCase)))
                {
                    var relativeDir = subdirectoryPath == null ? dir.Name : Path.Combine(subdirectoryPath, dir.Name);
                    foreach (var relativePath in GetFileNames(basePath, relativeDir))
                    {
                        fileNames.Add(Path.Combine(dir.Name, relativePath));
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError($"Failed to collect files from {basePath}/{subdirectoryPath}");
                Logger.LogException(ex);
                fileNames = null;
            }

            return fileNames;
        }

        /// <summary>
        /// Service method to return all of the files from the managed folder as byte arrays.
        /// </summary>
        public Dictionary<string, byte[]> GetFiles(string appName)
        {
            // Update this.applications list
            UpdateLocalAppVersions();

            // Get local folder path
            var folderPath = _applications.First(a => a.Name == appName).FolderPath;

            var files = GetFiles(folderPath, null);

            return files;
        }

        /// <summary>
        /// Returns the specified file as an array of bytes
        /// </summary>
        public byte[] GetFile(string appName, string filePath)
        {
            // Update this.applications list
            UpdateLocalAppVersions();

            // Get local folder path as base path
            var basePath = _applications.First(a => a.Name == appName).FolderPath;

            // Get file path
            var fullPath = CombineWithinBase(basePath, filePath);

            // Open a file stream
            using (var fileStream = File.Open(fullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // Copy file stream to byte array
                var fileBytes = new byte[fileStream.Length];
                fileStream.Read(fileBytes, 0, (int)fileStream.Length);
                fileStream.Close();

                return fileBytes;
            }
        }

        /// <summary>
        /// Copies all files from the local folder to a dictionary with file paths and bytes
        /// </summary>
        public Dictionary<string, byte[]> GetAppFiles(string appName, string machineId, string shopCode)
        {
            // Update this.applications list
            UpdateLocalAppVersions();

            // Get local folder path
            var folderPath = _applications.First(a => a.Name == appName).FolderPath;

            var files = GetFiles(folderPath, null);

            return files;
        }

        /// <summary>
        /// Copies all files from the local folder to a dictionary with file paths and bytes
        /// </summary>
        private Dictionary<string, byte[]> GetFiles(string basePath, string subdirectoryPath)
        {
            var files = new Dictionary<string, byte[]>();

            try
            {
                var dirInfo = new DirectoryInfo(subdirectoryPath == null ? basePath : Path.Combine(basePath, subdirectoryPath));

                // Collects files within local folder
                foreach (var file in dirInfo.EnumerateFiles().Where(f => f.Extension == ".exe" || f.Extension == ".dll" || f.Extension == ".CAB"))
                {
                    // Open file stream and add file bytes and file paths to dictionary
                    using (var fileStream = File.Open(file.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        var fileBytes = new byte[fileStream.Length];
                        fileStream.Read(fileBytes, 0, (int)fileStream.Length);
                        fileStream.Close();

                        files[file.Name] = fileBytes;
                        Logger.LogInfo("Returning file: " + file.Name);
                    }
                }

                // Collect files in subdirectories recursively, except the backup of the previous version
                foreach (var dir in dirInfo.EnumerateDirectories().Where(d => !d.Name.Equals("Backup", StringComparison.OrdinalIgnoreCase)))
                {
                    var relativeDir = subdirectoryPath == null ? dir.Name : Path.Combine(subdirectoryPath, dir.Name);
                    foreach (var relativePath in GetFiles(basePath, relativeDir))
                    {
                        files.Add(Path.Combine(dir.Name, relativePath.Key), relativePath.Value);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError($"Failed to collect files from {basePath}/{subdirectoryPath}");
                Logger.LogException(ex);
                files = null;
            }

            return files;
        }

        /// <summary>
        /// Service method to poll for a new version number
        /// </summary>
        public bool UpdateIsAvailable(string appName, string machineId, string shopCode, string versionNumber)
        {
            try
            {
                // Refresh application versions if cache is expired
                if (_lastRefresh.AddMinutes(1) < DateTime.Now) UpdateLocalAppVersions();

                var application = _applications.FirstOrDefault(a => a.Name == appName);
                if (application == null) return false;

                var requestedVersion = Version.Parse(versionNumber);
                var currentVersion = Version.Parse(application.Version);

                // Rollback
                if (ALRATRA.MachineSettings.GetBool("Rollback", false))
                {
                    return requestedVersion.CompareTo(currentVersion) != 0;
                }

                return currentVersion > requestedVersion;
            }
            catch (Exception ex)
            {
                Logger.LogError($"Failed to check for updates to {appName}");
                Logger.LogException(ex);
                return false;
            }
        }

        /// <summary>
        /// Service method to add or update an update station
        /// </summary>
        public bool PutUpdateStation(UpdateStation station)
        {
            try
            {
                _stationManager.AddOrUpdate(station);
                _stationManager.Save();

                // Check whether the station is in the update queue
                var update = _queuedUpdates
                    ?.FirstOrDefault(s => s.AarShopCode == station.AarShopCode
                        && s.MachineNumber == station.MachineNumber
                        && s.ComputerName == station.ComputerName);

                return update != null;
            }
            catch (Exception ex)
            {
                Logger.LogError($"Failed to update station: {station.AarShopCode} - {station.MachineNumber}, {station.MachineName}, {station.ComputerName}, {station.IpAddress}");
                Logger.LogException(ex);
                return false;
            }
        }

        /// <summary>
        /// Service method to retrieve an update station
        /// </summary>
        public UpdateStation GetUpdateStation(string aarShopCode, short? machineNumber, string machineName, string computerName, string ipAddress, string application)
        {
            try
            {
                return _stationManager.Get(aarShopCode, machineNumber, machineName, computerName, ipAddress, application);
            }
            catch (Exception ex)
            {
                Logger.LogError($"Failed to retrieve station.");
                Logger.LogException(ex);
                return null;
            }
        }

        /// <summary>
        /// Downloads the uploaded update zip file and copies it to the appropriate directory
        /// </summary>
        public bool PutNewVersion(string name, string version, byte[] filesArchive)
        {
            // Save uploaded file in the upload directory if updating the override tool
            if (name == "OVERRIDE")
            {
                try
                {
                    var uploadDir = Path.Combine(UpdateSettings.RootPath, "Uploads");

                    if (!Directory.Exists(uploadDir))
                    {
                        Directory.CreateDirectory(uploadDir);
                    }

                    using (var fileStream = new FileStream(CombineWithinBase(uploadDir, version), FileMode.Create, FileAccess.ReadWrite))
                    using (var bw = new BinaryWriter(fileStream))
                    {
                        bw.Write(filesArchive, 0, filesArchive.Length);
                        fileStream.Close();
                        Logger.LogInfo("Uploaded file downloaded successfully.");
                    }

                    return true;
                }
                catch (Exception ex)
                {
                    Logger.LogError($"Failed to download uploaded file.");
                    Logger.LogException(ex);
                    return false;
                }
            }

            // Build update files
            try
            {
                AppVersion newApp = null;
                string tempPath;

                // Create a new temp folder to which the zip will be copied and from which the files will be installed
                if (!string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(version))
                {
                    tempPath = Path.Combine(Path.GetTempPath(), $"ALRATRAGetHelp - {Guid.NewGuid()}");
                }
                else
                {
                    newApp = null;
                    tempPath = Path.Combine(Path.GetTempPath(), $"ALRATRAGetHelp - {Guid.NewGuid()}");
                }

                // Delete the temp path if it exists
                if (Directory.Exists(tempPath))
                {
                    Directory.Delete(tempPath, true);
                    Logger.LogInfo("Existing temp folder removed.");
                }
                Directory.CreateDirectory(tempPath);
                Logger.LogInfo("Temporary folder created at " + tempPath);

                // Copy files to zip file
                using (var fileStream = new FileStream(Path.Combine(tempPath, newApp?.Name + " - " + version + ".zip"), FileMode.OpenOrCreate, FileAccess.Write))
                using (var bw = new BinaryWriter(fileStream))
                {
                    bw.Write(filesArchive, 0, filesArchive.Length);
                    fileStream.Close();
                    Logger.LogInfo("Zip file downloaded successfully.");
                }

                // Extract to zip file
                var tempDir = new DirectoryInfo(tempPath);
                var zipfi = tempDir.GetFiles("*.zip").FirstOrDefault();
                try
                {
                    ZipFile.ExtractToDirectory(zipfi.FullName, tempPath);
                    Logger.LogInfo("Archive " + zipfi.Name + " extracted to temporary folder");
                }
                catch (Exception)
                {
                    Logger.LogError("Unable to extract archive.");
                    throw;
                }
                // File extracted
                if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(version))
                {
                    var exeFile = tempDir.GetFiles("*.exe").FirstOrDefault();
                    name = exeFile?.Name.Replace(".exe", string.Empty);
                    version = GetExecutableVersion(Path.Combine(exeFile?.Directory?.FullName, exeFile.Name));
                }
                newApp = _applications.FirstOrDefault(a => a.Name == name);

                // Backup old version
                var backupPath = Path.Combine(newApp.FolderPath, "Backup");

                // Delete the backup folder if it already exists
                if (Directory.Exists(backupPath))
                {
                    Directory.Delete(backupPath, true);
                    Logger.LogInfo("Existing backup folder removed.");
                }
                Directory.CreateDirectory(backupPath);
                Logger.LogInfo("Backup folder created at " + backupPath);

                // Move existing files, those of subfolders too, into backup folder under their relative paths
                tempDir = new DirectoryInfo(newApp.FolderPath);
                var files = tempDir.GetFiles("*", SearchOption.AllDirectories);
                foreach (var movingFile in files)
                {
                    var newMovingFile = Path.Combine(backupPath, movingFile.FullName.Substring(tempDir.FullName.Length + 1));
                    var sourceFile = movingFile.FullName;
                    try
                    {
                        Logger.LogInfo("Backing up " + sourceFile);
                        var sourceDir = Path.GetDirectoryName(sourceFile);
                        if (Directory.Exists(sourceDir) && File.Exists(sourceFile))
                        {
                            if (!Directory.Exists(Path.GetDirectoryName(newMovingFile)))
                            {
                                Directory.CreateDirectory(Path.GetDirectoryName(newMovingFile));
                            }
                            File.Move(sourceFile, newMovingFile);
                        }
                    }
                    catch (Exception)
                    {
                        Logger.LogError("Failed to backup file " + sourceFile + ".  Aborting");
                        // The files backed up so far go back in place, so the old version stays whole
                        foreach (var backedUpFile in files.TakeWhile(f => f != movingFile))
                            File.Move(Path.Combine(backupPath, backedUpFile.FullName.Substring(tempDir.FullName.Length + 1)), backedUpFile.FullName);
                        throw;
                    }
                }

                // Install updated files
                tempDir = new DirectoryInfo(tempPath);
                var includeExtensions = new[] { ".exe", ".dll" };
                files = tempDir.GetFiles("*", SearchOption.AllDirectories).Where(f => includeExtensions.Contains(f.Extension, StringComparer.OrdinalIgnoreCase)).ToArray();
                Logger.LogInfo("installing from " + tempPath + " to " + newApp.FolderPath);
                foreach (var movingFile in files)
                {
                    var destFile = Path.Combine(newApp.FolderPath, movingFile.FullName.Substring(tempDir.FullName.Length + 1));

                    try
                    {
                        Logger.LogInfo("Copying to " + destFile);
                        if (Directory.Exists(tempPath) && File.Exists(movingFile.FullName))
                        {
                            if (!Directory.Exists(Path.GetDirectoryName(destFile)))
                            {
                                Directory.CreateDirectory(Path.GetDirectoryName(destFile));
                            }
                            if (File.Exists(destFile))
                                File.Delete(destFile);
                        }
                        File.Move(movingFile.FullName, destFile);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError("Failed to install file " + movingFile.FullName + ". Aborting");
                        throw new BackupRequiredException(ex);
                    }
                }

                // Remove temporary directory
                try
                {
                    if (Directory.Exists(tempPath))
                        Directory.Delete(tempPath, true);
                }
                catch (Exception ex)
                {
                    Logger.LogInfo("Failed to remove temp directory " + tempPath);
                    Logger.LogException(ex);
                }

                // Update application version
                newApp.Version = version;

                return true;
            }

            // If something goes wrong and at least one file was backed up, restore the old version
            catch (Exception ex)
            {
                Logger.LogException(ex);
                if (ex is BackupRequiredException)
                {
                    Logger.LogError("Update failed.  Restoring from backup folder.");
                    try
                    {
                        var newApp = _applications.FirstOrDefault(a => a.Name == name);
                        var backupPath = Path.Combine(newApp.FolderPath, "Backup");
                        var tempPath = Path.Combine(new string[] { Path.Combine(Path.GetTempPath(), $"ALRATRAGetHelp - {Guid.NewGuid()}") });

                        // Rename backup folder to temp
                        Directory.Move(backupPath, tempPath);

                        // Delete old version
                        if (Directory.Exists(newApp.FolderPath))
                        {
                            Directory.Delete(newApp.FolderPath, true);
                            Logger.LogInfo("Existing folder removed.");
                        }

                        // Rename temp folder to application folder
                        Logger.LogInfo("Restoring from " + tempPath);
                        Directory.Move(tempPath, newApp.FolderPath);
                    }
                    catch (Exception ex2)
                    {
                        Logger.LogError("Failed to restore from backup.");
                        Logger.LogException(ex2);
                        return false;
                    }
                }
                return false;
            }
        }

        public bool PutGetHelpRequest(GetHelpRequest request)
        {
            var success = false;

            try
            {
                var files = request.SupportFiles;
                var stationInfo = request.StationInfo;

                // Create a new temp folder to which zips will be copied and from which they will be attached
                var tempPath = Path.Combine(Path.GetTempPath(), "ALRATRAGetHelp");

                // Destroy temp folder if it exists
                if (Directory.Exists(tempPath))
                    Directory.Delete(tempPath, true);

                // Create temp folder
                Directory.CreateDirectory(tempPath);

                // Write files to temp folder
                foreach (var file in files)
                {
                    using (var fileStream = new FileStream(CombineWithinBase(tempPath, file.Name), FileMode.OpenOrCreate, FileAccess.Write))
                    using (var bw = new BinaryWriter(fileStream))
                    {
                        bw.Write(file.Data, 0, file.Data.Length);
                        fileStream.Close();
                    }
                }
                var tempDir = new DirectoryInfo(tempPath);
                var zips = tempDir.GetFiles("*.zip");

                // Extract each zip file to temp
                foreach (var zip in zips)
                {
                    ZipFile.ExtractToDirectory(zip.FullName, tempPath);
                }

                if (stationInfo == null || stationInfo.Length == 0)
                {
                    var stationInfoCollection = new List<string>();
                    var userCommentPath = Path.Combine(tempPath, "UserComment.txt");
                    Logger.LogInfo("No user information provided.  Parsing from support file at " + userCommentPath);
                    try
                    {
                        using (var sr = new StreamReader(userCommentPath))
                        {
                            string line;
                            while ((line = sr.ReadLine()) != null)
                            {
                                stationInfoCollection.Add(line);
                            }
                        }
                        Logger.LogInfo($"User info set to: {string.Concat(stationInfoCollection.Select(s => Environment.NewLine + s))}");
                        stationInfo = stationInfoCollection.ToArray();
                    }
                    catch (Exception ex)
                    {
                        Logger.LogException(ex);
                        throw;
                    }
                }

                // Prepare mail message
                using var mail = new MailMessage();
                using var smtp = new SmtpClient(UpdateSettings.SmtpServer, UpdateSettings.SmtpPort)
                {
                    EnableSsl = UpdateSettings.SmtpEnableSsl,
                    Credentials = new NetworkCredential("techsupport@helpdesk.example", "<SMTP_PASSWORD>")
                };
                mail.From = new MailAddress("techsupport@helpdesk.example");
                mail.CC.Add(new MailAddress(request.UserEmail));
                mail.ReplyToList.Add(new MailAddress(request.UserEmail));

                // Add ccs if not null or whitespace
                try
                {
                    if (request.CcList?.Any() == true)
                    {
                        foreach (var cc in request.CcList.Split(','))
                        {
                            mail.CC.Add(cc.Trim());
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogError("Unable to CC additional contacts: " + request.CcList + ".  Including in body of support request.");
                    Logger.LogException(ex);
                    stationInfo = stationInfo.Union(new string[] { request.CcList }).ToArray();
                }

                mail.To.Add("support@helpdesk.example");

                // Form subject
                var incident = string.Empty;
                if (!string.IsNullOrWhiteSpace(request.TicketNumber))
                    incident = $"B#{request.TicketNumber} - ";
                mail.Subject = incident + (stationInfo.FirstOrDefault() ?? "ALRATRA Rail Support Request");

                // Format Body with CC list of attachments and station information
                var stringBuilder = new StringBuilder();
                stringBuilder.AppendLine("Submitted by: " + request.Name);
                stringBuilder.AppendLine("Phone Number: " + request.Phone);
                if (!string.IsNullOrWhiteSpace(request.TicketNumber))
                {
                    stringBuilder.AppendLine("Incident: " + request.TicketNumber);
                }

                foreach (var line in stationInfo)
                {
                    stringBuilder.AppendLine(line);
                }
                mail.Body = stringBuilder.ToString();
                tempDir = new DirectoryInfo(tempPath);

                // Add zips and PDF logs (of an offline request) to attachments
                var includeExtensions = new[] { ".zip", ".pdf" };
                foreach (var zip in tempDir
                    .EnumerateFiles()
                    .Where(f => includeExtensions.Contains(f.Extension, StringComparer.OrdinalIgnoreCase)))
                {
                    Logger.LogInfo("Adding mail attachment " + zip.FullName);
                    var zipAttachment = new Attachment(zip.FullName);
                    mail.Attachments.Add(zipAttachment);
                }

                // Send email
                Logger.LogInfo($"Sending support email: {mail.Subject} from {mail.From}, CCing {mail.CC}");
                smtp.Send(mail);
                mail.Dispose();

                // Clean up temp folder and zips
                Directory.Delete(tempPath, true);
                Logger.LogInfo("Support request successfully sent.");
                success = true;
            }
            catch (Exception ex)
            {
                Logger.LogError("Unable to send support request.");
                Logger.LogException(ex);
            }

            return success;
        }

        public bool PutFeatureRequest(GetRequestFeature request)
        {
            var success = false;

            try
            {
                var files = request.SupportFiles;
                var stationInfo = request.StationInfo;

                // Create a new temp folder to which zips will be copied and from which they will be attached
                var tempPath = Path.Combine(Path.GetTempPath(), "ALRATRAFeatureRequest");

                // Destroy temp folder if it exists
                if (Directory.Exists(tempPath))
                    Directory.Delete(tempPath, true);

                // Create temp folder
                Directory.CreateDirectory(tempPath);

                if (files != null)
                {
                    // Write files to temp folder
                    foreach (var file in files)
                    {
                        using (var fileStream = new FileStream(CombineWithinBase(tempPath, file.Name), FileMode.OpenOrCreate, FileAccess.Write))
                        using (var bw = new BinaryWriter(fileStream))
                        {
                            bw.Write(file.Data, 0, file.Data.Length);
                            fileStream.Close();
                        }
                    }
                    var filesDir = new DirectoryInfo(tempPath);
                    var zips = filesDir.GetFiles("*.zip");

                    // Extract each zip file to temp
                    foreach (var zip in zips)
                    {
                        ZipFile.ExtractToDirectory(zip.FullName, tempPath);
                    }
                }

                if (stationInfo == null || stationInfo.Length == 0)
                {
                    var stationInfoCollection = new List<string>();
                    var userCommentPath = Path.Combine(tempPath, "UserComment.txt");
                    Logger.LogInfo("No user information provided. ");
                    try
                    {
                        using (var sr = new StreamReader(userCommentPath))
                        {
                            string line;
                            while ((line = sr.ReadLine()) != null)
                            {
                                stationInfoCollection.Add(line);
                            }
                        }
                        Logger.LogInfo($"User info set to: {string.Concat(stationInfoCollection.Select(s => Environment.NewLine + s))}");
                        stationInfo = stationInfoCollection.ToArray();
                    }
                    catch (Exception ex)
                    {
                        Logger.LogException(ex);
                        throw;
                    }
                }

                // Prepare mail message
                using var mail = new MailMessage();
                using var smtp = new SmtpClient(UpdateSettings.SmtpServer, UpdateSettings.SmtpPort)
                {
                    UseDefaultCredentials = false,
                    Port = UpdateSettings.SmtpPort,
                    Host = UpdateSettings.SmtpServer,
                    DeliveryMethod = SmtpDeliveryMethod.Network,
                    EnableSsl = UpdateSettings.SmtpEnableSsl,
                    Credentials = new NetworkCredential("techsupport@helpdesk.example", "<SMTP_PASSWORD>")
                };
                smtp.Credentials = new NetworkCredential("techsupport@helpdesk.example", "<SMTP_PASSWORD>");
                mail.From = new MailAddress("updateservice@helpdesk.example", "User Feature Request");
                mail.To.Add("featurerequests@helpdesk.example");

                // Form subject
                mail.Subject = $"{ALRATRA.MachineSettings.AARShopCode} {request.Name} Feature Request";
                mail.IsBodyHtml = true;

                // Format Body with CC list of attachments and station information
                var stringBuilder = new StringBuilder();
                stringBuilder.AppendLine("Submitted by: " + request.Name + " - " + request.UserEmail);
                stringBuilder.AppendLine("Phone Number: " + request.Phone);
                foreach (var line in stationInfo)
                {
                    stringBuilder.AppendLine(line);
                }
                mail.Body = stringBuilder.ToString();
                var tempDir = new DirectoryInfo(tempPath);

                // Add zips to attachments
                var includeExtensions = new[] { ".zip" };
                foreach (var zip in tempDir
                    .EnumerateFiles()
                    .Where(f => includeExtensions.Contains(f.Extension, StringComparer.OrdinalIgnoreCase)))
                {
                    Logger.LogInfo("Adding mail attachment " + zip.FullName);
                    var zipAttachment = new Attachment(zip.FullName);
                    mail.Attachments.Add(zipAttachment);
                }

                Logger.LogInfo(mail.Body);
                // Send email
                Logger.LogInfo($"Sending email: {mail.Subject} from {mail.From}");
                smtp.Send(mail);
                Logger.LogInfo("Email Sent");
                mail.Dispose();

                // Clean up temp folder and zips
                Directory.Delete(tempPath, true);
                Logger.LogInfo("Deleted directory");

                Logger.LogInfo("Request successfully sent.");
                success = true;

            }
            catch (Exception ex)
            {
                Logger.LogError("Unable to send request.");
                Logger.LogException(ex);
            }

            return success;
        }

        /// <summary>
        /// Service method to receive just PDF logs in the event support emails
        /// can't be sent.
        /// </summary>
        public bool PutOfflineGetHelpRequest(GetHelpRequest request)
        {
            Logger.LogInfo("Offline support request received.");
            return PutGetHelpRequest(request);
        }


        /// <summary>
        /// Initializes the file watcher
        /// </summary>
        public bool StartFileWatcher()
        {
            try
            {
                // Initialize the file system watcher
                _exeWatcher = new FileSystemWatcher(UpdateSettings.RootPath, "*.exe")
                {
                    IncludeSubdirectories   = true,
                    NotifyFilter            = NotifyFilters.Attributes
                                                  | NotifyFilters.LastWrite
                                                  | NotifyFilters.LastAccess
                                                  | NotifyFilters.CreationTime
                };

                // Setup event for changed exe files in any managed application
                _exeWatcher.Changed += OnFileChanged;
                _exeWatcher.EnableRaisingEvents = true;
                Logger.LogDebug($"FileWatcher started on {UpdateSettings.RootPath}");
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogError($"Failed to start FileWatcher on {UpdateSettings.RootPath}");
                Logger.LogException(ex);
                return false;
            }
        }

        /// <summary>
        /// Stops the file system watcher
        /// </summary>
        public bool StopFileWatcher()
        {
            try
            {
                if (_exeWatcher == null) return true;
                _exeWatcher.EnableRaisingEvents = false;
                _exeWatcher.Changed -= OnFileChanged;
                _exeWatcher.Dispose();
                Logger.LogInfo("FileWatcher stopped.");

                return true;
            }
            catch (Exception ex)
            {
                Logger.LogError("Failed to stop FileWatcher.");
                Logger.LogException(ex);
                return false;
            }
        }

        /// <summary>
        /// Event handler to refresh version info on change
        /// </summary>
        private void OnFileChanged(object sender, FileSystemEventArgs e)
        {
            var appName = e.Name.Split('\\').First();

            // If this is in a managed folder, update versions
            if (_applications.Any(a => a.Name == appName))
            {
                var versionInfo = _applications.First(a => a.Name == appName);
                versionInfo.Version = GetExecutableVersion(versionInfo.ExePath);
            }
        }

        /// <summary>
        /// Manually refresh version numbers if file system watcher is stale
        /// </summary>
        public bool PollCurrentVersions()
        {
            try
            {
                foreach (var application in _applications)
                {
                    application.Version = GetExecutableVersion(application.ExePath);
                    Logger.LogInfo($"{application.Name} version updated to {application.Version}");
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogError("Failed to update app versions.");
                Logger.LogException(ex);
                return false;
            }
        }

        /// <summary>
        /// Forces the web update check and refreshes application versions
        /// </summary>
        public bool ForceWebUpdate()
        {
            var result = WebUpdateHelper.CheckForWebUpdates();
            UpdateLocalAppVersions();
            return result;
        }

        public bool SaveSettings(string rootDirectory, TimeSpan? webUpdateTime, string supportContact)
        {
            try
            {
                // Set root directory
                if (!string.IsNullOrEmpty(rootDirectory))
                {
                    if (!Directory.Exists(rootDirectory)) Directory.CreateDirectory(rootDirectory);
                    UpdateSettings.SetAppSettings(new Dictionary<string, string> { { "CurrentVersionRootDirectory", rootDirectory } });
                }

                // Update support contact
                UpdateSettings.SetAppSettings(new Dictionary<string, string> { { "SupportEmail", supportContact } });

                // Update automatic update time
                UpdateSettings.SetAppSettings(new Dictionary<string, string> { { "WebUpdateCheckTime", webUpdateTime?.ToString() } });
                WebUpdateHelper.StartWebUpdateChecker(_applications, UpdateLocalAppVersions);
            }
            catch (Exception ex)
            {
                Logger.LogError("Unable to set root directory to " + rootDirectory);
                Logger.LogException(ex);
            }

            return true;
        }

        /// <summary>
        /// Retrieves general information about the service
        /// </summary>
        public SettingsResponse GetSettings()
        {
            return new SettingsResponse
            {
                RootDir = UpdateSettings.RootPath,
                UpdateTime = UpdateSettings.UpdateTime,
                SupportEmail = UpdateSettings.SupportEmail
            };
        }

        /// <summary>
        /// Returns a list of all managed apps with current version info
        /// </summary>
        public List<AppVersion> GetManagedApps()
        {
            return _applications;
        }

        // HELPER METHODS
#region Helpers

        /// <summary>
        /// Retrieves the file version of an executable
        /// </summary>
        private string GetExecutableVersion(string exePath)
        {
            try
            {
                string fileVersion;
                try
                {
                    using (var dnFile = new Isolated<DotNetFile>())
                    {
                        fileVersion = dnFile.Value.GetVersion(exePath);
                    }
                }
                // Use FileVersionInfo fallback if DotNetFile is crashing
                catch (Exception)
                {
                    fileVersion = FileVersionInfo.GetVersionInfo(exePath).FileVersion;
                }

                return fileVersion;
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                return null;
            }
        }

        /// <summary>
        /// Combines a relative path with a base folder and ensures the result lies within that folder
        /// </summary>
        private static string CombineWithinBase(string basePath, string relativePath)
        {
            var baseFull = Path.GetFullPath(basePath);
            var fullPath = Path.GetFullPath(Path.Combine(baseFull, relativePath));
            var basePrefix = baseFull.EndsWith(Path.DirectorySeparatorChar.ToString()) ? baseFull : baseFull + Path.DirectorySeparatorChar;
            if (!fullPath.StartsWith(basePrefix, StringComparison.OrdinalIgnoreCase))
                throw new UnauthorizedAccessException($"Path {relativePath} is outside of {basePath}.");
            return fullPath;
        }

        /// <summary>
        /// Gets all update stations
        /// </summary>
        public UpdateStationList GetUpdateStations()
        {
            try
            {
                return _stationManager.Stations;
            }
            catch (Exception ex)
            {
                Logger.LogError("Failed to retrieve update station list.");
                Logger.LogException(ex);
                return null;
            }
        }
#endregion
    }
}
