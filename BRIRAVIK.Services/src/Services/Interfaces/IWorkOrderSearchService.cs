
namespace BRIRAVIK.Services.Services.Interfaces
{
    /// <summary>
    /// Work order searches.
    /// </summary>
    public interface IWorkOrderSearchService : ISearchService
    {
    }
}
