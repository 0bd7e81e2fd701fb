/*
 * Message type that carries the key of a chosen search result.
 */
namespace ShopManager.Messages {
    public class SearchResultSelectedMessage {
        public object Key { get; set; }
    }
}
