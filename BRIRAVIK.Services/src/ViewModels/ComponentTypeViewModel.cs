using System.Collections.Generic;
using System.Linq;
using BRIRAVIK.Services.Search;

namespace BRIRAVIK.Services.ViewModels
{
    /// <summary>
    /// A kind of component (wheel, axle, bearing, wheelset...); one with subcomponent types is an
    /// assembly type.
    /// </summary>
    [ExpressionBuilderIncludeToken]
    public class ComponentTypeViewModel
    {
        private ComponentTypeFields _fields;

        [ExpressionBuilderIncludeToken]
        public string Name { get; set; }

        [ExpressionBuilderIncludeToken]
        public string Description { get; set; }

        public string JobCode { get; set; }

        public string Qualifier { get; set; }

        public bool IsMountable { get; set; }

        public int? ImageId { get; set; }

        /// <summary>
        /// The type's picture (an ImageSource).
        /// </summary>
        public object Image { get; set; }

        public List<string> SubComponentTypes { get; set; } = new List<string>();

        public List<string> AssemblyTypes { get; set; } = new List<string>();

        /// <summary>
        /// The search fields of the type, by id; an unknown id gives null.
        /// </summary>
        public ComponentTypeFields Fields => _fields ?? (_fields = new ComponentTypeFields(this));

        /// <summary>
        /// The type's name, as the services that key fields by a type read it.
        /// </summary>
        public override string ToString() => Name;

        public class ComponentTypeFields
        {
            private readonly ComponentTypeViewModel _type;

            internal ComponentTypeFields(ComponentTypeViewModel type)
            {
                _type = type;
            }

            public FieldDefinition this[string id] => _type.SubComponentTypes?.Any() == true
                ? ServiceLocator.Instance.GetService<IAssemblyService>()?.GetField(id, _type.Name)
                : ServiceLocator.Instance.GetService<IComponentService>()?.GetField(id, _type.Name);
        }
    }
}
