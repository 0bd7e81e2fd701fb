using System.Collections.Generic;
using System.Linq;
using BRIRAVIK.Common;
using BRIRAVIK.Services;
using BRIRAVIK.Services.ViewModels;

namespace SystemManager
{
    /// <summary>
    /// Tool pane that lists the saved images and opens each in its document (ImageSetupViewModel),
    /// which refreshes the list after a save.
    /// </summary>
    public class ManageImagesViewModel : ToolViewModel
    {
        private List<ImageViewModel> _images;
        private DelegateCommand _openImageCommand;

        public ManageImagesViewModel(SystemManagerViewModel workspace) : base(workspace)
        {
            Refresh();
        }

        public List<ImageViewModel> Images
        {
            get { return _images; }
            set
            {
                _images = value;
                OnPropertyChanged("Images");
            }
        }

        /// <summary>
        /// Shows the image passed in its open document, or in a new one.
        /// </summary>
        public DelegateCommand OpenImageCommand => _openImageCommand ?? (_openImageCommand = new DelegateCommand(
            o =>
            {
                if (o is ImageViewModel image)
                    _workspace.Open(_workspace.Documents.OfType<ImageSetupViewModel>().FirstOrDefault(d => d.Image.Id == image.Id)
                                    ?? new ImageSetupViewModel(_workspace) { Image = image });
            }));

        public override void Refresh()
        {
            Images = ServiceLocator.Instance.GetService<IImageService>().GetImages().OrderBy(i => i.Name).ToList();
        }
    }
}
