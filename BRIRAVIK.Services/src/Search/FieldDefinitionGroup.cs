using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace BRIRAVIK.Services.Search
{
    /// <summary>
    /// A named branch of the field tree. Groups nest, so a field may sit at any depth.
    /// </summary>
    public class FieldDefinitionGroup : IFieldNode
    {
        public string DisplayName { get; set; }

        public ObservableCollection<IFieldNode> Fields { get; set; } = new ObservableCollection<IFieldNode>();

        /// <summary>
        /// Finds a field by id, ignoring case, here first and then in the nested groups in their
        /// order. Null when no field of this branch has the id.
        /// </summary>
        public FieldDefinition FindField(string id)
        {
            return Fields.OfType<FieldDefinition>().FirstOrDefault(f => string.Equals(f.Id, id, StringComparison.OrdinalIgnoreCase))
                ?? Fields.OfType<FieldDefinitionGroup>().Select(g => g.FindField(id)).FirstOrDefault(f => f != null);
        }

        public override string ToString()
        {
            return DisplayName;
        }
    }
}
