namespace BRIRAVIK.Services.Search
{
    /// <summary>
    /// A node of the field tree a search service offers: a FieldDefinition, or a
    /// FieldDefinitionGroup holding more nodes.
    /// </summary>
    public interface IFieldNode
    {
        string DisplayName { get; }
    }
}
