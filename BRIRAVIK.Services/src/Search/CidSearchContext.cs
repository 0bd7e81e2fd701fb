namespace BRIRAVIK.Services.Search
{
    /// <summary>
    /// Searches by component id (CID).
    /// </summary>
    public class CidSearchContext : TextSearchContext
    {
        public string Cid
        {
            get { return SearchText; }
            set
            {
                SearchText = value;
                OnPropertyChanged();
            }
        }
    }
}
