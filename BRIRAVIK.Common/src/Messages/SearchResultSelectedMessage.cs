namespace BRIRAVIK.Common.Messages
{
    /// <summary>
    /// Message sent when the user picks an item from search results.
    /// </summary>
    public class SearchResultSelectedMessage
    {
        /// <summary>
        /// The key of item selected.
        /// </summary>
        public object Key
        {
            get;
            set;
        }
    }
}
