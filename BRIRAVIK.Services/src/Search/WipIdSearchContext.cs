namespace BRIRAVIK.Services.Search
{
    /// <summary>
    /// Searches by work-in-progress id.
    /// </summary>
    public class WipIdSearchContext : TextSearchContext
    {
        private bool _includeDemounted;

        public string WipId
        {
            get { return SearchText; }
            set
            {
                SearchText = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Also finds assemblies the WIP id's component was demounted from.
        /// </summary>
        public bool IncludeDemounted
        {
            get { return _includeDemounted; }
            set
            {
                if (_includeDemounted == value) return;
                _includeDemounted = value;
                OnPropertyChanged();
            }
        }
    }
}
