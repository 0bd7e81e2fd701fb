using BRIRAVIK.Services.ViewModels;

namespace ShopManager.ViewModel.Shipments
{
    /// <summary>
    /// The items received into an inbound shipment (InboundShipmentView), by the shipment's
    /// inbound configuration.
    /// </summary>
    public class InboundShipmentViewModel : DialogViewModelBase
    {
        public InboundShipmentViewModel(ShipmentViewModel shipment)
        {
            Shipment = shipment;
        }

        public ShipmentViewModel Shipment { get; }

        public InboundShipmentConfiguration Configuration { get; set; }
    }

    /// <summary>
    /// Edits a shipment's details (EditShipmentDialog); the caller saves it when the dialog returns
    /// true.
    /// </summary>
    public class EditShipmentDetailsViewModel : DialogViewModelBase
    {
        public EditShipmentDetailsViewModel(ShipmentViewModel shipment)
        {
            Shipment = shipment;
        }

        public ShipmentViewModel Shipment { get; }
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
