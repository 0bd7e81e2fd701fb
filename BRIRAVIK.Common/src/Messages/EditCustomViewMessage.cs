namespace BRIRAVIK.Common.Messages
{
    /// <summary>
    /// Message that asks for the named custom view to be opened for editing.
    /// </summary>
    public class EditCustomViewMessage
    {
        /// <summary>
        /// The custom view to be edited
        /// </summary>
        public string CustomViewName
        {
            get;
            set;
        }
    }
}
