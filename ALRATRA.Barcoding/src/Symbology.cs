using System;
using System.Reflection;

namespace ALRATRA.Barcoding
{
    /// <summary>
    /// Barcode symbologies. Each known one carries its AIM symbology identifier, the three
    /// characters ("]" + code character + modifier) that a scanner set up to send them puts before
    /// the data; the scanners strip that prefix and report the symbology.
    /// </summary>
    public enum Symbology
    {
        Unknown,
        [StringValue("]A0")] Code39,
        [StringValue("]C0")] Code128,
        [StringValue("]C1")] GS1_128,
        [StringValue("]E0")] EAN13,
        [StringValue("]E4")] EAN8,
        [StringValue("]I0")] Interleaved2of5,
        [StringValue("]F0")] Codabar,
        [StringValue("]G0")] Code93,
        [StringValue("]L0")] PDF417,
        [StringValue("]d1")] DataMatrix,
        [StringValue("]Q1")] QR,
        [StringValue("]z0")] Aztec,
        [StringValue("]U0")] MaxiCode,
        [StringValue("]e0")] GS1DataBar
    }

    /// <summary>
    /// A string attached to an enum member.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class StringValueAttribute : Attribute
    {
        public StringValueAttribute(string value)
        {
            Value = value;
        }

        public string Value { get; private set; }

        /// <summary>
        /// The member's string, or null when it has none.
        /// </summary>
        public static string GetStringValue(Enum value)
        {
            FieldInfo field = value.GetType().GetField(value.ToString());
            StringValueAttribute attribute = field == null ? null : (StringValueAttribute)GetCustomAttribute(field, typeof(StringValueAttribute));
            return attribute == null ? null : attribute.Value;
        }
    }

    public static class StringValueExtensions
    {
        public static string GetStringValue(this Enum value)
        {
            return StringValueAttribute.GetStringValue(value);
        }
    }
}
