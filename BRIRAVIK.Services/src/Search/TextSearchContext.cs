namespace BRIRAVIK.Services.Search
{
    /// <summary>
    /// Searches by a text the user types. Result values that hold the text are marked.
    /// </summary>
    public class TextSearchContext : SearchContext
    {
        private string _searchText;

        public string SearchText
        {
            get { return _searchText; }
            set
            {
                if (_searchText == value) return;
                _searchText = value;
                OnPropertyChanged();
            }
        }

        public override string AsString => $"{Name}: {SearchText}";
    }
}
