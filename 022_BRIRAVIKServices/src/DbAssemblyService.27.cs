using BRIRAVIK.Services.Services.Interfaces;

namespace BRIRAVIK.Services
{
    public partial class DbAssemblyService : IAssemblyService, ISearchService
    {
    }
}
