using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Runtime.CompilerServices;

namespace BRIRAVIK.Services.Search
{
    /// <summary>
    /// One condition of an advanced search: a field, a relational operator (==, !=, &lt;, &lt;=,
    /// &gt;, &gt;=) and a value. The value is taken as the field's data type; the text "null"
    /// stands for no value.
    /// </summary>
    public class PocoSearchCondition : INotifyPropertyChanged
    {
        private FieldDefinition _field;
        private string _relationalOperator = "==";
        private object _value;

        public FieldDefinition Field
        {
            get { return _field; }
            set
            {
                if (Equals(_field, value)) return;
                _field = value;
                OnPropertyChanged();
            }
        }

        public string RelationalOperator
        {
            get { return _relationalOperator; }
            set
            {
                if (_relationalOperator == value) return;
                _relationalOperator = value;
                OnPropertyChanged();
            }
        }

        public object Value
        {
            get { return _value; }
            set
            {
                if (Equals(_value, value)) return;
                _value = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Keeps the items of the query whose field compares to the value; the query keeps its
        /// element type.
        /// </summary>
        public IQueryable Evaluate(IQueryable source)
        {
            return source.Where($"({Field.Selector}) {RelationalOperator} @0", ValueAs(Field.DataType));
        }

        /// <summary>
        /// The value converted to the given type where its converter takes the value's type; as it
        /// is otherwise.
        /// </summary>
        protected object ValueAs(Type type)
        {
            if (Value == null || Value is string text && text.Equals("null", StringComparison.OrdinalIgnoreCase))
                return null;
            var target = type == null ? null : Nullable.GetUnderlyingType(type) ?? type;
            if (target == null || target.IsInstanceOfType(Value))
                return Value;
            var converter = TypeDescriptor.GetConverter(target);
            return converter.CanConvertFrom(Value.GetType()) ? converter.ConvertFrom(null, CultureInfo.InvariantCulture, Value) : Value;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
