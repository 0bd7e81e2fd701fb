using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using ALRATRA.Logging;
using BRIRAVIK.Plugins.Interfaces;
using BRIRAVIK.Services;

namespace BRIRAVIK.Dashboard
{
    /// <summary>
    /// Single shared instance, created on first access of Instance.
    /// </summary>
    public class DashboardPluginManager
    {
        private static DashboardPluginManager instance;

        private DashboardPluginManager()
        {
        }

        public static DashboardPluginManager Instance => instance ?? (instance = new DashboardPluginManager());

        /// <summary>
        /// Filled by ComposeParts with every IDashboardWidgetPlugin export and its metadata. It stays
        /// null until LoadPlugins composes.
        /// </summary>
        [ImportMany(typeof(IDashboardWidgetPlugin))]
        public List<Lazy<IDashboardWidgetPlugin, IDictionary<string, object>>> DashboardWidgetPlugins { get; set; }

        public void LoadPlugins()
        {
            try
            {
                // Plugins come from a "Plugins" folder next to the entry executable. With no
                // folder, the method returns and the list stays null.
                var dir = new DirectoryInfo(Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "Plugins"));
                if(!dir.Exists)
                    return;
                Logger.LogInfo("Loading dashboard widget plugins");
                var files = dir.GetFileSystemInfos("*.dll");
                var catalog = new AggregateCatalog();
                foreach (var pluginLibrary in files)
                {
                    try
                    {
                        // Type-load failures and files that are not managed assemblies are skipped
                        // per file. Any other error ends the whole load in the outer catch.
                        var assemblyCatalog = new AssemblyCatalog(Assembly.LoadFile(pluginLibrary.FullName));
                        catalog.Catalogs.Add(assemblyCatalog);
                    }
                    catch (ReflectionTypeLoadException ex)
                    {
                        Logger.LogException(ex);
                    }
                    catch (BadImageFormatException ex)
                    {
                        Logger.LogException(ex);
                    }
                }

                //Create the CompositionContainer with the parts in the catalog
                var container = new CompositionContainer(catalog);

                //Fill the imports of this object
                container.ComposeParts(this);
            }
            catch (Exception ex)
            {
                Logger.LogError("Error loading dashboard widget plugins.");
                Logger.LogException(ex);
                // The dialog shows the innermost exception's message, which usually names the real
                // cause.
                while (ex.InnerException != null)
                    ex = ex.InnerException;
                ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox("Error loading dashbboard plugins\n" + ex.Message);
            }
        }

        /// <summary>
        /// Null when no plugins were composed. A Name entry that is not a string yields null.
        /// </summary>
        public IEnumerable<string> PluginNames => DashboardWidgetPlugins?.Select(p => p.Metadata["Name"] as string);
    }
}
