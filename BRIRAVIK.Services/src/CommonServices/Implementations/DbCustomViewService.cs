using System;
using System.Collections.Generic;
using System.Linq;
using BRIRAVIK.Data;
using BRIRAVIK.Security;
using BRIRAVIK.Services.Services;
using BRIRAVIK.Services.ViewModels;

namespace BRIRAVIK.Services.CommonServices.Implementations
{
    /// <summary>
    /// The custom views of a shop, kept in the CustomViews table; a view's name is unique within
    /// its shop.
    /// </summary>
    public class DbCustomViewService : ICustomViewService
    {
        public IEnumerable<CustomViewViewModel> GetAllCustomViews(string aarShopCode)
        {
            using (var db = Database.getEntities())
            {
                // Rows are materialized with the first ToList because ToViewModel is a C# method
                // that cannot be translated into the database query. The second ToList finishes
                // the mapping before the context is disposed.
                return db.CustomViews.Where(v => v.AARShopCode == aarShopCode).OrderBy(v => v.Name).ToList().Select(ToViewModel).ToList();
            }
        }

        public CustomViewViewModel GetCustomViewViewModel(string aarShopCode, string name)
        {
            using (var db = Database.getEntities())
            {
                var view = db.CustomViews.FirstOrDefault(v => v.AARShopCode == aarShopCode && v.Name == name);
                // Returns null when the shop has no view of that name.
                return view == null ? null : ToViewModel(view);
            }
        }

        public IEnumerable<string> GetCustomViewNames(string aarShopCode, string application)
        {
            using (var db = Database.getEntities())
            {
                return db.CustomViews.Where(v => v.AARShopCode == aarShopCode && v.Application == application).OrderBy(v => v.Name).Select(v => v.Name).ToList();
            }
        }

        public CustomView GetCustomView(string aarShopCode, string application, string name)
        {
            using (var db = Database.getEntities())
            {
                return db.CustomViews.FirstOrDefault(v => v.AARShopCode == aarShopCode && v.Application == application && v.Name == name);
            }
        }

        /// <summary>
        /// Stores the view in the shop, adding it when the shop has none of that name.
        /// </summary>
        public void AddOrUpdate(CustomViewViewModel view, string aarShopCode)
        {
            using (var db = Database.getEntities())
            {
                // Matches on shop and name only, not application. Saving a view whose name already
                // exists under another application reuses that row and changes its Application
                // below.
                var row = db.CustomViews.FirstOrDefault(v => v.AARShopCode == aarShopCode && v.Name == view.Name);
                if (row == null)
                {
                    // CreationDate and CreatedBy are set only when the row is added. Later saves
                    // change only the fields below.
                    row = db.CustomViews.Add(new CustomView
                    {
                        Name = view.Name,
                        AARShopCode = aarShopCode,
                        CreationDate = DateTimeOffset.Now,
                        CreatedBy = CurrentUser.Username
                    });
                }
                row.Application = view.ApplicationName;
                row.XamlData = view.XamlData;
                row.InspectionDefinitionName = view.InspectionDefinitionName;
                row.ModifiedBy = CurrentUser.Username;
                db.SaveChanges(CurrentUser.Username);
            }
        }

        public void Delete(string aarShopCode, string name)
        {
            using (var db = Database.getEntities())
            {
                // Removes every row matching shop and name. When none match, the save below has
                // nothing to write.
                db.CustomViews.RemoveRange(db.CustomViews.Where(v => v.AARShopCode == aarShopCode && v.Name == name));
                db.SaveChanges(CurrentUser.Username);
            }
        }

        private static CustomViewViewModel ToViewModel(CustomView view)
        {
            return new CustomViewViewModel
            {
                Name = view.Name,
                ApplicationName = view.Application,
                XamlData = view.XamlData,
                InspectionDefinitionName = view.InspectionDefinitionName
            };
        }
    }
}
