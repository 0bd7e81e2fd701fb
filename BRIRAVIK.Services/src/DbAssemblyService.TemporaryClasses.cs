/*
 * Reads component inspection definitions for one component type and declares the plain nested
 * classes that query results are mapped into. GetInspectionDefinitions opens its own entity
 * context, filters definitions by component type name, projects each one and its elements into
 * view models, and materializes the list before the context is disposed. The nested classes hold
 * only auto-properties with no logic. Each is a flat or lightly nested shape for rows about
 * shipments, subcomponents, demounts, element values, mount data, work orders, component
 * associations, assemblies and scrap details. Several of them nest one another, such as tempScrap
 * and tempWorkOrder inside tempAssembly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BRIRAVIK.Data;
using BRIRAVIK.Services.Services.Interfaces;
using BRIRAVIK.Services.ViewModels;
using System.Data.Entity;
using System.Linq.Dynamic.Core;
using System.ServiceModel.Channels;
using System.Linq.Expressions;
using System.Xml.Serialization;
using BRIRAVIK.Common;
using System.Windows;
using ALRATRA;
using System.Diagnostics.PerformanceData;
using System.Collections;
using ShipmentDirection = BRIRAVIK.Data.ShipmentDirection;
using DemountDisposition = BRIRAVIK.Data.DemountDisposition;
using Database = BRIRAVIK.Data.Database;

namespace BRIRAVIK.Services
{
    /// <summary>
    /// This class is a database implementation of the <see cref="IAssemblyService"/>
    /// </summary>
    public partial class DbAssemblyService : IAssemblyService, ISearchService
    {
        /// <summary>
        /// Matches definitions whose ComponentTypeName equals componentType exactly, and returns an
        /// empty list when none match. Each definition carries its element ids, and each element's
        /// display name comes from its related ElementDescription.
        /// </summary>
        internal static List<ComponentInspectionDefinitionViewModel> GetInspectionDefinitions(string componentType)
        {
            // Starts as null but is assigned inside the using block; if the query throws, the
            // exception propagates, so null is never returned.
            var result = default(List<ComponentInspectionDefinitionViewModel>);
            // The context is disposed when this block ends, so the outer ToList must run inside
            // it; the returned list then holds plain view models that need no open context.
            using (var context = Database.getEntities())
            {
                // The Where and nested Select are built as one LINQ expression over the context,
                // and both ToList calls are part of that expression, so the element lists are
                // filled by the same projection rather than loaded one at a time later.
                result = context.ComponentInspectionDefinitions
                    .Where(d => d.ComponentTypeName == componentType)
                    .Select(d => new ComponentInspectionDefinitionViewModel
                    {
                        Name = d.Name,
                        Id = d.Id,
                        ComponentTypeName = d.ComponentTypeName,
                        Elements = d.ComponentInspectionDefinition_Elements.Select(e => new InspectionDefinitionElement
                            {   
                                ElementId = e.ElementID, 
                                DisplayName = e.ElementDescription.DisplayName 
                            })
                            .ToList()
                    })
                    .ToList();
            }
            // Returns the list that ToList produced inside the using block, which is complete by
            // this point.
            return result;
        }

        /// <summary>
        /// Describes one element by display name and id, together with a lookup flag and a format
        /// string, using plain settable properties.
        /// </summary>
        private class Element
        {
            public string DisplayName { get; set; }
            public string ElementId { get; set; }
            public bool HasLookups { get; set; }
            public string FormatString { get; set; }
        }

   

        #region temporary classes for mapping query results

        /// <summary>
        /// Holds one shipment row. Its first eight properties can be set only from within the same
        /// assembly, while order number, comment, bill of lading and location name have public
        /// setters.
        /// </summary>
        private class tempShipments
        {
            public Guid ComponentId { get; internal set; }
            public string CustomerName { get; internal set; }
            public string Username { get; internal set; }
            public short ItemIndex { get; internal set; }
            public string LoadNumber { get; internal set; }
            public DateTime Timestamp { get; internal set; }
            public ShipmentDirection Direction { get; internal set; }
            public Guid ShipmentID { get; internal set; }
            public string OrderNumber { get; set; }
            public string Comment { get; set; }
            public string BillOfLading { get; set; }
            public string LocationName { get; set; }
        }

        /// <summary>
        /// Holds one subcomponent row. Disposition is kept as a raw short code rather than an enum,
        /// and subassemblyConfigId is nullable, so a subcomponent may have no subassembly
        /// configuration.
        /// </summary>
        private class tempSubcompnent
        {
            public Guid id { get; set; }
            public Guid AssemblyID { get; set; }
            public string type { get; set; }
            public short position { get; set; }
            public string cid { get; set; }
            public string aarshopcode { get; set; }
            public short disposition { get; set; }
            public DateTimeOffset creationDate { get; set; }
            public DateTimeOffset LastModified { get; set; }
            public bool isMountable { get; set; }
            public Customer customer { get; set; }
            public List<string> wipids { get; set; }
            public tempScrap scrap { get; set; }
            public List<RecallModel> recalls { get; set; }
            public ComponentLocation location { get; set; }
            public Guid? subassemblyConfigId { get; set; }
        }

        /// <summary>
        /// Holds one demount row. It carries disposition both as a short DispositionId and as a
        /// nullable DemountDisposition, and MountId is nullable for a demount with no linked mount.
        /// The location setter is internal.
        /// </summary>
        private class tempDemount
        {
            public Guid id { get; set; }
            public Guid AssemblyID { get; set; }
            public string componentType { get; set; }
            public short position { get; set; }
            public bool isMountable { get; set; }
            public string AARShopCode { get; set; }
            public Guid componentID { get; set; }
            public string CID { get; set; }
            public List<string> wipids { get; set; }
            public short DispositionId { get; set; }
            public DateTimeOffset CreationDate { get; set; }
            public ComponentScrap scrapValue { get; set; }
            public short MachineNumber { get; set; }
            public string MachineName { get; set; }
            public string Comment { get; set; }
            public DemountDisposition? Disposition { get; set; }
            public Guid? MountId { get; set; }
            public string Operator { get; set; }
            public DateTimeOffset DemountDate { get; set; }
            public DateTimeOffset LastModified { get; set; }
            public ComponentLocation location { get; internal set; }
        }

        /// <summary>
        /// Holds one element value for one component. The pair of ComponentID and ElementID
        /// identifies which element of which component the Value string belongs to.
        /// </summary>
        private class tempElement
        {
            public Guid ComponentID { get; set; }
            public string ElementID { get; set; }
            public string Value { get; set; }
        }

        /// <summary>
        /// Holds one mount record with its reviewers and raw chart bytes. The remount flag,
        /// sequence, forces, misfit and shift are nullable, so any of them may be absent for a
        /// given mount.
        /// </summary>
        private class tempMountData
        {
            public Guid Id { get; set; }
            public Guid AssemblyID { get; set; }
            public string AARShopCode { get; set; }
            public short MachineNumber { get; set; }
            public string MachineName { get; set; }
            public string Operator { get; set; }
            public ICollection<MountDataReviewer> ReviewedBy { get; set; }

            public Guid ComponentID { get; set; }
            public string ComponentTypeName { get; set; }   
            public short Position { get; set; }

            public DateTimeOffset MountTimeStamp { get; set; }

            public bool? Remount { get; set; }
            public int? SequenceNumber { get; set; }
            public decimal? MinimumForce { get; set; }
            public decimal? MaximumForce { get; set; }
            public string LubricationType { get; set; }
            public decimal? PeakForce { get; set; }
            public decimal? SpikeStartForce { get; set; }

            public string Comment { get; set; }

            public short? Misfit { get; set; }
            public short? Shift { get; set; }

            public byte[] ChartData{ get; set; }
        }

        /// <summary>
        /// Holds the id, description and integer sequence of one work order; it is nested inside
        /// tempAssembly.
        /// </summary>
        private class tempWorkOrder
        {
            public Guid WorkOrderId { get; set; }
            public string Description { get; set; }
            public int Sequence { get; set; }
        }

        #endregion



        #region tempor

        /// <summary>
        /// This class is public, unlike the other shapes here. EndDate, Timestamp and Status are
        /// nullable, so an association may be open-ended or have no status yet, while StartDate is
        /// always set.
        /// </summary>
        public class tmpComponentAssocation
        {
            public Guid Id { get; set; }
            public Guid ComponentId { get; set; }
            public DateTimeOffset? Timestamp { get; set; }
            public DateTimeOffset StartDate { get; set; }
            public DateTimeOffset? EndDate { get; set; }
            public string Response { get; set; }
            public AssociationStatus? Status { get; set; }
            public List<ComponentAssociation_LineItems> LineItems { get; set; }
        }

        #endregion

        #region tmpClass
        /// <summary>
        /// Holds one assembly row with its customer, location, recalls, work-in-progress ids, scrap
        /// details and work order. The configuration id and timestamp are nullable, and disposition
        /// is a raw short code.
        /// </summary>
        private class tempAssembly
        {
            public Guid? AssemblyConfigurationId { get; set; }
            public DateTimeOffset? Timestamp { get; set; }
            public string name { get; set; }
            public string componentTypeName { get; set; }
            public Guid id { get; set; }
            public string AarShopCode { get; set; }
            public string cid { get; set; }
            public short disposition { get; set; }
            public DateTimeOffset creationDate { get; set; }
            public DateTimeOffset lastModified { get; set; }
            public Customer customer { get; set; }
            public ComponentLocation location { get; set; }
            public List<RecallModel> recalls { get; set; }
            public tempScrap scrap { get; set; }
            public List<string> wipids { get; set; }
            public tempWorkOrder workorder { get; set; }
        }

        /// <summary>
        /// Holds a scrap reason as a short code plus a free-text comment; it is shared by
        /// tempSubcompnent and tempAssembly.
        /// </summary>
        private class tempScrap
        {
            public short ReasonCode { get; set; }
            public string Comment { get; set; }
        }



        #endregion
    }
}
