using System.Collections.Generic;

namespace BRIRAVIK.Services.Search
{
    /// <summary>
    /// The columns chosen for a search's results.
    /// </summary>
    public class FieldDefinitionList : List<FieldDefinition>
    {
        public FieldDefinitionList()
        {
        }

        public FieldDefinitionList(IEnumerable<FieldDefinition> fields) : base(fields)
        {
        }
    }
}
