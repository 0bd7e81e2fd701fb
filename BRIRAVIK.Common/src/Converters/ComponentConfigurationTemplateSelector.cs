/*
 * Picks the editing template for a ComponentConfigurationSetting from the CLR type in its
 * DataType. SelectTemplate tests for bool, then for a numeric type using IsNumericType, then for
 * DateTime and DateTimeOffset, and only after that looks at ValidValues, so the first matching
 * branch wins.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using BRIRAVIK.Services.ViewModels;

namespace BRIRAVIK.Common.Converters
{
    public class ComponentConfigurationTemplateSelector : DataTemplateSelector
    {
        public DataTemplate ComboBoxTemplate { get; set; }
        public DataTemplate CheckBoxTemplate { get; set; }
        public DataTemplate TextBoxTemplate { get; set; }
        public DataTemplate DatePickerTemplate { get; set; }
        public DataTemplate NumericDataTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            // Anything that is not a ComponentConfigurationSetting, or any setting that matches no
            // branch, gets this text box template.
            var templ = this.TextBoxTemplate;

            var element = item as ComponentConfigurationSetting;
            if (element == null)
                return templ;

            if (element.DataType == typeof(bool))
            {
                templ = this.CheckBoxTemplate;
            }
            else if (IsNumericType(element.DataType))
            {
                templ = this.NumericDataTemplate;
            }
            else if (element.DataType == typeof(DateTime))
            {
                // The comparison is exact, so DateTime? does not take this branch and falls
                // through to the ValidValues test.
                templ = this.DatePickerTemplate;
            }
            else if (element.DataType == typeof(DateTimeOffset))
            {
                templ = this.DatePickerTemplate;
            }
            else if (element.ValidValues?.Any() == true)
            {
                // This is reached only for types that are not bool, numeric or a date, so a bool
                // setting with ValidValues still gets the check box. A null ValidValues makes the
                // comparison false.
                templ = this.ComboBoxTemplate;
            }

            return templ;
        }

        public static bool IsNumericType(Type type)
        {
            if (type == null)
            {
                return false;
            }

            // Type.GetTypeCode reports an enum by its underlying integral code, so enum types
            // count as numeric here.
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Byte:
                case TypeCode.SByte:
                case TypeCode.UInt16:
                case TypeCode.UInt32:
                case TypeCode.UInt64:
                case TypeCode.Int16:
                case TypeCode.Int32:
                case TypeCode.Int64:
                case TypeCode.Decimal:
                case TypeCode.Double:
                case TypeCode.Single:
                    return true;
                case TypeCode.Object:
                    // Nullable<T> reports TypeCode.Object, so its underlying type is tested
                    // instead: int? unwraps to Int32 and gives true.
                    if (type.IsGenericType && (type.GetGenericTypeDefinition() == typeof(Nullable<>)))
                    {
                        return IsNumericType(Nullable.GetUnderlyingType(type));
                    }
                    return false;
            }
            return false;
        }
    }
}
