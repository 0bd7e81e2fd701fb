namespace BRIRAVIK.Common.Messages
{
    /// <summary>
    /// Message that asks for the image specification with this id to be edited.
    /// </summary>
    public class EditImageMessage
    {
        /// <summary>
        /// The image specification to be edited
        /// </summary>
        public int? ImageId
        {
            get;
            set;
        }
    }
}
