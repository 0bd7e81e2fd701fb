using System.Collections.Generic;
using BRIRAVIK.Services.ViewModels;

namespace BRIRAVIK.Services
{
    /// <summary>
    /// Images kept in the database.
    /// </summary>
    public interface IImageService
    {
        IEnumerable<ImageViewModel> GetImages();
        /// <summary>
        /// Images are found by int id or by name; Delete and InUse also take the id.
        /// </summary>
        ImageViewModel ImageByID(int id);
        ImageViewModel ImageByName(string name);
        bool Save(ImageViewModel image);
        void Delete(ImageViewModel image);
        bool InUse(int id);
        void Delete(int id);
    }
}
