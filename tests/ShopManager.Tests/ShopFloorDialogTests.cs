using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using BRIRAVIK.Services;
using BRIRAVIK.Services.Query;
using BRIRAVIK.Services.Search;
using BRIRAVIK.Services.Services.Interfaces;
using BRIRAVIK.Services.ViewModels;
using BRIRAVIK.Services.ViewModels.Reports;
using ShopManager.ViewModel;
using ShopManager.ViewModel.Search;
using ShopManager.ViewModel.Shipments;
using Xunit;

namespace ShopManager.Tests
{
    /// <summary>
    /// The shipment dialogs, the component details' attachments and mounting chart, and the search
    /// screens' reports and saved queries, through their view models with the services faked.
    /// </summary>
    public class ShopFloorDialogTests
    {
        /// <summary>
        /// The item editor that Add Item opens on an inbound shipment's details
        /// (InboundShipmentView): a component of the type picked, with the load's next WIP id, is
        /// saved and added to the shipment on Ok.
        /// </summary>
        [Fact]
        public void AnInboundItemIsSavedAndAddedToItsShipment()
        {
            var saved = new List<ComponentViewModel>();
            var added = new List<object[]>();
            ServiceLocator.Instance.AddService(Fake<IElementDescriptionService>.Of(call => null));
            ServiceLocator.Instance.AddService(Fake<ILocationService>.Of(call => null));
            ServiceLocator.Instance.AddService(Fake<IComponentService>.Of(call =>
            {
                if (call.MethodName == nameof(IComponentService.GetSubComponentTypes))
                    return new List<ComponentTypeViewModel> { new ComponentTypeViewModel { Name = "WHEEL" } };
                if (call.MethodName != nameof(IComponentService.Save)) return null;
                var component = (ComponentViewModel)call.Args[0];
                component.Id = Guid.NewGuid();
                saved.Add(component);
                return true;
            }));
            ServiceLocator.Instance.AddService(Fake<IShipmentService>.Of(call =>
            {
                if (call.MethodName == nameof(IShipmentService.GetNextWipId)) return call.Args[0] + "-3";
                added.Add(call.Args);
                return true;
            }));
            // The new item's machine number is read from the machine settings, under the program's key.
            ALRATRA.MachineSettings.AppKey = "ShopManager.Tests";
            var shipment = new ShipmentViewModel { Id = Guid.NewGuid(), AarShopCode = "ABCD", LoadNumber = "L1", Direction = ShipmentDirection.Inbound, ItemType = ShipmentItemType.Component };
            var dialog = new InboundShipmentViewModel(shipment) { Configuration = new InboundShipmentConfiguration() };
            bool? closed = null;
            dialog.OnCloseDialog += (s, result) => closed = result;
            Assert.False(dialog.OkCommand.CanExecute(null));

            dialog.ItemType = dialog.ItemTypes.Single();
            dialog.OkCommand.Execute(null);

            var item = Assert.Single(saved);
            Assert.Equal("WHEEL", item.ComponentType);
            Assert.Equal("L1-3", item.NewWipId);
            Assert.Equal(new object[] { shipment.Id.Value, item, BRIRAVIK.Security.CurrentUser.Username }, Assert.Single(added));
            Assert.True(closed);
        }

        /// <summary>
        /// A shipment's dialog (EditShipmentDialog, after which its caller saves the shipment)
        /// offers the shop's customers and carriers; the carrier picked is the shipment's, which
        /// goes by the carrier's method.
        /// </summary>
        [Fact]
        public void AShipmentsCustomerAndCarrierAreOfferedAndTheCarrierSetsTheMethod()
        {
            var account = new AccountViewModel { Id = Guid.NewGuid() };
            var carrier = new ShippingCarrier { Id = Guid.NewGuid(), Method = ShippingMethod.Rail };
            ServiceLocator.Instance.AddService(Fake<IAccountService>.Of(call => call.Args[0].Equals("ABCD") && call.Args[1].Equals(AccountType.Customer) ? new[] { account } : null));
            ServiceLocator.Instance.AddService(Fake<IShipmentService>.Of(call => call.Args[0].Equals("ABCD") ? new[] { carrier } : null));
            var shipment = new ShipmentViewModel { AarShopCode = "ABCD" };

            var dialog = new EditShipmentDetailsViewModel(shipment) { Carrier = carrier };

            Assert.Equal(new[] { account }, dialog.Accounts);
            Assert.Equal(carrier.Id, shipment.CarrierId);
            Assert.Equal(ShippingMethod.Rail, shipment.ShippingMethod);
            Assert.Same(carrier, dialog.Carrier);
        }

        /// <summary>
        /// A file added on a component's Attachments tab is uploaded for the component and listed;
        /// removed, it is deleted and leaves the list.
        /// </summary>
        [Fact]
        public void AnAttachmentIsAddedAndRemoved()
        {
            var componentId = Guid.NewGuid();
            var stored = new List<AttachmentViewModel>();
            ServiceLocator.Instance.AddService(Fake<IComponentService>.Of(call =>
            {
                var attachment = call.Args.FirstOrDefault() as AttachmentViewModel;
                if (call.MethodName == nameof(IComponentService.UploadAttachment) && ((MemoryStream)call.Args[1]).Length == 3)
                    stored.Add(attachment);
                if (call.MethodName == nameof(IComponentService.DeleteAttachment))
                    stored.RemoveAll(a => a.ID == (Guid)call.Args[0]);
                return call.MethodName == nameof(IComponentService.GetAttachments) ? stored.Where(a => a.ObjectId == (Guid)call.Args[0]).ToList() : null;
            }));
            var file = Path.GetTempFileName();
            File.WriteAllBytes(file, new byte[] { 1, 2, 3 });
            var attachments = new ManageAttachmentsViewModel("WHEEL", componentId, true);

            attachments.AddCommand.Execute(file);
            File.Delete(file);

            var added = Assert.Single(attachments.Attachments);
            Assert.Equal(Path.GetFileName(file), added.FileName);
            Assert.Equal("WHEEL", added.ObjectTypeName);

            attachments.RemoveCommand.Execute(added);

            Assert.Empty(attachments.Attachments);
        }

        /// <summary>
        /// The mounting chart of a component's details draws its current mount: the press record
        /// of its latest mount onto an assembly (a later inspection of that assembly aside), none once
        /// that mount was followed by a demount.
        /// </summary>
        [Fact]
        public void TheComponentsChartShowsItsCurrentMount()
        {
            var id = Guid.NewGuid();
            var mount = new MountData { Id = Guid.NewGuid() };
            var history = new List<ComponentHistoryItem>
            {
                new ComponentHistoryItem { Timestamp = DateTimeOffset.Now.AddDays(-2), TransactionType = "mounted", TransactionId = Guid.NewGuid(), ParentId = Guid.NewGuid() },
                new ComponentHistoryItem { Timestamp = DateTimeOffset.Now.AddDays(-1), TransactionType = "demounted", TransactionId = Guid.NewGuid(), ParentId = Guid.NewGuid() },
                new ComponentHistoryItem { Timestamp = DateTimeOffset.Now, TransactionType = "mounted", TransactionId = mount.Id.Value, ParentId = Guid.NewGuid() },
                new ComponentHistoryItem { Timestamp = DateTimeOffset.Now, TransactionType = "demounted", TransactionId = Guid.NewGuid(), ChildId = Guid.NewGuid() },
                new ComponentHistoryItem { Timestamp = DateTimeOffset.Now.AddSeconds(30), TransactionType = "inspected", TransactionId = Guid.NewGuid(), ParentId = Guid.NewGuid() }
            };
            ServiceLocator.Instance.AddService(Fake<IQueueService>.Of(call => null));
            ServiceLocator.Instance.AddService(Fake<IComponentInspectionService>.Of(call => new List<InspectionDefinitionViewModel>()));
            ServiceLocator.Instance.AddService(Fake<IComponentService>.Of(call =>
            {
                switch (call.MethodName)
                {
                    case "Find": return new ComponentViewModel { Id = id, ComponentType = "WHEEL" };
                    case nameof(IComponentService.GetCompleteHistory): return history;
                    case nameof(IComponentService.GetMountData): return (Guid)call.Args[0] == mount.Id ? mount : null;
                    case nameof(IComponentService.GetInspections): return new List<HistoryInspection>();
                    default: return null;
                }
            }));
            var details = new ComponentSearchResultDetailViewModel { Key = id };

            details.Refresh();
            Assert.Same(mount, details.MountData);

            history.Add(new ComponentHistoryItem { Timestamp = DateTimeOffset.Now.AddMinutes(1), TransactionType = "demounted", TransactionId = Guid.NewGuid(), ParentId = Guid.NewGuid() });
            details.Refresh();
            Assert.Null(details.MountData);
        }

        /// <summary>
        /// A report picked on a search screen is shown with the screen's report parameters: the
        /// keys of the selected results. The screen's results view holds a WPF CollectionViewSource.
        /// </summary>
        [WpfFact]
        public void AReportRunsWithTheScreensParameters()
        {
            var report = new ReportDetailsViewModel { Category = "Components", Name = "Summary" };
            var shown = new List<object[]>();
            ServiceLocator.Instance.AddService(Fake<IReportService>.Of(call =>
            {
                if (call.MethodName == nameof(IReportService.GetReports)) return new List<ReportDetailsViewModel> { report };
                shown.Add(call.Args);
                return null;
            }));
            var id = Guid.NewGuid();
            var screen = ScreenTests.Screen<ComponentSearchViewModel>(new QueryResultViewModel(id, new List<Field>()) { IsSelected = true }, new QueryResultViewModel(Guid.NewGuid(), new List<Field>()));

            screen.RunReportCommand.Execute(screen.Reports.Single());

            var args = Assert.Single(shown);
            Assert.Same(report, args[0]);
            Assert.Equal(new Guid?[] { id }, (List<Guid?>)((Dictionary<string, object>)args[1])["ComponentId"]);
        }

        /// <summary>
        /// A query added under a saved one is saved at once as its sub-query, and deleted at once;
        /// Ok saves the groups' queries as the dialog leaves them.
        /// </summary>
        [Fact]
        public void ASavedQueryIsAddedAndDeleted()
        {
            var top = new PocoQuery { ID = Guid.NewGuid(), Type = QueryType.Shipment, ComponentTypeName = "Inbound", ShortName = "Inbound" };
            var calls = new List<string>();
            var saved = new List<PocoQuery>();
            IEnumerable<PocoQuery> updated = null;
            ServiceLocator.Instance.AddService(Fake<IQueryService>.Of(call =>
            {
                calls.Add(call.MethodName);
                if (call.MethodName == nameof(IQueryService.GetQueryGroups))
                    return new List<PocoQueryGroup> { new PocoQueryGroup { Name = "Shipments", Queries = new ObservableCollection<PocoQuery> { top } } };
                if (call.MethodName == nameof(IQueryService.SaveQuery)) saved.Add((PocoQuery)call.Args[0]);
                if (call.MethodName == nameof(IQueryService.UpdateQueries)) updated = ((IEnumerable<PocoQuery>)call.Args[0]).ToList();
                return null;
            }));
            var dialog = new QueriesSetupViewModel();

            dialog.AddCommand.Execute(top);
            var added = Assert.Single(saved);
            Assert.Same(top, added.Parent);
            Assert.Equal(QueryType.Shipment, added.Type);
            Assert.Equal(new[] { added }, top.Children);
            dialog.DeleteCommand.Execute(top);
            dialog.DeleteCommand.Execute(added);
            dialog.OkCommand.Execute(null);

            Assert.Empty(top.Children);
            Assert.Equal(new[] { "GetQueryGroups", "SaveQuery", "DeleteQuery", "UpdateQueries" }, calls);
            Assert.Equal(new[] { top }, updated);
        }
    }
}
