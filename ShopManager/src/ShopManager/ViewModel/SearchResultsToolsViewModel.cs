/*
 * Declares SearchResultsToolsViewModel, a class with no members.
 */
namespace ShopManager.ViewModel
{
    public class SearchResultsToolsViewModel
    {
    }
}
