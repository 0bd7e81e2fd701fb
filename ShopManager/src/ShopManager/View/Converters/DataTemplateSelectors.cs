/*
 * Template selectors and value converters for the shop views, each standing alone and set up
 * through its public properties. The selectors choose editors and rows from a query parameter's
 * type, a shipment's item type or a component's mount state. The converters turn components, notes
 * and enum values into text, margins, flags or filtered lists. Several of them measure a
 * component's depth by following ParentAssembly links upward. Every ConvertBack throws, so these
 * converters suit one-way bindings only.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BRIRAVIK.Services.Search;
using BRIRAVIK.Services.ViewModels;
using ShopManager.ViewModel.Shipments;
using BRIRAVIK.Data;
using System.Globalization;
using System.Windows.Data;
using Visibility = System.Windows.Visibility;

namespace ShopManager.View.Converters
{
    /// <summary>
    /// Picks an editor template for a query parameter from its available values first and then its
    /// data type.
    /// </summary>
    class QueryParameterTemplateSelector : DataTemplateSelector
    {
        public DataTemplate DefaultTemplate { get; set; }

        public DataTemplate StringTemplate { get; set; }

        public DataTemplate NumericTemplate { get; set; }

        public DataTemplate DateTemplate { get; set; }

        public DataTemplate LookupTemplate { get; set; }

        /// <summary>
        /// Nullable and non-nullable forms are listed apart because the set compares Type objects
        /// exactly, and typeof(DateTime?) is not typeof(DateTime).
        /// </summary>
        readonly HashSet<Type> DateTypes = new HashSet<Type>
        {
            typeof(DateTime),
            typeof(DateTimeOffset),
            typeof(DateTime?),
            typeof(DateTimeOffset?)
        };

        /// <summary>
        /// Types absent from this set, such as long, match no branch below and get the default
        /// template.
        /// </summary>
        readonly HashSet<Type> NumericTypes = new HashSet<Type>
        {
            typeof(decimal),
            typeof(byte),
            typeof(sbyte),
            typeof(short),
            typeof(ushort),
            typeof(int),
            typeof(float),
            typeof(double),
            typeof(decimal?),
            typeof(byte?),
            typeof(sbyte?),
            typeof(short?),
            typeof(ushort?),
            typeof(int?),
            typeof(float?),
            typeof(double?)
        };

        public override DataTemplate SelectTemplate(object item, System.Windows.DependencyObject container)
        {
            if (item is QueryParameter parameter)
            {
                // A parameter with available values gets the lookup template whatever its data
                // type, while a null or empty list falls through to the type checks.
                if (parameter.AvailableValues?.Any() == true)
                {
                    return LookupTemplate;
                }
                if (parameter.DataType == typeof(string))
                {
                    return StringTemplate ?? base.SelectTemplate(item, container);
                }
                if (NumericTypes.Contains(parameter.DataType))
                {
                    // With no numeric template set, numbers use the string template, then the base
                    // selector.
                    return NumericTemplate ?? StringTemplate ?? base.SelectTemplate(item, container);
                }
                if (DateTypes.Contains(parameter.DataType))
                {
                    return DateTemplate ?? base.SelectTemplate(item, container);
                }
            }
            // Items that are not query parameters, and parameters whose type matched no branch,
            // end here.
            return DefaultTemplate ?? base.SelectTemplate(item, container);
        }
    }

    public class MostRecentNoteConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is IEnumerable<NoteViewModel> notes)) return null;
            // The newest note by Timestamp wins, and an empty list yields null. Only
            // Environment.NewLine sequences become spaces, so the note shows on one line.
            var mostRecentNote = notes.OrderByDescending(n => n.Timestamp).FirstOrDefault();
            return mostRecentNote?.Note?.Replace(Environment.NewLine, " ");
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();

        }
    }

    public class SubcomponentsWithChartsOnlyConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is ICollection<ComponentViewModel> cvms)
            {
                // The result is a lazy query that keeps only mounted components whose mount data
                // has chart data. Any other input passes through unchanged.
                return cvms.OfType<MountedComponentViewModel>()?.Where(x => x.MountData?.ChartData != null);
            }
            return value;
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    public class RegistrationStatusToStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                // Anything that is not a RegistrationStatus shows "Unknown". The three failure
                // states below all share one localized error string.
                if (!(value is RegistrationStatus status)) return "Unknown";
                switch (status)
                {
                    case RegistrationStatus.NotRegistered: return "Not Registered";
                    case RegistrationStatus.Registering: return "Registering...";
                    case RegistrationStatus.Nullifying: return "Nullifying...";
                    case RegistrationStatus.Updating: return "Updating Registration...";
                    case RegistrationStatus.Success: return "Success";
                    case RegistrationStatus.PartialSuccess:
                    case RegistrationStatus.AllErrors:
                    case RegistrationStatus.UnexpectedError:
                        return BRIRAVIK.Services.Resources.ResourceStrings.Error;
                    default: return "Unknown";
                }
            }
            catch
            {
                return "Unknown";
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    public class MisfitCodeToStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is MisfitCode misfitCode)
            {
                try
                {
                    var resourceService = BRIRAVIK.Services.ServiceLocator.Instance.GetService<BRIRAVIK.Services.IResourceService>();
                    // None has the fixed fallback "Good Press", and other codes fall back to their
                    // enum description when the resource service has no entry for the key.
                    var defaultText = misfitCode == MisfitCode.None ? "Good Press" : EnumerationDescription.GetDescription(misfitCode);
                    // The member name is the resource key.
                    return resourceService.GetValue(misfitCode.ToString(), defaultText);
                }
                catch (Exception e)
                {
                    // A failing lookup is logged and gives null, so the bound text is empty.
                    ALRATRA.Logging.Logger.LogException(e);
                    return null;
                }
            }
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
    public class ComponentTypeSelector : DataTemplateSelector
    {
        public DataTemplate AssemblyDataTemplate { get; set; }
        public DataTemplate ComponentTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if (!(item is InboundShipmentViewModel ivm))
            {
                return base.SelectTemplate(item, container);
            }
            // A null Shipment makes this comparison false, so the item gets the component
            // template.
            if (ivm.Shipment?.ItemType == ShipmentItemType.Assembly)
            {
                return AssemblyDataTemplate;
            }
            return ComponentTemplate;
        }
    }

    public class SubcomponentLevelToIndentionConverter : IValueConverter
    {
        /// <summary>
        /// Each nesting level adds StepSize to the left margin, and Offset is added once.
        /// </summary>
        public int StepSize { get; set; } = 19;
        public int Offset { get; set; } = 0;

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is ComponentViewModel cvm))
            {
                return new Thickness(0);
            }

            var level = 0;
            // Counts parent links: a top-level component is level 0, and one inside an assembly
            // that sits in another is level 2, giving a left margin of 2 * 19 + 0 = 38 with the
            // defaults.
            for (var assy = cvm; assy?.ParentAssembly != null; assy = assy.ParentAssembly)
            {
                level++;
            }
            return new Thickness(level * StepSize + Offset, 0, 0, 0);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    public class SubcomponentLevelToBooleanConverter : IValueConverter
    {
        public int Level { get; set; }
        public bool ValueBelowLevel { get; set; }
        public bool ValueAboveLevel { get; set; }
        public bool ValueAtLevel { get; set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is ComponentViewModel cvm))
            {
                return false;
            }

            var level = 0;
            for (var assy = cvm; assy?.ParentAssembly != null; assy = assy.ParentAssembly)
            {
                level++;
            }
            // With Level = 1, a top-level component gives ValueBelowLevel, depth 1 gives
            // ValueAtLevel and depth 2 gives ValueAboveLevel. Non-components always give false.
            if (Level == level)
            {
                return ValueAtLevel;
            }
            return level > Level ? ValueAboveLevel : ValueBelowLevel;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    public class SubcomponentTemplateSelector : DataTemplateSelector
    {
        public DataTemplate NewComponentTemplate { get; set; }
        public DataTemplate MountedComponentTemplate { get; set; }
        public DataTemplate DemountedComponentTemplate { get; set; }
        public DataTemplate NonmountedComponentTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, System.Windows.DependencyObject container)
        {
            if (item is ComponentViewModel cvm)
            {
                // A component without an Id gets the new template before its mount state is looked
                // at.
                if (cvm.Id == null)
                {
                    return NewComponentTemplate;
                }
                if (!(item is MountedComponentViewModel mvm))
                {
                    return NonmountedComponentTemplate;
                }
                // A mounted component that has demount data shows the demounted template.
                return mvm.DemountData == null ? MountedComponentTemplate : DemountedComponentTemplate;
            }
            return base.SelectTemplate(item, container);
        }
    }
}
