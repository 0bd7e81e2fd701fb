using System;
using System.Collections.Generic;
using System.Linq;
using ALRATRA.Logging;
using BRIRAVIK.Data;
using BRIRAVIK.Security;

namespace BRIRAVIK.Services
{
    /// <summary>
    /// The signed-in user's preferences, kept in the Preferences table per shop and user. They
    /// are loaded on first use; Set changes the loaded values and Save writes those changes.
    /// </summary>
    public static class Preferences
    {
        private static readonly object Lock = new object();
        private static string _aarShopCode;
        private static string _userName;
        private static Dictionary<string, string> _preferences;
        private static readonly HashSet<string> Changed = new HashSet<string>();

        /// <summary>
        /// Loads the preferences of a user of a shop. A failed load is logged and leaves them
        /// empty, so every lookup gives its default.
        /// </summary>
        public static void Load(string aarShopCode, string userName)
        {
            lock (Lock)
            {
                _aarShopCode = aarShopCode;
                _userName = userName;
                _preferences = new Dictionary<string, string>();
                Changed.Clear();
                try
                {
                    using (var db = Database.getEntities())
                    {
                        _preferences = db.Preferences.Where(p => p.AARShopCode == aarShopCode && p.UserName == userName)
                            .ToList().ToDictionary(p => p.PrefName, p => p.PrefValue);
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
                return _preferences.TryGetValue(name, out var value) && value != null ? value : defaultValue;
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
        /// Sets a value of the loaded user; null removes it on Save.
        /// </summary>
        public static void Set(string name, object value)
        {
            lock (Lock)
            {
                EnsureLoaded();
                _preferences[name] = value?.ToString();
                Changed.Add(name);
            }
        }

        /// <summary>
        /// Writes what Set changed since the last save.
        /// </summary>
        public static void Save()
        {
            lock (Lock)
            {
                using (var db = Database.getEntities())
                {
                    foreach (var name in Changed)
                    {
                        var value = _preferences[name];
                        var row = db.Preferences.FirstOrDefault(p => p.AARShopCode == _aarShopCode && p.UserName == _userName && p.PrefName == name);
                        if (value == null)
                        {
                            if (row != null)
                                db.Preferences.Remove(row);
                        }
                        else if (row == null)
                            db.Preferences.Add(new Preference(_aarShopCode, _userName, name, value));
                        else
                            row.PrefValue = value;
                    }
                    db.SaveChanges(CurrentUser.Username);
                }
                Changed.Clear();
            }
        }

        /// <summary>
        /// Loads the signed-in user's preferences when none, or another user's, are loaded.
        /// </summary>
        private static void EnsureLoaded()
        {
            if (_preferences == null || _userName != CurrentUser.Username || _aarShopCode != CurrentUser.AARShopCode)
                Load(CurrentUser.AARShopCode, CurrentUser.Username);
        }
    }
}
