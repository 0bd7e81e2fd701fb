namespace BRIRAVIK.Services.ViewModels
{
    /// <summary>
    /// What the expression editor looks up for an item: its display name or its id path.
    /// </summary>
    public enum TokenIdType
    {
        Name,
        Id
    }
}
