/*
 * Supplies one localized message looked up by key, falling back to built-in English text.
 */
using BRIRAVIK.Services;


namespace ShopManager.Helpers
{
    internal class ResourceStringsHelper
    {
        public static string OneOrMoreFollowingIdsAreDuplicate => ServiceLocator.Instance.GetService<IResourceService>().GetValue("OneOrMoreFollowingIdsAreDuplicate", "One or more of the following ids are duplicate:");
    }
}
