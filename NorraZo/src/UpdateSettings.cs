/*
 * Static access to updater settings. Most getters read appSettings from the application config
 * through ConfigurationManager and fall back to a built-in default when a key is missing.
 * RootPath, DbConnectionString and AarShopCode also accept a value set at runtime, which takes
 * precedence over the config for the rest of the process. SetAppSettings writes keys back into the
 * executable's config file and refreshes the cached section, so later getter calls see the new
 * values.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using ALRATRA.Logging;
using ALRATRA;

using Microsoft.Win32;

using ZipFile = System.IO.Compression.ZipFile;
using ZipArchive = System.IO.Compression.ZipArchive;
using ZipArchiveEntry = System.IO.Compression.ZipArchiveEntry;
using ZipArchiveMode = System.IO.Compression.ZipArchiveMode;
using CompressionLevel = System.IO.Compression.CompressionLevel;

namespace NorraZo
{
    //NOTE - to keep in sync with ALRATRA.MachineSettings version.
    public static class UpdateSettings
    {
        public static string RootPath
        {
            get
            {
                // A value stored through the setter wins over the config key; a whitespace-only
                // result from either source counts as unset.
                var rootPath = _rootPath ?? ConfigurationManager.AppSettings["CurrentVersionRootDirectory"];
                if (string.IsNullOrWhiteSpace(rootPath))
                {
                    // The default is not stored in _rootPath, so every read without a configured
                    // value rebuilds it under Program Files and logs the error again.
                    rootPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Northwind Suite");
                    Logger.LogError("CurrentVersionRootDirectory not set.  Using Default (" + rootPath + ").");
                }

                return rootPath;
            }
            set
            {
                try
                {
                    // The directory is created before the path is stored. If creation throws, the
                    // error is logged and rethrown and the previous _rootPath stays in effect.
                    if (!Directory.Exists(value))
                    {
                        Directory.CreateDirectory(value);
                    }
                    _rootPath = value;
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex);
                    throw;
                }
            }
        }

        private static string _rootPath;

        public static TimeSpan? UpdateTime
        {
            get
            {
                try
                {
                    // Any exception from reading the config is swallowed, so callers only ever see
                    // a parsed value or null.
                    var setting = ConfigurationManager.AppSettings[UpdateTimeKey];
                    TimeSpan t;
                    // For example, "02:30" gives 2 hours 30 minutes, while a missing or
                    // unparseable value such as "abc" gives null instead of an exception.
                    return TimeSpan.TryParse(setting, out t) ? t : default(TimeSpan?);
                }
                catch (Exception)
                { }
                return default(TimeSpan?);
            }
        }

        public static string SupportEmail
        {
            get { return ConfigurationManager.AppSettings["SupportEmail"] ?? "support@updates.example"; }
        }
        #region Db Connection Settings

        private static string _dbConnectionString;

        public static string DbConnectionString
        {
            get
            {
                // Setting the property to null makes later reads fall back to the config key
                // again.
                return _dbConnectionString ?? ConfigurationManager.AppSettings[DatabaseConnectionStringKey];
            }
            set { _dbConnectionString = value; }
        }

        #endregion

        #region String Key Values

        /// <summary>
        /// Key names in appSettings; some are read by the properties below, and all can be passed
        /// to GetString or SetAppSettings.
        /// </summary>
        public const string ShopCodeKey = "AarShopCode";
        public const string UpdateTimeKey = "WebUpdateCheckTime";
        public const string PasswordKey = "Password";
        public const string FtpServerKey = "FtpServer";

        public const string NextUsernameKey = "NextUsername";
        public const string NextPasswordKey = "NextPassword";
        public const string NextServerKey = "NextFtpServer";

        public const string ShopListFileKey = "ShopListFileName";
        public const string SuiteListFileKey = "SuiteListFileName";
        public const string CredentialsFileKey = "CredentialsFileName";
        public const string ScriptVersionKey = "ScriptVersion";

        public const string CompletedScriptsKey = "CompletedScripts";
        public const string DatabaseConnectionStringKey = "DatabaseConnectionString";

        public const string NotificationSuccessEmailKey = "NotificationSuccessEmails";
        public const string NotificationFailureEmailKey = "NotificationFailureEmails";

        #endregion

        #region Paths

        public const string UpdaterPath = "Updater";
        public const string AlratraStationManagerFolderPath = "Updater/Station Manager";
        public const string RollbackString = "ROLLBACK";

        #endregion

        #region Email info
        /// <summary>
        /// Static fields are evaluated once, at type initialization, so a later change to
        /// MachineSettings.DeveloperMode does not switch the address.
        /// </summary>
        public static string NotificationAlratraSuccessEmail = MachineSettings.DeveloperMode ? "devs@updates.example" : "channel@updates.example" ;
        public static string NotificationAlratraFailureEmail = MachineSettings.DeveloperMode ? "devs@updates.example" : "support@updates.example";

        public const string NotificationAlratraFromEmail = "updateservice@updates.example";
        public const string NotificationAlratraFromLogin = "techsupport@updates.example";
        public const string NotificationAlratraFromPassword = "<smtp-password>";
        public const string NotificationAlratraFromServer = "smtp.office365.com";
        /// <summary>
        /// 587 is the standard SMTP submission port, used when appSettings gives no valid SmtpPort.
        /// </summary>
        public const int NotificationAlratraFromPort = 587;

        /// <summary>
        /// The mail host of support and feature requests; SmtpServer, SmtpPort and SmtpEnableSsl in
        /// appSettings point them at another host.
        /// </summary>
        public static string SmtpServer => ConfigurationManager.AppSettings["SmtpServer"] ?? NotificationAlratraFromServer;
        /// <summary>
        /// A missing or non-numeric SmtpPort, for example "abc", falls back to 587.
        /// </summary>
        public static int SmtpPort => int.TryParse(ConfigurationManager.AppSettings["SmtpPort"], out var port) ? port : NotificationAlratraFromPort;
        /// <summary>
        /// SSL stays on unless the value is exactly "false"; the comparison is case-sensitive, so
        /// "False" still enables SSL.
        /// </summary>
        public static bool SmtpEnableSsl => ConfigurationManager.AppSettings["SmtpEnableSsl"] != "false";

        #endregion
        #region Shop and Credentials Settings


        private static string _aarShopCode;

        public static string AarShopCode
        {
            get
            {
                // Same override pattern as DbConnectionString: a runtime value wins, and null
                // restores the config lookup.
                return _aarShopCode ?? ConfigurationManager.AppSettings[ShopCodeKey];
            }
            set { _aarShopCode = value; }
        }

        public static string FtpServer
        {
            get { return ConfigurationManager.AppSettings[FtpServerKey] ?? "docs.updates.example"; }
        }

        public static NetworkCredential Credentials
        {
            get
            {
                // The password is copied character by character into a SecureString. A missing
                // Password or Username key yields an empty string rather than null.
                var pass = new SecureString();
                (ConfigurationManager.AppSettings[PasswordKey] ?? string.Empty).ToCharArray().ToList().ForEach(s => pass.AppendChar(s));
                return new NetworkCredential(ConfigurationManager.AppSettings["Username"] ?? string.Empty, pass);
            }
        }

        public static string ShopListFileName
        {
            get { return ConfigurationManager.AppSettings[ShopListFileKey] ?? "UpdateShopList.xml"; }
        }

        public static string SuiteListFileName
        {
            get { return ConfigurationManager.AppSettings[SuiteListFileKey] ?? "UpdateSuiteList.xml"; }
        }

        public static string CredentialsFileName
        {
            get { return ConfigurationManager.AppSettings[CredentialsFileKey] ?? "NextServer.txt"; }
        }

        #endregion
        /// <summary>
        /// Returns null when the key is absent; no default is applied here.
        /// </summary>
        public static string GetString(string key)
        {
            return (ConfigurationManager.AppSettings[key]);
        }

        public static void SetAppSettings(IDictionary<string, string> settings)
        {
            // ConfigurationUserLevel.None opens the application-level config of the running
            // executable, not a per-user file.
            var configFile = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

            foreach (var setting in settings)
            {
                // Existing keys are overwritten and new keys are added, so the call works for
                // first-time and repeated saves alike.
                var val = configFile.AppSettings.Settings[setting.Key];
                if (val == null)
                    configFile.AppSettings.Settings.Add(setting.Key, setting.Value);
                else
                    configFile.AppSettings.Settings[setting.Key].Value = setting.Value;
            }

            // RefreshSection is needed because ConfigurationManager caches appSettings; without
            // it, reads would keep returning the old values until restart. Runtime overrides such
            // as _rootPath still take precedence over what is saved.
            configFile.Save();
            ConfigurationManager.RefreshSection("appSettings");
        }
    }
}
