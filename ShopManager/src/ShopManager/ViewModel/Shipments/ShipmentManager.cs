/*
 * Creates a new shipment from a chosen shipment type, then raises ShipmentAdded when it was
 * opened. The constructor composes MEF plugins from DLLs in a Plugins folder beside the executing
 * assembly. Those plugins fill ShipmentOnCreate before AddShipment can run. When a type's
 * configuration names a plugin, AddShipment hands the shipment to that plugin. Otherwise it
 * assigns a load number, shows an edit dialog and saves the result.
 */
using ALRATRA.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using ShopManager.View;
using BRIRAVIK.Plugins;
using BRIRAVIK.Services;
using BRIRAVIK.Services.Resources;
using BRIRAVIK.Services.ViewModels;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;

namespace ShopManager.ViewModel.Shipments
{
    public class ShipmentManager
    {
        /// <summary>
        /// Filled by ComposeParts in LoadPlugins and left null when the Plugins folder does not
        /// exist. Each entry's metadata "Name" is matched against the configured plugin name.
        /// </summary>
        [ImportMany(typeof(IShipmentOnCreate))]
        public List<Lazy<IShipmentOnCreate, IDictionary<string, object>>> ShipmentOnCreate { get; set; }

        public List<ShipmentTypeViewModel> ShipmentTypes { get; set; }

        public ShipmentManager()
        {
            LoadPlugins();
        }

        public event EventHandler ShipmentAdded;

        /// <summary>
        /// Any argument that is not a ShipmentTypeViewModel is ignored, and no shipment or event is
        /// produced.
        /// </summary>
        public void AddShipment(object obj)
        {
            if (!(obj is ShipmentTypeViewModel shipmentType))
            {
                return;
            }

            ShipmentViewModel shipment = new ShipmentViewModel()
            {
                AarShopCode = BRIRAVIK.Security.CurrentUser.AARShopCode,
                Direction = shipmentType.Direction,
                ItemType = shipmentType.ItemType,
                ShipmentType = shipmentType.Name,
                Status = ShipmentStatus.Planned,
            };

            // Nullable because the dialog result is a bool?. Only an explicit true raises
            // ShipmentAdded.
            bool? shipmentOpened = false;

            ShipmentConfiguration shipmentConfiguration = ServiceLocator.Instance.GetService<IShipmentService>().GetShipmentConfiguration(shipmentType.Name);

            // A null configuration or an empty plugin name takes the default dialog path. A named
            // plugin with no plugins loaded creates nothing and raises no event.
            if (!string.IsNullOrEmpty(shipmentConfiguration?.IShipmentOnCreate))
            {
                if (ShipmentOnCreate != null)
                {
                    Logger.LogInfo("Executing IShipmentOnCreate plugins.");

                    // Every plugin whose name matches is run, and the last one's result decides
                    // whether the event fires.
                    foreach (Lazy<IShipmentOnCreate, IDictionary<string, object>> plugin in ShipmentOnCreate)
                    {
                        try
                        {
                            if (shipmentConfiguration.IShipmentOnCreate == (string)plugin.Metadata["Name"])
                            {
                                shipmentOpened = plugin.Value.OnCreate(shipment);
                            }
                        }
                        catch (Exception e)
                        {
                            Logger.LogError($"Error executing IShipmentOnCreate plugin: {plugin?.Metadata["Name"]}");
                            Logger.LogException(e);
                            // Walks down to the innermost exception so the message box shows the
                            // root cause. The full exception is already logged above.
                            while (e.InnerException != null)
                            {
                                e = e.InnerException;
                            }

                            ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox($"Error executing IShipmentOnCreate plugin: {plugin?.Metadata["Name"]}\n\n{e.Message}");
                            // Leaves the method at once, skipping the remaining plugins and never
                            // raising ShipmentAdded.
                            return;
                        }
                    }
                }
            }
            else
            {
                #region Default dialog

                //try to calculate next load number
                try
                {
                    // On failure the load number stays null so the user can type it into the
                    // dialog.
                    string loadNumber = ServiceLocator.Instance.GetService<IShipmentService>().GetNextLoadNumber(BRIRAVIK.Security.CurrentUser.AARShopCode, shipmentType.Direction);
                    shipment.LoadNumber = loadNumber;
                }
                catch (Exception ex)
                {
                    ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox("Could not calculate next load number.  Please try again or manually assign the load number\n\n" + ex.Message);
                    shipment.LoadNumber = null;
                }


                EditShipmentDetailsViewModel vm = new EditShipmentDetailsViewModel(shipment);


                shipmentOpened = ServiceLocator.Instance.GetService<IDialogService>().ShowDialog(vm, false);
                // Saving happens only when the dialog returns true. A cancelled or closed dialog
                // discards the shipment.
                if (shipmentOpened == true)
                {
                    try
                    {
                        // A false return and an exception are both reported, but shipmentOpened
                        // stays true, so ShipmentAdded is still raised after a failed save.
                        if (!ServiceLocator.Instance.GetService<IShipmentService>().SaveShipment(shipment, BRIRAVIK.Security.CurrentUser.Username))
                        {
                            ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox("Failed to save shipment.  See log file for more information", "Save Failed", new string[] { ResourceStrings.Ok }, MessageDialogIcon.Error, 0);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.LogException(ex);
                        ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox("Failed to save shipment.  \n" + ex?.ToString() + "\n\nSee log file for more information", "Save Failed", new string[] { ResourceStrings.Ok }, MessageDialogIcon.Error, 0);
                    }
                }

                #endregion
            }

            //Notify view that shipment was added.
            if (shipmentOpened == true)
            {
                OnShipmentAdded();
            }
        }

        private void LoadPlugins()
        {
            // Plugins are looked up only in a Plugins subfolder of the directory holding the
            // executing assembly.
            DirectoryInfo directoryInfo = new DirectoryInfo(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\Plugins");
            if (!directoryInfo.Exists)
            {
                return;
            }

            Logger.LogInfo("Loading Plugins");
            FileSystemInfo[] fileNames = directoryInfo.GetFileSystemInfos("*.dll");
            AggregateCatalog catalog = new AggregateCatalog();
            foreach (FileSystemInfo info in fileNames)
            {
                try
                {
                    AssemblyCatalog assemblyCatalog = new AssemblyCatalog(Assembly.LoadFile(info.FullName));
                    // Enumerating Parts forces type loading now, so a DLL whose types cannot load
                    // throws here. That DLL is then skipped before it is added to the catalog.
                    assemblyCatalog.Parts.ToArray();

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

            CompositionContainer container = new CompositionContainer(catalog);

            // Satisfies the ImportMany property on this instance from every assembly catalog that
            // loaded successfully.
            container.ComposeParts(this);
        }

        private void OnShipmentAdded()
        {
            // With no subscribers the null-conditional call does nothing.
            ShipmentAdded?.Invoke(this, EventArgs.Empty);
        }
    }
}
