namespace BRIRAVIK.Services.Search
{
    /// <summary>
    /// Searches by the serial number element of a component type.
    /// </summary>
    public class SerialNumberSearchContext : TextSearchContext
    {
        public SerialNumberSearchContext()
        {
        }

        public SerialNumberSearchContext(string componentType, string elementId)
        {
            ComponentType = componentType;
            ElementId = elementId;
        }

        public string SerialNumber
        {
            get { return SearchText; }
            set
            {
                SearchText = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The component type whose element holds the serial number; null for every type.
        /// </summary>
        public string ComponentType { get; set; }

        public string ElementId { get; set; }
    }
}
