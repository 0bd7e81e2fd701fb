namespace BRIRAVIK.Services
{
    using System;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Collections.Generic;
    using BRIRAVIK.Common.Annotations;
    using BRIRAVIK.Data;
    using BRIRAVIK.Security;
    using BRIRAVIK.Services.ViewModels;

    /// <summary>This is the image operations property library</summary>
    public class DbImageService : IImageService
    {
        #region Private Data Members

        /// <summary>
        /// Cache of every image row, filled on first read of ImageStore; null means it must be
        /// reloaded, so writers reset it to null after a save or delete.
        /// </summary>
        private List<Image> _store = null;

        #endregion Private Data Members

        #region Private Properties

        /// <summary>
        ///     The private store
        /// </summary>
        private List<Image> ImageStore
        {
            get
            {
                // Loads every image from the database once; later reads return the cached list
                // until something sets _store back to null.
                if (_store == null)
                {
                    try
                    {
                        using (var db = Database.getEntities())
                        {
                            _store = db.Images.ToList();
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed load is only written to the console and leaves _store null, so
                        // the next read tries again; callers that enumerate the result will then
                        // get a null list.
                        Console.WriteLine(string.Format("{0}\n{1}", ex.Message, ex.InnerException));
                    }
                }

                return _store;
            }
        }

        #endregion Private Properties

        #region Public Methods

        /// <summary>
        ///     Get List of preloaded images from Database store
        /// </summary>
        /// <returns>The image List</returns>
        public IEnumerable<ImageViewModel> GetImages()
        {
            var images = new List<ImageViewModel>();
            // Every stored image, not just one page, is converted on each call; the cache avoids
            // only the database round trip.
            foreach (Image i in ImageStore)
                images.Add(GetViewModelFromStore(i));

            return images;
        }

        /// <summary>
        ///     Get an individual image by the ID
        /// </summary>
        /// <param name="id">ID of the image</param>
        /// <returns>the image viewmodel if found, if not null</returns>
        public ImageViewModel ImageByID(int id)
        {
            // Reads from the cache, not the database, so an image saved by another process is not
            // seen until this instance resets its cache. A missing id gives null.
            ImageViewModel img = GetViewModelFromStore(ImageStore.FirstOrDefault(i => i.ID == id));
            return img;
        }

        /// <summary>
        ///     Gets an individual image
        /// </summary>
        /// <param name="name">The name of the image</param>
        /// <returns>The image in the desired format</returns>
        public ImageViewModel ImageByName(string name)
        {
            // Unlike ImageByID this queries the database directly, so it sees rows the cache does
            // not hold yet; if names repeat, the first match wins.
            using (var db = Database.getEntities())
            {
                ImageViewModel f = GetViewModelFromStore(db.Images.FirstOrDefault(i => i.Name == name));
                return f;
            }
        }

        /// <summary>
        ///     Save an image to the database
        /// </summary>
        /// <param name="image"> the image to save</param>
        /// <returns>true if the operation is a success, false otherwise</returns>
        public bool Save(ImageViewModel image)
        {
            using (var db = Database.getEntities())
            {
                // A null Id matches no row, so a view model without an Id always creates a new
                // image rather than overwriting one.
                Image img = db.Images.FirstOrDefault(i =>
                                                     image.Id != null
                                                         ? i.ID == image.Id
                                                         : false);

                if (img == null)
                {
                    img = new Image();
                    db.Images.Add(img);
                }

                img.Name = image.Name;
                img.Image1 = image.Image;
                img.Format = image.Format;

                // SaveChanges must run before reading img.ID, because the database assigns the key
                // of a new row during the save.
                db.SaveChanges(CurrentUser.Username);
                // Writes the new key back into the caller's view model, so saving the same object
                // again updates that row instead of adding a second one.
                image.Id = img.ID;
                // Drops the whole cache so the next read reloads it with the saved image.
                _store = null;

                return true;
            }
        }

        /// <summary>
        /// Searches for an image and removes it from the database if found
        /// If the image is in use, the method will throw an Exception
        /// </summary>
        /// <param name="image"></param>
        /// <exception cref="Exception">The image is in use and cannot be deleted</exception>
        public void Delete(ImageViewModel image)
        {
            using (var db = Database.getEntities())
            {
                // A view model without an Id finds nothing, and the call then only clears the
                // cache.
                Image img = db.Images.FirstOrDefault(i => (image.Id.HasValue ? i.ID == image.Id : false));
                if (img != null)
                {
                    //Make sure image is not in use
                    if (img.ComponentTypes.Any() || img.ElementLookups.Any())
                    {
                        // The image is still referenced by component types or element lookups; it
                        // is refused before Remove so no referencing row is left pointing at a
                        // deleted image.
                        throw new Exception(string.Format("Image {0}(Id={1}) is in use and cannot be deleted", image.Name, image.Id));
                    }

                    db.Images.Remove(img);
                    db.SaveChanges(CurrentUser.Username);
                }

                // Cleared even when nothing was deleted, which forces a reload on the next read.
                _store = null;
            }
        }

        /// <summary>
        ///     Identifies if an image is already in use
        /// </summary>
        /// <param name="id"> The identifier of the image</param>
        /// <returns>true if the image exists and is in use, false otherwise</returns>
        public bool InUse(int id)
        {
            using (var db = Database.getEntities())
            {
                Image img = db.Images.FirstOrDefault(i => id == i.ID);

                // An id with no matching row counts as not in use.
                return img != null && (img.ComponentTypes.Any() || img.ElementLookups.Any());
            }
        }

        /// <summary>
        ///     Removes a preloaded image from the store
        /// </summary>
        /// <param name="id"> the id associated with the given image</param>
        public void Delete(int id)
        {
            using (var db = Database.getEntities())
            {
                // This overload does not check ComponentTypes or ElementLookups before removing,
                // unlike Delete(ImageViewModel).
                Image img = db.Images.FirstOrDefault(i => id == i.ID);

                if (img != null)
                {
                    db.Images.Remove(img);
                    db.SaveChanges(CurrentUser.Username);
                    // Patches the cached list in place instead of clearing it; if the cache was
                    // never loaded there is nothing to patch.
                    Image oldimg = _store == null ? null : _store.FirstOrDefault(i => i.ID == id);
                    if (oldimg != null)
                    {
                        _store.Remove(oldimg);
                    }
                }
            }
        }

        /// <summary>
        ///     Translates database image into an ImageViewModel for use in Application
        /// </summary>
        /// <param name="image"> The image get</param>
        /// <returns></returns>
        private ImageViewModel GetViewModelFromStore(Image image)
        {
            try
            {
                // A null row, as FirstOrDefault returns for no match, maps to a null view model.
                if (image == null)
                    return null;

                var imageVm = new ImageViewModel
                {
                    Id = image.ID,
                    Name = image.Name,
                    Image = image.Image1,                    
                    Format = image.Format,
                    Source = image.Source
                };
                return imageVm;
            }
            catch (Exception ex)
            {
                // Any failure while copying fields is logged to the console and turned into null,
                // the same result as a missing image.
                Console.WriteLine(ex);
                return null;
            }
        }

        #endregion Public Methods
    }
}
