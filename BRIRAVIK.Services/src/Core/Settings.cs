using System;
using System.Collections.Generic;
using System.Linq;
using ALRATRA;
using ALRATRA.Logging;
using BRIRAVIK.Data;
using BRIRAVIK.Security;

namespace BRIRAVIK.Services
{
    /// <summary>
    /// The shop's settings, kept in the Settings table (per shop, machine 0 for the whole shop)
    /// and the GlobalSettings table (every shop). A name is looked up for this machine first,
    /// then for its shop, then globally; the first value found wins. They are loaded on first use
    /// for the signed-in shop and this machine; Set and SetAsGlobal change the loaded values and
    /// Save writes those changes.
    /// </summary>
    public static class Settings
    {
        private static readonly object Lock = new object();
        private static string _aarShopCode;
        private static short _machineNumber;
        private static List<Setting> _settings;
        private static Dictionary<string, string> _global;
        private static readonly List<Setting> Changed = new List<Setting>();
        private static readonly Dictionary<string, string> ChangedGlobal = new Dictionary<string, string>();

        /// <summary>
        /// Loads the settings of a shop and its machine, and the global ones when asked. A failed
        /// load is logged and leaves them empty, so every lookup gives its default.
        /// </summary>
        public static void Load(string aarShopCode, short machineNumber, bool includeGlobal)
        {
            lock (Lock)
            {
                _aarShopCode = aarShopCode;
                _machineNumber = machineNumber;
                _settings = new List<Setting>();
                _global = new Dictionary<string, string>();
                try
                {
                    using (var db = Database.getEntities())
                    {
                        _settings = db.Settings.Where(s => s.AARShopCode == aarShopCode && (s.MachineNumber == machineNumber || s.MachineNumber == 0))
                            .ToList().Select(s => new Setting(s.AARShopCode, s.MachineNumber, s.SettingName, s.SettingValue)).ToList();
                        if (includeGlobal)
                            _global = db.GlobalSettings.ToList().ToDictionary(s => s.Name, s => s.Value);
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex);
                }
            }
        }

        public static string GetString(string name, string defaultValue = null)
        {
            lock (Lock)
            {
                EnsureLoaded();
                var setting = _settings.FirstOrDefault(s => s.MachineNumber == _machineNumber && s.Name == name)
                              ?? _settings.FirstOrDefault(s => s.MachineNumber == 0 && s.Name == name);
                if (setting != null)
                    return setting.Value ?? defaultValue;
                return _global.TryGetValue(name, out var value) && value != null ? value : defaultValue;
            }
        }

        public static bool GetBool(string name, bool defaultValue = false)
        {
            return bool.TryParse(GetString(name), out var value) ? value : defaultValue;
        }

        public static int GetInt(string name, int defaultValue = 0)
        {
            return int.TryParse(GetString(name), out var value) ? value : defaultValue;
        }

        /// <summary>
        /// Sets a value of the loaded shop (machine 0) or of one of its machines; null removes it
        /// on Save.
        /// </summary>
        public static void Set(string name, object value, short machineNumber = 0)
        {
            lock (Lock)
            {
                EnsureLoaded();
                var setting = _settings.FirstOrDefault(s => s.MachineNumber == machineNumber && s.Name == name);
                if (setting == null)
                    _settings.Add(setting = new Setting(_aarShopCode, machineNumber, name, null));
                setting.Value = value?.ToString();
                if (!Changed.Contains(setting))
                    Changed.Add(setting);
            }
        }

        public static void SetAsGlobal(string name, object value)
        {
            lock (Lock)
            {
                EnsureLoaded();
                _global[name] = value?.ToString();
                ChangedGlobal[name] = value?.ToString();
            }
        }

        /// <summary>
        /// Writes what Set and SetAsGlobal changed since the last save.
        /// </summary>
        public static void Save()
        {
            lock (Lock)
            {
                using (var db = Database.getEntities())
                {
                    foreach (var setting in Changed)
                        Write(db, setting);
                    foreach (var global in ChangedGlobal)
                    {
                        var row = db.GlobalSettings.FirstOrDefault(s => s.Name == global.Key);
                        if (global.Value == null)
                        {
                            if (row != null)
                                db.GlobalSettings.Remove(row);
                        }
                        else if (row == null)
                            db.GlobalSettings.Add(new GlobalSettings { Name = global.Key, Value = global.Value });
                        else
                            row.Value = global.Value;
                    }
                    db.SaveChanges(CurrentUser.Username);
                }
                Changed.Clear();
                ChangedGlobal.Clear();
            }
        }

        /// <summary>
        /// Writes one setting of any shop or machine at once.
        /// </summary>
        public static void Save(Setting setting)
        {
            if (setting == null)
                return;
            lock (Lock)
            {
                using (var db = Database.getEntities())
                {
                    Write(db, setting);
                    db.SaveChanges(CurrentUser.Username);
                }
            }
        }

        public static void Remove(string name, string aarShopCode, short machineNumber = 0)
        {
            lock (Lock)
            {
                using (var db = Database.getEntities())
                {
                    db.Settings.RemoveRange(db.Settings.Where(s => s.SettingName == name && s.AARShopCode == aarShopCode && s.MachineNumber == machineNumber));
                    db.SaveChanges(CurrentUser.Username);
                }
                _settings?.RemoveAll(s => s.Name == name && s.AARShopCode == aarShopCode && s.MachineNumber == machineNumber);
            }
        }

        /// <summary>
        /// The stored setting of a shop or machine, read from the database; null when there is none.
        /// </summary>
        public static Setting GetSetting(string aarShopCode, short machineNumber, string name)
        {
            return GetSettings(aarShopCode, machineNumber).FirstOrDefault(s => s.Name == name);
        }

        /// <summary>
        /// The stored settings of a shop (machine 0) or of one machine, read from the database.
        /// </summary>
        public static IEnumerable<Setting> GetSettings(string aarShopCode, short machineNumber)
        {
            using (var db = Database.getEntities())
            {
                return db.Settings.Where(s => s.AARShopCode == aarShopCode && s.MachineNumber == machineNumber).ToList()
                    .Select(s => new Setting(s.AARShopCode, s.MachineNumber, s.SettingName, s.SettingValue)).ToList();
            }
        }

        /// <summary>
        /// Loads the signed-in shop's settings when none, or another shop's, are loaded.
        /// </summary>
        private static void EnsureLoaded()
        {
            if (_settings == null || _aarShopCode != CurrentUser.AARShopCode)
                Load(CurrentUser.AARShopCode, MachineSettings.MachineNumber, true);
        }

        private static void Write(LORRANIA6Entities db, Setting setting)
        {
            var row = db.Settings.FirstOrDefault(s => s.AARShopCode == setting.AARShopCode && s.MachineNumber == setting.MachineNumber && s.SettingName == setting.Name);
            if (setting.Value == null)
            {
                if (row != null)
                    db.Settings.Remove(row);
            }
            else if (row == null)
                db.Settings.Add(new Data.Setting(setting.AARShopCode, setting.MachineNumber, setting.Name, setting.Value));
            else
                row.SettingValue = setting.Value;
        }
    }
}
