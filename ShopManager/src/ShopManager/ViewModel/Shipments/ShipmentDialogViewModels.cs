using System.Collections.Generic;
using System.Linq;
using BRIRAVIK.Security;
using BRIRAVIK.Services;
using BRIRAVIK.Services.Services.Interfaces;
using BRIRAVIK.Services.ViewModels;

namespace ShopManager.ViewModel.Shipments
{
    /// <summary>
    /// An item received into an inbound shipment (InboundShipmentView), by the shipment's
    /// inbound configuration: an assembly or a component of the type picked, which Ok saves and
    /// adds to the shipment.
    /// </summary>
    public class InboundShipmentViewModel : DialogViewModelBase
    {
        private ComponentTypeViewModel _itemType;

        public InboundShipmentViewModel(ShipmentViewModel shipment)
        {
            Shipment = shipment;
            var componentService = ServiceLocator.Instance.GetService<IComponentService>();
            ItemTypes = shipment.ItemType == ShipmentItemType.Assembly ? componentService.GetAssemblyTypes() : componentService.GetSubComponentTypes();
        }

        public ShipmentViewModel Shipment { get; }

        public InboundShipmentConfiguration Configuration { get; set; }

        public List<ComponentTypeViewModel> ItemTypes { get; }

        /// <summary>
        /// Picking a type starts a new item of it (an assembly laid out by the shop's configuration
        /// of the type), with the load's next WIP id.
        /// </summary>
        public ComponentTypeViewModel ItemType
        {
            get { return _itemType; }
            set
            {
                _itemType = value;
                var shopCode = Shipment.AarShopCode;
                Item = Shipment.ItemType == ShipmentItemType.Assembly
                    ? new AssemblyViewModel(shopCode, ALRATRA.MachineSettings.MachineNumber, value.Name, ServiceLocator.Instance.GetService<IAssemblyConfigurationService>().GetAssemblyConfigurationByComponentType(shopCode, value.Name))
                    : new ComponentViewModel(shopCode, ALRATRA.MachineSettings.MachineNumber, value.Name, 0);
                Item.NewWipId = ServiceLocator.Instance.GetService<IShipmentService>().GetNextWipId(Shipment.LoadNumber);
                OnPropertyChanged(nameof(Item));
                OkCommand.RaiseCanExecuteChanged();
            }
        }

        public ComponentViewModel Item { get; private set; }

        protected override bool CanOk(object parameter) => Item != null;

        protected override void Save()
        {
            if (Item is AssemblyViewModel assembly)
                ServiceLocator.Instance.GetService<IAssemblyService>().Save(assembly);
            else
                ServiceLocator.Instance.GetService<IComponentService>().Save(Item);
            ServiceLocator.Instance.GetService<IShipmentService>().AddComponentToShipment(Shipment.Id.GetValueOrDefault(), Item, CurrentUser.Username);
        }
    }

    /// <summary>
    /// Edits a shipment's details (EditShipmentDialog), its customer, location and carrier among
    /// the shop's; the caller saves it when the dialog returns true.
    /// </summary>
    public class EditShipmentDetailsViewModel : DialogViewModelBase
    {
        public EditShipmentDetailsViewModel(ShipmentViewModel shipment)
        {
            Shipment = shipment;
            Accounts = ServiceLocator.Instance.GetService<IAccountService>().GetAccounts(shipment.AarShopCode, AccountType.Customer).ToList();
            Carriers = ServiceLocator.Instance.GetService<IShipmentService>().GetShippingCarriers(shipment.AarShopCode).ToList();
        }

        public ShipmentViewModel Shipment { get; }

        public List<AccountViewModel> Accounts { get; }

        public List<ShippingCarrier> Carriers { get; }

        /// <summary>
        /// The shipment goes by the picked carrier's shipping method.
        /// </summary>
        public ShippingCarrier Carrier
        {
            get { return Carriers.FirstOrDefault(c => c.Id == Shipment.CarrierId); }
            set
            {
                Shipment.CarrierId = value?.Id;
                if (value != null) Shipment.ShippingMethod = value.Method;
            }
        }
    }

    /// <summary>
    /// Asks for the text (CID, WIP id or serial number) of the item to add to an outbound
    /// shipment (SearchPopupDialog).
    /// </summary>
    public class SearchPopupViewModel : DialogViewModelBase
    {
        private string _searchText;

        public string SearchText
        {
            get { return _searchText; }
            set
            {
                if (value == _searchText) return;
                _searchText = value;
                OnPropertyChanged();
                OkCommand.RaiseCanExecuteChanged();
            }
        }

        protected override bool CanOk(object parameter) => !string.IsNullOrEmpty(SearchText);
    }
}
