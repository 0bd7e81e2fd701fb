/*
 * Markup extension that supplies every value of an enum type, for example as a list's items in
 * XAML. EnumType is set through the constructor or the property. The setter rejects anything that
 * is neither an enum nor a nullable enum, and ProvideValue builds the value array when the markup
 * is evaluated.
 */
using System;
using System.Windows.Markup;

namespace BRIRAVIK.Common.Converters
{
    public class EnumBindingSourceExtension : MarkupExtension
    {
        private Type _enumType;

        public EnumBindingSourceExtension()
        { }

        public EnumBindingSourceExtension(Type enumType)
        {
            this.EnumType = enumType;
        }

        public Type EnumType
        {
            get { return this._enumType; }
            set
            {
                // Assigning the same type again skips validation. Null is accepted here but makes
                // ProvideValue throw.
                if (value != this._enumType)
                {
                    if (null != value)
                    {
                        Type enumType = Nullable.GetUnderlyingType(value) ?? value;
                        if (!enumType.IsEnum)
                            throw new ArgumentException("Type must be for an Enum.");
                    }

                    this._enumType = value;
                }
            }
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            if (null == this._enumType)
                throw new InvalidOperationException("The EnumType must be specified.");

            Type actualEnumType = Nullable.GetUnderlyingType(this._enumType) ?? this._enumType;
            Array enumValues = Enum.GetValues(actualEnumType);

            // Only a nullable EnumType differs from its underlying type, so a plain enum gets the
            // Enum.GetValues array with no null entry.
            if (actualEnumType == this._enumType)
                return enumValues;

            // For a nullable enum the array has one extra leading slot. Index 0 stays at the
            // default value, null. Example: three values give a length
            // of 4.
            Array tempArray = Array.CreateInstance(this._enumType, enumValues.Length + 1);
            for (int i = 0; i < enumValues.Length; i++)
                tempArray.SetValue(enumValues.GetValue(i), i + 1);
            return tempArray;
        }
    }
}
