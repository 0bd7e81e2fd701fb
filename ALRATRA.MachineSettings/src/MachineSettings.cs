using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;

namespace ALRATRA
{
    /// <summary>
    /// The settings of this machine, kept in the registry under HKEY_LOCAL_MACHINE\SOFTWARE\ALRATRA\&lt;AppKey&gt;
    /// (Mono keeps a registry of its own, under /etc/mono/registry or MONO_REGISTRY_PATH). A name may
    /// carry a group path: "Servers\Main\ConnectionString" is the value ConnectionString of the group
    /// Servers\Main.
    /// </summary>
    public static class MachineSettings
    {
        private const string RootPath = @"SOFTWARE\ALRATRA";
        private static string _appKey;

        /// <summary>
        /// HKEY_LOCAL_MACHINE\SOFTWARE\ALRATRA; each call opens a new handle.
        /// </summary>
        public static RegistryKey RootKey => Registry.LocalMachine.CreateSubKey(RootPath);

        /// <summary>
        /// The name of the running program (its entry assembly).
        /// </summary>
        public static string ApplicationName => Assembly.GetEntryAssembly()?.GetName().Name;

        /// <summary>
        /// The key of this program under RootKey; the program's name unless set.
        /// </summary>
        public static string AppKey
        {
            get { return _appKey ?? ApplicationName; }
            set { _appKey = value; }
        }

        public static string AARShopCode
        {
            get { return GetString("AARShopCode"); }
            set { Set("AARShopCode", value); }
        }

        public static short MachineNumber
        {
            get { return (short)GetInt("MachineNumber"); }
            set { Set("MachineNumber", (int)value); }
        }

        public static bool DeveloperMode => GetBool("DeveloperMode");

        public static string GetString(string name, string defaultValue = null)
        {
            return Get(name)?.ToString() ?? defaultValue;
        }

        public static bool GetBool(string name, bool defaultValue = false)
        {
            var value = Get(name);
            if (value is int i) return i != 0;
            return bool.TryParse(value as string, out var b) ? b : defaultValue;
        }

        public static int GetInt(string name, int defaultValue = 0)
        {
            var value = Get(name);
            if (value is int i) return i;
            return int.TryParse(value as string, out i) ? i : defaultValue;
        }

        public static float GetFloat(string name, float defaultValue = 0f)
        {
            return float.TryParse(Get(name)?.ToString(), out var f) ? f : defaultValue;
        }

        public static byte[] GetBinary(string name, byte[] defaultValue = null)
        {
            return Get(name) as byte[] ?? defaultValue;
        }

        /// <summary>
        /// Stores a value (a string, int or byte[] keeps its registry kind); null removes it.
        /// </summary>
        public static void Set(string name, object value)
        {
            var i = name.LastIndexOf('\\');
            using (var root = RootKey)
            using (var key = root.CreateSubKey(Group(i < 0 ? null : name.Substring(0, i))))
            {
                if (value == null)
                    key.DeleteValue(name.Substring(i + 1), false);
                else
                    key.SetValue(name.Substring(i + 1), value);
            }
        }

        /// <summary>
        /// The values of a group by name; empty when the group doesn't exist.
        /// </summary>
        public static Dictionary<string, object> GetGroup(string name)
        {
            using (var root = RootKey)
            using (var key = root.OpenSubKey(Group(name)))
            {
                return key?.GetValueNames().ToDictionary(v => v, v => key.GetValue(v)) ?? new Dictionary<string, object>();
            }
        }

        public static void SetGroup(string name, IDictionary<string, object> values)
        {
            using (var root = RootKey)
            using (var key = root.CreateSubKey(Group(name)))
            {
                foreach (var value in values)
                    key.SetValue(value.Key, value.Value);
            }
        }

        /// <summary>
        /// The names of the groups inside a group; empty when it doesn't exist.
        /// </summary>
        public static IEnumerable<string> GetSubGroupNames(string name)
        {
            using (var root = RootKey)
            using (var key = root.OpenSubKey(Group(name)))
            {
                return key?.GetSubKeyNames() ?? new string[0];
            }
        }

        private static object Get(string name)
        {
            var i = name.LastIndexOf('\\');
            using (var root = RootKey)
            using (var key = root.OpenSubKey(Group(i < 0 ? null : name.Substring(0, i))))
            {
                return key?.GetValue(name.Substring(i + 1));
            }
        }

        private static string Group(string name) => string.IsNullOrEmpty(name) ? AppKey : AppKey + "\\" + name;
    }
}
