using System.Runtime.Serialization;
using System.Windows.Media;
using System.Xml.Serialization;
using BRIRAVIK.Services;
using BRIRAVIK.Services.ViewModels;

namespace BRIRAVIK.Dashboard
{
    /// <summary>
    /// Shows one of the stored images. The widget keeps the image's id; the picture is read from
    /// the image service on each refresh.
    /// </summary>
    public class ImageWidget : ViewWidget<ImageWidgetView, ImageWidgetConfigurationView>
    {
        /// <summary>
        /// Zero until set. Refresh passes it to the image service as it is.
        /// </summary>
        private int _imageId;
        private ImageViewModel _image;
        private string _backgroundColor = "DarkGray";
        private Stretch _stretch = Stretch.Uniform;

        private ImageWidget()
        {
        }

        public ImageWidget(Dashboard dashboard) : base(dashboard, new WidgetSize(1, 1))
        {
        }

        public int ImageId
        {
            get { return _imageId; }
            set
            {
                if (value == _imageId) return;
                _imageId = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Left out of both serializers, so after loading it stays null until Refresh fills it from
        /// ImageId.
        /// </summary>
        [XmlIgnore]
        [IgnoreDataMember]
        public ImageViewModel Image
        {
            get { return _image; }
            set
            {
                if (Equals(value, _image)) return;
                _image = value;
                OnPropertyChanged();
            }
        }

        public string BackgroundColor
        {
            get { return _backgroundColor; }
            set
            {
                if (value == _backgroundColor) return;
                _backgroundColor = value;
                OnPropertyChanged();
            }
        }

        public Stretch Stretch
        {
            get { return _stretch; }
            set
            {
                if (value == _stretch) return;
                _stretch = value;
                OnPropertyChanged();
            }
        }

        public override void Refresh()
        {
            // Whatever the service returns for the id replaces Image. The change is raised only
            // when the result differs by Equals.
            Image = ServiceLocator.Instance.GetService<IImageService>().ImageByID(ImageId);
        }
    }
}
