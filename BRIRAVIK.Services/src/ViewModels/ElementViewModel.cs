using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using BRIRAVIK.Tools.ConditionEvaluator;

namespace BRIRAVIK.Services.ViewModels
{
    /// <summary>
    /// One value of a component, inspection or machine form, with what its description says of
    /// it: conditions, lookups, validation and requirement.
    /// </summary>
    [Serializable]
    [ExpressionBuilderIncludeToken]
    public class ElementViewModel : ViewModelBase, IDataErrorInfo
    {
        private string _value;
        [NonSerialized] private Condition _condition;
        [NonSerialized] private Condition _hidden;
        [NonSerialized] private Condition _requirement;

        public string AarShopCode { get; set; }

        [ExpressionBuilderIncludeToken]
        public string ElementId { get; set; }

        public string DataType { get; set; }

        [ExpressionBuilderIncludeToken]
        public string DisplayName { get; set; }

        public string Description { get; set; }

        public string GroupBy { get; set; }

        public short? OrderBy { get; set; }

        public string Format { get; set; }

        public string DefaultValue { get; set; }

        public string RequirementCondition { get; set; }

        public ElementValidationViewModel Validations { get; set; }

        public ObservableCollection<LookupItem> Lookups { get; set; }

        public bool HasLookups => Lookups?.Any() == true;

        [ExpressionBuilderIncludeToken]
        public string Value
        {
            get => _value;
            set
            {
                if (!SetProperty(ref _value, value)) return;
                OnPropertyChanged(nameof(Error));
            }
        }

        /// <summary>
        /// A calculated element: its value follows the expression.
        /// </summary>
        [IgnoreDataMember]
        public Condition Condition
        {
            get => _condition;
            set => Hook(ref _condition, value, OnConditionChanged);
        }

        [IgnoreDataMember]
        public Condition Hidden
        {
            get => _hidden;
            set => Hook(ref _hidden, value, OnHiddenChanged);
        }

        [IgnoreDataMember]
        public Condition Requirement
        {
            get => _requirement;
            set => Hook(ref _requirement, value, OnRequirementChanged);
        }

        public bool IsHidden => IsTrue(Hidden);

        public bool IsRequired => IsTrue(Requirement);

        public bool HasErrors => Error != null;

        /// <summary>
        /// Why the value can't be saved, or null: a visible required element without a value, or
        /// a value outside the element's validation.
        /// </summary>
        public string Error
        {
            get
            {
                if (IsHidden) return null;
                if (string.IsNullOrEmpty(Value)) return IsRequired ? DisplayName + " is required" : null;

                var v = Validations;
                if (v == null) return null;
                if (v.MinLength != null && Value.Length < v.MinLength || v.MaxLength != null && Value.Length > v.MaxLength)
                    return DisplayName + " must have " + v.MinLength + " to " + v.MaxLength + " characters";
                if (DataType == "NUM" && (OutOfRange(v.MinValue, d => d < 0) || OutOfRange(v.MaxValue, d => d > 0)))
                    return DisplayName + " must be between " + v.MinValue + " and " + v.MaxValue;
                if (!string.IsNullOrEmpty(v.RegularExpression) && !Regex.IsMatch(Value, v.RegularExpression))
                    return DisplayName + " is not in the expected format";
                if (v.Lookup == true && HasLookups && Lookups.All(l => l.Value != Value))
                    return DisplayName + " must be one of its listed values";
                return null;
            }
        }

        public string this[string columnName] => columnName == nameof(Value) ? Error : null;

        /// <summary>
        /// Subscribes the conditions to the values they read, and takes up their current values.
        /// </summary>
        public void RefreshDependancies()
        {
            foreach (var c in new[] { Condition, Hidden, Requirement }.Where(c => c?.Interpreter != null))
            {
                try
                {
                    c.RefreshDependancies();
                }
                catch (Exception)
                {
                    // Already logged by the condition; the element keeps its stored value.
                }
            }
            OnConditionChanged();
            OnHiddenChanged();
            OnRequirementChanged();
        }

        // The value is compared with a bound; compare(d) is true when it lies outside it.
        private bool OutOfRange(string bound, Func<int, bool> compare)
        {
            if (string.IsNullOrEmpty(bound)) return false;
            if (!double.TryParse(Value, NumberStyles.Any, CultureInfo.CurrentCulture, out var value) ||
                !double.TryParse(bound, NumberStyles.Any, CultureInfo.InvariantCulture, out var limit)) return false;
            return compare(value.CompareTo(limit));
        }

        private static bool IsTrue(Condition condition)
        {
            var value = condition?.Value;
            return value is bool b ? b : bool.TryParse(value?.ToString(), out var parsed) && parsed;
        }

        private void Hook(ref Condition field, Condition value, Action changed, [System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            if (ReferenceEquals(field, value)) return;
            if (field != null) field.PropertyChanged -= ConditionPropertyChanged;
            field = value;
            if (field != null) field.PropertyChanged += ConditionPropertyChanged;
            OnPropertyChanged(propertyName);
            changed();
        }

        private void ConditionPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender == Condition) OnConditionChanged();
            if (sender == Hidden) OnHiddenChanged();
            if (sender == Requirement) OnRequirementChanged();
        }

        private void OnConditionChanged()
        {
            if (Condition?.Interpreter != null && Condition.Expression != null)
                Value = Condition.Value?.ToString();
        }

        private void OnHiddenChanged()
        {
            OnPropertyChanged(nameof(IsHidden));
            OnPropertyChanged(nameof(Error));
        }

        private void OnRequirementChanged()
        {
            OnPropertyChanged(nameof(IsRequired));
            OnPropertyChanged(nameof(Error));
        }
    }

    /// <summary>
    /// An element of an inspection; a status element holds pass (0), fail (1) or scrap (2).
    /// </summary>
    [Serializable]
    public class InspectionElementViewModel : ElementViewModel
    {
        public bool IsStatusElement { get; set; }

        /// <summary>
        /// The scrap reason a scrap status gives the component.
        /// </summary>
        public short? ScrapCode { get; set; }
    }

    /// <summary>
    /// The latest inspection value of an element for one component.
    /// </summary>
    [Serializable]
    public class ComponentInspectionElementViewModel : InspectionElementViewModel
    {
        public Guid ComponentId { get; set; }
    }

    /// <summary>
    /// A stored value turned into the text shown for it (lookup name, status text or formatted).
    /// </summary>
    [Serializable]
    public class DisplayOnlyElement : ElementViewModel
    {
    }

    /// <summary>
    /// One choice of an element's value.
    /// </summary>
    [Serializable]
    public class LookupItem
    {
        [NonSerialized] private Condition _condition;

        /// <summary>
        /// When set, the choice is offered only while it holds.
        /// </summary>
        [IgnoreDataMember]
        public Condition Condition
        {
            get => _condition;
            set => _condition = value;
        }

        [ExpressionBuilderIncludeToken]
        public string Name { get; set; }

        public int Index { get; set; }

        public ImageViewModel Image { get; set; }

        [ExpressionBuilderIncludeToken]
        public string Value { get; set; }
    }

    /// <summary>
    /// The definition of an element as the form editor keeps it.
    /// </summary>
    public abstract class ElementDescriptionViewModel : ViewModelBase
    {
        public string AarShopCode { get; set; }

        public string ElementId { get; set; }

        public string DataType { get; set; }

        public string DisplayName { get; set; }

        public string Description { get; set; }

        public string GroupBy { get; set; }

        public short? OrderBy { get; set; }

        public string Format { get; set; }

        public Condition Condition { get; set; }

        public Condition Hidden { get; set; }

        public List<ElementDefaultValue> DefaultValues { get; set; } = new List<ElementDefaultValue>();

        public ElementValidationViewModel Validation { get; set; } = new ElementValidationViewModel();

        public ElementRequirementViewModel Requirement { get; set; }

        public ObservableCollection<ElementLookupViewModel> Lookups { get; set; } = new ObservableCollection<ElementLookupViewModel>();
    }

    public class ComponentElementDescriptionViewModel : ElementDescriptionViewModel
    {
        public string ComponentType { get; set; }

        /// <summary>
        /// The barcode or registration property that the element holds.
        /// </summary>
        public string PropertyName { get; set; }

        public bool RequiredForUniqueness { get; set; }
    }

    public class InspectionElementDescriptionViewModel : ElementDescriptionViewModel
    {
        public bool IsStatusElement { get; set; }

        public short? ScrapReasonCode { get; set; }
    }

    public class ElementDefaultValue
    {
        public string AarShopCode { get; set; }

        public short MachineNumber { get; set; }

        public string ElementId { get; set; }

        public string Value { get; set; }
    }

    [Serializable]
    public class ElementValidationViewModel
    {
        public string MinValue { get; set; }

        public string MaxValue { get; set; }

        public short? MinLength { get; set; }

        public short? MaxLength { get; set; }

        public string RegularExpression { get; set; }

        /// <summary>
        /// True when only the element's lookup values are accepted.
        /// </summary>
        public bool? Lookup { get; set; }
    }

    public class ElementRequirementViewModel
    {
        public string Condition { get; set; }

        public string ErrorMessage { get; set; }

        /// <summary>
        /// The machines on which the requirement applies.
        /// </summary>
        public List<Machine> Machines { get; set; }
    }

    public class ElementLookupViewModel
    {
        public string Condition { get; set; }

        public string Name { get; set; }

        public short Index { get; set; }

        public ImageViewModel Image { get; set; }

        public string Value { get; set; }
    }

    /// <summary>
    /// Whether an element is required on one machine, and its default there.
    /// </summary>
    public class ElementMachineSetting
    {
        public string AarShopCode { get; set; }

        public short MachineNumber { get; set; }

        public string ElementId { get; set; }

        public bool Required { get; set; }

        public string DefaultValue { get; set; }
    }
}
