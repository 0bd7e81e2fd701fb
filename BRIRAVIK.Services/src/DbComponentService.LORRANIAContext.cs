/*
 * Reads and writes component records through an Entity Framework LORRANIAContext, covering
 * component types, components and their elements, mount data, notes, scrap reasons, inspections,
 * dispositions, gen-coders, truck shipments, locations, recalls, history timelines and containers,
 * plus search definitions and search evaluation. Most public methods open their own context in a
 * using block, query or change entities, call SaveChanges and map results to view models through
 * FromDef/ToDef style converters. A few methods instead use the shared LORRANIAContext.Single,
 * which is not disposed here. Location, WIP-id and element-history lookups use raw SQL against
 * DataService tables and one stored procedure. The history methods merge several per-source
 * queries into one list sorted newest first, and their private helpers open further contexts per
 * call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Net.Configuration;
using System.ServiceModel;
using System.Xml.Serialization;
using ALRATRA.Logging;
using ALRATRA;
using BRIRAVIK.Data;
using BRIRAVIK.Services.Search;
using BRIRAVIK.Services.Services.Interfaces;
using BRIRAVIK.Services.ViewModels;
using Z.EntityFramework.Extensions;
using MachineSettings = BRIRAVIK.Common.Helpers.MachineSettings;
using MountData = BRIRAVIK.Services.ViewModels.MountData;
using MountData_table = BRIRAVIK.Data.MountData;
using TruckShipment = BRIRAVIK.Services.ViewModels.TruckShipment;
using TruckShipment_table = BRIRAVIK.Data.TruckShipment;
using ComponentDisposition = BRIRAVIK.Services.ViewModels.ComponentDisposition;

namespace BRIRAVIK.Services
{
    public partial class DbComponentService :
        IComponentService,
        BRIRAVIK.Services.Services.Interfaces.ISearchService

    {

        #region IComponentService Implementation
        #region Component Type
        //QUERIES

        /// <summary>
        ///  GetComponentTypes
        /// </summary>
        public List<ComponentTypeViewModel> GetComponentTypes()
        {
            // The context is disposed at the end of the block, so ToList must run inside it;
            // AsNoTracking avoids tracking rows that are only copied into view models.
            using (var ctx = new LORRANIAContext())
            {
                // The component type with Id 0 is left out here and in the next two methods;
                // results are sorted by Name.
                return ctx.ComponentTypes.Where(c => c.Id > (byte)0)
                          .OrderBy(c => c.Name)
                          .AsNoTracking()
                          .Select(ComponentTypeViewModel.FromDef).ToList();
            }
        }

        public List<string> GetComponentTypeNames()
        {
            using (var ctx = new LORRANIAContext())
            {
                // Same filter and order as GetComponentTypes, but only the names are returned, for
                // callers that need plain strings.
                return ctx.ComponentTypes.Where(c => c.Id > (byte)0)
                          .OrderBy(c => c.Name)
                          .AsNoTracking()
                          .Select(c => c.Name).ToList();
            }
        }

        public List<ComponentTypeViewModel> GetComponentTypesInPlant()
        {
            using (var ctx = new LORRANIAContext())
            {
                // LifeCycleStatus is stored as a byte, so the enum value is cast to byte for the
                // comparison to translate into SQL.
                return ctx.ComponentTypes.Where(c => c.Id > (byte)0
                                                && c.LifeCycleStatus == (byte)ComponentLifeStatus.InPlant)
                                          .OrderBy(c => c.Name)
                                          .AsNoTracking()
                                          .Select(ComponentTypeViewModel.FromDef).ToList();
            }
        }

        public ComponentTypeViewModel CreateComponentType(ComponentTypeViewModel componentViewModel)
        {
            using (var ctx = new LORRANIAContext())
            {
                // The view model is converted into a new entity; after SaveChanges the view model
                // is rebuilt from that same entity, so it carries any values filled in during the
                // save.
                var componentDb = componentViewModel.ToDef();

                ctx.ComponentTypes.Add(componentDb);

                ctx.SaveChanges();

                return ComponentTypeViewModel.FromDef(componentDb);

            }
        }

        public ComponentTypeViewModel UpdateComponentType(ComponentTypeViewModel componentViewModel)
        {
            using (var ctx = new LORRANIAContext())
            {
                // The tracked entity is loaded by Id so that the changes below become updates; a
                // missing row or the Id 0 type is reported to the service caller as a
                // FaultException carrying a ModelValidationFault.
                var componentDb = ctx.ComponentTypes
                                     .FirstOrDefault
                                        (
                                        c =>
                                            c.Id == componentViewModel.Id
                                        );

                if (componentDb == null ||
                    componentDb.Id == (byte)0)
                {
                    throw new FaultException<ModelValidationFault>
                        (new ModelValidationFault("Could not update Component Type."));
                }

                // Scalar fields are copied from the view model onto the tracked entity; the
                // sub-type links are synchronised separately below.
                componentDb.FromViewModel(componentViewModel);

                // Removes each linked sub-type whose Name is absent from the view model's list.
                // ToList takes a snapshot first, so the collection is not changed while it is
                // being enumerated. Example: linked {A, B}, requested {B, C} removes A here.
                componentDb.SubComponentTypes.Where
                    (
                        x => componentViewModel.SubComponentTypes.All
                            (
                                s =>
                                    s != x.Name
                            )
                    )
                    .ToList().ForEach
                    (
                        x => componentDb.SubComponentTypes.Remove(x)
                    );

                // Adds each non-empty requested name not already linked, looking the type up by
                // Name with First, which throws if no type has that name. Continuing the example,
                // C is added and B stays, giving {B, C}.
                componentViewModel.SubComponentTypes.Where
                    (
                        x => !string.IsNullOrEmpty(x) &&
                             componentDb.SubComponentTypes.All(s => s.Name != x)
                    )
                    .ToList().ForEach
                    (
                        x => componentDb.SubComponentTypes.Add(ctx.ComponentTypes.First(c => c.Name == x))
                    );

                // One SaveChanges writes the scalar edits and the link changes together.
                ctx.SaveChanges();

                return ComponentTypeViewModel.FromDef(componentDb);

            }
        }

        public int DestroyComponentType(ComponentTypeViewModel componentType)
        {
            using (var ctx = new LORRANIAContext())
            {
                // Deletes without loading: the view model is turned into an entity, attached and
                // marked Deleted, so only its key is needed; the count SaveChanges reports is
                // returned.
                var def = componentType.ToDef();
                ctx.ComponentTypes.Attach(def);
                ctx.Entry(def).State = System.Data.Entity.EntityState.Deleted;
                var count = ctx.SaveChanges();
                return count;
            }
        }

        public List<ComponentTypeViewModel> GetComponentTypesById(byte[] Ids)
        {
            using (var ctx = new LORRANIAContext())
            {
                // Contains over the array becomes an SQL IN list; the rows come back in database
                // order, not in the order of Ids.
                return ctx.ComponentTypes.Where(c => Ids.Contains(c.Id))
                    .Select(ComponentTypeViewModel.FromDef)
                    .ToList();
            }
        }

        /// <summary>
        /// For each component found, the first pack-size component with the same AARShopCode
        /// supplies its ComponentId, or an empty string if there is none. Ids with no component are
        /// dropped, so the output has one entry per component found and follows query order, not
        /// input order. Example: inputs X and Y, only X exists and pack size P shares its shop
        /// code, giving ["P"].
        /// </summary>
        public List<string> GetComponentPackSizes(List<string> listComponentIDs)
        {
            using (var ctx = new LORRANIAContext())
            {
                List<string> PackSizesList = new List<string>();
                List<Component> components = ctx.Components.Where(c => listComponentIDs.Contains(c.ComponentId)).ToList();

                foreach (Component comp in components)
                {
                    // One extra query runs per component found.
                    Component packsizecomp = ctx.Components.FirstOrDefault(c => c.AARShopCode == comp.AARShopCode && c.IsPackSize == true);
                    if (packsizecomp != null)
                    {
                        string packsize = packsizecomp.ComponentId;
                        PackSizesList.Add(packsize);
                    }
                    else
                    {
                        PackSizesList.Add("");
                    }
                }


                return PackSizesList;
            }
        }


        #endregion

        #region General Component

        /// <summary>
        /// Query to get a single component by its ID
        /// </summary>
        /// <param name="componentId">Either the WP ID or CID</param>
        /// <returns></returns>
        public ComponentViewModel GetComponentById(string componentId)
        {
            // Returns null when no component has this ComponentId; otherwise elements come from
            // GetElements_VM and the location from raw SQL.
            using (var ctx = new LORRANIAContext())
            {
                var result = ctx.Components.FirstOrDefault(c => c.ComponentId == componentId);
                if (result != null)
                {
                    var component = ComponentViewModel.FromDef(result);

                    component.Elements = ctx.GetElements_VM(component);

                    // A second context reads the newest ComponentLocation row by TimeOf, keyed on
                    // the entity's Guid ID rather than the string id passed in.
                    using (var ctx2 = new LORRANIAContext())
                    {
                        component.Location = ctx2.Database.SqlQuery<LocationViewModel>("SELECT top 1 [ComponentID] ,[LocationId] ,[TimeOf] ,[TimeOut] FROM [DataService].[ComponentLocation] WHERE ComponentID = @ComponentID ORDER BY TimeOf DESC", new SqlParameter("@ComponentID", result.ID)).FirstOrDefault();
                    }

                    // A component with no location row gets an empty LocationViewModel, so callers
                    // can read Location without a null check.
                    if (component.Location == null)
                    {
                        component.Location = new LocationViewModel();
                    }

                    // Elements are renumbered from 0 in ElementSortOrder order: sort orders 5, 2
                    // and 9 get 1, 0 and 2. Only the number is written; the Elements list keeps
                    // its own order.
                    int sortorder = 0;

                    foreach (var element in component.Elements.OrderBy(e => e.ElementSortOrder))
                    {
                        element.DerivedFromElementSortOrder = sortorder;
                        sortorder++;
                    }

                    return component;
                }
            }


            return null;
        }
        public ComponentViewModel GetComponentByIdNonElements(string componentId)
        {
            // Uses the shared LORRANIAContext.Single and does not dispose it. Elements and location
            // are not loaded here, unlike GetComponentById.
            var result = LORRANIAContext.Single.Components.FirstOrDefault(c => c.ComponentId == componentId);
            // Returns null when no component has this ComponentId.
            if (result != null)
            {
                var component = ComponentViewModel.FromDef(result);
                return component;
            }
            return null;
        }

        /// <summary>
        /// Maps a WIP id to its component's Guid through raw SQL; a null WIP is sent as an empty
        /// string so the parameter always carries a value.
        /// </summary>
        public Guid GetCIDbyWIP(string WIP)
        {
            using (var ctx = new LORRANIAContext())
            {
                var result = ctx.Database.SqlQuery<Guid>("SELECT ComponentID FROM DataService.ComponentWipId WHERE WipId = @WipId", new SqlParameter("@WipId", (object)WIP ?? string.Empty))?.FirstOrDefault();
                // With no matching row FirstOrDefault yields Guid.Empty, which is also what the
                // fall-through return produces.
                if (result != null)
                {
                    return result;
                }
            }


            return new Guid();
        }

        public List<LocationViewModel> GetComponentLocations(string componentId)
        {

            using (var ctx = new LORRANIAContext())
            {
                // The string id is resolved through GetComponentById, which loads elements and
                // location as well; for an unknown id that returns null and calling ToDef on it
                // throws.
                Component CIDComponent = GetComponentById(componentId).ToDef();

                var result = ctx.Database.SqlQuery<LocationViewModel>("SELECT [ComponentID]FROM [DataService].[ComponentLocation] WHERE ComponentID = @ComponentID", new SqlParameter("@ComponentID", CIDComponent.ID)).ToList();

                return result;
            }
        }

        public List<ComponentViewModel> GetComponentAttachedChild(string WipId)
        {
            //Creates a Child Component View Model for each result,
            //then appends list for the View Model parent.

            using (var ctx = new LORRANIAContext())
            {

                // Each matching row becomes a child view model holding only the CID and the WIP
                // ids of UnitCid.
                List<ComponentViewModel> returnVal = new List<ComponentViewModel>();

                //Equivalent SQL .Contains is LIKE '%__%'
                var query = (@"SELECT a.ID,a.ComponentID, a.UnitCid, a.UnitWipId
                              FROM ""DataService"".""ComponentAttachedChild"" a
                              JOIN ""DataService"".""ComponentWipId"" c
                              ON a.UnitCid = c.ComponentID
                              WHERE (c.WipId LIKE '%' + @WipId + '%' OR a.UnitCid LIKE '%' + @WipId + '%')" +
                             " UNION ALL" +
                             " SELECT a.ID,a.ComponentID, a.UnitCid, a.UnitWipId"
                           + @" FROM ""DataService"".""ComponentAttachedChild"" a"
                           + @" JOIN ""DataService"".""ComponentWipId"" c ON a.UnitWipId = c.WipId"

                           + " WHERE (c.WipId LIKE '%' + @WipId + '%' OR c.ComponentId LIKE '%' + @WipId + '%')");
                // The first half matches rows whose UnitCid or that unit's WIP id contains the
                // text; the second half matches rows whose UnitWipId names a WIP row whose WipId
                // or ComponentId contains it. UNION ALL keeps duplicates, so one child can be
                // listed twice. Both sides are wrapped in '%', so a null WipId, sent as empty,
                // matches every row.
                var results = ctx.Database.SqlQuery<pocoComponentAttachedChild>(query, new SqlParameter("@WipId", (object)WipId ?? string.Empty)).ToList();
                foreach (pocoComponentAttachedChild child in results)
                {
                    var childVM = new ComponentViewModel();
                    childVM.CID = child.UnitCid.ToString();
                    // All WIP rows of the child unit are added, in database order.
                    var wips = ctx.ComponentWipIds.Where(x => x.ComponentId == child.UnitCid);
                    foreach (ComponentWipId wip in wips)
                    {
                        childVM.WipIds.Add(wip.WipId);
                    }
                    returnVal.Add(childVM);
                }
                return returnVal;
            }
        }

        /// <summary>
        /// The caller's query is enumerated directly; components without any ComponentLocation row
        /// are skipped, and each one kept becomes one listing with its elements and, per location
        /// row, the components inside that location.
        /// </summary>
        public List<ComponentContainerListing> GetComponentsByLocError(IQueryable<Component> components)
        {
            using (var ctx = new LORRANIAContext())
            {
                var containerlistings = new List<ComponentContainerListing>();

                foreach (var c in components)
                {
                    // All location rows of the component are loaded; an empty result sends the
                    // loop to the next component.
                    var compLocs = ctx.ComponentLocations.Where(comploc => comploc.ComponentId == c.ID).ToList();
                    if (compLocs.Count > 0)
                    {
                        ComponentContainerListing ccl = new ComponentContainerListing();

                        //The reason we need GetElements_VM here is to get the bounding dims, no sub query/CID from wipId
                        var componentVM = ComponentViewModel.FromDef(c);
                        componentVM.Elements = ctx.GetElements_VM(componentVM);

                        //Add the component
                        ccl.Component = componentVM;

                        //For each componentLocation for this component,
                        //also get the stuff it's inside
                        var inLocs = new ComponentInLocation();

                        foreach (var cl in compLocs)    //for each componentLocation
                        {
                            // A new holder is created per location row, so each location's
                            // contained components stay separate.
                            inLocs = new ComponentInLocation();
                            inLocs.Location = cl;

                            // Components count as inside this location when their
                            // PreviousLocationId equals the location row's Id;
                            // FilterComponentsAgainstCustomerSite narrows them further.
                            var inComps = ctx.Components.Where(comp => comp.PreviousLocationId == cl.Id).AsQueryable().FilterComponentsAgainstCustomerSite();
                            foreach (var inComp in inComps) //for each component in that location
                            {
                                ComponentIsInAComp inLocComponent = new ComponentIsInAComp();

                                var inCompVM = ComponentViewModel.FromDef(inComp);
                                inLocComponent.Component = inCompVM;
                                inLocs.ContainedComponents.Add(inLocComponent);

                            }
                            ccl.ComponentsInLocations.Add(inLocs);
                        }
                        containerlistings.Add(ccl);
                    }
                    //Exclude if they have no locations
                    else
                    {
                        continue;
                    }
                }
                return containerlistings;
            }
        }


        #endregion

        #region Elements

        /// <summary>
        /// Sets the component's type by type name; nothing is written when the component is
        /// missing, while an unknown type name leaves componentType null and the assignment throws.
        /// </summary>
        public void UpdateComponentType(string componentId, string ComponentTypeName)
        {
            using (var ctx = new LORRANIAContext())
            {
                var component = ctx.Components.FirstOrDefault(c => c.ComponentId == componentId);
                var componentType = ctx.ComponentTypes.FirstOrDefault(c => c.Name == ComponentTypeName);
                if (component != null)
                {
                    component.ComponentTypeId = componentType.Id;
                    ctx.SaveChanges();
                }
            }
        }

        /// <summary>
        /// Replaces elements by ElementID: existing elements whose ID is not among the incoming
        /// ones are kept, and the incoming ones are appended as new entities. Example: existing 1,
        /// 2, 3 and incoming 2, 5 give 1, 3 and new 2 and 5.
        /// </summary>
        public List<ElementViewModel> UpdateElements(string componentId, List<ElementViewModel> elements)
        {
            using (var ctx = new LORRANIAContext())
            {
                var elementTexts = elements.Select(c => c.ElementId).ToList();
                // An unknown componentId leaves component null, and the next statement then
                // throws.
                var component = ctx.Components.FirstOrDefault(c => c.ComponentId == componentId);

                component.ComponentElements = new List<ComponentElement>()
                    .Concat(component.ComponentElements.Where(c => !elementTexts.Contains(c.ElementID)))
                    .Concat(elements.Select(e => e.ToComponentElementDef(componentId))).ToList();
                ctx.SaveChanges();
                // The result is rebuilt from the saved entity through GetElements_VM rather than
                // echoing the input.
                return ctx.GetElements_VM(ComponentViewModel.FromDef(component));
            }
        }

        #endregion

        #region Prepare

        public List<string> GetMaterialSpecs(List<string> lstComponentIds)
        {
            //take in a list of componentid's, we need to convert them to a list of corresponding AARShopcodes,
            //in case the plant's MUI the alternate MUI doesn't actually match to part to StdMUI, but coping with
            //this matching problem is not asked for, so keep it simple.
            using (var ctx = new LORRANIAContext())
            {
                //add codes to a list converting from comp ID
                List<string> compAarShopcodes = new List<string>();
                foreach (string componentId in lstComponentIds)
                {
                    // Each id must name an existing component; a missing one makes FirstOrDefault
                    // return null and reading AARShopCode throws.
                    var component = ctx.Components.FirstOrDefault(c => c.ComponentId == componentId);
                    compAarShopcodes.Add(component.AARShopCode);
                }
                //then get the matching list, but don't display reusable bins
                var componentResults = ctx.Components.Where(co => compAarShopcodes.Contains(co.AARShopCode) && (co.IsPackSize == false)).ToList();
                if (componentResults != null)
                {
                    List<string> listMaterialSpecs = new List<string>();
                    foreach (var componentResult in componentResults)
                    {
                        // A component without a MaterialSpec element contributes an empty string;
                        // AddIfNotExists keeps each spec once, so the result is a distinct list
                        // that may contain the empty string.
                        string material_spec = ctx.ComponentElements.FirstOrDefault(ce => ce.ComponentID == componentResult.ID && (ce.ElementID == (int)ElementType.MaterialSpec))?.Value;
                        if (material_spec == null) { material_spec = ""; }
                        listMaterialSpecs.AddIfNotExists(material_spec);
                    }
                    return listMaterialSpecs;
                }
                else
                {
                    return null;
                }
            }
        }

        #region Mount Data

        /// <summary>
        /// retrieve the mount data stored for the component
        /// </summary>
        /// <param name="componentId">the component id for the component to retrieve the mount data for</param>
        /// <returns>the mount data associate with the component - null if no mount data is stored</returns>
        public MountData GetMountData(string componentId)
        {
            using (var ctx = new LORRANIAContext())
            {
                var component = ctx.Components.FirstOrDefault(c => c.ComponentId == componentId);
                if (component == null)
                {
                    return null;
                }

                // Only the newest mount record by MountTimeStamp is returned.
                var mountData = ctx.MountData.OrderByDescending(m => m.MountTimeStamp).FirstOrDefault(m => m.ComponentID == component.ID);
                if (mountData == null)
                {
                    return null;
                }

                // Nullable numeric columns fall back to 0 and Misfit is cast from its stored
                // number to MisfitCode; MachineName is read through the Machine navigation.
                return mountData == null
                    ? null
                    : new MountData
                    {
                        Id = mountData.Id,
                        AarShopCode = mountData.AARShopCode,
                        MachineNumber = mountData.MachineNumber,
                        MachineName = mountData.Machine.MachineName,
                        Operator = mountData.Operator,
                        Shift = mountData.Shift ?? 0,
                        SequenceNumber = mountData.SequenceNumber ?? 0,
                        AarMaxForce = mountData.MaximumForce ?? decimal.Zero,
                        AarMinForce = mountData.MinimumForce ?? decimal.Zero,
                        LubricationType = mountData.LubricationType,
                        Misfit = (MisfitCode)(mountData.Misfit ?? 0),
                        MountTimestamp = mountData.MountTimeStamp,
                        ChartData = mountData.Chart?.Data == null ? null : mountData.Chart.Data,
                        SpikeStartForce = mountData.SpikeStartForce ?? default(decimal),
                        PeakForce = mountData.PeakForce ?? default(decimal),
                        Remount = mountData.Remount,
                        Reviewers = mountData.ReviewedBy.Select(r => r.Reviewer).ToArray(),
                        Comment = mountData.Comment
                    };
            }
        }

        /// <summary>
        /// Set the mount data for the given component with mount data
        /// will not alter the given component's type defined field if defined
        /// this action will only return true if a mount data record is set for the component, this will
        /// overwrite any existing mount data associated with a component.
        /// </summary>
        /// <param name="componentId">the component id for the component being updated</param>
        /// <param name="mountData">the mount data to assign to the component</param>
        /// <returns></returns>
        public bool SetMountData(string componentId, MountData mountData)
        {
            using (var ctx = new LORRANIAContext())
            {
                // Returns false without writing when the component is missing.
                var component = ctx.Components.FirstOrDefault(c => c.ComponentId == componentId);
                if (component == null)
                {
                    return false;
                }

                // The AARShopCode comes from the component, not from the supplied mount data; a
                // null mountData is passed on as a null record.
                var mdrecord = mountData == null
                    ? null
                    : new MountData_table
                    {
                        AARShopCode = component.AARShopCode,
                        MachineNumber = mountData.MachineNumber,
                        Operator = mountData.Operator,
                        Shift = mountData.Shift,
                        SequenceNumber = mountData.SequenceNumber,
                        MaximumForce = mountData.AarMaxForce,
                        MinimumForce = mountData.AarMinForce,
                        LubricationType = mountData.LubricationType,
                        Misfit = (byte)mountData.Misfit,
                        MountTimeStamp = mountData.MountTimestamp,
                        SpikeStartForce = mountData.SpikeStartForce ?? default(decimal),
                        PeakForce = mountData.PeakForce ?? default(decimal),
                        Remount = mountData.Remount,
                    };

                if (mdrecord != null)
                {

                    // A null Reviewers array becomes an empty reviewer list, so the record never
                    // carries a null collection.
                    mdrecord.ReviewedBy = (mountData.Reviewers != null
                        ? mountData.Reviewers.Select(r => new MountDataReviewer { Reviewer = r }).ToList()
                        : new List<MountDataReviewer>());
                }

                // The context's SetMountData does the write; success means exactly one affected
                // row.
                var affectedRows = ctx.SetMountData(component.ID, mdrecord);

                return affectedRows == 1;
            }
        }

        #endregion

        #endregion


        #region Notes and Scrap

        public bool AddNote(string componentId, NoteViewModel note)
        {
            using (var ctx = new LORRANIAContext())
            {
                // AddNote takes the component's string ComponentId, while DeleteNote below matches
                // the Guid in text form.
                var component = ctx.Components
                                   .FirstOrDefault
                                        (
                                            c => c.ComponentId == componentId
                                        );

                if (component == null)
                {
                    return false;
                }

                // The resolved Guid is written onto the caller's note object before it is
                // converted, so the argument is changed as a side effect.
                note.ComponentId = component.ID;

                ctx.ComponentNotes.Add(note.ToDBComponentNote());

                return ctx.SaveChanges() > 0; //if not 0 it was successful

            }
        }

        public bool DeleteNote(string componentId, short id)
        {
            using (var ctx = new LORRANIAContext())
            {
                // componentId is compared with the note's Guid ComponentId rendered as text, so it
                // must be the Guid string form.
                var note = ctx.ComponentNotes.FirstOrDefault(c => c.ComponentId.ToString() == componentId && c.Id == id);
                if (note == null)
                    return false;

                ctx.ComponentNotes.Remove(note);
                int rowsAffected = ctx.SaveChanges();
                return rowsAffected > 0;
            }
        }

        public List<ScrapReason> GetScrapReasons()
        {
            using (var ctx = new LORRANIAContext())
            {
                // Reasons are returned in SortOrder order, with the id and sort order cast to
                // short? for the view model.
                return ctx.ComponentScrapReasons.OrderBy(n => n.SortOrder)
                    .Select(s => new ScrapReason
                    {
                        Code = (short?)s.Id,
                        Reason = s.Reason,
                        SortOrder = (short?)s.SortOrder
                    }).ToList();
            }
        }

        public bool DeleteScrapReason(short value)
        {
            using (var ctx = new LORRANIAContext())
            {
                // Returns false when no reason has this id.
                var reason = ctx.ComponentScrapReasons.FirstOrDefault(l => l.Id == value);
                if (reason != null)
                {
                    ctx.ComponentScrapReasons.Remove(reason);
                    return ctx.SaveChanges() > 0;
                }

                return false;
            }
        }

        public List<ComponentInspectionElement> SaveComponentInspectionWithScore(ComponentInspectionViewModel compVM)
        {

            using (var ctx = new LORRANIAContext())
            {
                List<ComponentInspectionElement> inspelements = new List<ComponentInspectionElement>();

                // Inspector is fixed to "SYSTEM"; the inspection is saved first so its row exists
                // before element rows that refer to its InspectionId.
                var newInspection = new ComponentInspection
                {
                    ComponentId = compVM.ComponentId,
                    ComponentBinComplete = compVM.ComponentBinComplete,
                    InspectionDate = compVM.InspectionDate,
                    InspectionDefinitionId = compVM.InspectionDefinition.Id,
                    InspectionId = compVM.InspectionId,
                    Inspector = "SYSTEM",
                    Score = compVM.Score
                };

                ctx.ComponentInspections.Add(newInspection);
                ctx.SaveChanges();

                Guid InspectId = newInspection.InspectionId;

                foreach (var element in compVM.ValueList)
                {
                    // Evaluation is the id of the definition element that matches this inspection
                    // definition and the element key; a null key or no match leaves it null.
                    var newElement = new ComponentInspectionElement
                    {
                        Evaluation = (element.Key == null) ? null : ctx.ComponentInspectionDefinition_Elements
                            .FirstOrDefault(e => e.InspectionDefinitionId == newInspection.InspectionDefinitionId &&
                                                      e.ElementId == (int)element.Key)?.Id,
                        InspectionId = InspectId,
                        Value = element.Value
                    };
                    ctx.ComponentInspectionElements.Add(newElement);
                    // Each element is saved on its own, one round trip per entry.
                    ctx.SaveChanges();
                }
                // The return value is re-read from the database, so it holds every element row
                // stored for this inspection id.
                var returnList = (from el in ctx.ComponentInspectionElements
                                  where el.InspectionId == newInspection.InspectionId
                                  select el).ToList();
                return returnList;
            }
        }

        public int SetCurrentComponentInspectionScore(string cid, int score)
        {
            using (var ctx = new LORRANIAContext())
            {
                // Takes the newest inspection by InspectionDate for the Guid given as text; the
                // return value is the SaveChanges count, or 0 when the component has no
                // inspection.
                var insp = ctx.ComponentInspections
                    .Where(ci => ci.ComponentId.ToString() == cid)
                    .OrderByDescending(ci => ci.InspectionDate)
                    .FirstOrDefault();

                if (insp != null)
                {
                    insp.Score = score;
                    return ctx.SaveChanges();
                }

                return 0;
            }
        }

        public int AddScrapReasons(List<ScrapReason> scrapReasons)
        {

            // value starts one above the highest Code in the input, with null codes counted as 1.
            // Example: codes 3, null and 7 give 3, 1 and 7, so value becomes 8. The query is
            // evaluated here, before any Code is changed in the loop.
            short value = 1;
            var query = from l in scrapReasons
                        select l.Code is null ? value : l.Code;

            if (query.Count() != 0)
            {
                value = (query.Max() is null ? (short)1 : (short)(1 + query.Max()));
            }

            using (var ctx = new LORRANIAContext())
            {

                foreach (var l in scrapReasons)
                {
                    // A missing or non-positive code takes the next counter value not already used
                    // in the table.
                    if (l.Code == null || l.Code <= 0)
                        do { l.Code = value++; } while (ctx.ComponentScrapReasons.Any(lr => lr.Id == l.Code));
                    // A reason whose code already exists in the table is skipped, not updated.
                    if (ctx.ComponentScrapReasons.FirstOrDefault(lr => lr.Id == l.Code) != null)
                        continue;

                    // A missing SortOrder also draws from the same counter. Example: value 8 and
                    // two new reasons without code or sort order give codes 8 and 10 and sort
                    // orders 9 and 11, if those codes are free.
                    ctx.ComponentScrapReasons.Add
                        (
                            new ComponentScrapReason
                            {
                                Id = l.Code ?? 0,
                                Reason = l.Reason,
                                SortOrder = l.SortOrder.HasValue ? l.SortOrder.Value : (short)value++
                            }
                        );
                }

                return ctx.SaveChanges();
            }
        }

        public int DestroyScrapReason(ScrapReason reason)
        {
            using (var ctx = new LORRANIAContext())
            {
                // Deletes by key without loading, as DestroyComponentType does.
                var def = reason.ToDef();
                ctx.ComponentScrapReasons.Attach(def);
                ctx.Entry(def).State = EntityState.Deleted;
                return ctx.SaveChanges();
            }
        }

        #endregion

        #region Disposition

        public ComponentDisposition SetDisposition(string componentId, ComponentDisposition componentVM)
        {
            using (var ctx = new LORRANIAContext())
            {
                // A missing component yields an empty ComponentDisposition rather than null.
                var component = ctx.Components.FirstOrDefault(c => c.ComponentId == componentId);
                if (component == null)
                {
                    return new ComponentDisposition();
                }

                // The disposition record is built from the stored component entity by
                // ToDisposition.
                var componentDisposition = component.ToDisposition();

                ctx.ComponentDispositions.Add(componentDisposition);

                ctx.SaveChanges();

                return ComponentDisposition.FromDef(componentDisposition);
            }
        }

        #endregion

        #region Attributes and GenCoders


        public List<AttributeCategoryViewModel> GetAttributeCategories()
        {
            using (var ctx = new LORRANIAContext())
            {
                var cats = ctx.AttributeCategories;

                // Categories are pulled into memory first, so the per-category GetAttributes_VM
                // call runs as a separate context call while the context is still open; the final
                // ToList makes all of them run before disposal.
                return cats == null
                    ? null
                    : cats.ToList().Select(cat => new AttributeCategoryViewModel
                    {
                        CategoryId = cat.CategoryId,
                        Name = cat.Name,
                        Prefix = cat.Prefix,
                        SortOrder = (short?)cat.SortOrder,
                        Note = cat.Note,
                        ApplyToAllComponents = cat.ApplyToAllComponents,
                        Attributes = ctx.GetAttributes_VM(new AttributeCategoryViewModel { CategoryId = cat.CategoryId })
                    }).ToList();
            }
        }

        public List<GenCoderViewModel> GetGenCoders()
        {
            using (var ctx = new LORRANIAContext())
            {
                return ctx.GenCoderDefinitions.Select(GenCoderViewModel.FromDef).ToList();
            }
        }

        public List<int> GetApplicableGenCoderIdsForAsset(Guid componentId)
        {
            using (var ctx = new LORRANIAContext())
            {                                //exclude Trucks, should only apply to FormingDies & PunchingDies
                // Returns an empty list when the component is missing or has type 3 or 4.
                var component = ctx.Components.Where(c => c.ID == componentId && c.ComponentTypeId != 3 && c.ComponentTypeId != 4).FirstOrDefault();
                if (component == null)
                {
                    return new List<int>();
                }

                var ids = ctx.GenCoderDefinitions.Select(def => def.GenCoderId).ToList().ToList();
                // A gen-coder id is kept when its running stat's MaxValue exceeds Maximum or its
                // flag is raised; both helpers run once per gen-coder definition.
                var results = (from id in ids
                               let runStats = ctx.GetRunningStat(component.ID, id)
                               let flag = ctx.IsFlagRaised(component.ID, id)
                               where runStats.MaxValue > runStats.Maximum || flag
                               select id).ToList();
                return results;
            }
        }


        #endregion

        #region Shipment Details

        public bool SaveTruckDetails(string cid, TruckShipment shipmentVM)
        {
            using (var ctx = new LORRANIAContext())
            {
                // GetUser runs before the component check, so an unknown inspector name is saved
                // as a new user even when the call then returns false.
                var user = GetUser(shipmentVM.Inspector, ctx);

                var comp = ctx.Components.FirstOrDefault(co => co.ComponentId == cid);
                if (comp == null)
                {
                    return false;
                }

                var shipment = new TruckShipment_table
                {
                    ComponentID = comp.ID,
                    Direction = (byte?)shipmentVM.Direction,
                    LicensePlateNumber = shipmentVM.LicensePlateNumber,
                    MaterialSpecs = shipmentVM.MaterialSpecs,
                    Pallets = shipmentVM.Pallets,
                    PartTypeCode = shipmentVM.PartTypeCode,
                    Timestamp = shipmentVM.Timestamp,
                    TrackingNumber = shipmentVM.TrackingNumber,
                    UserID = user.Id
                };

                ctx.TruckShipments.Add(shipment);

                return ctx.SaveChanges() > 0;
            }
        }

        #endregion

        #region Misc

        public List<ColoringType> GetColoringTypes()
        {
            // Returns an empty list on every call.
            return new List<ColoringType>();
        }


        public string GetLastConfirmedLocation(string componentId)
        {
            using (var ctx = new LORRANIAContext())
            {
                // The argument is matched against WipId; an unknown WIP gives string.Empty, while
                // a known WIP with no location rows gives null from the null-conditional chain.
                var componentdId = ctx.ComponentWipIds.FirstOrDefault(cw => cw.WipId == componentId)?.ComponentId;

                return componentdId == null
                        ? string.Empty
                        : ctx.ComponentLocations
                             .Where(cl => cl.ComponentId == componentdId)
                             .OrderByDescending(cl => cl.TimeOf)
                             .FirstOrDefault()?.Location.LocationCode;
            }
        }

        public bool IsWipIdValid(string wipId)
        {
            using (var ctx = new LORRANIAContext())
            {
                // True when any WIP row has exactly this WipId.
                return ctx.ComponentWipIds.Any(wip => wip.WipId == wipId);
            }
        }

        public string GetWipIdForComponentId(string componentID)
        {
            // Uses the shared context. It finds a WIP row whose ComponentId text equals the
            // argument and whose WipId is not the same text; with no ordering, which of several
            // matching rows is returned is not fixed.
            var ctx = LORRANIAContext.Single;
            return
                ctx.ComponentWipIds.FirstOrDefault(wip => wip.ComponentId.ToString() == componentID
                                                          && wip.WipId != componentID)?.WipId;
        }

        public string GetWipIdForComponentId(Guid componentID)
        {
            using (var ctx = new LORRANIAContext())
            {
                // Same lookup as the string overload, taking a Guid and using a context of its
                // own.
                return ctx.ComponentWipIds.FirstOrDefault(wip => wip.ComponentId == componentID
                                                          && wip.WipId != componentID.ToString())?.WipId;
            }
        }


        #endregion Misc

        #endregion //IComponentService implementation

        #region IComponentProvider implementation



        public Component GetComponentByWIP(string WIP)
        {
            // Two steps: the WIP id is resolved to a Guid in its own context, then the component
            // is read from the shared context; an unknown WIP gives Guid.Empty and normally a null
            // result.
            Guid CID = GetCIDbyWIP(WIP);
            var ctx = LORRANIAContext.Single;
            return ctx.Components.FirstOrDefault(c => c.ID == CID);
        }

        #endregion

        #region Search

        #region Search Definitions

        public List<string> GetSearchDefinitions()
        {
            // Builds six definition strings, each led by one search context with the others
            // chained through Or. The date, shipment and location contexts are each wrapped in a
            // QueryIndexContext bound to the leading context. The order is CID, serial number, WIP
            // id, date, shipment, location.
            CidSearchContext cidSearchContext = new CidSearchContext();
            SerialNumberSearchContext serialNumberSearchContext = new SerialNumberSearchContext();
            WipIdSearchContext wipIdSearchContext = new WipIdSearchContext();
            DateSearchContext dateSearchContext;
            ShipmentSearchContext shipmentSearchContext;
            LocationSearchContext locationSearchContext;

            List<string> definitions = new List<string>();

            #region CID definition setup
            // For the CID definition the date, shipment and location contexts index on creation
            // time, shipment time and location time-in, each bound to the CID context.
            dateSearchContext = new DateSearchContext(new QueryIndexContext(QueryIndex.Created, cidSearchContext), "");
            shipmentSearchContext = new ShipmentSearchContext(new QueryIndexContext(QueryIndex.Shipment_TimeOfShipment, cidSearchContext), "");
            locationSearchContext = new LocationSearchContext(new QueryIndexContext(QueryIndex.Location_TimeIn, cidSearchContext), "");

            definitions.Add
            (
                cidSearchContext
                .Or(serialNumberSearchContext)
                .Or(wipIdSearchContext)
                .Or(dateSearchContext)
                .Or(shipmentSearchContext)
                .Or(locationSearchContext)
                .GetDefinition()
            );
            #endregion

            #region Serial Number Definition Setup
            // The serial-number block creates fresh contexts and binds its indexed contexts to the
            // serial-number context.
            cidSearchContext = new CidSearchContext();
            serialNumberSearchContext = new SerialNumberSearchContext();
            wipIdSearchContext = new WipIdSearchContext();
            dateSearchContext = new DateSearchContext(new QueryIndexContext(QueryIndex.Created, serialNumberSearchContext), "");
            shipmentSearchContext = new ShipmentSearchContext(new QueryIndexContext(QueryIndex.Shipment_TimeOfShipment, serialNumberSearchContext), "");
            locationSearchContext = new LocationSearchContext(new QueryIndexContext(QueryIndex.Location_TimeIn, serialNumberSearchContext), "");

            definitions.Add
            (
                serialNumberSearchContext
                .Or(cidSearchContext)
                .Or(wipIdSearchContext)
                .Or(dateSearchContext)
                .Or(shipmentSearchContext)
                .Or(locationSearchContext)
                .GetDefinition()
            );
            #endregion

            #region WipID Definition Setup

            // The WIP block keeps the wipIdSearchContext created in the serial-number block and
            // leaves the serial-number context out of its chain.
            cidSearchContext = new CidSearchContext();
            dateSearchContext = new DateSearchContext(new QueryIndexContext(QueryIndex.Created, wipIdSearchContext), "");
            shipmentSearchContext = new ShipmentSearchContext(new QueryIndexContext(QueryIndex.Shipment_TimeOfShipment, wipIdSearchContext), "");
            locationSearchContext = new LocationSearchContext(new QueryIndexContext(QueryIndex.Location_TimeIn, wipIdSearchContext), "");

            definitions.Add
            (
                wipIdSearchContext
                .Or(cidSearchContext)
                .Or(dateSearchContext)
                .Or(shipmentSearchContext)
                .Or(locationSearchContext)
                .GetDefinition()
            );
            #endregion

            #region DateTime Definition setup
            // The date block leads with the dateSearchContext created in the WIP block and binds
            // the new shipment and location contexts to it.
            cidSearchContext = new CidSearchContext();
            wipIdSearchContext = new WipIdSearchContext();
            shipmentSearchContext = new ShipmentSearchContext(new QueryIndexContext(QueryIndex.Shipment_TimeOfShipment, dateSearchContext), "");
            locationSearchContext = new LocationSearchContext(new QueryIndexContext(QueryIndex.Location_TimeIn, dateSearchContext), "");

            definitions.Add
            (
                dateSearchContext
                .Or(cidSearchContext)
                .Or(wipIdSearchContext)
                .Or(shipmentSearchContext)
                .Or(locationSearchContext)
                .GetDefinition()
            );

            #endregion

            #region Shipment Definition setup
            // The shipment block leads with the shipment context from the date block.
            cidSearchContext = new CidSearchContext();
            wipIdSearchContext = new WipIdSearchContext();
            dateSearchContext = new DateSearchContext(new QueryIndexContext(QueryIndex.Created, shipmentSearchContext), "");
            locationSearchContext = new LocationSearchContext(new QueryIndexContext(QueryIndex.Location_TimeIn, shipmentSearchContext), "");

            definitions.Add
            (
                shipmentSearchContext
                .Or(cidSearchContext)
                .Or(wipIdSearchContext)
                .Or(dateSearchContext)
                .Or(locationSearchContext)
                .GetDefinition()
            );
            #endregion

            #region Location Definition setup
            // The location block leads with the location context assigned at the end of this
            // block, and the serial-number context is not part of its chain.
            cidSearchContext = new CidSearchContext();
            wipIdSearchContext = new WipIdSearchContext();
            dateSearchContext = new DateSearchContext(new QueryIndexContext(QueryIndex.Created, locationSearchContext), "");
            shipmentSearchContext = new ShipmentSearchContext(new QueryIndexContext(QueryIndex.Shipment_TimeOfShipment, locationSearchContext), "");
            locationSearchContext = new LocationSearchContext(new QueryIndexContext(QueryIndex.Location_TimeIn, locationSearchContext), "");

            definitions.Add
            (
                locationSearchContext
                .Or(cidSearchContext)
                .Or(wipIdSearchContext)
                .Or(dateSearchContext)
                .Or(shipmentSearchContext)
                .GetDefinition()
            );
            #endregion

            return definitions;
        }

        #endregion

        public List<ComponentTypeViewModel> GetConveyableComponentTypes()
        {
            //return a list of component types that are conveyable
            var ctx = LORRANIAContext.Single;
            // Returns the types whose IsTrackable is false, read through the shared context.
            var componentTypes = ctx.ComponentTypes.Where(ct => ct.IsTrackable.Value == false);
            return componentTypes.Select(ComponentTypeViewModel.FromDef).ToList();
        }
        #endregion

        private Data.Component FindComponent(string code, LORRANIAContext ctx)
        {
            // Returns null when no component has this ComponentId; RemoveLocation uses it.
            return ctx.Components.FirstOrDefault(c => c.ComponentId == code);
        }

        #region helper functions

        private User GetUser(string userName, LORRANIAContext ctx)
        {
            // Looks a user up by LDAPUsername and, when missing, creates and saves one at once so
            // the caller gets a populated Id. The save flushes the whole context, so any pending
            // changes the caller has already made on ctx are written too.
            var user = ctx.Users.FirstOrDefault(u => u.LDAPUsername == userName);
            if (user == null)
            {
                //create new user
                user = new User { LDAPUsername = userName };
                ctx.Users.Add(user);
                ctx.SaveChanges();
            }

            return user;
        }

        #endregion
        #region Location

        public int SetLocation(string componentId, LocationViewModel loc)
        {
            using (var ctx = new LORRANIAContext())
            {
                // Return codes: -1 for an unknown component or a failed stored procedure call, 0
                // when no location can be determined, and 1 after the procedure runs.
                var component = ctx.Components.FirstOrDefault(c => c.ComponentId == componentId);
                if (component == null)
                {
                    return -1;
                }

                //if a valid location wasn't passed use the one defined in the component
                if (loc.LocationId == null && loc.ComponentLocationID == null)
                {
                    //Punching Dies and Forming Dies Only
                    if (component.ComponentTypeId == 1 || component.ComponentTypeId == 2)
                    {
                        var current = ctx.GetCurrentComponentLocation_VM(component.ID);
                        loc = new LocationViewModel
                        {
                            LocationId = current?.Location_Value?.Location_ID,
                            ComponentID = component.ID,
                            TimeOf = DateTime.UtcNow
                        };
                        if (loc.LocationId == null)
                        {
                            loc.LocationId = component.LocationId;
                        }
                    }
                }

                //don't add null Location
                if (loc.LocationId == null)
                {
                    return 0;
                }

                try
                {
                    // The stored procedure performs the write; any exception it raises is caught
                    // and reported as -1.
                    ctx.Database.ExecuteSqlCommand("EXECUTE DataService.SetComponentLocation @ComponentID, @LocationId",
                        new SqlParameter("@ComponentID", component.ID),
                        new SqlParameter("@LocationId", loc.LocationId));
                }
                catch (Exception) { return -1; }

                return 1;
            }
        }

        public int RemoveLocation(string componentId, int locationId)
        {
            using (var ctx = new LORRANIAContext())
            {
                // Returns 0 when the component is missing, otherwise the row count from
                // SaveChanges.
                var component = FindComponent(componentId, ctx);
                if (component == null)
                {
                    return 0;
                }

                var query =
                    from l in ctx.ComponentLocations
                    where (l.ComponentId == component.ID && l.LocationId == locationId)
                    select l;
                // The newest row for this component and location is deleted. If there is none,
                // nothing is removed and 0 is returned.
                var toDelete = query.OrderByDescending(l => l.TimeOf).FirstOrDefault();
                if (toDelete != null)
                {
                    ctx.ComponentLocations.Remove(toDelete);
                    return ctx.SaveChanges();
                }

                return 0;
            }
        }

        #endregion

        #region Component Recall

        public IEnumerable<Component> GetComponentsForRecall(int recallID)
        {
            using (var ctx = new LORRANIAContext())
            {
                // Each recall row is mapped to its component through a subquery; ToList runs it
                // before the context is disposed. A recall row with no matching component gives a
                // null entry.
                var recall_Components = ctx.ComponentRecalls.Where(r => r.RecallId == recallID);

                return (from r_comp in recall_Components
                       select ctx.Components.FirstOrDefault(
                           c => c.ID == r_comp.ComponentId)).ToList();
            }
        }

        public List<ComponentDisposition> GetComponentsForDispositions(List<string> cids)
        {
            var componentDispositions = new List<ComponentDisposition>();
            using (var ctx = new LORRANIAContext())
            {
                // The type of the first cid's component is applied to every returned row; with an
                // empty list no query runs and the code is 0.
                var componentType = cids.Any() ? ctx.Components.FirstOrDefault(c => c.ID.ToString() == cids[0]) : null;

                // cids are matched against Guid values in text form.
                var componentDispositionQueryable = ctx.ComponentDispositions.Where(cd => cids.Contains(cd.ComponentId.ToString()));
                var componentInspectionQueryable = ctx.ComponentInspections.Where(cd => cids.Contains(cd.ComponentId.ToString()));
                foreach (var cid in cids)
                {
                    // Per cid, the first disposition and first inspection found are used, with no
                    // ordering; cids without a disposition are left out of the result.
                    var result = componentDispositionQueryable.FirstOrDefault(cd => cd.ComponentId.ToString() == cid);
                    var inspection = componentInspectionQueryable.FirstOrDefault(cd => cd.ComponentId.ToString() == cid);
                    if (result != null)
                    {
                        // CurrentUser is the user name of the process running this code, not a
                        // value sent by the caller.
                        var cd = new ComponentDisposition
                        {
                            ComponentId = result.ComponentId,
                            DateStamp = result.TimeStamp,
                            Scrap = (bool)result.WasScrapped,
                            ScrapReasonId = ((short?)result.Reason),
                            Disposition = (short)result.Disposition,
                            Location = ctx.Components.First(c => c.ID == result.ComponentId).Location.LocationCode,
                            Inspection = ((byte?)inspection?.Score),
                            Reviewed = result.Reviewed ?? false,
                            CurrentUser = Environment.UserName,
                            InspectionId = inspection?.InspectionId ?? default(Guid),
                            WipId = GetLatestComponentWipId(cid),
                            ComponentTypeCode = componentType != null ? componentType.ComponentTypeId : 0
                        };

                        // A component whose location has no code is shown as "UNKNOWN".
                        if (cd.Location == null)
                        {
                            cd.Location = "UNKNOWN";
                        }

                        componentDispositions.Add(cd);
                    }
                }
                return componentDispositions;
            }
        }


        #endregion

        #region Component History


        public List<ComponentHistoryItem> GetComponentHistory(string componentId)
        {
            using (var ctx = new LORRANIAContext())
            {
                // An unknown componentId leaves comp null, and the first query that reads comp.ID
                // throws.
                var comp = ctx.Components.FirstOrDefault(c => c.ComponentId == componentId);

                // Location rows are pulled into memory before projecting, so the projection can
                // call GetLatestComponentWipId and string.Format; each row also runs its own
                // Locations query. Type 2 marks location entries.
                var locationHistory =
                    from lh in ctx.ComponentLocations.Where(x => x.ComponentId == comp.ID).ToList()
                    where lh.ComponentId == comp.ID
                    select new ComponentHistoryItem
                    {
                        ComponentWipId = GetLatestComponentWipId(comp.ComponentId),
                        UpdateSource = "Location History",
                        UpdateDateTime = lh.TimeOf,
                        ComponentCid = comp.ComponentId,
                        Value = string.Format("{0} - {1}", ctx.Locations.FirstOrDefault(l => l.LocationId == lh.LocationId).Name, lh.User),
                        Type = 2


                    };
                // Element changes come from raw SQL joining element values to the
                // Admin.Workstation row of the user who set them; rows with no UserID are
                // excluded. Type 3.
                var elementHistory =
                    from eh in ctx.Database.SqlQuery<ElementHistory>("SELECT ce.Value as Value,ce.ElementID as ElementID, cu.TimeOf as TimeOf, cu.LDAPUsername as LDAPUsername FROM " +
        "DataService.ComponentElement ce join " +
        "Admin.Workstation cu on " +
        "ce.UserID = cu.ID WHERE ComponentID = @ComponentID AND ce.UserID IS NOT NULL", new SqlParameter("@ComponentID", comp.ID))
                    select new ComponentHistoryItem
                    {
                        ComponentWipId = GetLatestComponentWipId(comp.ComponentId),
                        UpdateSource = "Element History",
                        UpdateDateTime = eh.TimeOf,
                        ComponentCid = comp.ComponentId,
                        Value = string.Format("{0} - {1} => {2}", GetCallOutName(eh.ElementID), eh.Value, eh.LDAPUsername),
                        Type = 3
                    };
                // The latest WIP id is computed once here because the recall projection below is
                // translated to SQL and cannot call this helper.
                var latestWipId = GetLatestComponentWipId(comp.ComponentId);
                var recallHistory =
                    from cr in ctx.ComponentRecalls
                    where cr.ComponentId == comp.ID
                    join r in ctx.Recalls on cr.RecallId equals r.Id
                    select new ComponentHistoryItem
                    {
                        ComponentWipId = latestWipId,
                        UpdateSource = "Recall",
                        UpdateDateTime = cr.Timestamp,
                        ComponentCid = comp.ComponentId,
                        Value = r.Reference,
                        Type = 5
                    };

                // For notes the fields are mapped differently: the note text goes to UpdateSource,
                // the operator to Value and the component Guid text to ComponentWipId. Type 4.
                var noteHistory =
                    from cr in ctx.ComponentNotes
                    where cr.ComponentId == comp.ID
                    select new ComponentHistoryItem
                    {
                        ComponentWipId = cr.ComponentId.ToString(),
                        UpdateSource = cr.Note,
                        UpdateDateTime = cr.TimeStamp,
                        ComponentCid = comp.ComponentId,
                        Value = cr.OperatorId,
                        Type = 4
                    };

                // Attached child units are listed as mounts, with ComponentCid holding the parent
                // Guid as text. Type 7.
                var unitToUnitHistory =
                    from cr in ctx.ComponentAttachedChildren
                    where cr.ComponentId == comp.ID
                    select new ComponentHistoryItem
                    {
                        ComponentWipId = cr.UnitWipId,
                        UpdateSource = "Component Mount",
                        UpdateDateTime = cr.Timestamp,
                        ComponentCid = cr.ComponentId.ToString(),
                        Value = cr.UnitWipId,
                        Type = 7
                    };

                // Shipment rows and their shipments are both loaded into memory and joined there,
                // so the projection can call local methods. Type 6.
                var shippingHistory =
                    from cr in ctx.ComponentShipments.Where(x => x.ComponentId == comp.ID).ToList()
                    where cr.ComponentId == comp.ID
                    join s in ctx.Shipments.Where(x => ctx.ComponentShipments.Any(y => y.ComponentId == comp.ID && y.ShipmentID == x.Id)).ToList() on cr.ShipmentID equals s.Id
                    select new ComponentHistoryItem
                    {
                        ComponentWipId = GetLatestComponentWipId(comp.ComponentId),
                        UpdateSource = string.Format("Shipment Tracking - {0}", s.ShippingTrackingNum),
                        UpdateDateTime = s.TimeOfShipment,
                        ComponentCid = comp.ComponentId,
                        Value = string.Format("{0} - {1} - {2}", s.TruckAriveTime, s.TruckDepartTime, s.ReceivingOrPackageLocation),
                        Type = 6
                    };

                // The first source is an in-memory sequence, so the Unions run in memory over all
                // six results before sorting newest first.
                var ret = locationHistory.Union(elementHistory).Union(recallHistory).Union(noteHistory).Union(unitToUnitHistory).Union(shippingHistory).ToList().OrderByDescending(o => o.UpdateDateTime);


                // The oldest item seeds the gap check; an empty history makes LastOrDefault return
                // null and this read throws.
                DateTime oldlocationDT = ret.LastOrDefault().UpdateDateTime;

                // ret sorts lazily, but it sorts the same item objects each time, so Type changes
                // made here remain in the final ToList.
                foreach (ComponentHistoryItem item in ret)
                {
                    if (item.Type == 2)
                    {
                        DateTime curlocationDT = item.UpdateDateTime;
                        // The absolute gap is turned into a DateTime counted from year 1, so Day 1
                        // means under one day and Minute is the minute field. Example: a 90-second
                        // gap gives 00:01:30, so Type becomes 101; a 1h01m gap gives Minute 1 and
                        // also becomes 101.
                        DateTime distance = new DateTime(curlocationDT.Subtract(oldlocationDT).Duration().Ticks);

                        if ((distance.Minute < 2) && (distance.Day == 1))
                        {
                            item.Type = 101;
                        }
                        oldlocationDT = curlocationDT;
                    }

                }

                return ret.ToList();
            }
        }//loading Component based on the WipId History
        public List<ComponentHistoryItem> GetComponentHistoryWithWIP(string componentId)
        {
            using (var ctx = new LORRANIAContext())
            {
                // The argument is treated as a WIP id; all rows for it are taken newest first.
                int wipIdIndex = 0;

                List<ComponentHistoryItem> componentList = new List<ComponentHistoryItem>();

                var results = ctx.ComponentWipIds.Where(co => co.WipId == componentId).OrderByDescending(o => o.TimestampOf).ToList();

                foreach (ComponentWipId wipId in results)
                {
                    var comp = ctx.Components.FirstOrDefault(c => c.ID == wipId.ComponentId);

                    // The component of the newest WIP row gets its full history from
                    // GetComponentHistory.
                    if (wipIdIndex == 0)
                    {
                        componentList = GetComponentHistory(comp.ComponentId).ToList();
                        wipIdIndex = 1;
                    }
                    else
                    {
                        // Each older WIP row adds only items at or after that row's TimestampOf,
                        // built with the same six sources as GetComponentHistory.
                        DateTime dT = wipId.TimestampOf;

                        var locationHistory =
                        from lh in ctx.ComponentLocations where (lh.ComponentId == comp.ID) && (lh.TimeOf >= dT)
                        select new ComponentHistoryItem
                        {
                            ComponentWipId = GetLatestComponentWipId(comp.ComponentId),
                            UpdateSource = "Location History",
                            UpdateDateTime = lh.TimeOf,
                            ComponentCid = comp.ComponentId,
                            Value = string.Format("{0} - {1}", ctx.Locations.FirstOrDefault(l => l.LocationId == lh.LocationId).Name, lh.User),
                            Type = 2
                        };
                        var elementHistory =
                            from eh in ctx.Database.SqlQuery<ElementHistory>("SELECT ce.Value as Value ,ce.ElementID as ElementID, cu.TimeOf as TimeOf, cu.LDAPUsername as LDAPUsername FROM " +
                "DataService.ComponentElement ce join " +
                "Admin.Workstation cu on " +
                "ce.UserID = cu.ID WHERE ComponentID = @ComponentID AND ce.UserID IS NOT NULL AND cu.TimeOf >= @TimeOf",
                new SqlParameter("@ComponentID", comp.ID),
                new SqlParameter("@TimeOf", dT))

                            select new ComponentHistoryItem
                            {
                                ComponentWipId = GetLatestComponentWipId(comp.ComponentId),
                                UpdateSource = "Element History",
                                UpdateDateTime = eh.TimeOf,
                                ComponentCid = comp.ComponentId,
                                Value = string.Format("{0} - {1} => {2}", GetCallOutName(eh.ElementID), eh.Value, eh.LDAPUsername),
                                Type = 3
                            };
                        var recallHistory =
                            from cr in ctx.ComponentRecalls where (cr.ComponentId == comp.ID) && (cr.Timestamp >= dT)
                            join r in ctx.Recalls on cr.RecallId equals r.Id
                            select new ComponentHistoryItem
                            {
                                ComponentWipId = GetLatestComponentWipId(comp.ComponentId),
                                UpdateSource = "Recall",
                                UpdateDateTime = cr.Timestamp,
                                ComponentCid = comp.ComponentId,
                                Value = r.Reference,
                                Type = 5
                            };

                        var noteHistory =
                            from cr in ctx.ComponentNotes where (cr.ComponentId == comp.ID) && (cr.TimeStamp >= dT)
                            select new ComponentHistoryItem
                            {
                                ComponentWipId = cr.ComponentId.ToString(),
                                UpdateSource = cr.Note,
                                UpdateDateTime = cr.TimeStamp,
                                ComponentCid = comp.ComponentId,
                                Value = cr.OperatorId,
                                Type = 4
                            };

                        var unitToUnitHistory =
                            from cr in ctx.ComponentAttachedChildren
                            where (cr.ComponentId == comp.ID) && (cr.Timestamp >= dT)
                            select new ComponentHistoryItem
                            {
                                ComponentWipId = cr.UnitWipId,
                                UpdateSource = "Component Mount",
                                UpdateDateTime = cr.Timestamp,
                                ComponentCid = cr.ComponentId.ToString(),
                                Value = cr.UnitWipId,
                                Type = 7
                            };

                        var shippingHistory =
                            from cr in ctx.ComponentShipments
                            where (cr.ComponentId == comp.ID) && (cr.TimeStamp >= dT)
                            join s in ctx.Shipments on cr.ShipmentID equals s.Id
                            select new ComponentHistoryItem
                            {
                                ComponentWipId = GetLatestComponentWipId(comp.ComponentId),
                                UpdateSource = string.Format("Shipment Tracking - {0}", s.ShippingTrackingNum),
                                UpdateDateTime = s.TimeOfShipment,
                                ComponentCid = comp.ComponentId,
                                Value = string.Format("{0} - {1} - {2}", s.TruckAriveTime, s.TruckDepartTime, s.ReceivingOrPackageLocation),
                                Type = 6
                            };

                        var ret = locationHistory.Union(elementHistory).Union(recallHistory).Union(noteHistory).Union(unitToUnitHistory).Union(shippingHistory).ToList().OrderByDescending(o => o.UpdateDateTime);

                        // The gap check starts from DateTime.MinValue, and the extra Year == 1
                        // test stops the first location item, whose gap from MinValue spans years,
                        // from becoming 101.
                        DateTime oldlocationDT = DateTime.MinValue;

                        foreach (ComponentHistoryItem item in ret)
                        {
                            if (item.Type == 2)
                            {
                                DateTime curlocationDT = item.UpdateDateTime;
                                DateTime distance = new DateTime(curlocationDT.Subtract(oldlocationDT).Duration().Ticks);

                                if ((distance.Minute < 2) && (distance.Day == 1) && (distance.Year == 1))
                                {
                                    item.Type = 101;
                                }
                                oldlocationDT = curlocationDT;
                            }

                        }

                        componentList.AddRange(ret.ToList());
                    }

                }


                // Items from all WIP rows are merged and sorted newest first.
                var ord_Comp_List = componentList.OrderByDescending(o => o.UpdateDateTime);

                return ord_Comp_List.ToList();

            }
        }

        private string GetLatestComponentWipId(string componentId)
        {
            // Each call opens its own context, so the history methods open one per item they
            // project; an unknown id leaves comp null and reading comp.ID throws.
            using (var ctx = new LORRANIAContext())
            {
                // Returns the WipId of the newest WIP row by TimestampOf, or null when the
                // component has none.
                var comp = ctx.Components.FirstOrDefault(c => c.ComponentId == componentId);
                return ctx.ComponentWipIds.Where(wId => wId.ComponentId == comp.ID)
                                        .OrderByDescending(wid => wid.TimestampOf)
                                        .Select(w => w.WipId).FirstOrDefault();
            }
        }

        private string GetComponentWipId(Guid componentId)
        {
            // Same as above, but keyed directly on the Guid, so no component lookup is needed.
            using (var ctx = new LORRANIAContext())
            {
                return ctx.ComponentWipIds.Where(wId => wId.ComponentId == componentId)
                                        .OrderByDescending(wid => wid.TimestampOf)
                                        .Select(w => w.WipId).FirstOrDefault();
            }
        }

        /// <summary>
        /// Fixed call-out names for element ids 1 to 4, read by GetCallOutName instead of the
        /// CallOuts table.
        /// </summary>
        Dictionary<int, string> voltageCallouts =
            new Dictionary<int, string>
            {
                {4, "Amps"},
                {3, "Lbs/FT"},
                {2, "+/- Tol"},
                {1, "Voltage"}
            };

        private string GetCallOutName(int elementId)
        {
            using (var ctx = new LORRANIAContext())
            {
                // Ids up to 4 are read from voltageCallouts; an id of 0 or below is not a key and
                // the indexer throws KeyNotFoundException.
                if (elementId <= 4)
                {
                    return voltageCallouts[elementId];
                }
                // Other ids are looked up by ElementId in CallOuts, and a fixed fallback string is
                // returned when none matches.
                return ctx.CallOuts.Where(c => c.ElementId == elementId).Select(e => e.Name).DefaultIfEmpty("FUCK").FirstOrDefault();
            }
        }


        #endregion // Component History

        #region Component Containers

        public List<ComponentContainerListing> ContainerList()
        {
            /*
             A container will take on the location of the last thing you put it in. It can only be inside one other thing. 
             You cannot add nested containers. For example if you add WP1/Bin to WP2/Pallet, it will inherit the location of WP2. 
             You can back-track the filling the container with the entry log (location transition log)
             */

            //'Non-reusable bins' are interpreted to be everything that is not a packsize.
            //So Pallets are also bins.  Trucks are also included as a Forming Die/Punching Die for WIP IDs.
            using (var ctx = new LORRANIAContext())
            {
                // Candidates are non-pack-size components of types 1 to 4 that pass the
                // customer-site filter.
                var nonReusableBinQuery = ctx.Components.Where(c =>
                    c.IsPackSize == false
                    &&
                    (c.ComponentTypeId == 1 || c.ComponentTypeId == 2 || c.ComponentTypeId == 3 || c.ComponentTypeId == 4)).FilterComponentsAgainstCustomerSite();

                var containerRows = new List<ComponentContainerListing>();

                // This query stays open while other queries run on the same context, which needs a
                // SQL Server connection that allows multiple active result sets.
                foreach (var c in nonReusableBinQuery)
                {
                    //Exclude if they have no locations
                    var containerTest = ctx.ComponentLocations.FirstOrDefault(comploc => comploc.ComponentId == c.ID);
                    // A component with no location row is skipped before any listing is built.
                    if (containerTest == null) continue;

                    var containerListing = new ComponentContainerListing();

                    //Get all of the Attached child components for the specific non-reusable bin
                    var attachedChildComponents = ctx.ComponentAttachedChildren.Where(ac => ac.ComponentId == c.ID).Join(ctx.Components,
                        ac => ac.UnitCid,
                        comp => comp.ID,
                        (ac, comp) => comp).ToList();

                    foreach (var child in attachedChildComponents)
                    {
                        Component childComponentDef = ctx.Components.FirstOrDefault(cc => cc.ID == child.ID);
                        if (childComponentDef == null) continue;

                        var ccvm = ComponentViewModel.FromDef(childComponentDef);

                        // Child elements come from the entity's ComponentElements collection, not
                        // from GetElements_VM.
                        ccvm.Elements = childComponentDef.ComponentElements.AsQueryable().ToElement_ViewModel().ToList();

                        containerListing.Components.Add(ccvm);
                    }

                    //Get Location Histories for this Non-reusable bin
                    var compLocs = ctx.ComponentLocations.Where(c_loc => c_loc.ComponentId == c.ID);

                    foreach (var cl in compLocs)
                    {
                        // Each location row gives one LocationViewModel whose LocationsHistory
                        // holds a second view model built from the same row.
                        var loc = LocationViewModel.FromDef(cl, ctx);
                        loc.LocationsHistory.Add(LocationViewModel.FromDef(cl, ctx));

                        containerListing.Locations.Add(loc);
                    }

                    containerRows.Add(containerListing);
                }

                return containerRows;
            }
        }

        public List<ComponentViewModel> GetSubComponentsOf_SubComponent(ComponentViewModel component)
        {
            // Each sub-component is loaded in full through GetComponentById, with elements and
            // location; an unknown UnitCID adds a null entry.
            var subComponentList = new List<ComponentViewModel>();
            foreach (SubComponentViewModel sub in component.SubComponents)
            {
                //create new component so we can use GetElements
                ComponentViewModel subcomponent = GetComponentById(sub.UnitCID);
                subComponentList.Add(subcomponent);
            }
            return subComponentList;
        }
        #endregion

        #region ISearchService Members

        public IQueryable<Component> Search(IQueryable<Component> current, SearchCondition cond)
        {
            // The condition filters the caller's query; the cast throws InvalidCastException if
            // Evaluate returns anything other than an IQueryable<Component>.
            return (IQueryable<Component>)cond.Evaluate(current);

        }

        #endregion
    }
}
