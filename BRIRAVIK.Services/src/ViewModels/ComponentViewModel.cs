using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using BRIRAVIK.Common.ViewModels;
using BRIRAVIK.Tools.ConditionEvaluator;
using BRIRAVIK.Services.Services.Interfaces;

namespace BRIRAVIK.Services.ViewModels
{
    /// <summary>
    /// A component with its element values, identifiers, notes, recalls, scrap, location and
    /// registration, as the services load and save it. It is the context its element conditions
    /// and business rules are evaluated in.
    /// </summary>
    [ExpressionBuilderIncludeToken]
    public class ComponentViewModel : ViewModelBase, IConditionContext
    {
        // Changes to these do not count as edits of the component.
        private static readonly string[] StateProperties = { nameof(HasEdits), nameof(HasData), nameof(HasErrors), nameof(LastModified) };

        private Guid? _id;
        private string _name;
        private string _cid;
        private string _newWipId;
        private short _disposition;
        private short? _componentScrapValue;
        private string _scrapComment;
        private RegistrationViewModel _registration;
        private ComponentLocationViewModel _newLocation;
        private bool _hasEdits;
        private ElementCollection _elements = new ElementCollection();

        public ComponentViewModel()
        {
            LastModified = DateTimeOffset.Now;
        }

        /// <summary>
        /// A new component of the type, with the type's elements (and their defaults on this
        /// machine) and business rules.
        /// </summary>
        public ComponentViewModel(string aarShopCode, short machineNumber, string componentType, int componentIndex, ComponentConfiguration configuration = null) : this()
        {
            AarShopCode = aarShopCode;
            MachineNumber = machineNumber;
            ComponentType = componentType;
            ComponentIndex = componentIndex;
            Configuration = configuration;
            Name = ServiceLocator.Instance.GetService<IComponentService>()?.GetComponentType(componentType)?.Description ?? componentType;

            var elements = ServiceLocator.Instance.GetService<IElementDescriptionService>()?.GetComponentElementDescriptions(componentType, this, aarShopCode, machineNumber);
            Elements = new ElementCollection(elements ?? Enumerable.Empty<ElementViewModel>());
            foreach (var element in Elements.Where(e => e.Value == null))
                element.Value = configuration?.DefaultValues.FirstOrDefault(d => d.ElementId == element.ElementId)?.Value ?? element.DefaultValue;

            AllLocations = ServiceLocator.Instance.GetService<ILocationService>()?.GetLocations(componentType, machineNumber) ?? new List<LocationViewModel>();
            BusinessRules = ServiceLocator.Instance.GetService<IComponentService>()?.GetBusinessRules(this)?.ToList() ?? new List<BusinessRule>();
            RefreshBusinessRuleDependancies();
            HasEdits = false;
        }

        public Guid? Id { get => _id; set => SetProperty(ref _id, value); }

        [ExpressionBuilderIncludeToken]
        public string Name { get => _name; set => SetProperty(ref _name, value); }

        public string AarShopCode { get; set; }

        /// <summary>
        /// The machine the component is handled on; element requirements and defaults depend on it.
        /// </summary>
        public short MachineNumber { get; set; }

        [ExpressionBuilderIncludeToken]
        public string ComponentType { get; set; }

        /// <summary>
        /// The position in the parent assembly.
        /// </summary>
        [ExpressionBuilderIncludeToken]
        public int ComponentIndex { get; set; }

        /// <summary>
        /// The registered component id: a four-character company code and an id number.
        /// </summary>
        [ExpressionBuilderIncludeToken]
        public string Cid
        {
            get => _cid;
            set
            {
                if (!SetProperty(ref _cid, value)) return;
                OnPropertyChanged(nameof(CompanyCode));
                OnPropertyChanged(nameof(IdNumber));
            }
        }

        public string CompanyCode => Cid == null ? null : Cid.Substring(0, Math.Min(4, Cid.Length));

        public string IdNumber => Cid == null || Cid.Length <= 4 ? null : Cid.Substring(4);

        [ExpressionBuilderIncludeToken]
        public ObservableCollection<string> WipIds { get; set; } = new ObservableCollection<string>();

        /// <summary>
        /// The newest WIP id: the services read WipIds newest first.
        /// </summary>
        public string LastWipId => WipIds?.FirstOrDefault();

        /// <summary>
        /// A WIP id typed in; it joins WipIds when the component is saved.
        /// </summary>
        public string NewWipId { get => _newWipId; set => SetProperty(ref _newWipId, value); }

        [ExpressionBuilderIncludeToken]
        public short Disposition { get => _disposition; set => SetProperty(ref _disposition, value); }

        /// <summary>
        /// The disposition to go back to when a scrap is undone.
        /// </summary>
        public short PreviousDisposition { get; set; }

        /// <summary>
        /// The scrap reason code, or null when the component is not scrapped.
        /// </summary>
        [ExpressionBuilderIncludeToken]
        public short? ComponentScrapValue { get => _componentScrapValue; set => SetProperty(ref _componentScrapValue, value); }

        public string ScrapComment { get => _scrapComment; set => SetProperty(ref _scrapComment, value); }

        public DateTimeOffset? CreationDate { get; set; }

        public DateTimeOffset LastModified { get; set; }

        public ObservableCollection<NoteViewModel> Notes { get; set; } = new ObservableCollection<NoteViewModel>();

        [ExpressionBuilderIncludeToken]
        public List<RecallModel> Recalls { get; set; } = new List<RecallModel>();

        public ObservableCollection<ComponentMaterialsViewModel> Materials { get; set; }

        [ExpressionBuilderIncludeToken]
        public RegistrationViewModel Registration { get => _registration; set => SetProperty(ref _registration, value); }

        [ExpressionBuilderIncludeToken]
        public Customer Customer { get; set; }

        [ExpressionBuilderIncludeToken]
        public ComponentLocationViewModel CurrentLocation { get; set; }

        /// <summary>
        /// The location chosen on screen; saving moves the component there when it differs from
        /// the current one.
        /// </summary>
        public ComponentLocationViewModel NewLocation { get => _newLocation; set => SetProperty(ref _newLocation, value); }

        /// <summary>
        /// The locations a component of this type can be put in.
        /// </summary>
        [IgnoreDataMember]
        public List<LocationViewModel> AllLocations { get; set; } = new List<LocationViewModel>();

        [ExpressionBuilderIncludeToken]
        public ComponentShipmentDetails InboundShipmentDetails { get; set; }

        [ExpressionBuilderIncludeToken]
        public ComponentShipmentDetails OutboundShipmentDetails { get; set; }

        /// <summary>
        /// The configured position the component fills in its assembly.
        /// </summary>
        [IgnoreDataMember]
        public ComponentConfiguration Configuration { get; set; }

        [IgnoreDataMember]
        public AssemblyViewModel ParentAssembly { get; set; }

        /// <summary>
        /// The component's name with its association position, as registration reports it.
        /// </summary>
        public string AssociationPositionName { get; set; }

        [ExpressionBuilderIncludeToken]
        public ElementCollection Elements
        {
            get => _elements;
            set
            {
                foreach (var element in _elements ?? Enumerable.Empty<ElementViewModel>())
                    element.PropertyChanged -= ElementPropertyChanged;
                _elements = value;
                foreach (var element in _elements ?? Enumerable.Empty<ElementViewModel>())
                    element.PropertyChanged += ElementPropertyChanged;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The type's rules; a rule whose error condition holds keeps the component from saving.
        /// </summary>
        [IgnoreDataMember]
        public List<BusinessRule> BusinessRules { get; set; } = new List<BusinessRule>();

        /// <summary>
        /// True when the component holds values, loaded from the database or entered: only such
        /// subcomponents are saved with their assembly.
        /// </summary>
        public bool HasData { get; set; }

        public bool HasEdits { get => _hasEdits; set { SetProperty(ref _hasEdits, value); if (value) HasData = true; } }

        /// <summary>
        /// A visible element breaks its requirement or validation, or a business rule's error
        /// condition holds.
        /// </summary>
        public bool HasErrors => Errors.Any();

        /// <summary>
        /// The messages of what keeps the component from saving.
        /// </summary>
        public IEnumerable<string> Errors =>
            (Elements ?? Enumerable.Empty<ElementViewModel>()).Select(e => e.Error)
            .Concat(BusinessRules.Where(r => r.IsBroken).Select(r => r.ErrorMessage))
            .Where(e => e != null);

        /// <summary>
        /// Subscribes element conditions and business rules to the values they read.
        /// </summary>
        public virtual void RefreshBusinessRuleDependancies()
        {
            foreach (var element in Elements ?? Enumerable.Empty<ElementViewModel>())
                element.RefreshDependancies();
            foreach (var rule in BusinessRules)
            {
                try
                {
                    rule.ErrorCondition?.RefreshDependancies();
                }
                catch (Exception)
                {
                    // Logged by the condition; the rule then reads as not broken.
                }
            }
            OnPropertyChanged(nameof(HasErrors));
        }

        /// <summary>
        /// Sets the elements named by a scanned barcode's properties (by element id or by the
        /// property the element holds), and the CID from its company code and id number.
        /// </summary>
        public static void SetBarcodeProperties(ComponentViewModel component, IDictionary<string, string> properties)
        {
            if (component == null || properties == null) return;
            var values = new Dictionary<string, string>(properties, StringComparer.OrdinalIgnoreCase);
            foreach (var element in component.Elements)
            {
                var key = values.ContainsKey(element.ElementId ?? "") ? element.ElementId : (element as ComponentElementViewModel)?.PropertyName;
                if (key != null && values.TryGetValue(key, out var value)) element.Value = value;
            }
            if (values.TryGetValue("companyCode", out var companyCode) && values.TryGetValue("idNumber", out var idNumber))
                component.Cid = companyCode + idNumber;
        }

        #region IConditionContext

        [field: NonSerialized]
        public event EventHandler<ElementValueChangedEventArgs> ElementValueChanged;

        public object GetElementValue(string elementId)
        {
            return Elements?.FirstOrDefault(e => e.ElementId == elementId)?.Value;
        }

        public string GetElementID(string propertyName)
        {
            return Elements?.OfType<ComponentElementViewModel>().FirstOrDefault(e => e.PropertyName == propertyName)?.ElementId;
        }

        public virtual IConditionContext GetSubComponent(string componentType, int position)
        {
            return null;
        }

        #endregion

        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            if (!StateProperties.Contains(propertyName)) HasEdits = true;
        }

        private void ElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(ElementViewModel.Value)) return;
            ElementValueChanged?.Invoke(this, new ElementValueChangedEventArgs { ElementID = ((ElementViewModel)sender).ElementId });
            HasEdits = true;
            OnPropertyChanged(nameof(HasErrors));
        }
    }

    /// <summary>
    /// A component's elements. A condition's path names one by the property it holds or by its
    /// id, as in the chart title's Elements[SerialNumber].Value.
    /// </summary>
    public class ElementCollection : ObservableCollection<ElementViewModel>
    {
        public ElementCollection()
        {
        }

        public ElementCollection(IEnumerable<ElementViewModel> elements) : base(elements)
        {
        }

        public ElementViewModel this[string name] =>
            this.OfType<ComponentElementViewModel>().FirstOrDefault(e => e.PropertyName == name) ?? this.FirstOrDefault(e => e.ElementId == name);
    }

    /// <summary>
    /// The shipment a component last came in or went out with.
    /// </summary>
    public class ComponentShipmentDetails
    {
        /// <summary>
        /// The shipment's id.
        /// </summary>
        public Guid Id { get; set; }

        public string LoadNumber { get; set; }

        public int ItemIndex { get; set; }

        public string Name { get; set; }

        public DateTime Timestamp { get; set; }

        public string Username { get; set; }

        public string Order { get; set; }

        public string BillOfLading { get; set; }

        public string Comment { get; set; }

        public string LocationName { get; set; }

        /// <summary>
        /// For the XML serializer of the assembly export.
        /// </summary>
        public ComponentShipmentDetails()
        {
        }

        public ComponentShipmentDetails(Guid shipmentId, string loadNumber, int itemIndex, string customerName, DateTime timestamp, string username)
        {
            Id = shipmentId;
            LoadNumber = loadNumber;
            ItemIndex = itemIndex;
            Name = customerName;
            Timestamp = timestamp;
            Username = username;
        }
    }

    /// <summary>
    /// Where a component is (or was) and since when.
    /// </summary>
    public class ComponentLocationViewModel : ViewModelBase
    {
        private LocationViewModel _location;
        private string _status;

        public Guid ComponentId { get; set; }

        public LocationViewModel Location { get => _location; set => SetProperty(ref _location, value); }

        public string Status { get => _status; set => SetProperty(ref _status, value); }

        public DateTimeOffset? TimeIn { get; set; }

        public DateTimeOffset? TimeOut { get; set; }

        [ExpressionBuilderIncludeToken]
        public string Name => Location?.Name;
    }

    public class NoteViewModel
    {
        public short Id { get; set; }

        public Guid ComponentId { get; set; }

        /// <summary>
        /// The CID of the component, which notes of assemblies' subcomponents are matched by.
        /// </summary>
        public string CID { get; set; }

        public string ComponentName { get; set; }

        public DateTimeOffset Timestamp { get; set; }

        public string Username { get; set; }

        [ExpressionBuilderIncludeToken]
        public string Note { get; set; }
    }

    /// <summary>
    /// A recall that applies to a component, and whether the shop has acknowledged it.
    /// </summary>
    public class RecallModel
    {
        public int Id { get; set; }

        [ExpressionBuilderIncludeToken]
        public string Reference { get; set; }

        [ExpressionBuilderIncludeToken]
        public bool? Acknowledged { get; set; }
    }

    /// <summary>
    /// A component's registration with the component registry.
    /// </summary>
    public class RegistrationViewModel : ViewModelBase
    {
        private BRIRAVIK.Data.RegistrationStatus _status;
        private string _response;

        public RegistrationViewModel()
        {
        }

        public RegistrationViewModel(Guid componentId)
        {
            Id = componentId;
        }

        /// <summary>
        /// The component's id.
        /// </summary>
        public Guid Id { get; set; }

        [ExpressionBuilderIncludeToken]
        public DateTimeOffset? DateRegistered { get; set; }

        [ExpressionBuilderIncludeToken]
        public BRIRAVIK.Data.RegistrationStatus Status { get => _status; set => SetProperty(ref _status, value); }

        public string Response { get => _response; set => SetProperty(ref _response, value); }
    }

    public class ScrapReason
    {
        public string ComponentType { get; set; }

        /// <summary>
        /// Null until the reason is saved.
        /// </summary>
        public short? Code { get; set; }

        public string Reason { get; set; }

        public short? SortOrder { get; set; }
    }

    public class ComponentDisposition
    {
        public string ComponentType { get; set; }

        public short Code { get; set; }

        public string Value { get; set; }
    }

    /// <summary>
    /// A rule of a component type: while its error condition holds, the component can't be saved.
    /// </summary>
    public class BusinessRule
    {
        public Guid Id { get; set; }

        public string ComponentTypeName { get; set; }

        public Condition ErrorCondition { get; set; }

        public string ErrorMessage { get; set; }

        public bool IsBroken => ErrorCondition?.Value is bool broken ? broken : bool.TryParse(ErrorCondition?.Value?.ToString(), out var b) && b;
    }

    public class RecallDefinitionViewModel
    {
        /// <summary>
        /// Null until the recall is saved.
        /// </summary>
        public int? Id { get; set; }

        public string ComponentType { get; set; }

        public string Reference { get; set; }

        public string Description { get; set; }

        /// <summary>
        /// The condition a component meets to be under the recall.
        /// </summary>
        public string Criteria { get; set; }

        public DateTime DateAdded { get; set; }

        public string AddedBy { get; set; }

        public DateTime? ExpirationDate { get; set; }
    }

    public class MaterialsViewModel
    {
        public int Id { get; set; }

        public string PartNumber { get; set; }

        public string Description { get; set; }

        public decimal UnitPrice { get; set; }

        public int Quantity { get; set; }

        public bool Discontinue { get; set; }

        /// <summary>
        /// The component types the material is used on.
        /// </summary>
        public List<string> ComponentTypeNames { get; set; } = new List<string>();
    }

    /// <summary>
    /// A material used on a component, and the inspection it was used in.
    /// </summary>
    public class ComponentMaterialsViewModel
    {
        public Guid Id { get; set; }

        public Guid ComponentId { get; set; }

        public string ComponentType { get; set; }

        public int MaterialId { get; set; }

        public string PartNumber { get; set; }

        public string Description { get; set; }

        public int? Quantity { get; set; }

        public Guid? TransactionId { get; set; }
    }
}
