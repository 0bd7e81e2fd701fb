/*
 * Shop and machine records in the database are read, created, updated, copied and deleted through
 * an IShopService implementation. Every public method opens its own context from
 * Database.getEntities inside a using block, so no state is kept between calls. Each writing
 * method finishes with one SaveChanges call tagged with CurrentUser.Username. Reads turn entities
 * into the Machine and PocoShop view models before the context is disposed. The removal and copy
 * methods gather the rows tied to a shop code (and machine number) and delete or clone them along
 * with the machine or shop.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Linq;
using BRIRAVIK.Common;
using BRIRAVIK.Data;
using BRIRAVIK.Security;
using BRIRAVIK.Services.Services.Interfaces;
using BRIRAVIK.Services.ViewModels;
using Machine = BRIRAVIK.Services.ViewModels.Machine;
using Database = BRIRAVIK.Data.Database;

namespace BRIRAVIK.Services.CommonServices.Implementations
{
    /// <summary>
    /// Holds no fields; every method works on a context it creates and disposes itself.
    /// </summary>
    public class DbShopService : IShopService
    {
       
        public IEnumerable<Machine> GetMachines()
        {
            using (var dbContext = Database.getEntities())
            {
                // The first ToList loads the entities so the Machine constructor runs in memory,
                // where m.Shop.ShopName is read through the navigation property. The second ToList
                // runs the projection while the context is still open.
                return dbContext.Machines.ToList().Select(m => new Machine(m.AARShopCode, m.Shop.ShopName, m.MachineNumber, m.MachineName, m.ApplicationType)).ToList();
            }
        }

        public IEnumerable<Machine> GetMachines(string aarshopcode)
        {
            using (var dbContext = Database.getEntities())
            {
                // Same projection as the parameterless overload, but the shop-code filter runs in
                // SQL before the rows are loaded.
                return dbContext.Machines.Where(m => m.AARShopCode == aarshopcode).ToList().Select(m => new Machine(m.AARShopCode, m.Shop.ShopName, m.MachineNumber, m.MachineName, m.ApplicationType)).ToList();
            }
        }

        public bool MachineInUse(string aarshopcode, Int16 machineNumber)
        {
            using (var dbContext = Database.getEntities())
            {
                // True if any of four tables references the shop code and machine number pair.
                // Because || short-circuits, a later Any query runs only when the earlier ones
                // found nothing. MachineInspections spells its column AarShopCode.
                return dbContext.ComponentInspections.Any(m => m.AARShopCode == aarshopcode && m.MachineNumber == machineNumber) ||
                       dbContext.DemountDatas.Any(m => m.AARShopCode == aarshopcode && m.MachineNumber == machineNumber) ||
                       dbContext.MachineInspections.Any(m => m.AarShopCode == aarshopcode && m.MachineNumber == machineNumber) ||
                       dbContext.MountDatas.Any(m => m.AARShopCode == aarshopcode && m.MachineNumber == machineNumber);
            }
        }

        public bool ShopInUse(string aarshopcode)
        {
            using (var dbContext = Database.getEntities())
            {
                // Only the Components table is checked; machines, settings and other per-shop rows
                // do not count as use here.
                return dbContext.Components.Any(m => m.AARShopCode == aarshopcode);
            }
        }

        public Machine GetMachine(string aarshopcode, Int16 machineNumber)
        {
            using (var dbContext = Database.getEntities())
            {
                // Returns null when no machine matches the pair.
                var machine = dbContext.Machines.Where(m => m.AARShopCode == aarshopcode && m.MachineNumber == machineNumber).ToList().Select(m => new Machine(m.AARShopCode, m.Shop.ShopName, m.MachineNumber, m.MachineName, m.ApplicationType)).FirstOrDefault();
                return machine;
            }
        }

        public IEnumerable<string> GetShopCodes()
        {
            using (var dbContext = Database.getEntities())
            {
                // ToList runs the query before the context is disposed, so callers get plain
                // strings.
                return dbContext.Shops.Select(s => s.AARShopCode).ToList();
            }
        }


        
        public IEnumerable<PocoShop> GetShops()
        {
            using (var dbContext = Database.getEntities())
            {
                // The object initializer with a parameterless constructor is translated into the
                // SQL projection, so only the six mapped columns are read.
                return dbContext.Shops.Select(s => new PocoShop()
                {
                    Name = s.ShopName,
                    ShopCode = s.AARShopCode,
                    SPLC = s.SPLC,
                    PerformerCode = s.PerformerCode,
                    Address = s.ShopAddress,
                    ReportName=s.ReportName

                }).ToList();

            }
        }

        public PocoShop GetShop(String shopCode)
        {
            using (var dbContext = Database.getEntities())
            {
                // Only Name, ShopCode, SPLC and PerformerCode are filled here; Address and
                // ReportName keep their default values. Returns null when no shop has that exact
                // code.
                var shop = dbContext.Shops.Where(s => s.AARShopCode == shopCode).Select(s => new PocoShop()

                {
                    Name = s.ShopName,
                    ShopCode = s.AARShopCode,
                    SPLC = s.SPLC,
                    PerformerCode = s.PerformerCode

                }).FirstOrDefault();
                return shop;

            }
        }
       
        public void RemoveMachine(String aarshopcode, Int16 machineNumber)
        {
            using (var dbContext = Database.getEntities())
            {
                // If no machine matches, machine is null and Remove throws ArgumentNullException
                // before anything is saved.
                var machine = dbContext.Machines.FirstOrDefault(m => m.MachineNumber == machineNumber && m.AARShopCode == aarshopcode);
                var elemdefs = dbContext.ElementDefaults.Where(ed => ed.AARShopCode == aarshopcode && ed.MachineNumber == machineNumber).ToList();
                var settings = dbContext.Settings.Where(ed => ed.AARShopCode == aarshopcode && ed.MachineNumber == machineNumber).ToList();
                // The machine's settings and element defaults are marked for deletion with the
                // machine itself, and all of them are written by the one SaveChanges call below.
                dbContext.Settings.RemoveRange(settings);
                dbContext.ElementDefaults.RemoveRange(elemdefs);
                dbContext.Machines.Remove(machine);
                dbContext.SaveChanges(CurrentUser.Username);
            }
        }

        public void RemoveShop(PocoShop shopToRemove)
        {
            using (var dbContext = Database.getEntities())
            {
                // The Include paths load each element description's lookups, their images,
                // defaults, requirement and its machines, and validation into the context together
                // with the descriptions that are about to be removed.
                var eds = dbContext.ElementDescriptions.Include("ElementLookups")
                    .Include("ElementLookups.Image")
                    .Include("ElementDefaults")
                    .Include("ElementRequirement")
                    .Include("ElementRequirement.Machines")
                    .Include("ElementValidation")
                    .Where(ed => ed.AARShopCode == shopToRemove.ShopCode).ToList();
                var componentInspectionDefinitions = dbContext.ComponentInspectionDefinitions.Include("ComponentInspectionDefinition_Elements").Where(ed => ed.AARShopCode == shopToRemove.ShopCode).ToList();
                var assemblyInspectionDefinitions = dbContext.AssemblyInspectionDefinitions.Include("AssemblyInspectionDefinition_ComponentInspections").Where(ed => ed.AARShopCode == shopToRemove.ShopCode).ToList();
                var cvs = dbContext.CustomViews.Where(ed => ed.AARShopCode == shopToRemove.ShopCode).ToList();
                var settings = dbContext.Settings.Where(ed => ed.AARShopCode == shopToRemove.ShopCode).ToList();
                var prefs = dbContext.Preferences.Where(ed => ed.AARShopCode == shopToRemove.ShopCode).ToList();
                var users = dbContext.User_Shops.Where(ed => ed.AARShopCode == shopToRemove.ShopCode).ToList();
                var machines = dbContext.Machines.Where(ed => ed.AARShopCode == shopToRemove.ShopCode).ToList();
                var shops = dbContext.Shops.Where(ed => ed.AARShopCode == shopToRemove.ShopCode).ToList();
                // RemoveRange only marks the loaded rows as deleted; nothing reaches the database
                // until SaveChanges at the end. Shops is filtered with Where, so every row with
                // the code is removed.
                dbContext.ElementDescriptions.RemoveRange(eds);
                dbContext.ComponentInspectionDefinitions.RemoveRange(componentInspectionDefinitions);
                dbContext.AssemblyInspectionDefinitions.RemoveRange(assemblyInspectionDefinitions);
                dbContext.CustomViews.RemoveRange(cvs);
                dbContext.Settings.RemoveRange(settings);
                dbContext.User_Shops.RemoveRange(users);
                dbContext.Machines.RemoveRange(machines);
                dbContext.Preferences.RemoveRange(prefs);
                dbContext.Shops.RemoveRange(shops);
             dbContext.SaveChanges(CurrentUser.Username);
            }

        }

        public void SaveShop(PocoShop shop)
        {
            using (var dbContext = Database.getEntities())
            {
                // Both sides are upper-cased, so "abcd" finds an existing "ABCD" and updates it
                // instead of adding a second shop.
                var exist = dbContext.Shops.FirstOrDefault(s => s.AARShopCode.ToUpper() == shop.ShopCode.ToUpper());
                if (exist == null)
                {
                    // The key is set only for a new shop; an existing shop keeps its stored code
                    // casing. SPLC and PerformerCode are never written by this method.
                    exist = new Data.Shop() { AARShopCode = shop.ShopCode };
                    dbContext.Shops.Add(exist);
                }

                exist.ShopName = shop.Name;
                exist.ShopAddress = shop.Address;
                exist.ReportName = shop.ReportName;

                
                dbContext.SaveChanges(CurrentUser.Username);
            }
        }

        public void SaveMachineInspection(MachineInspectionViewModel vm)
        {
            using (var dbContext = Database.getEntities())
            {
                // When no row has vm.Id, a new inspection is added and then filled from the view
                // model like an existing one.
                var inspection = dbContext.MachineInspections.FirstOrDefault(bd => bd.Id == vm.Id);

                if (inspection == null)
                {
                    inspection = new MachineInspection();
                    dbContext.MachineInspections.Add(inspection);
                }

                inspection.AarShopCode = vm.AarShopCode;
                inspection.MachineNumber = vm.MachineNumber;
                inspection.UserName = vm.Operator;
                // A missing Timestamp becomes the default value of its type.
                inspection.Timestamp = vm.Timestamp.GetValueOrDefault();
                inspection.Shift = vm.Shift;
                inspection.InspectionDefinitionId = vm.InspectionDefinitionId;
                // The element changes are made on the tracked inspection, so they are written by
                // the same SaveChanges as the header fields.
                UpdateInspectionElements(inspection, vm);
                
                dbContext.SaveChanges(CurrentUser.Username);
            }
        }

        public void SaveMachine(Machine machine)
        {
            using (var dbContext = Database.getEntities())
            {
                // Unlike SaveShop, the shop code is compared exactly here. A new machine gets its
                // key pair only on creation, and name and application type are written on every
                // save.
                var exist = dbContext.Machines.FirstOrDefault(bd => bd.MachineNumber == machine.MachineNumber && bd.AARShopCode == machine.ShopCode);
                if (exist == null)
                {
                    exist = new Data.Machine() { AARShopCode = machine.ShopCode, MachineNumber = machine.MachineNumber };
                    dbContext.Machines.Add(exist);
                }

                exist.MachineName = machine.MachineName;
                exist.ApplicationType = machine.ApplicationType;
                
                dbContext.SaveChanges(CurrentUser.Username);
            }
        }

        /// <summary>
        /// Syncs the inspection's elements with the view model. A non-empty value updates or adds
        /// the element; a null or empty value removes it. Example: view model {A:"5", B:""} with
        /// stored {B:"3"} adds A with "5" and removes B.
        /// </summary>
        private void UpdateInspectionElements(MachineInspection inspection, MachineInspectionViewModel inspectionVm)
        {
           
            foreach (ElementViewModel elem in inspectionVm.Elements)
            {
                if (!string.IsNullOrEmpty(elem.Value))
                {
                    // Matching uses InspectionElementDescription.ElementID, so a stored element
                    // whose description is null never matches.
                    var existing = inspection.Elements.FirstOrDefault(ce => ce.InspectionElementDescription != null && ce.InspectionElementDescription.ElementID == elem.ElementId);
                    if (existing == null)
                    {
                        inspection.Elements.Add(new MachineInspectionElement() { AarShopCode = inspection.AarShopCode, ElementId = elem.ElementId, Value = elem.Value });
                    }
                    else
                    {
                        existing.Value = elem.Value;
                    }
                }
                else
                {
                    var existing = inspection.Elements.FirstOrDefault(ce => ce.InspectionElementDescription != null && ce.InspectionElementDescription.ElementID == elem.ElementId);
                    if (existing != null)
                    {
                        inspection.Elements.Remove(existing);
                    }
                }
            }
        }

        /// <summary>
        /// The machine is copied only if the target shop has no machine with that number. Its
        /// settings and element defaults are added on every call, whether or not the machine was
        /// copied.
        /// </summary>
        public void CopyMachineToShop(Int16 machineNumber, String originalShopCode, String newShopCode)
        {
            using (var dbContext = Database.getEntities())
            {
                var sourceMachines = dbContext.Machines.Where(m => m.MachineNumber == machineNumber && m.AARShopCode == originalShopCode).ToList();
                var exist = dbContext.Machines.FirstOrDefault(m => m.MachineNumber == machineNumber && m.AARShopCode == newShopCode);

                if(exist == null)
                {
                    // Each copy carries its ElementRequirement_Machines links, rebuilt with the
                    // new shop code and the same element ID and machine number. The Select is
                    // deferred and is enumerated by AddRange.
                    var newMachines = sourceMachines.Select(s => new Data.Machine() { AARShopCode = newShopCode, MachineNumber = s.MachineNumber, ApplicationType= s.ApplicationType, MachineName=s.MachineName, ElementRequirement_Machines = s.ElementRequirement_Machines.Select(e => new ElementRequirement_Machines() { AARShopCode = newShopCode, ElementID = e.ElementID, MachineNumber = e.MachineNumber }).ToList() });
                    dbContext.Machines.AddRange(newMachines);
                }
                var sourceSettings = dbContext.Settings.Where(ed => ed.MachineNumber == machineNumber && ed.AARShopCode == originalShopCode).ToList();
                // The settings and element default queries are loaded with ToList, and the new
                // rows are built in memory with newShopCode in place of the source code.
                var newSettings = sourceSettings.Select(s => new Data.Setting() { AARShopCode = newShopCode, MachineNumber = s.MachineNumber, SettingName = s.SettingName, SettingValue = s.SettingValue });
                var elemdefs = dbContext.ElementDefaults.Where(m => m.MachineNumber == machineNumber && m.AARShopCode == originalShopCode).ToList();
               var newElementDefaults = elemdefs.Select(s => new ElementDefault() { AARShopCode = newShopCode, MachineNumber = s.MachineNumber, ElementID=s.ElementID, Value=s.Value });
                // AddRange enumerates the deferred Selects here. All new rows, including any
                // copied machine, are written by the single SaveChanges call that follows.
                dbContext.ElementDefaults.AddRange(newElementDefaults); 
                dbContext.Settings.AddRange(newSettings);
                dbContext.SaveChanges(CurrentUser.Username);
            }
        }

    }
}
