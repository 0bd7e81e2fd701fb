using System;
using System.Linq;
using System.Linq.Dynamic.Core;

namespace BRIRAVIK.Services.Search
{
    /// <summary>
    /// A condition of a result style, checked against the values of a result row. JoinType tells
    /// how it joins the style's conditions before it.
    /// </summary>
    public class StyleCondition : PocoSearchCondition
    {
        public JoinType JoinType { get; set; }

        /// <summary>
        /// True when the row has a value for the condition's field that compares to the
        /// condition's value, taken as the type of the row's value.
        /// </summary>
        public bool Evaluate(IQueryable<Field> fields)
        {
            var id = Field?.Id;
            var field = fields.FirstOrDefault(f => string.Equals(f.Name, id, StringComparison.OrdinalIgnoreCase));
            if (field == null) return false;
            // A missing value takes the field's value type; a nullable element lets a value compare
            // with a missing one.
            var declared = Nullable.GetUnderlyingType(Field?.DataType ?? typeof(object)) ?? Field?.DataType;
            var type = field.Value?.GetType() ?? (declared?.IsValueType == true ? declared : typeof(object));
            var values = Array.CreateInstance(type.IsValueType ? typeof(Nullable<>).MakeGenericType(type) : type, 1);
            values.SetValue(field.Value, 0);
            return values.AsQueryable().Where($"it {RelationalOperator} @0", ValueAs(type)).Any();
        }
    }
}
