/*
 * Queues components for registration, saves and deletes work orders, and loads the most recent
 * assembly inspection as a view model. Each public method opens its own entity context from
 * Database.getEntities inside a using block. Methods that write call SaveChanges with the current
 * user's name before returning. RegisterMultiple checks whether the ComponentRegistrations table
 * can be queried, and if not it works on the Registrations table instead. The three
 * GetLastInspection overloads run the same eager-loaded query with different filters and pass the
 * match to CreateInspectionViewModel, which copies the inspection and its sub-inspections into
 * view models.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.Entity.Infrastructure;
using System.Data.Entity.Core;
using BRIRAVIK.Data;
using BRIRAVIK.Security;
using BRIRAVIK.Services.ViewModels;
using BRIRAVIK.Services.Services.Interfaces;
using ALRATRA.Logging;

namespace BRIRAVIK.Services
{
    public partial class DbAssemblyService : IAssemblyService, ISearchService
    {
        /// <summary>
        /// Returns the ids whose registration row was set to a pending status. An id is skipped
        /// without error when no assembly has registration enabled for it. It is also skipped when
        /// its row is already Registered and reRegister is false.
        /// </summary>
        public IEnumerable<Guid> RegisterMultiple(IEnumerable<Guid> ids, bool reRegister = true)
        {
            List<Guid> result = new List<Guid>();
            bool useComponentRegistration;
            // One context serves every id, so all status changes are written together by the
            // single SaveChanges after the loop.
            using (LORRANIA6Entities db = Database.getEntities())
            {
                try
                {
                    // This is a probe query. If the table cannot be read, executing the query
                    // throws EntityCommandExecutionException, and that selects the fallback path.
                    // Any other exception type is not caught here and leaves the method.
                    db.ComponentRegistrations.FirstOrDefault();
                    useComponentRegistration = true;
                }
                catch (EntityCommandExecutionException)
                {
                    Logger.LogInfo("ComponentRegistrations table does not exist. Falling back to Registrations table");
                    useComponentRegistration = false;
                }

                foreach (Guid id in ids)
                {
                    // The setting value is compared after ToLower, so "True" and "TRUE" enable
                    // registration, while "yes" or "1" do not. Either setting name is enough, and
                    // only one matching assembly is needed.
                    bool registrationEnabled = db.Assemblies.Any(a =>
                        a.ComponentID == id &&
                        (
                            a.AssemblyConfiguration.Settings.Any(s =>
                                (s.Name == "Registration Enabled" ||
                                s.Name == "RequireRegistration") &&
                                s.Value.ToLower() == "true"
                            )
                        )
                    );
                    if(!registrationEnabled) { continue; }

                    // The same id is matched against ComponentRegistrations.ComponentID on this
                    // path and against Registrations.AssemblyID on the fallback path.
                    if (useComponentRegistration)
                    {
                        var reg = db.ComponentRegistrations.FirstOrDefault(r => r.ComponentID == id);
                        if (reg == null)
                        {
                            reg = new ComponentRegistration() { ComponentID = id };
                            db.ComponentRegistrations.Add(reg);
                        }
                        // For example, a Registered row with reRegister false is left unchanged
                        // and its id is not returned. With reRegister true, the same row becomes
                        // ReRegisterPending and its id is returned.
                        if (reg.Status == RegistrationStatus.Registered && !reRegister)
                        { continue; }
                        // Registered and ReRegisterPending become ReRegisterPending. Every other
                        // status becomes RegisterPending, including a new row's default status.
                        reg.Status = reg.Status == RegistrationStatus.Registered || reg.Status == RegistrationStatus.ReRegisterPending ?
                            RegistrationStatus.ReRegisterPending :
                            RegistrationStatus.RegisterPending;

                        result.Add(id);
                    }
                    else
                    {
                        var reg = db.Registrations.FirstOrDefault(r => r.AssemblyID == id);
                        if (reg == null)
                        {
                            reg = new Registration() { AssemblyID = id };
                            db.Registrations.Add(reg);
                        }
                        if (reg.Status == RegistrationStatus.Registered && !reRegister)
                        { continue; }
                        // Like the ComponentRegistrations branch, this one keeps a row that is
                        // already ReRegisterPending as ReRegisterPending. Registered also becomes
                        // ReRegisterPending, and anything else becomes RegisterPending.
                        reg.Status = reg.Status == RegistrationStatus.Registered || reg.Status== RegistrationStatus.ReRegisterPending ?
                            RegistrationStatus.ReRegisterPending :
                            RegistrationStatus.RegisterPending;

                        result.Add(id);
                    }
                }
                // This save runs even when no id was changed, for example when ids is empty. If it
                // throws, the exception leaves the method and the result list is not returned.
                db.SaveChanges(CurrentUser.Username);
            }
            return result;
        }

        /// <summary>
        /// A null Id inserts a new work order. Any other Id updates the matching row. The method
        /// returns false only when an Id is given but no row has it.
        /// </summary>
        public bool SaveWorkOrder(ViewModels.WorkOrder workOrder)
        {
            using (var db = Database.getEntities())
            {
                if (workOrder.Id == null)
                {
                    db.WorkOrders.Add(new Data.WorkOrder()
                    {
                        AarShopCode = workOrder.AarShopCode,
                        Status = workOrder.Status,
                        AccountId = workOrder.AccountId,
                        Description = workOrder.Description,
                        DesiredTotal = workOrder.DesiredTotal,
                        PartNumber = workOrder.PartNumber,
                        StartDate = workOrder.StartDate,
                        DueDate = workOrder.DueDate,
                        EndDate = workOrder.EndDate
                    });
                    db.SaveChanges(CurrentUser.Username);
                    return true;
                }
                else
                {
                    // The update copies every field the insert sets except AarShopCode, so the
                    // stored shop code is kept.
                    var wo = db.WorkOrders.FirstOrDefault(w => w.Id == workOrder.Id);
                    if (wo != null)
                    {
                        wo.StartDate = workOrder.StartDate;
                        wo.DueDate = workOrder.DueDate;
                        wo.EndDate = workOrder.EndDate;
                        wo.Status = workOrder.Status;
                        wo.AccountId = workOrder.AccountId;
                        wo.Description = workOrder.Description;
                        wo.DesiredTotal = workOrder.DesiredTotal;
                        wo.PartNumber = workOrder.PartNumber;

                        db.SaveChanges(CurrentUser.Username);
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Deletes the work order only when it exists and has no Details. In every other case it
        /// returns false and nothing is saved.
        /// </summary>
        public bool RemoveWorkOrder(ViewModels.WorkOrder workOrder)
        {
            using (var db = Database.getEntities())
            {
                var workOrderInDb = db.WorkOrders.FirstOrDefault(wo => wo.Id == workOrder.Id);
                if (workOrderInDb != null && !workOrderInDb.Details.Any())
                {
                    db.WorkOrders.Remove(workOrderInDb);
                    db.SaveChanges(CurrentUser.Username);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Inspections are ordered by the Timestamp of the ComponentInspection behind their first
        /// sub-inspection, not by the inspection's own Timestamp. The newest match for the assembly
        /// is taken. When there is no match, CreateInspectionViewModel receives null and returns
        /// null.
        /// </summary>
        public AssemblyInspectionViewModel GetLastInspection(Guid assemblyId)
        {
            using (var db = Database.getEntities())
            {
                // The Include paths are strings, so renaming any of these navigation properties
                // shows up as an error only when the query runs.
                DbQuery<AssemblyInspection> inspections = db.AssemblyInspections
                    .Include("AssemblyInspectionSubInspections")
                    .Include("AssemblyInspectionSubInspections.ComponentInspection")
                    .Include("AssemblyInspectionSubInspections.ComponentInspection.ComponentInspectionDefinition");
                AssemblyInspection lastInspection = inspections?.OrderByDescending(i => i.AssemblyInspectionSubInspections.FirstOrDefault().ComponentInspection.Timestamp).Where(i => i.AssemblyId == assemblyId).FirstOrDefault();
                // The view model is built while the context is still open. It reads
                // AssemblyInspectionDefinition and ComponentInspectionElements, and the Include
                // list names neither of them.
                return CreateInspectionViewModel(lastInspection);
            }

        }

        /// <summary>
        /// Same query as the single-argument overload, also filtered on the name of the assembly
        /// inspection definition. The result is null when nothing matches.
        /// </summary>
        public AssemblyInspectionViewModel GetLastInspection(Guid assemblyId, string definitionName)
        {
            using (var db = Database.getEntities())
            {
                DbQuery<AssemblyInspection> inspections = db.AssemblyInspections
                   .Include("AssemblyInspectionSubInspections")
                   .Include("AssemblyInspectionSubInspections.ComponentInspection")
                   .Include("AssemblyInspectionSubInspections.ComponentInspection.ComponentInspectionDefinition");
                AssemblyInspection lastInspection = inspections?.OrderByDescending(i => i.AssemblyInspectionSubInspections.FirstOrDefault().ComponentInspection.Timestamp).Where(i => i.AssemblyId == assemblyId && i.AssemblyInspectionDefinition.Name == definitionName).FirstOrDefault();
                if (lastInspection == null)
                {
                    return null;
                }
                return CreateInspectionViewModel(lastInspection);
            }
        }
        /// <summary>
        /// Same query again, filtered on AssemblyInspectionDefinitionId instead of the name, which
        /// avoids depending on definition names being unique.
        /// </summary>
        public AssemblyInspectionViewModel GetLastInspection(Guid assemblyId, Guid definitionId)
        {
            using (var db = Database.getEntities())
            {
                DbQuery<AssemblyInspection> inspections = db.AssemblyInspections
                   .Include("AssemblyInspectionSubInspections")
                   .Include("AssemblyInspectionSubInspections.ComponentInspection")
                   .Include("AssemblyInspectionSubInspections.ComponentInspection.ComponentInspectionDefinition");
                AssemblyInspection lastInspection = inspections?.OrderByDescending(i => i.AssemblyInspectionSubInspections.FirstOrDefault().ComponentInspection.Timestamp).Where(i => i.AssemblyId == assemblyId && i.AssemblyInspectionDefinitionId == definitionId).FirstOrDefault();
                if (lastInspection == null)
                {
                    return null;
                }
                return CreateInspectionViewModel(lastInspection);
            }
        }

        /// <summary>
        /// Maps a stored inspection and each of its sub-inspections into view models. It returns
        /// null for a null inspection, which lets callers pass a query result straight through.
        /// </summary>
        private AssemblyInspectionViewModel CreateInspectionViewModel(AssemblyInspection inspection)
        {
            if (inspection == null)
                return null;

            AssemblyInspectionViewModel lastInspectionModel = new AssemblyInspectionViewModel(inspection.AARShopCode, inspection.MachineNumber, inspection.UserName, inspection.AssemblyInspectionDefinition.Name, inspection.AssemblyId)
            {
                Id = inspection.Id,
                Timestamp = inspection.Timestamp,
                Shift = inspection.Shift
            };
            // A fresh list is assigned, so Inspections holds exactly one entry per sub-inspection,
            // in the order the collection enumerates them.
            lastInspectionModel.Inspections = new ComponentInspectionList();
            foreach (AssemblyInspectionSubInspection subInspection in inspection.AssemblyInspectionSubInspections)
            {
                // The component view model gets the definition Id. Its Id is the
                // ComponentInspectionId, and its position comes from the sub-inspection row rather
                // than from the component inspection.
                var lastComponentInspection = new ComponentInspectionViewModel(subInspection.ComponentInspection.AARShopCode, subInspection.ComponentInspection.MachineNumber, subInspection.ComponentInspection.UserName, subInspection.ComponentInspection.ComponentInspectionDefinition.Id)
                {
                    Id = subInspection.ComponentInspectionId,
                    ComponentPosition = subInspection.Position,
                    Timestamp = subInspection.ComponentInspection.Timestamp,
                    Shift = subInspection.ComponentInspection.Shift
                };

                // Each element the view model exposes after construction takes its Value from the
                // stored element with the same ElementID. An element with no stored match gets a
                // null Value.
                foreach (var elem in lastComponentInspection.Elements)
                {
                    var componentInspectionElement = subInspection.ComponentInspection.ComponentInspectionElements.FirstOrDefault(e => e.ElementID == elem.ElementId);
                    elem.Value = componentInspectionElement?.Value;
                }

                lastInspectionModel.Inspections.Add(lastComponentInspection);
            }

            return lastInspectionModel;
        }

    }
}
