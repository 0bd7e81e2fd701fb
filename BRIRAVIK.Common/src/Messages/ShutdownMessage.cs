/*
 * Carries no data; receivers act on the message type alone.
 */
namespace BRIRAVIK.Common.Messages
{
    public class ShutdownMessage
    {
    }
}
