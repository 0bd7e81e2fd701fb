/*
 * Reflection helpers that read an enum type's public static fields, which are its declared
 * members. GetValues uses the instance's own type, while the name helpers inspect the type passed
 * in and ignore the extended instance.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace ALRATRA.Extensions
{
    public static class EnumExtensions
    {
        public static IEnumerable<System.Enum> GetValues(this System.Enum enumeration)
        {
            var values = new List<System.Enum>();
            var fields =
                enumeration.GetType().GetFields(BindingFlags.Static | BindingFlags.Public);
            foreach (var field in fields)
            {
                // Static fields ignore the target argument, so any instance yields the same
                // values.
                values.Add((System.Enum)field.GetValue(enumeration));
            }
            return values;
        }

        public static string[] GetNameList(this System.Enum enumeration, System.Type enumType)
        {
            var fields =
                enumType.GetFields(BindingFlags.Static | BindingFlags.Public);
            return fields.Select(f => f.Name).ToArray();
        }

        public static string GetName(this System.Enum enumeration, System.Type enumType, object value)
        {
            var fields =
                enumType.GetFields(BindingFlags.Static | BindingFlags.Public);
            foreach (var fieldInfo in fields)
            {
                // Compares against value.ToString(), so an enum value matches by name, while a
                // plain int 2 becomes "2" and returns null.
                if (fieldInfo.Name == value.ToString()) return fieldInfo.Name;
            }
            return null;
        }
    }
}
