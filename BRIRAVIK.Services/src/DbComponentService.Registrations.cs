/*
 * Serves component data from the database: matching recalls, notes, registrations, inspections,
 * and paged dynamic queries over components with their field definitions. Methods that touch the
 * database open their own context from Database.getEntities, do their work and dispose it; most
 * writes pass CurrentUser.Username to SaveChanges, but the inspection save does not. The
 * registration reads and the single save first use ComponentRegistrations and, on
 * EntityCommandExecutionException, retry against Registrations keyed by AssemblyID. Query and
 * field lookups read _availableFields, which the constructor fills through SetAvailableFields and
 * which uses the "ALL" key when the component type is null.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Linq.Dynamic.Core;
using BRIRAVIK.Data;
using BRIRAVIK.Services.Search;
using BRIRAVIK.Services.Services.Interfaces;
using BRIRAVIK.Services.ViewModels;
using ALRATRA;
using BRIRAVIK.Tools.ConditionEvaluator;
using BRIRAVIK.Security;
using ALRATRA.Logging;
using Database = BRIRAVIK.Data.Database;

namespace BRIRAVIK.Services
{
    public partial class DbComponentService : IComponentService, ISearchService
    {
        /// <summary>
        /// Returns the first recall in RecallStore order that matches the component's type, has not
        /// expired, has not been acknowledged on the component, and whose criteria evaluate to
        /// true; otherwise null. A recall expiring today is excluded because the expiry test is
        /// strictly later than today. The refresh flag only sets RecallStore to null before it is
        /// read.
        /// </summary>
        public RecallModel GetRecall(ComponentViewModel component, bool refresh = false)
        {
            if (refresh)
            {
                RecallStore = null;
            }

            List<pocoRecall> recalls = new List<pocoRecall>();
            // A null component returns null before RecallStore is read.
            if (component == null)
            {
                return null;
            }

            // get all recalls that have not expired
            recalls = RecallStore?
                .Where(r => r.ComponentType == component.ComponentType 
                    && (!r.ExpirationDate.HasValue || r.ExpirationDate.Value > DateTime.Today)).ToList();
            // The null-conditional read yields null when RecallStore is null, so that case returns
            // no recall instead of throwing.
            if (recalls == null)
            {
                return null;
            }

            foreach (var recall in recalls)
            {
                // exclude any recalls that have been acknowledged
                if (component.Recalls.Any(x => x.Id == recall.Id && x.Acknowledged == true))
                {
                    continue;
                }

                // The criteria are evaluated against the component, and only a boxed bool true
                // counts as a match. A null, a false or any non-bool value falls through to the
                // next recall.
                Condition res = ConditionParser.Parse(component, recall.Criteria);
                if (res.Value as bool? == true)
                {
                    // The first match wins. Acknowledged is false because acknowledged recalls
                    // were skipped above.
                    return new RecallModel
                    {
                        Id = recall.Id,
                        Reference = recall.Reference,
                        Acknowledged = false
                    };
                }
            }

            return null;
        }

        /// <summary>
        /// Adds or updates a note in the component's Notes collection, matched by note Id. A new
        /// note keeps the caller's Id. If the component does not exist, nothing is saved and no
        /// error is raised.
        /// </summary>
        public void SaveNote(NoteViewModel note)
        {
            using (var entities = Database.getEntities())
            {
                var comp = entities.Components.FirstOrDefault(c => c.ID == note.ComponentId);
                if (comp == null)
                {
                    return;
                }

                var n = comp.Notes.FirstOrDefault(nte => note.Id == nte.Id);
                if (n == null)
                {
                    n = new ComponentNote() { Id = note.Id };
                    comp.Notes.Add(n);
                }

                n.UserName = note.Username;
                n.Timestamp = note.Timestamp;
                n.Note = note.Note;

                
                // Marks the component itself as modified before saving under the current user's
                // name.
                entities.Entry(comp).State = System.Data.Entity.EntityState.Modified;
                entities.SaveChanges(CurrentUser.Username);
            }
        }

        /// <summary>
        /// Unlike SaveNote, a missing component returns quietly but a missing note throws.
        /// </summary>
        public void RemoveNote(NoteViewModel note)
        {
            using (var entities = Database.getEntities())
            {
                var comp = entities.Components.FirstOrDefault(c => c.ID == note.ComponentId);
                if (comp == null)
                {
                    return;
                }

                var n = comp.Notes.FirstOrDefault(nte => note.Id == nte.Id);
                if (n == null)
                {
                    throw new Exception(string.Format("Could not remove note.  No note with id {0} not found for component {1}.", note.Id, note.ComponentId));
                }

                comp.Notes.Remove(n);
                
                entities.Entry(comp).State = System.Data.Entity.EntityState.Modified;
                entities.SaveChanges(CurrentUser.Username);
            }
        }

        /// <summary>
        /// On EntityCommandExecutionException the query is rerun on Registrations with AssemblyID
        /// as the Id. Other failures of the first query are logged and give null. An exception
        /// thrown inside the fallback block is not caught by the later catch of the same try, so it
        /// reaches the caller.
        /// </summary>
        public IEnumerable<RegistrationViewModel> GetRegistrations(RegistrationStatus status)
        {
            try
            {
                using (var entities = Database.getEntities())
                {
                    var result = entities.ComponentRegistrations
                        .Where(r => r.Status == status)
                        .Select(r => new RegistrationViewModel
                        {
                            Id = r.ComponentID,
                            DateRegistered = r.DateRegistered,
                            Response = r.Response,
                            Status = r.Status
                        })
                        .ToList();
                    return result;
                }
            }
            catch (System.Data.Entity.Core.EntityCommandExecutionException)
            {
                Logger.LogInfo("ComponentRegistrations table does not exist. Falling back to Registrations table");
                using (var entities = Database.getEntities())
                {
                    var result = entities.Registrations
                        .Where(r => r.Status == status)
                        .Select(r => new RegistrationViewModel
                        {
                            Id = r.AssemblyID,
                            DateRegistered = r.DateRegistered,
                            Response = r.Response,
                            Status = r.Status
                        })
                        .ToList();
                    return result;
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                return null;
            }
        }

        /// <summary>
        /// Same table fallback as the status overload, filtered by a set of ids instead of by
        /// status. Contains on the id collection becomes a set filter in the database query, and an
        /// empty collection yields an empty list.
        /// </summary>
        public IEnumerable<RegistrationViewModel> GetRegistrations(IEnumerable<Guid> componentIds)
        {
            try
            {
                using (var entities = Database.getEntities())
                {
                    var result = entities.ComponentRegistrations
                        .Where(a => componentIds.Contains(a.ComponentID))
                        .Select(r => new RegistrationViewModel
                        {
                            Id = r.ComponentID,
                            DateRegistered = r.DateRegistered,
                            Response = r.Response,
                            Status = r.Status
                        })
                        .ToList();
                    return result;
                }
            }
            catch (System.Data.Entity.Core.EntityCommandExecutionException)
            {
                Logger.LogInfo("ComponentRegistrations table does not exist. Falling back to Registrations table");
                using (var entities = Database.getEntities())
                {
                    var result = entities.Registrations
                        .Where(a => componentIds.Contains(a.AssemblyID))
                        .Select(r => new RegistrationViewModel
                        {
                            Id = r.AssemblyID,
                            DateRegistered = r.DateRegistered,
                            Response = r.Response,
                            Status = r.Status
                        })
                        .ToList();
                    return result;
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                return null;
            }
        }

        /// <summary>
        /// Upserts the registration for registration.Id, copying date, status and response, and
        /// returns true once saved. There is no general catch, so any failure other than
        /// EntityCommandExecutionException propagates, as does any failure in the fallback against
        /// Registrations.
        /// </summary>
        public bool SaveRegistration(RegistrationViewModel registration)
        {
            try
            {
                using (var entities = Database.getEntities())
                {
                    var reg = entities.ComponentRegistrations.FirstOrDefault(r => r.ComponentID == registration.Id);
                    if (reg == null)
                    {
                        reg = new ComponentRegistration() { ComponentID = registration.Id };
                        entities.ComponentRegistrations.Add(reg);
                    }

                    reg.DateRegistered = registration.DateRegistered;
                    reg.Status = registration.Status;
                    reg.Response = registration.Response;

                    entities.SaveChanges(CurrentUser.Username);

                    return true;
                }
            }
            catch (System.Data.Entity.Core.EntityCommandExecutionException)
            {
                Logger.LogInfo("ComponentRegistrations table does not exist. Falling back to Registrations table");
                using (var entities = Database.getEntities())
                {
                    var reg = entities.Registrations.FirstOrDefault(r => r.AssemblyID == registration.Id);
                    if (reg == null)
                    {
                        reg = new Registration() { AssemblyID = registration.Id };
                        entities.Registrations.Add(reg);
                    }

                    reg.DateRegistered = registration.DateRegistered;
                    reg.Status = registration.Status;
                    reg.Response = registration.Response;

                    entities.SaveChanges(CurrentUser.Username);

                    return true;
                }
            }
        }

        /// <summary>
        /// Queues registration for each id whose component's assembly configuration has a setting
        /// named "Registration Enabled" or "RequireRegistration" with the value "true" in any
        /// letter case. Registrations are created when absent. Everything is committed by one
        /// SaveChanges after the loop. Example: A has no such setting, B is Rejected and C has no
        /// registration. With reRegister true, B becomes WaitingResend, C becomes WaitingRequest,
        /// and the result is [B, C].
        /// </summary>
        public IEnumerable<Guid> RegisterMultiple(IEnumerable<Guid> ids, bool reRegister = true)
        {
            var returnIds = new List<Guid>();
            using (var entities = Database.getEntities())
            {
                bool hasReg;
                ComponentRegistration reg;
                foreach (var id in ids)
                {
                    // One database query per id. Ids that fail the check are skipped and left out
                    // of the result.
                    hasReg = entities.Components.Any(a => a.ID == id && a.Assembly.AssemblyConfiguration.Settings.Any(s => (s.Name == "Registration Enabled" || s.Name == "RequireRegistration") && s.Value.ToLower() == "true"));
                    if (!hasReg) continue;

                    reg = entities.ComponentRegistrations.FirstOrDefault(r => r.ComponentID == id);
                    if (reg == null)
                    {
                        reg = new ComponentRegistration() { ComponentID = id };
                        entities.ComponentRegistrations.Add(reg);
                    }

                    // With reRegister false, a rejected registration is left as it is and its id
                    // is not returned.
                    if (reg.Status == RegistrationStatus.Rejected && !reRegister)
                    {
                        continue;
                    }

                    // Rejected moves to WaitingResend; every other status, including a new
                    // registration, moves to WaitingRequest.
                    reg.Status = reg.Status == RegistrationStatus.Rejected ? RegistrationStatus.WaitingResend : RegistrationStatus.WaitingRequest;
                    returnIds.Add(id);
                }

                entities.SaveChanges(CurrentUser.Username);
            }

            return returnIds;
        }

        /// <summary>
        /// Returns false for a null view model; otherwise it updates the inspection with the view
        /// model's Id or creates one. A new inspection needs Component.Id, or this throws. Header
        /// fields are copied, UpdateInspectionElements applies the element values, and the save
        /// runs without a user name.
        /// </summary>
        public bool Save(ComponentInspectionViewModel inspectionVm)
        {
            using (var entities = Database.getEntities())
            {
                if (inspectionVm == null)
                {
                    return false;
                }
                
                ComponentInspection ins = entities.ComponentInspections.FirstOrDefault(bd => bd.ID == inspectionVm.Id);

                if (ins == null)
                {
                    if (!inspectionVm.Component.Id.HasValue)
                    {
                        throw new Exception("Component required to save a new inspection.");
                    }
                    
                    ins = new ComponentInspection()
                    {
                        ComponentID = inspectionVm.Component.Id.Value,
                        ComponentInspectionDefinitionId = inspectionVm.InspectionDefinitionId
                    };
                    entities.ComponentInspections.Add(ins);
                }

                ins.UserName = inspectionVm.Operator;
                ins.MachineNumber = inspectionVm.MachineNumber;
                ins.AARShopCode = inspectionVm.AarShopCode;
                ins.ComponentInspectionDefinitionId = inspectionVm.InspectionDefinitionId;
                ins.Shift = inspectionVm.Shift;
                ins.Status = inspectionVm.Status;

                UpdateInspectionElements(ins, inspectionVm);

                entities.SaveChanges();
                // The ID and Timestamp are read back after SaveChanges so the caller's view model
                // carries the values the saved entity holds.
                inspectionVm.Id = ins.ID;
                inspectionVm.Timestamp = ins.Timestamp;

                return true;
            }
        }

        /// <summary>
        /// Throws IndexOutOfRangeException when no inspection has the id. The view model is built
        /// inside the using block so navigation properties are read while the context is still
        /// open.
        /// </summary>
        public ComponentInspectionViewModel FindComponentInspection(Guid id)
        {
            using (var entities = Database.getEntities())
            {
                var comp = entities.ComponentInspections.FirstOrDefault(i => i.ID == id);
                if (comp == null)
                    throw new IndexOutOfRangeException(string.Format("No inspection with ID: {0} found in database.", id));

                return CreateInspectionViewModel(comp);
            }
        }

        /// <summary>
        /// Builds the view model from the inspection's header values. Each element the view model
        /// lists is then filled from the stored element with the same ElementID, or set to null
        /// when none is stored. Stored elements that the view model does not list are ignored.
        /// </summary>
        private ComponentInspectionViewModel CreateInspectionViewModel(ComponentInspection inspection)
        {
            ComponentInspectionViewModel ivm = new ComponentInspectionViewModel(inspection.AARShopCode, inspection.MachineNumber, inspection.UserName, inspection.ComponentInspectionDefinition?.Id, inspection.ComponentID);
            ivm.Id = inspection.ID;
            ivm.Shift = inspection.Shift;

            foreach (ElementViewModel elem in ivm.Elements)
            {
                ComponentInspectionElement E = inspection.ComponentInspectionElements.FirstOrDefault(e => e.ElementID == elem.ElementId);
                elem.Value = (E == null) ? null : E.Value;
            }

            ivm.Timestamp = inspection.Timestamp;
            return ivm;
        }

        /// <summary>
        /// Dynamic LINQ expression projected as Id in query results. Derived types may replace it
        /// through the protected setter.
        /// </summary>
        public string KeySelector { get; protected set; } = "ID";

        /// <summary>
        /// The service of this machine (its configured machine number) for a shop.
        /// </summary>
        public DbComponentService(string shopCode)
            : this(shopCode, MachineSettings.MachineNumber)
        {
        }

        /// <summary>
        /// A null, empty or whitespace shop code falls back to the machine's configured AAR shop
        /// code. SetAvailableFields must run here because every field lookup indexes
        /// _availableFields.
        /// </summary>
        public DbComponentService(string shopCode, short machineNumber)
        {
            _shopCode = !string.IsNullOrWhiteSpace(shopCode) ? shopCode : MachineSettings.AARShopCode;
            this._machineNumber = machineNumber;
            
            SetAvailableFields();
        }
        
        /// <summary>
        /// Returns one page of the shop's components as rows of requested fields. Fields whose
        /// selector is unknown for the type are dropped, so the projection for key "ID" and
        /// selectors "Serial" and "Type.Name" becomes "new (ID as Id ,Serial as Field0, Type.Name
        /// as Field1)". FieldN always maps to validResultFields[N], because numFields increments as
        /// String.Join enumerates in order. A take of zero or less returns an empty list, while any
        /// exception is logged and returns null.
        /// </summary>
        public IEnumerable<QueryResultViewModel> GetQueryResults(string componentType, IEnumerable<WhereCondition> whereConditions, IReadOnlyList<SelectField> resultFields, int skip, int take, string orderBy, string searchText = null)
        {
            if (take <= 0)
            {
                return new List<QueryResultViewModel>();
            }

            using (var entities = Database.getEntities())
            {
                try
                {
                    var numFields = 0;
                    var resultFieldsStr = $"new ({KeySelector} as Id ";
                    var validResultFields = resultFields.Where(f => GetFieldSelector(f.Id, componentType) != null).ToList();
                    if (validResultFields.Any())
                    {
                        resultFieldsStr +=
                            "," + String.Join(", ", validResultFields.Select(f => $"{GetFieldSelector(f.Id, componentType)} as Field{numFields++}"));
                    }

                    resultFieldsStr += ")";

                    var components = entities.Components.AsQueryable();
                    components = GetQueryable(components, whereConditions);
                    
                    // filter by AAR shop code
                    components = components.Where(r => r.AARShopCode == _shopCode);

                    // Ordering defaults to newest CreationDate first. The where-condition
                    // parameters are merged into one dictionary so the order expression can refer
                    // to them. A key repeated across conditions makes ToDictionary throw, which
                    // ends in the null return.
                    components = components.OrderBy(orderBy ?? "CreationDate DESC", whereConditions.SelectMany(w => w.Parameters).ToDictionary(pair => pair.Key, pair => pair.Value));
                    // Lambdas make Entity Framework send skip and take as query parameters rather
                    // than constants.
                    components = components.Skip(() => skip).Take(() => take);

                    var res = components.Select(resultFieldsStr);
                    // Row indexes are 1-based across pages. With skip 20, the first row gets Index
                    // 21.
                    var index = skip + 1;
                    var result = new List<QueryResultViewModel>();
                    foreach (var r in res)
                    {
                        var t = r.GetType();
                        // The projected type is anonymous and built at run time, so Id and FieldN
                        // are read by reflection.
                        var id = t.GetProperty("Id").GetValue(r) as Guid?;
                        var fields = new List<Field>();
                        for (var i = 0; i < validResultFields.Count; i++)
                        {
                            var val = t.GetProperty($"Field{i}").GetValue(r);
                            // A field matches the search when its string form contains searchText,
                            // ignoring case. A null searchText or a null value never matches.
                            fields.Add(new Field(validResultFields[i].Id, val, validResultFields[i].FormatString) { Hidden = validResultFields[i].Hidden, MatchesSearchCriteria = searchText != null && val != null && val.ToString().ToUpperInvariant().Contains(searchText.ToUpperInvariant()) });
                        }

                        result.Add(new QueryResultViewModel(id, fields) { Index = index++ });
                    }

                    return result;
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex);
                    return null;
                }
            }
        }
        
        /// <summary>
        /// Field definition groups keyed by component type, with "ALL" used for a null type. An
        /// unknown type makes the indexer throw KeyNotFoundException.
        /// </summary>
        private Dictionary<string, List<FieldDefinitionGroup>> _availableFields { get; set; }

        /// <summary>
        /// Collects the date-typed fields from every group of the type, and Union drops duplicates
        /// found in more than one group.
        /// </summary>
        public IEnumerable<FieldDefinition> GetDateFields(string componentType)
        {
            var result = new List<FieldDefinition>();

            var fields = _availableFields[componentType ?? "ALL"];
            foreach (var group in fields)
            {
                result = result.Union(GetDateFields(group)).ToList();
            }

            return result;
        }

        /// <summary>
        /// Recurses through nested groups, counting DateTime, DateTimeOffset and their nullable
        /// forms as dates.
        /// </summary>
        protected IEnumerable<FieldDefinition> GetDateFields(FieldDefinitionGroup group)
        {
            // add nodes directly on this group that are dates
            var result = group.Fields.OfType<FieldDefinition>().Where(fd => fd.DataType == typeof(DateTimeOffset) || fd.DataType == typeof(DateTimeOffset?) || fd.DataType == typeof(DateTime) || fd.DataType == typeof(DateTime?) );

            // now for child nodes that are groups, call into this function and add any returned nodes to our result
            foreach (var child in group.Fields.OfType<FieldDefinitionGroup>())
            {
                result = result.Union(GetDateFields(child)).ToList();
            }
            return result;
        }

        /// <summary>
        /// Returns the stored list itself, so changes made by the caller change the service's
        /// definitions.
        /// </summary>
        public List<FieldDefinitionGroup> GetAvailableFields(string componentType)
        {
            var fields = _availableFields[componentType ?? "ALL"];

            return fields;
        }

        /// <summary>
        /// Groups are searched in list order, and the first group whose FindField returns a field
        /// wins. Null means no group has the id.
        /// </summary>
        public FieldDefinition GetField(string id, string componentType)
        {
            var fields = _availableFields[componentType ?? "ALL"];
            foreach (var group in fields)
            {
                var field = group.FindField(id);
                if (field != null)
                    return field;
            }
            return null;
        }

        /// <summary>
        /// Same search as GetField, returning the field's dynamic LINQ selector. GetQueryResults
        /// relies on the null result to drop unknown fields.
        /// </summary>
        public string GetFieldSelector(string id, string componentType)
        {
            var fields = _availableFields[componentType ?? "ALL"];
            foreach (var group in fields)
            {
                var field = group.FindField(id);
                if (field != null)
                    return field.Selector;
            }

            return null;
        }
    }
}
