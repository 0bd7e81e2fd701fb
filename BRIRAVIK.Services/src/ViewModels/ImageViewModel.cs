using System;
using System.Xml.Serialization;

namespace BRIRAVIK.Services.ViewModels
{
    /// <summary>
    /// A stored picture (lookup images, component type images, location maps).
    /// </summary>
    [Serializable]
    public class ImageViewModel : ViewModelBase
    {
        private int? _id;
        private string _name;
        private byte[] _image;
        private string _format;
        [NonSerialized] private object _source;

        /// <summary>
        /// Null until the image is saved.
        /// </summary>
        public int? Id { get => _id; set => SetProperty(ref _id, value); }

        public string Name { get => _name; set => SetProperty(ref _name, value); }

        /// <summary>
        /// The picture's file bytes.
        /// </summary>
        public byte[] Image { get => _image; set => SetProperty(ref _image, value); }

        public string Format { get => _format; set => SetProperty(ref _format, value); }

        /// <summary>
        /// The picture decoded for display (an ImageSource); saved dashboards keep the bytes only.
        /// </summary>
        [XmlIgnore]
        public object Source { get => _source; set => SetProperty(ref _source, value); }
    }

    /// <summary>
    /// The picture shown for a component.
    /// </summary>
    public class ComponentImageViewModel
    {
        public ImageViewModel Image { get; set; }
    }

    /// <summary>
    /// A file attached to a component or assembly.
    /// </summary>
    public class AttachmentViewModel
    {
        public Guid ID { get; set; }

        public Guid ObjectId { get; set; }

        public string ObjectTypeName { get; set; }

        public DateTimeOffset? Timestamp { get; set; }

        public string Username { get; set; }

        public string FileName { get; set; }
    }
}
