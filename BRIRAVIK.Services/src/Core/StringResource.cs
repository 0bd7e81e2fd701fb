using BRIRAVIK.Services.ViewModels;

namespace BRIRAVIK.Services
{
    /// <summary>
    /// One resource string: its id with its default-culture and current-culture texts (the
    /// string resources editor), or with one culture's value (IResourceService.SaveResource).
    /// </summary>
    public class StringResource : ViewModelBase
    {
        private string _id;
        private string _defaultValue;
        private string _currentValue;

        public string Id
        {
            get { return _id; }
            set { _id = value; OnPropertyChanged(); }
        }

        public string DefaultValue
        {
            get { return _defaultValue; }
            set { _defaultValue = value; OnPropertyChanged(); }
        }

        public string CurrentValue
        {
            get { return _currentValue; }
            set { _currentValue = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// True for a row added in the editor and not yet stored.
        /// </summary>
        public bool New { get; set; } = true;

        public string CultureName { get; set; }

        public string Value { get; set; }
    }
}
