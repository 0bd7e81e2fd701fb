/*
 * Reads and writes shipment type configurations, loads one shipment item with its component tree,
 * and exposes a fixed catalogue of searchable shipment and account fields. Each database method
 * opens its own context from Database.getEntities and disposes it before returning, so no tracked
 * entities carry over between calls. A configuration is stored as XML on a ShipmentType row and
 * parsed as inbound or outbound according to the row's Direction value. The field lookups all read
 * _availableFields, so SetAvailableFields must have run before any of them is called.
 */
using System;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.Data.Entity.Core;
using System.Linq.Expressions;
using System.Reflection;
using System.Linq.Dynamic.Core;
using System.Data.SqlTypes;
using System.Linq;
using System.Collections.Generic;
using ALRATRA.Logging;
using BRIRAVIK.Data;
using BRIRAVIK.Services.ViewModels;
using System.Runtime.CompilerServices;
using BRIRAVIK.Services.Services.Interfaces;
using BRIRAVIK.Services.Search;
using ShipmentDirection = BRIRAVIK.Services.ViewModels.ShipmentDirection;
using ShipmentStatus = BRIRAVIK.Data.ShipmentStatus;
using Database = BRIRAVIK.Data.Database;
using ShippingMethod = BRIRAVIK.Data.ShippingMethod;

namespace BRIRAVIK.Services.CommonServices.Implementations
{
    public partial class DbShipmentService : IShipmentService, BRIRAVIK.Services.Services.Interfaces.ISearchService
    {
        /// <summary>
        /// Returns null when no ShipmentDetails row matches both the shipment id and the item id.
        /// The whole result is built inside the using block, so every navigation property it reads
        /// is reached while the context is still open.
        /// </summary>
        public ShipmentDetailsComponent GetShipmentItem(Guid shipmentId, Guid componentId)
        {
            using (var ctx = Database.getEntities())
            {
                var item = ctx.ShipmentDetails.FirstOrDefault(s => s.ShipmentID == shipmentId && s.ItemID == componentId);
                if (item == null) return null;

                // The tree is two levels deep at most: subcomponents always get an empty
                // Subcomponents list. The top-level Subcomponents is null, not empty, when the
                // component has no Assembly. ComponentPosition is null at the top and comes from
                // the assembly slot for subcomponents. ScrapReason is the reason code of the Scrap
                // record with the latest Timestamp, or null when there is none.
                var result = new ShipmentDetailsComponent
                {
                    Id = item.Component.ID,
                    Cid = item.Component.CID,
                    WipIds = item.Component.WipIds.Select(w => w.WipId).ToList(),
                    ComponentType = item.Component.ComponentTypeName,
                    ComponentPosition = null,
                    Disposition = item.Component.DispositionId,
                    ScrapReason = item.Component.Scrap.OrderByDescending(s => s.Timestamp).FirstOrDefault()?.ReasonCode,
                    Notes = item.Component.Notes.Select(n => n.Note).ToList(),
                    Elements = item.Component.ComponentElements.Select(ce => new ShipmentDetailsComponentElement
                    {
                        ElementId = ce.ElementID,
                        Value = ce.Value
                    }).ToList(),
                    Subcomponents = item.Component.Assembly?.AssemblySubcomponents.Select(sub => new ShipmentDetailsComponent
                    {
                        Id = sub.Component.ID,
                        Cid = sub.Component.CID,
                        WipIds = sub.Component.WipIds.Select(w => w.WipId).ToList(),
                        ComponentType = sub.ComponentTypeName,
                        ComponentPosition = sub.Position,
                        Disposition = sub.Component.DispositionId,
                        ScrapReason = sub.Component.Scrap.OrderByDescending(s => s.Timestamp).FirstOrDefault()?.ReasonCode,
                        Notes = sub.Component.Notes.Select(n => n.Note).ToList(),
                        Elements = sub.Component.ComponentElements.Select(ce => new ShipmentDetailsComponentElement
                        {
                            ElementId = ce.ElementID,
                            Value = ce.Value
                        }).ToList(),
                        Subcomponents = new List<ShipmentDetailsComponent>()
                    }).ToList()
                };

                return result;
            }
        }

        /// <summary>
        /// Returns null when no type has this name, when its Direction is neither Inbound nor
        /// Outbound, or when any step throws, since the exception is swallowed. A FromXml parse
        /// failure therefore looks the same as a missing type. ShipmentTypeName is not filled in
        /// here, unlike in the list methods.
        /// </summary>
        public ShipmentConfiguration GetShipmentConfiguration(string shipmentTypeName)
        {
            using (var ctx = Database.getEntities())
            {
                try
                {
                    var shipmentTypeItem = ctx.ShipmentTypes.FirstOrDefault(t => t.Name == shipmentTypeName);
                    // A missing row makes the switch value null. That matches neither case, so
                    // control falls through to the final return null.
                    switch (shipmentTypeItem?.Direction)
                    {
                        case (short)ShipmentDirection.Inbound:
                            return InboundShipmentConfiguration.FromXml(shipmentTypeItem.Configuration);
                        case (short)ShipmentDirection.Outbound:
                            return OutboundShipmentConfiguration.FromXml(shipmentTypeItem.Configuration);
                    }
                }
                catch (Exception)
                {
                }

                return null;
            }
        }

        /// <summary>
        /// Same outcome as the name-based overload, but the type is reached through the shipment's
        /// ShipmentType navigation. An unknown shipment id, a shipment without a type, or a parse
        /// error all give null.
        /// </summary>
        public ShipmentConfiguration GetShipmentConfiguration(Guid shipmentId)
        {
            using (var ctx = Database.getEntities())
            {
                try
                {
                    var shipment = ctx.Shipments.FirstOrDefault(s => s.Id == shipmentId);
                    var shipmentTypeItem = shipment?.ShipmentType;
                    switch (shipmentTypeItem?.Direction)
                    {
                        case (short)ShipmentDirection.Inbound:
                            return InboundShipmentConfiguration.FromXml(shipmentTypeItem.Configuration);
                        case (short)ShipmentDirection.Outbound:
                            return OutboundShipmentConfiguration.FromXml(shipmentTypeItem.Configuration);
                        default:
                            return null;
                    }
                }
                catch (Exception)
                {
                }

                return null;
            }
        }

        /// <summary>
        /// Unlike the single lookups, errors here propagate: the catch only rethrows. The query
        /// filters by direction and fetches only Name, Configuration and Direction.
        /// </summary>
        public List<ShipmentConfiguration> GetShipmentConfigurations(ShipmentDirection direction)
        {
            using (var ctx = Database.getEntities())
            {
                try
                {
                    var result = ctx.ShipmentTypes.Where(t => t.Direction == (short)direction).Select(t => new { t.Name, t.Configuration, t.Direction }).ToList();

                    var shipmentConfiguration = new List<ShipmentConfiguration>();
                    foreach (var shipmentTypeItem in result)
                    {
                        // The rows are already filtered by direction, so only the case equal to
                        // the requested direction can fire. Any other direction value returns an
                        // empty list.
                        switch (shipmentTypeItem.Direction)
                        {
                            case (short)ShipmentDirection.Inbound:
                                var inboundConfig = InboundShipmentConfiguration.FromXml(shipmentTypeItem.Configuration);
                                // Name is copied onto each parsed configuration because the XML
                                // alone does not identify which shipment type it belongs to.
                                inboundConfig.ShipmentTypeName = shipmentTypeItem.Name;
                                shipmentConfiguration.Add(inboundConfig);
                                break;
                            case (short)ShipmentDirection.Outbound:
                                var outboundConfig = OutboundShipmentConfiguration.FromXml(shipmentTypeItem.Configuration);
                                outboundConfig.ShipmentTypeName = shipmentTypeItem.Name;
                                shipmentConfiguration.Add(outboundConfig);
                                break;
                        }
                    }

                    return shipmentConfiguration;
                }
                catch (Exception)
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// keys is enumerated twice: once inside the query, where it becomes a membership test on
        /// ItemID, and once by Except. It should be a stable, repeatable sequence.
        /// </summary>
        public IEnumerable<Guid> GetComponentsNotOutbounded(IEnumerable<Guid> keys)
        {
            using (var ctx = Database.getEntities())
            {
                var componentsInOutboundShipment = ctx.ShipmentDetails
                    .Where(sd => (short)sd.Shipment.Direction == (short)ShipmentDirection.Outbound && keys.Contains(sd.ItemID)).Select(sd => sd.ItemID).ToList();
                
                // Except runs lazily after the context is disposed, but it uses only the in-memory
                // id list. It also removes duplicates from keys. Example: keys {A, B, B, C} with B
                // in an outbound shipment gives {A, C}.
                return keys.Except(componentsInOutboundShipment);
            }
        }

        /// <summary>
        /// Inserts or updates a shipment type keyed by name. It always returns true; a failed save
        /// surfaces as an exception from SaveChanges rather than as false.
        /// </summary>
        public bool SaveShipmentType(ShipmentTypeViewModel shipmentType, ShipmentConfiguration shipmentConfig)
        {
            var result = true;
            using (var ctx = Database.getEntities())
            {
                //Set arbitrary value to fieldDefinitions
                if (shipmentConfig.ComponentFieldDefinitions == null ||
                    shipmentConfig.ComponentFieldDefinitions.Count == 0)
                {
                    // An empty or null definition list is replaced with a new empty collection for
                    // Inbound and Outbound. For any other direction it stays as it was. The
                    // caller's shipmentConfig object is modified.
                    switch (shipmentType.Direction)
                    {
                        case ShipmentDirection.Inbound:
                            shipmentConfig.ComponentFieldDefinitions = new ObservableCollection<ComponentConfigurationFieldDefinition>();
                            break;
                        case ShipmentDirection.Outbound:
                            shipmentConfig.ComponentFieldDefinitions = new ObservableCollection<ComponentConfigurationFieldDefinition>();
                            break;
                        default:
                            break;
                    }
                }

                var dbShipmentType = ctx.ShipmentTypes.FirstOrDefault(t => t.Name == shipmentType.Name);
                if (dbShipmentType == null)
                {
                    dbShipmentType = new ShipmentType { Name = shipmentType.Name };
                    ctx.ShipmentTypes.Add(dbShipmentType);
                }

                // ToXml is called after the defaulting above, so the stored XML contains the
                // replaced collection. Direction and ItemType are stored as short, matching the
                // casts the readers compare against.
                dbShipmentType.Direction = (short)shipmentType.Direction;
                dbShipmentType.ItemType = (short)shipmentType.ItemType;
                dbShipmentType.Configuration = shipmentConfig.ToXml();

                ctx.SaveChanges();
            }

            return result;
        }

        /// <summary>
        /// Exceptions are rethrown, so one unparsable configuration fails the whole call. Rows
        /// whose Direction is neither Inbound nor Outbound are skipped silently.
        /// </summary>
        public IEnumerable<ShipmentConfiguration> GetAllConfigurations()
        {
            using (var ctx = Database.getEntities())
            {
                try
                {
                    var shipmentConfiguration = new List<ShipmentConfiguration>();
                    // ToList loads every ShipmentType row before parsing, so the query has
                    // finished before any FromXml call runs.
                    foreach (var shipmentTypeItem in ctx.ShipmentTypes.ToList())
                    {
                        ShipmentConfiguration config;
                        switch (shipmentTypeItem.Direction)
                        {
                            case (short)ShipmentDirection.Inbound:
                                config = InboundShipmentConfiguration.FromXml(shipmentTypeItem.Configuration);
                                break;
                            case (short)ShipmentDirection.Outbound:
                                config = OutboundShipmentConfiguration.FromXml(shipmentTypeItem.Configuration);
                                break;
                            default:
                                config = null;
                                break;
                        }

                        if (config != null)
                        {
                            //We need to know what group the config is in
                            config.ShipmentTypeName = shipmentTypeItem.Name;
                            shipmentConfiguration.Add(config);
                        }
                    }

                    return shipmentConfiguration;
                }
                catch (Exception)
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// The check is by type name over all shipments. It returns true when there are no
        /// shipments at all, because All over an empty set is true.
        /// </summary>
        public bool ShipmentTypeCanDelete(string shipmentType)
        {
            using (var ctx = Database.getEntities())
            {
                return ctx.Shipments.All(s => s.ShipmentTypeName != shipmentType);
            }
        }

        /// <summary>
        /// Returns false only when the name is not found; otherwise it returns true or throws. It
        /// does not check ShipmentTypeCanDelete itself.
        /// </summary>
        public bool ShipmentTypeDelete(string shipmentType)
        {
            var result = true;
            using (var ctx = Database.getEntities())
            {
                var shipmentTypeItem = ctx.ShipmentTypes.FirstOrDefault(t => t.Name == shipmentType);
                if (shipmentTypeItem == null) return false;
                // Dependent rows are marked for removal before the type itself. All deletions then
                // go through the single SaveChanges call below.
                if (shipmentTypeItem.BusinessRules?.Any() == true)
                {
                    // Reading the account links runs a query, which throws
                    // EntityCommandExecutionException when that table is absent. The error is
                    // logged and deletion continues without removing those links.
                    try
                    {
                        foreach (var item in shipmentTypeItem.BusinessRules)
                        {
                            ctx.ShipmentTypeBusinessRules_Accounts.RemoveRange(item.ShipmentTypeBusinessRules_Accounts);
                        }
                    }
                    catch (EntityCommandExecutionException)
                    {
                        Logger.LogInfo("ShipmentTypeBusinessRules_Accounts table does not exist.");
                    }
                    ctx.ShipmentTypeBusinessRules.RemoveRange(shipmentTypeItem.BusinessRules);
                }
                
                ctx.ShipmentTypes.Remove(shipmentTypeItem);

                ctx.SaveChanges();
            }

            return result;
        }


        /// <summary>
        /// Name of the property that identifies a shipment in search results.
        /// </summary>
        public string KeySelector => "Id";

        /// <summary>
        /// componentType is ignored; every group in _availableFields is searched. Union removes
        /// duplicates, as judged by FieldDefinition's equality, across groups.
        /// </summary>
        public IEnumerable<FieldDefinition> GetDateFields(string componentType)
        {
             var fields = new List<FieldDefinition> ();

            foreach (var fieldDefinitionGroup in _availableFields)
            {
                fields = fields.Union(GetDateFields(fieldDefinitionGroup)).ToList();
            }

            return fields;
        }

        /// <summary>
        /// Matches DateTimeOffset and DateTime fields, including their nullable forms, and recurses
        /// into nested groups at any depth. With the current catalogue this returns creationDate,
        /// DateCompleted and DateReviewed.
        /// </summary>
        protected IEnumerable<FieldDefinition> GetDateFields(FieldDefinitionGroup group)
        {
            var fields = group.Fields.OfType<FieldDefinition>().Where(fd =>
                fd.DataType == typeof(DateTimeOffset) ||
                fd.DataType == typeof(DateTimeOffset?) ||
                fd.DataType == typeof(DateTime) ||
                fd.DataType == typeof(DateTime?)
            );
            foreach (var groupField in group.Fields.OfType<FieldDefinitionGroup>())
            {
                // ToList evaluates each union immediately, so the Where filter above is run
                // against the group once per merge rather than deferred to the caller.
                fields = fields.Union(GetDateFields(groupField)).ToList();
            }

            return fields;
        }


        /// <summary>
        /// Returns the shared list itself, not a copy, so a caller that changes it changes it for
        /// every later lookup. componentType is ignored.
        /// </summary>
        public List<FieldDefinitionGroup> GetAvailableFields(string componentType)
        {
            return _availableFields;
        }


        /// <summary>
        /// Rebuilds the catalogue from scratch, replacing any earlier list. The fourth
        /// FieldDefinition argument is the selector that GetFieldSelector returns. Several
        /// selectors are expressions rather than plain property names. ShipmentDetails.Count()
        /// counts the items, and the carrier and location fields yield a null string when the
        /// navigation is null.
        /// </summary>
        private void SetAvailableFields()
        {
            _availableFields = new List<FieldDefinitionGroup>();
            
            var shipmentGroup = new FieldDefinitionGroup()
            {
                DisplayName = "Shipment",
                Fields = new ObservableCollection<IFieldNode>
                {
                    new FieldDefinition("LoadNumber", "Load Number", "Shipment Load Number", "LoadNumber", typeof(string), false, null),
                    new FieldDefinition("ShipmentDirection", "Direction", "Shipment Direction", "Direction", typeof(ShipmentDirection), false, null),
                    new FieldDefinition("Type", "Shipment Type", "Shipment Type Name", "ShipmentTypeName", typeof(string), false, null),
                    new FieldDefinition("ItemCount", "Item Count", "Shipment Item Count", "ShipmentDetails.Count()", typeof(int), false, null),
                    new FieldDefinition("Status", "Status", "Shipment Status", "Status", typeof(ShipmentStatus), false, null),
                    new FieldDefinition("BillOfLading", "Bill of Lading", "Shipment Bill Of Lading", "BillOfLading", typeof(string), false, null),
                    new FieldDefinition("OrderNumber", "Order #", "Shipment Order Number", "OrderNumber", typeof(string), false, null),
                    new FieldDefinition("creationDate", "Date Created", "Shipment Creation Date", "CreationDate", typeof(DateTimeOffset?), false, null),
                    new FieldDefinition("DateCompleted", "Date Completed", "Shipment Date Completed", "DateCompleted", typeof(DateTimeOffset?), false, null),
                    new FieldDefinition("DateReviewed", "Date Reviewed", "Shipment Date Reviewed", "DateReviewed", typeof(DateTimeOffset?), false, null),
                    new FieldDefinition("CompletedBy", "Completed By", "Shipment Completed By", "CompletedBy", typeof(string), false, null),
                    new FieldDefinition("ReviewedBy", "Reviewed By", "Shipment Reviewed By", "ReviewedBy", typeof(string), false, null),
                    new FieldDefinition("ShippingMethod", "Shipping Method", "Shipment Shipping Method", "ShippingMethod", typeof(ShippingMethod), false, null),
                    new FieldDefinition("TrailerNumber", "Trailer Number", "Shipment Trailer Number", "TrailerNumber", typeof(string), false, null),
                    new FieldDefinition("CarrierName", "Carrier", "Carrier Name", "ShippingCarrier == null ? string(null) : ShippingCarrier.Name", typeof(string), false, null),
                    new FieldDefinition("Comment", "Comment", "Comment", "Comment", typeof(string), false, null),
                    new FieldDefinition("HasAttachment", "Has Attachment", "Shipment Has Attachment", "Attachments.Any() ? \"Yes\" : \"No\"", typeof(bool), false, null)
                }
            };
            // Group order matters: GetField and GetFieldSelector search Shipment before Account
            // and return the first match.
            _availableFields.Add(shipmentGroup);
            
            var accountGroup = new FieldDefinitionGroup
            {
                DisplayName = "Account",
                Fields = new ObservableCollection<IFieldNode>
                {
                    new FieldDefinition("AccountName", "Name", "Account", "Account.Name", typeof(string), false, null),
                    new FieldDefinition("AccountContact", "Default Contact", "Account Contact", "Account.Contact", typeof(string), false, null),
                    new FieldDefinition("AccountEmail", "Default Email", "Account Email", "Account.EmailAddress", typeof(string), false, null),
                    new FieldDefinition("AccountLocation", "Location", "Location Name", "AccountLocation == null ? string(null) : AccountLocation.Name", typeof(string), false, null),
                    new FieldDefinition("AccountLocationContact", "Contact", "Location Contact", "AccountLocation == null ? string(null) : AccountLocation.Contact", typeof(string), false, null),
                    new FieldDefinition("AccountLocationEmail", "Email", "Location Email", "AccountLocation == null ? string(null) : AccountLocation.EmailAddress", typeof(string), false, null),
                }
            };
            _availableFields.Add(accountGroup);
        }

        /// <summary>
        /// Searches the groups in list order through FindField and returns the first hit. It
        /// returns null when no group has the id. componentType is not used.
        /// </summary>
        public FieldDefinition GetField(string id, string componentType = null)
        {
            foreach (var group in _availableFields)
            {
                var fieldDefinition = group.FindField(id);
                if (fieldDefinition != null) return fieldDefinition;
            }
            return null;
        }

        /// <summary>
        /// Same search as GetField, but returns the matching field's Selector string, or null when
        /// the id is unknown.
        /// </summary>
        public string GetFieldSelector(string id, string componentType = null)
        {
            foreach (var group in _availableFields)
            {
                var fieldDefinition = group.FindField(id);
                if (fieldDefinition != null) return fieldDefinition.Selector;
            }

            return null;
        }               

        /// <summary>
        /// Always throws NotSupportedException, whatever arguments are passed.
        /// </summary>
        public List<QueryResultViewModel> Query(string componentType, IEnumerable<Guid> keys, FieldDefinitionList selectedFieldDefinitions, string orderBy = null)
        {
            throw new NotSupportedException();
        }
    }
}
