namespace BRIRAVIK.Common.Messages
{
    /// <summary>
    /// Immutable message that turns the wait cursor on or off; the value is fixed at construction.
    /// </summary>
    public class ShowWaitCursorMessage
    {
        private readonly bool _value;
        /// <summary>
        /// The value to control
        /// the wait cursor as
        /// true or false
        /// </summary>
        public bool Value
        {
            get
            {
                return _value;
            }
        }

        public ShowWaitCursorMessage(bool value)
        {
            _value = value;
        }
    }
}
