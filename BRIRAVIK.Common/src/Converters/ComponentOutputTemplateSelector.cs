/*
 * Selects a data template for ComponentOutputSetting items and offers the same numeric-type test
 * as the configuration selector. SelectTemplate returns TextBoxTemplate for every item, whether or
 * not it is a ComponentOutputSetting.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using BRIRAVIK.Services.ViewModels;

namespace BRIRAVIK.Common.Converters
{
    public class ComponentOutputTemplateSelector : DataTemplateSelector
    {
        public DataTemplate ComboBoxTemplate { get; set; }
        public DataTemplate CheckBoxTemplate { get; set; }
        public DataTemplate TextBoxTemplate { get; set; }
        public DataTemplate DatePickerTemplate { get; set; }
        public DataTemplate NumericDataTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            var templ = this.TextBoxTemplate;

            var element = item as ComponentOutputSetting;
            if (element == null)
                return templ;

            return templ;
        }

        /// <summary>
        /// Returns true for the eleven integral, decimal and floating-point type codes and for a
        /// Nullable&lt;T&gt; of one of them. Null, string, bool, char and DateTime give false. An
        /// enum reports its underlying integral code, so it counts as numeric.
        /// </summary>
        public static bool IsNumericType(Type type)
        {
            if (type == null)
            {
                return false;
            }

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
                    if (type.IsGenericType && (type.GetGenericTypeDefinition() == typeof(Nullable<>)))
                    {
                        // One Nullable layer is unwrapped and tested again, so double? becomes
                        // Double and gives true.
                        return IsNumericType(Nullable.GetUnderlyingType(type));
                    }
                    return false;
            }
            return false;
        }
    }
}
