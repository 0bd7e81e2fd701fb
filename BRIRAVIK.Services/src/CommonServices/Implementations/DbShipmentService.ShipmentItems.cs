/*
 * Loads every component on one shipment, in item order, with its IDs, work-in-progress IDs, type,
 * disposition, notes, element values, latest scrap reason and, for assemblies, one level of
 * subcomponents. A single database query projects the rows into anonymous objects and loads them
 * with ToList. In-memory code then maps them into ShipmentDetailsComponent trees, reducing scrap
 * history to one reason code.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Windows.Forms;
using BRIRAVIK.Data;
using BRIRAVIK.Security;
using BRIRAVIK.Services.Services.Interfaces;
using BRIRAVIK.Services.ViewModels;
using Z.EntityFramework.Extensions;
using Component = BRIRAVIK.Data.Component;

namespace BRIRAVIK.Services.CommonServices.Implementations
{
    public partial class DbShipmentService : IShipmentService, ISearchService
    {
        #region Query Shipment List

        /// <summary>
        /// Returns an empty list when the shipment has no detail rows that carry a component.
        /// </summary>
        public IEnumerable<ShipmentDetailsComponent> GetShipmentItems(Guid shipmentId)
        {
            // The context is disposed on return, but everything is loaded by the first query's
            // ToList, so the later mapping never reaches the database.
            using (var entities = Database.getEntities())
            {
                // Detail rows without a component are skipped, and ItemIndex ordering keeps the
                // output in shipment item order. Whole Scrap records are loaded so their
                // timestamps can be compared in memory.
                var shipmentItems = entities.ShipmentDetails.Where(sd => sd.ShipmentID == shipmentId && sd.Component != null).OrderBy(sd => sd.ItemIndex)
                    .Select(sd => new
                    {
                        Id = sd.Component.ID,
                        Cid = sd.Component.CID,
                        WipIds = sd.Component.WipIds.Select(w => w.WipId).ToList(),
                        ComponentType = sd.Component.ComponentTypeName,
                        Disposition = sd.Component.DispositionId,
                        ScrapReasons = sd.Component.Scrap.ToList(),
                        Notes = sd.Component.Notes.Select(n => n.Note).ToList(),
                        Elements = sd.Component.ComponentElements.Select(ce => new ShipmentDetailsComponentElement { ElementId = ce.ElementID, Value = ce.Value }).ToList(),
                        // EF6 can't translate a conditional around a nested collection, so the
                        // subcomponents are always selected and dropped below for a plain component.
                        IsAssembly = sd.Component.Assembly != null,
                        Subcomponents = sd.Component.Assembly.AssemblySubcomponents.Select(sub => new
                        {
                            Id = sub.Component.ID,
                            Cid = sub.Component.CID,
                            WipIds = sub.Component.WipIds.Select(w => w.WipId).ToList(),
                            ComponentType = sub.ComponentTypeName,
                            ComponentPosition = sub.Position,
                            Disposition = sub.Component.DispositionId,
                            ScrapReasons = sub.Component.Scrap.ToList(),
                            Notes = sub.Component.Notes.Select(n => n.Note).ToList(),
                            Elements = sub.Component.ComponentElements.Select(ce => new ShipmentDetailsComponentElement { ElementId = ce.ElementID, Value = ce.Value }).ToList()
                        }).ToList()
                    }).ToList();

                // ScrapReason is the reason code of the newest scrap record, or null if there is
                // none. For example, with code A at 09:00 and code B at 11:00, B is kept.
                // Subcomponents is null for a plain component and a list, possibly empty, for an
                // assembly. Subcomponents get no Subcomponents of their own.
                var shipmentItemsList = shipmentItems.Select(sd => new ShipmentDetailsComponent
                {
                    Id = sd.Id,
                    Cid = sd.Cid,
                    WipIds = sd.WipIds,
                    ComponentType = sd.ComponentType,
                    Disposition = sd.Disposition,
                    ScrapReason = sd.ScrapReasons.Any() ? sd.ScrapReasons.OrderByDescending(s => s.Timestamp).FirstOrDefault()?.ReasonCode : null,
                    Notes = sd.Notes,
                    Elements = sd.Elements,
                    Subcomponents = !sd.IsAssembly ? null : sd.Subcomponents.Select(sub => new ShipmentDetailsComponent
                    {
                        Id = sub.Id,
                        Cid = sub.Cid,
                        WipIds = sub.WipIds,
                        ComponentType = sub.ComponentType,
                        ComponentPosition = sub.ComponentPosition,
                        Disposition = sub.Disposition,
                        ScrapReason = sub.ScrapReasons.Any() ? sub.ScrapReasons.OrderByDescending(s => s.Timestamp).FirstOrDefault()?.ReasonCode : null,
                        Notes = sub.Notes,
                        Elements = sub.Elements,
                    }).ToList(),
                });

                // ToList runs the deferred mapping now, so callers receive a finished list.
                return shipmentItemsList.ToList();
            }
        }
        #endregion
    }
}
