using System;
using System.Reflection;

namespace BRIRAVIK.Services.Search
{
    /// <summary>
    /// A kind of search a screen offers: its name, the SearchContext type and the arguments that
    /// type's constructor takes, such as the date fields for a DateSearchContext.
    /// </summary>
    public class SearchContextType
    {
        public SearchContextType(string name, Type type, params object[] arguments)
        {
            Name = name;
            Type = type;
            Arguments = arguments;
        }

        public string Name { get; }

        public Type Type { get; }

        public object[] Arguments { get; }

        /// <summary>
        /// A new context of this kind, named after it. Arguments left out take the constructor's
        /// defaults.
        /// </summary>
        public SearchContext CreateSearchContext()
        {
            var context = (SearchContext)Activator.CreateInstance(Type, BindingFlags.Public | BindingFlags.Instance | BindingFlags.CreateInstance | BindingFlags.OptionalParamBinding, null, Arguments, null);
            context.Name = Name;
            return context;
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
