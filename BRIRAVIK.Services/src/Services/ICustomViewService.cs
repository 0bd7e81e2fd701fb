using System.Collections.Generic;
using BRIRAVIK.Data;
using BRIRAVIK.Services.ViewModels;

namespace BRIRAVIK.Services.Services
{
    /// <summary>
    /// The custom views of a shop: XAML kept in the database under a name, per application (for
    /// example the data templates of the location map, or an inspection's view).
    /// </summary>
    public interface ICustomViewService
    {
        IEnumerable<CustomViewViewModel> GetAllCustomViews(string aarShopCode);
        CustomViewViewModel GetCustomViewViewModel(string aarShopCode, string name);
        IEnumerable<string> GetCustomViewNames(string aarShopCode, string application);
        CustomView GetCustomView(string aarShopCode, string application, string name);
        void AddOrUpdate(CustomViewViewModel view, string aarShopCode);
        void Delete(string aarShopCode, string name);
    }
}
