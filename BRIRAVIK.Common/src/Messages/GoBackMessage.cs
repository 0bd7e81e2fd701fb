namespace BRIRAVIK.Common.Messages
{
    /// <summary>
    /// A general message to signal that the system should move back
    /// to the previous display.
    /// </summary>
    public class GoBackMessage
    {
    }
}
