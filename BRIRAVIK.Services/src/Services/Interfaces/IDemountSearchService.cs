using BRIRAVIK.Services.ViewModels;

namespace BRIRAVIK.Services.Services.Interfaces
{
    /// <summary>
    /// Demount searches.
    /// </summary>
    public interface IDemountSearchService : ISearchService
    {
    }
}
