using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Cryptography;
using ALRATRA.Logging;
using BRIRAVIK.Common;
using BRIRAVIK.Data;
using BRIRAVIK.Services;
using BRIRAVIK.Services.Services;
using BRIRAVIK.Services.Services.Interfaces;
using BRIRAVIK.Services.ViewModels;
using AssemblyConfiguration = BRIRAVIK.Services.ViewModels.AssemblyConfiguration;
using ShipmentDirection = BRIRAVIK.Data.ShipmentDirection;
using Database = BRIRAVIK.Data.Database;

namespace BRIRAVIK.Services
{
    public partial class DbAssemblyService : IAssemblyService, ISearchService
    {
        public List<AssemblyViewModel> CreateAssemblyViewModel( IQueryable<Assembly> source,
                                                                bool includeDemounted = false )
        {
#if DEBUG
			Debug.WriteLine( "Creating assembly view model ..." );
			var sw = Stopwatch.StartNew();
#endif

            if( source == null )
                return null;

            var assemblyVMs = new List<AssemblyViewModel>();

            using( var db = Database.getEntities() )
            {
                var assemblyTypes = db.ComponentTypes.Where( ct => ct.AssemblyTypes.Any() )
                                      .Select( ct => ct.Name )
                                      .ToList();

                db.Configuration.AutoDetectChangesEnabled = false;
                var q = source.AsNoTracking();

                var assemblies = q.Select( w => new tempAssembly
                                    {
                                        AssemblyConfigurationId = w.AssemblyConfigurationId,
                                        Timestamp = w.Timestamp,
                                        name = w.Component.ComponentType.Description,
                                        componentTypeName = w.Component.ComponentType.Name,
                                        id = w.Component.ID,
                                        AarShopCode = w.Component.AARShopCode,
                                        cid = w.Component.CID,
                                        disposition = w.Component.DispositionId,
                                        creationDate = w.Component.CreationDate,
                                        lastModified = w.Component.LastModified,
                                        customer = w.Component.Account == null ? null : new Customer
                                                   {
                                                       Id = w.Component.Account.ID,
                                                       Name = w.Component.Account.Name,
                                                       AccountType = (ViewModels.AccountType)w.Component.Account.AccountType,
                                                       AccountNumber = w.Component.Account.AccountNumber
                                                   },
                                        location = w.Component.ComponentLocations.OrderByDescending( l => l.TimeIn )
                                                                    .FirstOrDefault( l => l.TimeOut == null ),
                                        recalls = w.Component.ComponentRecalls.Select( r => new RecallModel
                                                                                        {
                                                                                            Id = r.RecallId,
                                                                                            Reference = r.Recall.Reference,
                                                                                            Acknowledged = r.Acknowledged
                                                                                        } )
                                                                                .ToList(),
                                        scrap = w.Component.Scrap
                                                           .Select( scrap => new tempScrap
                                                            {
                                                                ReasonCode = scrap.ReasonCode,
                                                                Comment = scrap.Comment
                                                            } )
                                                           .FirstOrDefault(),
                                        wipids = w.Component.WipIds.OrderByDescending( c => c.Timestamp ).Select( x => x.WipId ).ToList(),
                                        workorder = w.WorkOrderDetails.Select( wo => new tempWorkOrder
                                        {
                                            WorkOrderId = wo.WorkOrderId,
                                            Description = wo.WorkOrder.Description,
                                            Sequence = wo.Sequence
                                        } ).FirstOrDefault()
                                    } ).ToList();

                if( !assemblies.Any() )
                    return assemblyVMs;

#if DEBUG
				Debug.WriteLine( $"Querying for wheelset data took {sw.ElapsedMilliseconds} ms" );
				sw.Restart();
#endif
                var assemblyIds = assemblies.Select(a => a.id).ToList();

                List<RegistrationViewModel> assemblyRegistrations = null;

                try
                {
                    assemblyRegistrations = db.ComponentRegistrations
                    .Where(r => assemblyIds.Contains(r.ComponentID))
                    .Select(r => new RegistrationViewModel
                    {
                        Id = r.ComponentID,
                        DateRegistered = r.DateRegistered,
                        Response = r.Response,
                        Status = r.Status
                    }).ToList();
                }
                catch (System.Data.Entity.Core.EntityCommandExecutionException)
                {
                    Logger.LogInfo("Table ComponentRegistrations does not exist, falling back to Registrations table", nameof(CreateAssemblyViewModel));
                    assemblyRegistrations = db.Registrations
                    .Where(r => assemblyIds.Contains(r.AssemblyID))
                    .Select(r => new RegistrationViewModel
                    {
                        Id = r.AssemblyID,
                        DateRegistered = r.DateRegistered,
                        Response = r.Response,
                        Status = r.Status
                    }).ToList();
                }

                List<tmpComponentAssocation> assemblyAssociations = null;

                try
                {
                    assemblyAssociations = db.ComponentAssociations.Where(a => assemblyIds.Contains(a.ComponentId))
                    .OrderByDescending(a => a.StartDate)
                    .Select(a => new tmpComponentAssocation
                    {
                        Id = a.Id,
                        ComponentId = a.ComponentId,
                        Timestamp = a.Timestamp,
                        StartDate = a.StartDate,
                        EndDate = a.EndDate,
                        Response = a.Response,
                        Status = a.Status,
                        LineItems = a.LineItems.ToList()
                    }).ToList();
                }
                catch (System.Data.Entity.Core.EntityCommandExecutionException)
                {
                    Logger.LogInfo("Table ComponentAssociations does not exist.", nameof(CreateAssemblyViewModel));
                }

                var assemblySubcomponents = db.AssemblySubcomponents.AsNoTracking();

                var subAssemblies = assemblySubcomponents.Where(s => assemblyIds.Contains(s.AssemblyID));

                var subAssembliesVM = subAssemblies.Select(s => new tempSubcompnent
                {
                    id = s.ComponentID,
                    AssemblyID = s.AssemblyID,
                    subassemblyConfigId = s.Component.Assembly == null ? null : s.Component.Assembly.AssemblyConfigurationId,
                    type = s.ComponentTypeName,
                    position = s.Position,
                    cid = s.Component.CID,
                    aarshopcode = s.Component.AARShopCode,
                    disposition = s.Component.DispositionId,
                    creationDate = s.Component.CreationDate,
                    LastModified = s.Component.LastModified,
                    isMountable = s.Component.ComponentType.IsMountable,
                    location = s.Component.ComponentLocations.OrderByDescending(l => l.TimeIn).FirstOrDefault(l => l.TimeOut == null),
                    customer = s.Component.Account == null ? null : new Customer
                               {
                                   Id = s.Component.Account.ID,
                                   Name = s.Component.Account.Name,
                                   AccountType = (ViewModels.AccountType)s.Component.Account.AccountType,
                                   AccountNumber = s.Component.Account.AccountNumber
                               },
                    wipids = s.Component.WipIds.OrderByDescending( c => c.Timestamp ).Select( w => w.WipId ).ToList(),
                    scrap = s.Component.Scrap
                                       .Select( scrap => new tempScrap
                    {
                        ReasonCode = scrap.ReasonCode,
                        Comment = scrap.Comment
                    } ).FirstOrDefault(),
                    recalls = s.Component.ComponentRecalls.Select( r => new RecallModel
                    {
                        Id = r.RecallId,
                        Reference = r.Recall.Reference,
                        Acknowledged = r.Acknowledged
                    } ).ToList()
                }).ToList();

                if (subAssembliesVM.Any(s => assemblyTypes.Contains(s.type)))
                {
                    var nestedAssemblies = subAssembliesVM.Where(s => assemblyTypes.Contains(s.type));

                    var nestedAssemblyIds = nestedAssemblies.Select(s => s.id);

                    var nestedSubAssemblies = subAssembliesVM;

                    var nestedSubcomponents = assemblySubcomponents.Where(s => nestedAssemblyIds.Contains(s.AssemblyID));

                    nestedSubAssemblies.AddRange(nestedSubcomponents.Select(s => new tempSubcompnent
                    {
                        id = s.ComponentID,
                        AssemblyID = s.AssemblyID,
                        subassemblyConfigId = s.Component.Assembly == null ? null : s.Component.Assembly.AssemblyConfigurationId,
                        type = s.ComponentTypeName,
                        position = s.Position,
                        cid = s.Component.CID,
                        aarshopcode = s.Component.AARShopCode,
                        disposition = s.Component.DispositionId,
                        creationDate = s.Component.CreationDate,
                        LastModified = s.Component.LastModified,
                        isMountable = s.Component.ComponentType.IsMountable,
                        location = s.Component.ComponentLocations.OrderByDescending(l => l.TimeIn).FirstOrDefault(l => l.TimeOut == null),
                        customer = s.Component.Account == null ? null : new Customer
                                   {
                                       Id = s.Component.Account.ID,
                                       Name = s.Component.Account.Name,
                                       AccountType = (ViewModels.AccountType)s.Component.Account.AccountType,
                                       AccountNumber = s.Component.Account.AccountNumber
                                   },
                        wipids = s.Component.WipIds.OrderByDescending( c => c.Timestamp ).Select( w => w.WipId ).ToList(),
                        scrap = s.Component.Scrap
                                           .Select( scrap => new tempScrap
                                           {
                                               ReasonCode = scrap.ReasonCode,
                                               Comment = scrap.Comment
                                           } ).FirstOrDefault(),
                        recalls = s.Component.ComponentRecalls.Select( r => new RecallModel
                        {
                            Id = r.RecallId,
                            Reference = r.Recall.Reference,
                            Acknowledged = r.Acknowledged
                        } ).ToList()
                    }).ToList());
                }

#if DEBUG
				Debug.WriteLine( $"Querying for subcomponents took {sw.ElapsedMilliseconds} ms" );
				sw.Restart();
#endif


                List<tempDemount> demountedComponents = null;
                if (includeDemounted)
                {
                    var dms = db.DemountDatas
                                .Where( s => assemblyIds.Contains( s.AssemblyID ) );

                    demountedComponents = dms.Select( dm => new tempDemount
                    {
                        id = dm.Id,
                        AssemblyID = dm.AssemblyID,
                        componentType = dm.Component.ComponentTypeName,
                        position = dm.Position,
                        isMountable = dm.Component.ComponentType.IsMountable,
                        AARShopCode = dm.Component.AARShopCode,
                        componentID = dm.ComponentID,
                        CID = dm.Component.CID,
                        wipids = dm.Component.WipIds.OrderByDescending( c => c.Timestamp ).Select( w => w.WipId ).ToList(),
                        DispositionId = dm.Component.DispositionId,
                        CreationDate = dm.Component.CreationDate,
                        scrapValue = dm.Component.Scrap
                                                  .OrderByDescending( c => c.Timestamp )
                                                  .FirstOrDefault(),
                        location = dm.Component.ComponentLocations.OrderByDescending(l => l.TimeIn)
                                                                   .FirstOrDefault(l => l.TimeOut == null),
                        MachineNumber = dm.Machine.MachineNumber,
                        MachineName = dm.Machine.MachineName,
                        Comment = dm.Comment,
                        Disposition = dm.Disposition,
                        MountId = dm.MountId,
                        Operator = dm.Operator,
                        DemountDate = dm.DemountDate,
                        LastModified = dm.Component.LastModified
                    } ).ToList();
                }
                else
                    demountedComponents = null;
#if DEBUG
				Debug.WriteLine( $"Querying for demounts took {sw.ElapsedMilliseconds} ms" );
				sw.Restart();
#endif

                var subAssemblyIds = subAssembliesVM.Select( s => s.id );
                var demountedIds = includeDemounted ? demountedComponents.Select( dm => dm.componentID ) : new List<Guid>();

                var ids = subAssemblyIds.Union( assemblyIds ).Union( demountedIds ).ToList();

                var ces = db.ComponentElements.AsNoTracking()
                            .Where( ce => ids.Contains( ce.ComponentID ) );

                var elements = ces.Select( ce => new tempElement
                                    {
                                        ComponentID = ce.ComponentID,
                                        ElementID = ce.ElementID,
                                        Value = ce.Value
                                    } ).ToList();

#if DEBUG
				Debug.WriteLine($"Querying for component elements took {sw.ElapsedMilliseconds} ms");
				sw.Restart();
#endif


                var notes = db.ComponentNotes.AsNoTracking()
                              .Where(n => ids.Contains(n.ComponentId ) )
                              .Select(n => new NoteViewModel()
                                           {
                                                Id = n.Id,
                                                ComponentId = n.ComponentId,
                                                Timestamp = n.Timestamp,
                                                Username = n.UserName,
                                                Note = n.Note
                                           }).ToList();
                        

#if DEBUG
				Debug.WriteLine($"Querying for notes took {sw.ElapsedMilliseconds} ms");
				sw.Restart();
#endif

                var shipmentsQ = db.ShipmentDetails.AsNoTracking().Where(sd => ids.Contains(sd.ItemID));
                var shipments = shipmentsQ.Select(sd => new tempShipments()
                                                        {
                                                            ComponentId = sd.ItemID,
                                                            ShipmentID = sd.ShipmentID,
                                                            Direction = sd.Shipment.Direction,
                                                            Timestamp = sd.Timestamp,
                                                            LoadNumber = sd.Shipment.LoadNumber,
                                                            ItemIndex = sd.ItemIndex,
                                                            CustomerName = sd.Shipment.Account.Name,
                                                            LocationName = sd.Shipment.AccountLocation == null ? null : sd.Shipment.AccountLocation.Name,
                                                            Username = sd.Username,
                                                            OrderNumber = sd.Shipment.OrderNumber,
                                                            Comment = sd.Shipment.Comment,
                                                            BillOfLading = sd.Shipment.BillOfLading
                                                        }).ToList();

#if DEBUG
				Debug.WriteLine($"Querying for shipments took {sw.ElapsedMilliseconds} ms");
				sw.Restart();
#endif
                var mountDataQuery = db.MountDatas.AsNoTracking().Where(md => assemblyIds.Contains(md.AssemblyID));
                var mountDatas = mountDataQuery.Select(md => new tempMountData
                                                             {
                                                                 Id = md.Id,
                                                                 AssemblyID = md.AssemblyID,
                                                                 AARShopCode = md.AARShopCode,
                                                                 MachineNumber = md.MachineNumber,
                                                                 MachineName = md.Machine.MachineName,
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
                                                                 LubricationType = md.LubricationType,
                                                                 PeakForce = md.PeakForce,
                                                                 SpikeStartForce = md.SpikeStartForce,
                                                                 Comment = md.Comment,
                                                                 Misfit = md.Misfit,
                                                                 Shift = md.Shift,
                                                                 ChartData = md.Chart == null ? null : md.Chart.Data
                                                             }).ToList();
#if DEBUG
				Debug.WriteLine($"Querying for mountdata took {sw.ElapsedMilliseconds} ms");
				sw.Restart();
#endif

                AssemblyConfiguration assemblyConfig = new AssemblyConfiguration();

                foreach (var ws in assemblies)
                {
                    assemblyConfig = ws.AssemblyConfigurationId == null
                        ? null
                        : ServiceLocator.Instance.GetService<IAssemblyConfigurationService>()
                                        .Find(ws.AssemblyConfigurationId.Value);

#if DEBUG
						Debug.WriteLine($"Getting assembly configuration took {sw.ElapsedMilliseconds} ms");
						sw.Restart();
#endif

                    var wsVM = new AssemblyViewModel( ws.AarShopCode, _machineNumber, ws.componentTypeName, assemblyConfig );

                    wsVM.Name = ws.name;
                    wsVM.Id = ws.id;
                    wsVM.Timestamp = ws.Timestamp;
                    wsVM.AarShopCode = ws.AarShopCode;
                    wsVM.Cid = ws.cid;
                    wsVM.WipIds = new ObservableCollection<string>(ws.wipids);
                    wsVM.Disposition = ws.disposition;
                    wsVM.CreationDate = ws.creationDate;
                    wsVM.PreviousDisposition = (wsVM.Disposition == -1 ? (short)1 : wsVM.Disposition);
                    wsVM.Recalls = ws.recalls;
                    wsVM.ComponentScrapValue = ws.scrap?.ReasonCode;
                    wsVM.ScrapComment = ws.scrap?.Comment;
                    wsVM.Customer = ws.customer;
                    wsVM.Notes = new ObservableCollection<NoteViewModel>(notes.Where(n => n.ComponentId == ws.id).ToList());
                    foreach (var n in wsVM.Notes)
                        n.ComponentName = wsVM.Name;
                    wsVM.CurrentLocation = new ComponentLocationViewModel()
                                           {
                                               ComponentId = ws.id,
                                               TimeIn = ws.location?.TimeIn,
                                               TimeOut = ws.location?.TimeOut,
                                               Status = ws.location?.Status,
                                               Location =
                                                   wsVM.AllLocations.FirstOrDefault(
                                                       l => l.LocationId == ws.location?.LocationId)
                                           };

                    wsVM.NewLocation = new ComponentLocationViewModel()
                                       {
                                           ComponentId = ws.id,
                                           TimeIn = ws.location?.TimeIn,
                                           TimeOut = ws.location?.TimeOut,
                                           Status = ws.location?.Status,
                                           Location =
                                                   wsVM.AllLocations.FirstOrDefault(
                                                       l => l.LocationId == ws.location?.LocationId)
                                       };

                    foreach (var elem in wsVM.Elements)
                        elem.Value = elements.FirstOrDefault(e => (e.ComponentID == ws.id) && (e.ElementID == elem.ElementId))?.Value;

                    wsVM.WorkOrderId = ws.workorder?.WorkOrderId;
                    wsVM.WorkOrderDescription = ws.workorder?.Description;
                    wsVM.WorkOrderSequenceNumber = ws.workorder?.Sequence;

                    var ShipmentIn = shipments?.OrderByDescending(d => d.Timestamp).FirstOrDefault(d => d.ComponentId == ws.id && d.Direction == ShipmentDirection.Inbound);
                    if (ShipmentIn != null)
                    {
                        wsVM.InboundShipmentDetails = new ComponentShipmentDetails(ShipmentIn.ShipmentID,
                                                                                    ShipmentIn.LoadNumber,
                                                                                    ShipmentIn.ItemIndex,
                                                                                    ShipmentIn.CustomerName,
                                                                                    ShipmentIn.Timestamp,
                                                                                    ShipmentIn.Username)
                                                       {
                                                           Order = ShipmentIn.OrderNumber,
                                                           BillOfLading = ShipmentIn.BillOfLading,
                                                           Comment = ShipmentIn.Comment,
                                                           LocationName = ShipmentIn.LocationName
                                                       };
                    }
                    var ShipmentOut = shipments?.OrderByDescending(d => d.Timestamp).FirstOrDefault(d => d.ComponentId == ws.id && d.Direction == ShipmentDirection.Outbound);
                    if (ShipmentOut != null)
                    {
                        wsVM.OutboundShipmentDetails = new ComponentShipmentDetails(ShipmentOut.ShipmentID,
                                                                                   ShipmentOut.LoadNumber,
                                                                                   ShipmentOut.ItemIndex,
                                                                                   ShipmentOut.CustomerName,
                                                                                   ShipmentOut.Timestamp,
                                                                                   ShipmentOut.Username)
                                                      {
                                                          Order = ShipmentOut.OrderNumber,
                                                          BillOfLading = ShipmentOut.BillOfLading,
                                                          Comment = ShipmentOut.Comment,
                                                          LocationName = ShipmentOut.LocationName
                                                      };
                    }

                    wsVM.Registration = assemblyRegistrations.FirstOrDefault(r => r.Id == ws.id);
                    var associationDAO = assemblyAssociations?.FirstOrDefault(a => a.ComponentId == ws.id );
                    if (associationDAO != null)
                    {
                        wsVM.Association = new AssociationViewModel()
                                           {
                                               Id = associationDAO.Id,
                                               ComponentId = associationDAO.ComponentId,
                                               Status = associationDAO.Status,
                                               Timestamp = associationDAO.Timestamp,
                                               StartDate = associationDAO.StartDate,
                                               EndDate = associationDAO.EndDate,
                                               Response = associationDAO.Response
                                           };
                        foreach( var lineItem in associationDAO.LineItems.OfType<ComponentAssociation_ComponentLineItems>() )
                        {
	                        var item = new ComponentLineItem()
	                                   {
		                                   ItemId = lineItem.LineItemId,
		                                   ComponentType = lineItem.ComponentType,
		                                   Cid = lineItem.Component.CID,
		                                   Location = lineItem.Location,
		                                   Status = lineItem.Status,
		                                   Response = lineItem.Response
	                                   };

                            wsVM.Association.LineItems.Add( item );
                        }

                        foreach( var lineItem in associationDAO.LineItems.OfType<ComponentAssociation_InspectionLineItems>() )
                        {
	                        var item = new InspectionLineItem()
	                                   {
		                                   ItemId = lineItem.LineItemId,
		                                   InspectionType = lineItem.InspectionType,
		                                   Status = lineItem.Status,
		                                   Response = lineItem.Response
                                       };

                            wsVM.Association.LineItems.Add( item );
                        }
                    }

#if DEBUG
					Debug.WriteLine( $"Assigning wheelset properties took {sw.ElapsedMilliseconds} ms" );
					sw.Restart();
#endif

                    LoadSubcomponents( wsVM, ws.id, includeDemounted, subAssembliesVM, elements, notes, shipments, mountDatas, demountedComponents);

#if DEBUG
					Debug.WriteLine( $"Getting subcomponents took {sw.ElapsedMilliseconds} ms" );
					sw.Restart();
#endif


#if DEBUG
					Debug.WriteLine( $"Getting inspection elements took {sw.ElapsedMilliseconds} ms" );
					sw.Restart();
#endif
                    wsVM.Disposition = ws.disposition;
                    wsVM.LastModified = ws.lastModified;
                    wsVM.HasEdits = false;

                    foreach (var subComponent in GetSubComponents(wsVM))
                    {
                        var position = GetAssociationPosition(subComponent);
                        var name = ServiceLocator.Instance.GetService<IComponentService>()
                                                            .GetComponentType(subComponent.ComponentType)
                                                            ?.Description;
                        subComponent.AssociationPositionName = position == null ? subComponent.Name
                                                                                : (name ?? subComponent.ComponentType) + " " + position;
                    }

                    wsVM.RefreshBusinessRuleDependancies();
                    assemblyVMs.Add(wsVM);
                }
#if DEBUG
				Debug.WriteLine( $"finished creating assembly view model" );
#endif
                return assemblyVMs;
            }

        }

    }
}
