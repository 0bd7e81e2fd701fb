/*
 * An empty message type with only a parameterless constructor and no members.
 */
namespace BRIRAVIK.Services
{
    public class LoadedMessage
    {
        public LoadedMessage()
        {
        }
    }
}
