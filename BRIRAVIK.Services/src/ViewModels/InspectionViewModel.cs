using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using BRIRAVIK.Tools.ConditionEvaluator;

namespace BRIRAVIK.Services.ViewModels
{
    /// <summary>
    /// The values of an inspection pass with InspectionStatus.
    /// </summary>
    public static class InspectionStatus
    {
        public const int Ok = 1;

        /// <summary>
        /// The inspection scraps the component.
        /// </summary>
        public const int RescrapNotOk = 2;
    }

    /// <summary>
    /// An inspection made on a machine by an operator, with the values of its definition's
    /// elements. It is the context the elements' conditions are evaluated in.
    /// </summary>
    [ExpressionBuilderIncludeToken]
    public abstract class InspectionViewModel : ViewModelBase, IConditionContext
    {
        private int _status;
        private ObservableCollection<ElementViewModel> _elements = new ObservableCollection<ElementViewModel>();

        protected InspectionViewModel(string aarShopCode, short machineNumber, string @operator)
        {
            AarShopCode = aarShopCode;
            MachineNumber = machineNumber;
            Operator = @operator;
        }

        public Guid? Id { get; set; }

        public string AarShopCode { get; set; }

        public short MachineNumber { get; set; }

        [ExpressionBuilderIncludeToken]
        public string Operator { get; set; }

        public short? Shift { get; set; }

        [ExpressionBuilderIncludeToken]
        public DateTimeOffset? Timestamp { get; set; }

        public Guid? InspectionDefinitionId { get; set; }

        [ExpressionBuilderIncludeToken]
        public string InspectionDefinitionName { get; set; }

        /// <summary>
        /// 0 while the inspection is not done; see InspectionStatus.
        /// </summary>
        public int Status { get => _status; set => SetProperty(ref _status, value); }

        [ExpressionBuilderIncludeToken]
        public virtual ObservableCollection<ElementViewModel> Elements
        {
            get => _elements;
            set
            {
                foreach (var element in _elements ?? Enumerable.Empty<ElementViewModel>())
                    element.PropertyChanged -= ElementPropertyChanged;
                _elements = value ?? new ObservableCollection<ElementViewModel>();
                foreach (var element in _elements)
                    element.PropertyChanged += ElementPropertyChanged;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// A visible element breaks its requirement or validation.
        /// </summary>
        public bool HasErrors => Elements.Any(e => e.HasErrors);

        #region IConditionContext

        [field: NonSerialized]
        public event EventHandler<ElementValueChangedEventArgs> ElementValueChanged;

        public object GetElementValue(string elementId)
        {
            return Elements.FirstOrDefault(e => e.ElementId == elementId)?.Value;
        }

        public string GetElementID(string propertyName)
        {
            return null;
        }

        public virtual IConditionContext GetSubComponent(string componentType, int position)
        {
            return null;
        }

        #endregion

        /// <summary>
        /// Takes the given elements and subscribes their conditions to this inspection's values.
        /// </summary>
        protected void SetElements(IEnumerable<ElementViewModel> elements)
        {
            Elements = new ObservableCollection<ElementViewModel>(elements ?? Enumerable.Empty<ElementViewModel>());
            foreach (var element in Elements)
                element.RefreshDependancies();
        }

        private void ElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(ElementViewModel.Value)) return;
            ElementValueChanged?.Invoke(this, new ElementValueChangedEventArgs { ElementID = ((ElementViewModel)sender).ElementId });
            OnPropertyChanged(nameof(HasErrors));
        }
    }

    /// <summary>
    /// An inspection of one component, in its own right or as part of an assembly inspection.
    /// </summary>
    public class ComponentInspectionViewModel : InspectionViewModel
    {
        /// <summary>
        /// A new inspection of the component with the given id, by the definition with the given
        /// id, with the definition's elements.
        /// </summary>
        public ComponentInspectionViewModel(string aarShopCode, short machineNumber, string @operator, Guid? definitionId, Guid? id = null)
            : this(aarShopCode, machineNumber, @operator,
                definitionId == null ? null : ServiceLocator.Instance.GetService<IComponentInspectionService>()?.GetInspectionDefinition(definitionId.Value) as ComponentInspectionDefinitionViewModel,
                null, false)
        {
            InspectionDefinitionId = definitionId;
            ComponentId = id;
        }

        /// <summary>
        /// A new inspection of the component by the definition; with loadPreviousValues, elements
        /// the definition marks so start from the component's last inspection by it.
        /// </summary>
        public ComponentInspectionViewModel(string aarShopCode, short machineNumber, string @operator, ComponentInspectionDefinitionViewModel definition, ComponentViewModel component, bool loadPreviousValues)
            : base(aarShopCode, machineNumber, @operator)
        {
            Component = component;
            ComponentId = component?.Id;
            ComponentType = component?.ComponentType ?? definition?.ComponentTypeName;
            ComponentPosition = (short)(component?.ComponentIndex ?? 0);
            InspectionDefinitionId = definition?.Id;
            InspectionDefinitionName = definition?.Name;
            if (definition == null) return;

            SetElements(ServiceLocator.Instance.GetService<IElementDescriptionService>()?.GetComponentInspectionElementDescriptions(definition.Name, this, aarShopCode, machineNumber));
            if (!loadPreviousValues || ComponentId == null) return;
            var previous = ServiceLocator.Instance.GetService<IComponentService>()?.GetLastInspection(ComponentId.Value, definition.Id.GetValueOrDefault());
            foreach (var element in Elements.Where(e => definition.Elements?.Any(d => d.ElementId == e.ElementId && d.LoadPreviousValue) == true))
                element.Value = previous?.Elements.FirstOrDefault(p => p.ElementId == element.ElementId)?.Value ?? element.Value;
        }

        public Guid? ComponentId { get; set; }

        public ComponentViewModel Component { get; set; }

        [ExpressionBuilderIncludeToken]
        public string ComponentType { get; set; }

        /// <summary>
        /// The position of the component in the assembly inspected.
        /// </summary>
        [ExpressionBuilderIncludeToken]
        public short ComponentPosition { get; set; }
    }

    /// <summary>
    /// The component inspections of an assembly inspection, one per inspected position.
    /// </summary>
    public class ComponentInspectionList : ObservableCollection<ComponentInspectionViewModel>
    {
        public ComponentInspectionList()
        {
        }

        public ComponentInspectionList(IEnumerable<ComponentInspectionViewModel> inspections) : base(inspections ?? Enumerable.Empty<ComponentInspectionViewModel>())
        {
        }
    }

    /// <summary>
    /// An inspection of an assembly: the inspections of the assembly itself and of its
    /// subcomponents that its definition names.
    /// </summary>
    public class AssemblyInspectionViewModel : InspectionViewModel
    {
        private ComponentInspectionList _inspections = new ComponentInspectionList();

        /// <summary>
        /// A stored inspection, with the sub-inspections the definition gives the assembly now.
        /// </summary>
        public AssemblyInspectionViewModel(string aarShopCode, short machineNumber, string @operator, string definitionName, Guid assemblyId)
            : base(aarShopCode, machineNumber, @operator)
        {
            InspectionDefinitionName = definitionName;
            AssemblyId = assemblyId;
            Inspections = new ComponentInspectionList(ServiceLocator.Instance.GetService<IAssemblyService>()?.GetSubInspections(definitionName, assemblyId));
        }

        /// <summary>
        /// A new inspection of the assembly by the definition.
        /// </summary>
        public AssemblyInspectionViewModel(string aarShopCode, short machineNumber, string @operator, AssemblyInspectionDefinitionViewModel definition, AssemblyViewModel assembly)
            : base(aarShopCode, machineNumber, @operator)
        {
            Component = assembly;
            AssemblyId = assembly?.Id;
            InspectionDefinitionId = definition?.Id;
            InspectionDefinitionName = definition?.Name;
            var inspections = new ComponentInspectionList();
            if (definition != null && assembly != null)
                ServiceLocator.Instance.GetService<IAssemblyService>()?.GetSubInspections(definition.Name, assembly, ref inspections);
            Inspections = inspections;
        }

        public Guid? AssemblyId { get; set; }

        public AssemblyViewModel Component { get; set; }

        [ExpressionBuilderIncludeToken]
        public ComponentInspectionList Inspections
        {
            get => _inspections;
            set
            {
                _inspections = value ?? new ComponentInspectionList();
                OnPropertyChanged();
                OnPropertyChanged(nameof(Elements));
            }
        }

        /// <summary>
        /// The elements of all its component inspections.
        /// </summary>
        public override ObservableCollection<ElementViewModel> Elements
        {
            get => new ObservableCollection<ElementViewModel>(Inspections.SelectMany(i => i.Elements));
            set { }
        }

        public override IConditionContext GetSubComponent(string componentType, int position)
        {
            return Inspections.FirstOrDefault(i => i.ComponentType == componentType && i.ComponentPosition == position);
        }
    }

    /// <summary>
    /// An inspection of a machine, reviewed by supervisors.
    /// </summary>
    public class MachineInspectionViewModel : InspectionViewModel
    {
        private IEnumerable<string> _reviewers = new List<string>();

        public MachineInspectionViewModel(string aarShopCode, short machineNumber, string @operator, Guid definitionId, Guid? id = null)
            : base(aarShopCode, machineNumber, @operator)
        {
            Id = id;
            InspectionDefinitionId = definitionId;
            InspectionDefinitionName = ServiceLocator.Instance.GetService<IMachineInspectionService>()?.GetInspectionDefinition(definitionId)?.Name;
            SetElements(ServiceLocator.Instance.GetService<IElementDescriptionService>()?.GetMachineInspectionElementDescriptions(definitionId, this, aarShopCode, machineNumber));
        }

        /// <summary>
        /// The users who reviewed the inspection.
        /// </summary>
        public IEnumerable<string> Reviewers
        {
            get => _reviewers;
            set
            {
                if (SetProperty(ref _reviewers, value)) OnPropertyChanged(nameof(ReviewedBy));
            }
        }

        [ExpressionBuilderIncludeToken]
        public string ReviewedBy => Reviewers == null || !Reviewers.Any() ? null : string.Join(", ", Reviewers);
    }

    /// <summary>
    /// An inspection definition: the form of an inspection.
    /// </summary>
    public abstract class InspectionDefinitionViewModel
    {
        /// <summary>
        /// Null until the definition is saved.
        /// </summary>
        public Guid? Id { get; set; }

        [ExpressionBuilderIncludeToken]
        public string Name { get; set; }

        public string Description { get; set; }

        public string AARShopCode { get; set; }
    }

    public class ComponentInspectionDefinitionViewModel : InspectionDefinitionViewModel
    {
        public string ComponentTypeName { get; set; }

        public List<InspectionDefinitionElement> Elements { get; set; } = new List<InspectionDefinitionElement>();
    }

    public class AssemblyInspectionDefinitionViewModel : InspectionDefinitionViewModel
    {
        public string AssemblyType { get; set; }

        /// <summary>
        /// The component inspections made as part of it.
        /// </summary>
        public List<ComponentInspectionDefinitionViewModel> SubInspections { get; set; } = new List<ComponentInspectionDefinitionViewModel>();
    }

    public class MachineInspectionDefinitionViewModel : InspectionDefinitionViewModel
    {
        public string ApplicationType { get; set; }

        public List<InspectionDefinitionElement> Elements { get; set; } = new List<InspectionDefinitionElement>();
    }

    /// <summary>
    /// An element of an inspection definition.
    /// </summary>
    public class InspectionDefinitionElement
    {
        public string ElementId { get; set; }

        /// <summary>
        /// The resource keys of the element's texts.
        /// </summary>
        public string DisplayNameId { get; set; }

        public string DescriptionId { get; set; }

        public string DisplayName { get; set; }

        /// <summary>
        /// A new inspection starts with the value of the last one.
        /// </summary>
        public bool LoadPreviousValue { get; set; }

        /// <summary>
        /// The element's requirement applies on every machine.
        /// </summary>
        public bool EnforceRequirement { get; set; }
    }
}
