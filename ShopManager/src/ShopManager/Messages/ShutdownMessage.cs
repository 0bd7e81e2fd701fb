/*
 * Message type with no data; sending it alone signals shutdown.
 */
namespace ShopManager.Messages {
    public class ShutdownMessage {
    }
}
