namespace BRIRAVIK.Security
{
    using System;

    /// <summary>
    /// Specifies the reason login failed.
    /// </summary>
    public class LoginFailedEventArgs : EventArgs
    {
        #region Constants and Fields

        /// <summary>
        /// The _message.
        /// </summary>
        private readonly string _message;

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="LoginFailedEventArgs"/> class.
        /// </summary>
        /// <param name="message">
        /// The message.
        /// </param>
        public LoginFailedEventArgs(string message)
        {
            // Stored exactly as passed, with no null check, so Message can be null or empty; the
            // field is readonly, so handlers cannot change the reason once raised.
            this._message = message;
        }
        #endregion

        #region Properties

        /// <summary>
        /// Gets the message.
        /// </summary>
        public string Message
        {
            get
            {
                return this._message;
            }
        }

        #endregion
    }
}
