/*
 * Builds the flat export model for a set of wheelset assemblies by reading three things from the
 * entity context: assemblies, their current mount records and their subcomponents with element
 * values. The three queries use the same id list and each is materialized before any view model is
 * built, so the assembly loop only scans in-memory lists. Each assembly is joined to its mount and
 * subcomponent rows by its ComponentID, which equals their AssemblyID. Each assembly becomes one
 * Lorrania5Wheelset with an axle, two wheels and up to two bearings, and their attributes are
 * looked up by fixed element codes. Several export fields are set to fixed defaults instead of
 * stored data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BRIRAVIK.Services.Services.Interfaces;
using BRIRAVIK.Services.ViewModels;
using BRIRAVIK.Data;

namespace BRIRAVIK.Services {
    
    
    public partial class DbAssemblyService : BRIRAVIK.Services.Services.Interfaces.ISearchService, IAssemblyService {
        
        /// <summary>
        /// Returns one export entry for each assembly whose ComponentID is in ids, in the order the
        /// assembly query returns them. The ids are used only inside Contains filters, so duplicate
        /// ids change nothing, and an empty list matches no rows and returns an empty list. Only
        /// the assembly list drives the loop. An id with mount or subcomponent rows but no matching
        /// assembly therefore produces no entry.
        /// </summary>
        public BRIRAVIK.Services.ViewModels.Lorrania5WheelsetList GetLorrania5WheelsetForExport(System.Collections.Generic.IEnumerable<System.Guid> ids) {
            BRIRAVIK.Services.ViewModels.Lorrania5WheelsetList viewModels;
            // The context is disposed when this block ends. Every query is turned into a list
            // inside the block, and the loop builds the view models only from those lists.
            using (BRIRAVIK.Data.LORRANIA6Entities context = BRIRAVIK.Data.Database.getEntities()) {
                // Nothing is written back through this context. With automatic change detection
                // off, EF skips the DetectChanges pass it would otherwise run on these query
                // calls.
                context.Configuration.AutoDetectChangesEnabled = false;
                // Assemblies are matched on ComponentID, and that same value is the key later
                // compared with AssemblyID on mount and subcomponent rows.
                var assemblyquery = from a in context.Assemblies.AsNoTracking()
                                    where ids.Contains(a.ComponentID)
                                    select new {
                                        id = a.ComponentID, 
                                        cid = a.Component.CID, 
                                        aarshopcode = a.Component.AARShopCode, 
                                        disposition = a.Component.DispositionId, 
                                        config = a.AssemblyConfiguration.Name, 
                                        inspectionTimestamp = Enumerable.FirstOrDefault(from i in a.AssemblyInspections
                                                                                        select i.Timestamp)
                                    };
                // ToList runs the query once. Every later lookup against assemblies, mountData or
                // subComps is a LINQ to Objects scan over these lists, not another database round
                // trip.
                var assemblies = assemblyquery.ToList();
                // Only rows flagged IsCurrent are loaded, so older mount records never reach the
                // export. Within one assembly, rows are told apart by ComponentTypeName and
                // Position, which the wheel and bearing lookups below match on. ReviewedBy is
                // carried along as a collection, and only its first reviewer is used later.
                var mountdataquery = from md in context.MountDatas
                                     where md.IsCurrent && ids.Contains(md.AssemblyID)
                                     select new {
                                         AssemblyID = md.AssemblyID, 
                                         Operator = md.Operator, 
                                         ReviewedBy = md.ReviewedBy, 
                                         ComponentID = md.ComponentID, 
                                         ComponentTypeName = md.Component.ComponentTypeName, 
                                         Position = md.Position, 
                                         MountTimeStamp = md.MountTimeStamp, 
                                         Remount = md.Remount, 
                                         SequenceNumber = md.SequenceNumber, 
                                         MinimumForce = md.MinimumForce, 
                                         MaximumForce = md.MaximumForce, 
                                         PeakForce = md.PeakForce, 
                                         Misfit = md.Misfit, 
                                         Shift = md.Shift
                                     };
                var mountData = mountdataquery.ToList();
                // Subcomponents are the parts attached to each assembly. type is compared against
                // "AXLE", "WHEEL" and "BEARING" below, and position separates the two wheels and
                // the two bearings.
                var subcomp = from s in context.AssemblySubcomponents
                              where ids.Contains(s.AssemblyID)
                              select new {
                                  id = s.ComponentID, 
                                  AssemblyID = s.AssemblyID, 
                                  type = s.ComponentTypeName, 
                                  position = s.Position, 
                                  cid = s.Component.CID, 
                                  aarshopcode = s.Component.AARShopCode, 
                                  wipids = Enumerable.ToList(from w in s.Component.WipIds
                                                             select new {
                                                                     WipId = w.WipId, 
                                                                     Timestamp = w.Timestamp
                                                                 }), 
                                  elements = Enumerable.ToList(from ce in s.Component.ComponentElements
                                                               select new {
                                                                       ElementID = ce.ElementID, 
                                                                       Value = ce.Value
                                                                   })
                              };
                var subComps = subcomp.ToList();
                viewModels = new BRIRAVIK.Services.ViewModels.Lorrania5WheelsetList();
                // ws.id is the assembly's ComponentID. Every lookup in this loop body filters
                // mountData or subComps on it.
                foreach (var ws in assemblies) {
                    System.Guid? originalId;
                    var vReturn = new BRIRAVIK.Services.ViewModels.Lorrania5Wheelset();
                    // ID carries the GUID key, while the view model's ComponentID receives the
                    // component's CID.
                    vReturn.ID = ws.id;
                    vReturn.ComponentID = ws.cid;
                    // The wheelset WIPID is the axle's latest WIP id: wipids are sorted by
                    // Timestamp ascending and the last one is taken. For example, WIP ids stamped
                    // 10:00, 12:00 and 11:00 sort to 10:00, 11:00, 12:00, and the 12:00 one is
                    // chosen. With equal timestamps the stable sort keeps list order, so the
                    // later-listed id wins. No axle, or an axle without WIP ids, gives null.
                    vReturn.WIPID = Enumerable.FirstOrDefault(from s in subComps
                                                              where s.AssemblyID == ws.id && (s.type == "AXLE")
                                                              select s)?.wipids.OrderBy(w => w.Timestamp).LastOrDefault()?.WipId;
                    vReturn.AARShopCode = ws.aarshopcode;
                    vReturn.Disposition = ws.disposition;
                    vReturn.CustomerID = null;
                    vReturn.Comment = null;
                    // Operator, MountTimestamp, ReviewedBy, SequenceNumber and Shift all come from
                    // the first current mount row found for the assembly. mountData is not
                    // ordered, so that row may belong to any wheel or bearing position of the
                    // assembly.
                    vReturn.Operator = Enumerable.FirstOrDefault(mountData, md => md.AssemblyID == ws.id)?.Operator;
                    // Type is 0 when the assembly has at least one current mount row, and 1 when
                    // it has none.
                    vReturn.Type = ((short)(Enumerable.Any(mountData, md => md.AssemblyID == ws.id) ? 0 : 1));
                    vReturn.AssemblyTimestamp = null;
                    vReturn.AxleConfiguration = ws.config;
                    // AxleTemperature "0", MachineNo 0 and the null fields around it are fixed
                    // export defaults, set the same way for every assembly whatever is stored.
                    vReturn.AxleTemperature = "0";
                    vReturn.CustSeq = null;
                    vReturn.Customer = null;
                    vReturn.FacilityCode = null;
                    vReturn.MachineNo = 0;
                    vReturn.BMOperator = null;
                    // When there is no current mount row, or its MountTimeStamp is null, the
                    // inspection timestamp read in the assembly query is used instead.
                    vReturn.MountTimestamp = Enumerable.FirstOrDefault(mountData, md => md.AssemblyID == ws.id)?.MountTimeStamp ?? ws.inspectionTimestamp;
                    // ReviewedBy on the mount row is a collection, and only the Reviewer of its
                    // first entry is exported. A missing mount row gives null, and an empty
                    // collection gives FirstOrDefault's default.
                    vReturn.ReviewedBy = Enumerable.FirstOrDefault(mountData, md => md.AssemblyID == ws.id)?.ReviewedBy.Select(r => r.Reviewer).FirstOrDefault();
                    // SequenceNumber is cast to short?, and a missing mount row gives null.
                    vReturn.SequenceNumber = (short?)Enumerable.FirstOrDefault(mountData, md => md.AssemblyID == ws.id)?.SequenceNumber;
                    vReturn.Shift = Enumerable.FirstOrDefault(mountData, md => md.AssemblyID == ws.id)?.Shift ?? null;

                    // The axle is always created, even when the assembly has no AXLE subcomponent.
                    // In that case ID is Guid.Empty and every field looked up from subComps is
                    // null, while WheelsetID still points at the assembly.
                    var axle = new BRIRAVIK.Services.ViewModels.Axle();
                    // Each axle field repeats the same search for the assembly's first AXLE
                    // subcomponent. subComps is not changed inside the loop, so every search
                    // returns the same row, or null for all of them.
                    axle.ID = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "AXLE")?.id ?? Guid.Empty;
                    axle.ComponentID = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "AXLE")?.cid;
                    // Same latest-WIP rule as the wheelset WIPID above, so the axle and wheelset
                    // carry the same WIP id.
                    axle.WIPID = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "AXLE")?.wipids.OrderBy(w => w.Timestamp).LastOrDefault()?.WipId;
                    axle.AARShopCode = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "AXLE")?.aarshopcode;
                    axle.Operator = null;
                    axle.MachineNo = 0;
                    axle.Comment = null;
                    axle.WheelsetID = ws.id;
                    // Each line pairs one export field with one element code of the axle. Changing
                    // a code here affects only that field, and a wrong code silently produces null
                    // rather than an error.
                    axle.FacilityCode = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "AXLE")?.elements.FirstOrDefault((ce) => (ce.ElementID == "C303"))?.Value;
                    axle.ManufacturedTimestamp = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "AXLE")?.elements.FirstOrDefault((ce) => (ce.ElementID == "C304"))?.Value;
                    axle.Class = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "AXLE")?.elements.FirstOrDefault((ce) => (ce.ElementID == "C313"))?.Value;
                    axle.AARType = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "AXLE")?.elements.FirstOrDefault((ce) => (ce.ElementID == "C309"))?.Value;
                    axle.ConditionCode = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "AXLE")?.elements.FirstOrDefault((ce) => (ce.ElementID == "C307"))?.Value;
                    // DefectFree and Premium read codes from the ALRATRA30x series instead of the
                    // C3xx series. Like the other element fields, their values are passed through
                    // without conversion.
                    axle.DefectFree = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "AXLE")?.elements.FirstOrDefault((ce) => (ce.ElementID == "ALRATRA303"))?.Value;
                    axle.ExtendedCode = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "AXLE")?.elements.FirstOrDefault((ce) => (ce.ElementID == "C315"))?.Value;
                    axle.HeatGrade = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "AXLE")?.elements.FirstOrDefault((ce) => (ce.ElementID == "C310"))?.Value;
                    axle.IntExtendedCode = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "AXLE")?.elements.FirstOrDefault((ce) => (ce.ElementID == "C316"))?.Value;
                    axle.JournalDiameter = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "AXLE")?.elements.FirstOrDefault((ce) => (ce.ElementID == "C305"))?.Value;
                    axle.JournalLength = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "AXLE")?.elements.FirstOrDefault((ce) => (ce.ElementID == "C306"))?.Value;
                    axle.PlatingCode = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "AXLE")?.elements.FirstOrDefault((ce) => (ce.ElementID == "C314"))?.Value;
                    axle.Premium = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "AXLE")?.elements.FirstOrDefault((ce) => (ce.ElementID == "ALRATRA302"))?.Value;
                    axle.SerialNumber = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "AXLE")?.elements.FirstOrDefault((ce) => (ce.ElementID == "C308"))?.Value;
                    // ScrapCode and OriginalWheelsetID are always exported as null, because
                    // originalId is set to null each iteration and to nothing else.
                    axle.ScrapCode = null;
                    originalId = null;
                    axle.OriginalWheelsetID = originalId;
                    vReturn.Axle = axle;

                    // Exactly two wheels are always produced, wheels[0] for position 1 and
                    // wheels[1] for position 2, whether or not matching WHEEL subcomponents exist.
                    // A missing wheel still gets its WheelNo, WheelsetID and Temperature "0", but
                    // has ID Guid.Empty and null looked-up fields.
                    var wheels = new BRIRAVIK.Services.ViewModels.Wheel[2];
                    wheels[0] = new BRIRAVIK.Services.ViewModels.Wheel();
                    // If two WHEEL subcomponents share position 1, the first in list order
                    // supplies every field, since each field repeats the same FirstOrDefault.
                    wheels[0].ID = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "WHEEL" && s.position == 1)?.id ?? Guid.Empty;
                    wheels[0].WheelNo = 1;
                    wheels[0].ComponentID = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "WHEEL" && s.position == 1)?.cid;
                    wheels[0].WheelsetID = ws.id;
                    // Forces come from the current mount row with ComponentTypeName "WHEEL" at the
                    // same position, which is a separate source from the subcomponent row. A wheel
                    // can have element data but no mount row, and then these mount-derived strings
                    // are null.
                    wheels[0].AARMinForce = Enumerable.FirstOrDefault(mountData, md => md.AssemblyID == ws.id && md.ComponentTypeName == "WHEEL" && md.Position == 1)?.MinimumForce.ToString();
                    wheels[0].AARMaxForce = Enumerable.FirstOrDefault(mountData, md => md.AssemblyID == ws.id && md.ComponentTypeName == "WHEEL" && md.Position == 1)?.MaximumForce.ToString();
                    wheels[0].MaxPressure = Enumerable.FirstOrDefault(mountData, md => md.AssemblyID == ws.id && md.ComponentTypeName == "WHEEL" && md.Position == 1)?.PeakForce.ToString();
                    wheels[0].Misfit = Enumerable.FirstOrDefault(mountData, md => md.AssemblyID == ws.id && md.ComponentTypeName == "WHEEL" && md.Position == 1)?.Misfit.ToString();
                    wheels[0].Remount = Enumerable.FirstOrDefault(mountData, md => md.AssemblyID == ws.id && md.ComponentTypeName == "WHEEL" && md.Position == 1)?.Remount.ToString();
                    // This timestamp is stored as text and has no fallback to the inspection
                    // timestamp, unlike the wheelset-level MountTimestamp.
                    wheels[0].MountTimestamp = Enumerable.FirstOrDefault(mountData, md => md.AssemblyID == ws.id && md.ComponentTypeName == "WHEEL" && md.Position == 1)?.MountTimeStamp.ToString();
                    wheels[0].Temperature = "0";
                    // Wheel attributes use the C1xx element codes, read from the element list of
                    // the position-1 wheel.
                    wheels[0].FacilityCode = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "WHEEL" && s.position == 1)?.elements.FirstOrDefault((ce) => (ce.ElementID == "C103"))?.Value;
                    wheels[0].ManufacturedTimestamp = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "WHEEL" && s.position == 1)?.elements.FirstOrDefault((ce) => (ce.ElementID == "C104"))?.Value;
                    wheels[0].SerialNumber = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "WHEEL" && s.position == 1)?.elements.FirstOrDefault((ce) => (ce.ElementID == "C111"))?.Value;
                    wheels[0].Condition = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "WHEEL" && s.position == 1)?.elements.FirstOrDefault((ce) => (ce.ElementID == "C117"))?.Value;
                    wheels[0].DesignCode = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "WHEEL" && s.position == 1)?.elements.FirstOrDefault((ce) => (ce.ElementID == "C114"))?.Value;
                    wheels[0].FlangeThickness = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "WHEEL" && s.position == 1)?.elements.FirstOrDefault((ce) => (ce.ElementID == "C110"))?.Value;
                    wheels[0].HeatClass = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "WHEEL" && s.position == 1)?.elements.FirstOrDefault((ce) => (ce.ElementID == "C108"))?.Value;
                    wheels[0].HeatNumber = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "WHEEL" && s.position == 1)?.elements.FirstOrDefault((ce) => (ce.ElementID == "C112"))?.Value;
                    wheels[0].ManufacturerCode = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "WHEEL" && s.position == 1)?.elements.FirstOrDefault((ce) => (ce.ElementID == "C107"))?.Value;
                    wheels[0].NominalDiameter = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "WHEEL" && s.position == 1)?.elements.FirstOrDefault((ce) => (ce.ElementID == "C113"))?.Value;
                    wheels[0].PlateType = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "WHEEL" && s.position == 1)?.elements.FirstOrDefault((ce) => (ce.ElementID == "C115"))?.Value;
                    wheels[0].RimThickness = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "WHEEL" && s.position == 1)?.elements.FirstOrDefault((ce) => (ce.ElementID == "C109"))?.Value;
                    wheels[0].RimType = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "WHEEL" && s.position == 1)?.elements.FirstOrDefault((ce) => (ce.ElementID == "C118"))?.Value;
                    wheels[0].RoughBore = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "WHEEL" && s.position == 1)?.elements.FirstOrDefault((ce) => (ce.ElementID == "C120"))?.Value;
                    wheels[0].StampedMonth = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "WHEEL" && s.position == 1)?.elements.FirstOrDefault((ce) => (ce.ElementID == "C106"))?.Value;
                    wheels[0].StampedYear = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "WHEEL" && s.position == 1)?.elements.FirstOrDefault((ce) => (ce.ElementID == "C105"))?.Value;
                    wheels[0].TapeSize = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "WHEEL" && s.position == 1)?.elements.FirstOrDefault((ce) => (ce.ElementID == "C116"))?.Value;
                    // The second wheel mirrors the first with position 2 and WheelNo 2. The two
                    // blocks use the same element codes, so a field or code changed in one must
                    // also be changed in the other to keep both wheels consistent.
                    wheels[1] = new BRIRAVIK.Services.ViewModels.Wheel();
                    wheels[1].ID = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "WHEEL" && s.position == 2)?.id ?? Guid.Empty;
                    wheels[1].WheelNo = 2;
                    wheels[1].ComponentID = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "WHEEL" && s.position == 2)?.cid;
                    wheels[1].WheelsetID = ws.id;
                    // Wheel 2's forces come from the mount row at Position 2. For example, with a
                    // current WHEEL mount row only at position 1, wheel 1 gets force strings while
                    // wheel 2 gets null for AARMinForce, AARMaxForce, MaxPressure, Misfit, Remount
                    // and MountTimestamp.
                    wheels[1].AARMinForce = Enumerable.FirstOrDefault(mountData, md => md.AssemblyID == ws.id && md.ComponentTypeName == "WHEEL" && md.Position == 2)?.MinimumForce.ToString();
                    wheels[1].AARMaxForce = Enumerable.FirstOrDefault(mountData, md => md.AssemblyID == ws.id && md.ComponentTypeName == "WHEEL" && md.Position == 2)?.MaximumForce.ToString();
                    wheels[1].MaxPressure = Enumerable.FirstOrDefault(mountData, md => md.AssemblyID == ws.id && md.ComponentTypeName == "WHEEL" && md.Position == 2)?.PeakForce.ToString();
                    wheels[1].Misfit = Enumerable.FirstOrDefault(mountData, md => md.AssemblyID == ws.id && md.ComponentTypeName == "WHEEL" && md.Position == 2)?.Misfit.ToString();
                    wheels[1].Remount = Enumerable.FirstOrDefault(mountData, md => md.AssemblyID == ws.id && md.ComponentTypeName == "WHEEL" && md.Position == 2)?.Remount.ToString();
                    wheels[1].MountTimestamp = Enumerable.FirstOrDefault(mountData, md => md.AssemblyID == ws.id && md.ComponentTypeName == "WHEEL" && md.Position == 2)?.MountTimeStamp.ToString();
                    wheels[1].Temperature = "0";
                    wheels[1].FacilityCode = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "WHEEL" && s.position == 2)?.elements.FirstOrDefault((ce) => (ce.ElementID == "C103"))?.Value;
                    wheels[1].ManufacturedTimestamp = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "WHEEL" && s.position == 2)?.elements.FirstOrDefault((ce) => (ce.ElementID == "C104"))?.Value;
                    wheels[1].SerialNumber = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "WHEEL" && s.position == 2)?.elements.FirstOrDefault((ce) => (ce.ElementID == "C111"))?.Value;
                    wheels[1].Condition = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "WHEEL" && s.position == 2)?.elements.FirstOrDefault((ce) => (ce.ElementID == "C117"))?.Value;
                    wheels[1].DesignCode = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "WHEEL" && s.position == 2)?.elements.FirstOrDefault((ce) => (ce.ElementID == "C114"))?.Value;
                    wheels[1].FlangeThickness = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "WHEEL" && s.position == 2)?.elements.FirstOrDefault((ce) => (ce.ElementID == "C110"))?.Value;
                    wheels[1].HeatClass = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "WHEEL" && s.position == 2)?.elements.FirstOrDefault((ce) => (ce.ElementID == "C108"))?.Value;
                    wheels[1].HeatNumber = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "WHEEL" && s.position == 2)?.elements.FirstOrDefault((ce) => (ce.ElementID == "C112"))?.Value;
                    wheels[1].ManufacturerCode = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "WHEEL" && s.position == 2)?.elements.FirstOrDefault((ce) => (ce.ElementID == "C107"))?.Value;
                    wheels[1].NominalDiameter = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "WHEEL" && s.position == 2)?.elements.FirstOrDefault((ce) => (ce.ElementID == "C113"))?.Value;
                    wheels[1].PlateType = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "WHEEL" && s.position == 2)?.elements.FirstOrDefault((ce) => (ce.ElementID == "C115"))?.Value;
                    wheels[1].RimThickness = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "WHEEL" && s.position == 2)?.elements.FirstOrDefault((ce) => (ce.ElementID == "C109"))?.Value;
                    wheels[1].RimType = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "WHEEL" && s.position == 2)?.elements.FirstOrDefault((ce) => (ce.ElementID == "C118"))?.Value;
                    wheels[1].RoughBore = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "WHEEL" && s.position == 2)?.elements.FirstOrDefault((ce) => (ce.ElementID == "C120"))?.Value;
                    wheels[1].StampedMonth = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "WHEEL" && s.position == 2)?.elements.FirstOrDefault((ce) => (ce.ElementID == "C106"))?.Value;
                    wheels[1].StampedYear = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "WHEEL" && s.position == 2)?.elements.FirstOrDefault((ce) => (ce.ElementID == "C105"))?.Value;
                    wheels[1].TapeSize = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "WHEEL" && s.position == 2)?.elements.FirstOrDefault((ce) => (ce.ElementID == "C116"))?.Value;
                    vReturn.Wheel = wheels;

                    // Bearings are handled differently from wheels. The two-slot array is always
                    // allocated, but a slot is filled only when a BEARING subcomponent exists at
                    // that position, so consumers can receive a null entry in either slot.
                    vReturn.Bearing = new Bearing[2];
                    // Bearing[0] holds position 1 and gets ItemNo 1.
                    if (Enumerable.Any(subComps, s => s.AssemblyID == ws.id && s.type == "BEARING" && s.position == 1)) {
                        vReturn.Bearing[0] = new Bearing();
                        // The Any check above uses the same predicate, so this lookup always finds
                        // a row.
                        vReturn.Bearing[0].ID = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "BEARING" && s.position == 1)?.id ?? Guid.Empty;
                        vReturn.Bearing[0].WheelsetID = ws.id;
                        vReturn.Bearing[0].ItemNo = 1;
                        // The shop code and CID come from the bearing component itself, not from
                        // the assembly's component.
                        vReturn.Bearing[0].AARShopCode = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "BEARING" && s.position == 1)?.aarshopcode;
                        vReturn.Bearing[0].ComponentID = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "BEARING" && s.position == 1)?.cid;
                        vReturn.Bearing[0].Comment = null;
                        // The mount timestamp and peak force come from the current "BEARING" mount
                        // row at position 1. A bearing with element data but no mount row gets
                        // null for both.
                        vReturn.Bearing[0].MountTimestamp = Enumerable.FirstOrDefault(mountData, md => md.AssemblyID == ws.id && md.ComponentTypeName == "BEARING" && md.Position == 1)?.MountTimeStamp.ToString();
                        // PeakForce?.ToString() passes a null force through as null instead of
                        // formatting it.
                        vReturn.Bearing[0].PeakMountingForce = Enumerable.FirstOrDefault(mountData, md => md.AssemblyID == ws.id && md.ComponentTypeName == "BEARING" && md.Position == 1)?.PeakForce?.ToString();
                        // Bearing attributes use the C2xx element codes together with ALRATRA201
                        // to ALRATRA207.
                        vReturn.Bearing[0].FacilityCode = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "BEARING" && s.position == 1)?.elements.FirstOrDefault((ce) => (ce.ElementID == "C203"))?.Value;
                        vReturn.Bearing[0].ManufacturedTimestamp = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "BEARING" && s.position == 1)?.elements.FirstOrDefault((ce) => (ce.ElementID == "C204"))?.Value;
                        vReturn.Bearing[0].Length = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "BEARING" && s.position == 1)?.elements.FirstOrDefault((ce) => (ce.ElementID == "C209"))?.Value;
                        vReturn.Bearing[0].Premium = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "BEARING" && s.position == 1)?.elements.FirstOrDefault((ce) => (ce.ElementID == "ALRATRA204"))?.Value;
                        // Bearing Class reads element C212 from the bearing's own element series,
                        // not the axle's C313.
                        vReturn.Bearing[0].Class = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "BEARING" && s.position == 1)?.elements.FirstOrDefault((ce) => (ce.ElementID == "C212"))?.Value;
                        vReturn.Bearing[0].Condition = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "BEARING" && s.position == 1)?.elements.FirstOrDefault((ce) => (ce.ElementID == "C211"))?.Value;
                        vReturn.Bearing[0].BackingRingType = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "BEARING" && s.position == 1)?.elements.FirstOrDefault((ce) => (ce.ElementID == "C216"))?.Value;
                        vReturn.Bearing[0].BatchNumber = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "BEARING" && s.position == 1)?.elements.FirstOrDefault((ce) => (ce.ElementID == "ALRATRA201"))?.Value;
                        vReturn.Bearing[0].Bolt1Torque = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "BEARING" && s.position == 1)?.elements.FirstOrDefault((ce) => (ce.ElementID == "ALRATRA205"))?.Value;
                        vReturn.Bearing[0].Bolt2Torque = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "BEARING" && s.position == 1)?.elements.FirstOrDefault((ce) => (ce.ElementID == "ALRATRA206"))?.Value;
                        vReturn.Bearing[0].Bolt3Torque = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "BEARING" && s.position == 1)?.elements.FirstOrDefault((ce) => (ce.ElementID == "ALRATRA207"))?.Value;
                        vReturn.Bearing[0].CageType = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "BEARING" && s.position == 1)?.elements.FirstOrDefault((ce) => (ce.ElementID == "C215"))?.Value;
                        vReturn.Bearing[0].Certificate = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "BEARING" && s.position == 1)?.elements.FirstOrDefault((ce) => (ce.ElementID == "C210"))?.Value;
                        vReturn.Bearing[0].CupMonth = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "BEARING" && s.position == 1)?.elements.FirstOrDefault((ce) => (ce.ElementID == "C207"))?.Value;
                        vReturn.Bearing[0].CupSerialNumber = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "BEARING" && s.position == 1)?.elements.FirstOrDefault((ce) => (ce.ElementID == "C205"))?.Value;
                        vReturn.Bearing[0].CupYear = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "BEARING" && s.position == 1)?.elements.FirstOrDefault((ce) => (ce.ElementID == "C206"))?.Value;
                        vReturn.Bearing[0].Diameter = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "BEARING" && s.position == 1)?.elements.FirstOrDefault((ce) => (ce.ElementID == "C208"))?.Value;
                        vReturn.Bearing[0].GreaseType = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "BEARING" && s.position == 1)?.elements.FirstOrDefault((ce) => (ce.ElementID == "C214"))?.Value;
                        vReturn.Bearing[0].Lateral = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "BEARING" && s.position == 1)?.elements.FirstOrDefault((ce) => (ce.ElementID == "ALRATRA203"))?.Value;
                        vReturn.Bearing[0].SealType = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "BEARING" && s.position == 1)?.elements.FirstOrDefault((ce) => (ce.ElementID == "C213"))?.Value;
                        vReturn.Bearing[0].Specification = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "BEARING" && s.position == 1)?.elements.FirstOrDefault((ce) => (ce.ElementID == "ALRATRA202"))?.Value;
                    }
                    // Position 2 fills Bearing[1] with ItemNo 2, using the same element codes and
                    // mount-row rules as position 1.
                    if (Enumerable.Any(subComps, s => s.AssemblyID == ws.id && s.type == "BEARING" && s.position == 2)) {
                        vReturn.Bearing[1] = new Bearing();
                        vReturn.Bearing[1].ID = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "BEARING" && s.position == 2)?.id ?? Guid.Empty;
                        vReturn.Bearing[1].WheelsetID = ws.id;
                        vReturn.Bearing[1].ItemNo = 2;
                        vReturn.Bearing[1].AARShopCode = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "BEARING" && s.position == 2)?.aarshopcode;
                        vReturn.Bearing[1].ComponentID = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "BEARING" && s.position == 2)?.cid;
                        vReturn.Bearing[1].Comment = null;
                        vReturn.Bearing[1].MountTimestamp = Enumerable.FirstOrDefault(mountData, md => md.AssemblyID == ws.id && md.ComponentTypeName == "BEARING" && md.Position == 2)?.MountTimeStamp.ToString();
                        // Only the mount row at Position 2 is used here, so a bearing mounted at
                        // position 1 alone leaves this force null.
                        vReturn.Bearing[1].PeakMountingForce = Enumerable.FirstOrDefault(mountData, md => md.AssemblyID == ws.id && md.ComponentTypeName == "BEARING" && md.Position == 2)?.PeakForce?.ToString();
                        vReturn.Bearing[1].FacilityCode = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "BEARING" && s.position == 2)?.elements.FirstOrDefault((ce) => (ce.ElementID == "C203"))?.Value;
                        vReturn.Bearing[1].ManufacturedTimestamp = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "BEARING" && s.position == 2)?.elements.FirstOrDefault((ce) => (ce.ElementID == "C204"))?.Value;
                        vReturn.Bearing[1].Length = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "BEARING" && s.position == 2)?.elements.FirstOrDefault((ce) => (ce.ElementID == "C209"))?.Value;
                        vReturn.Bearing[1].Premium = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "BEARING" && s.position == 2)?.elements.FirstOrDefault((ce) => (ce.ElementID == "ALRATRA204"))?.Value;
                        vReturn.Bearing[1].Class = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "BEARING" && s.position == 2)?.elements.FirstOrDefault((ce) => (ce.ElementID == "C212"))?.Value;
                        vReturn.Bearing[1].Condition = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "BEARING" && s.position == 2)?.elements.FirstOrDefault((ce) => (ce.ElementID == "C211"))?.Value;
                        vReturn.Bearing[1].BackingRingType = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "BEARING" && s.position == 2)?.elements.FirstOrDefault((ce) => (ce.ElementID == "C216"))?.Value;
                        vReturn.Bearing[1].BatchNumber = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "BEARING" && s.position == 2)?.elements.FirstOrDefault((ce) => (ce.ElementID == "ALRATRA201"))?.Value;
                        vReturn.Bearing[1].Bolt1Torque = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "BEARING" && s.position == 2)?.elements.FirstOrDefault((ce) => (ce.ElementID == "ALRATRA205"))?.Value;
                        vReturn.Bearing[1].Bolt2Torque = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "BEARING" && s.position == 2)?.elements.FirstOrDefault((ce) => (ce.ElementID == "ALRATRA206"))?.Value;
                        vReturn.Bearing[1].Bolt3Torque = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "BEARING" && s.position == 2)?.elements.FirstOrDefault((ce) => (ce.ElementID == "ALRATRA207"))?.Value;
                        vReturn.Bearing[1].CageType = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "BEARING" && s.position == 2)?.elements.FirstOrDefault((ce) => (ce.ElementID == "C215"))?.Value;
                        vReturn.Bearing[1].Certificate = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "BEARING" && s.position == 2)?.elements.FirstOrDefault((ce) => (ce.ElementID == "C210"))?.Value;
                        vReturn.Bearing[1].CupMonth = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "BEARING" && s.position == 2)?.elements.FirstOrDefault((ce) => (ce.ElementID == "C207"))?.Value;
                        vReturn.Bearing[1].CupSerialNumber = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "BEARING" && s.position == 2)?.elements.FirstOrDefault((ce) => (ce.ElementID == "C205"))?.Value;
                        vReturn.Bearing[1].CupYear = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "BEARING" && s.position == 2)?.elements.FirstOrDefault((ce) => (ce.ElementID == "C206"))?.Value;
                        vReturn.Bearing[1].Diameter = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "BEARING" && s.position == 2)?.elements.FirstOrDefault((ce) => (ce.ElementID == "C208"))?.Value;
                        vReturn.Bearing[1].GreaseType = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "BEARING" && s.position == 2)?.elements.FirstOrDefault((ce) => (ce.ElementID == "C214"))?.Value;
                        vReturn.Bearing[1].Lateral = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "BEARING" && s.position == 2)?.elements.FirstOrDefault((ce) => (ce.ElementID == "ALRATRA203"))?.Value;
                        vReturn.Bearing[1].SealType = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "BEARING" && s.position == 2)?.elements.FirstOrDefault((ce) => (ce.ElementID == "C213"))?.Value;
                        vReturn.Bearing[1].Specification = Enumerable.FirstOrDefault(subComps, s => s.AssemblyID == ws.id && s.type == "BEARING" && s.position == 2)?.elements.FirstOrDefault((ce) => (ce.ElementID == "ALRATRA202"))?.Value;
                    }
                    // Each assembly adds exactly one entry, so the output count equals the number
                    // of matching assemblies.
                    viewModels.Add(vReturn);
                }
            }
            // Returned after the context is disposed. The list was built entirely from the
            // in-memory query results.
            return viewModels;
        }
    }
}
