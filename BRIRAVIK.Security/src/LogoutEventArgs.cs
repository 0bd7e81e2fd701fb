namespace BRIRAVIK.Security
{
    using System;

    /// <summary>
    /// The logout event args.
    /// </summary>
    public class LogoutEventArgs : EventArgs
    {
        #region Constants and Fields

        /// <summary>
        /// The _message.
        /// </summary>
        private readonly string _message;

        /// <summary>
        /// The _suppress login dialog.
        /// </summary>
        private readonly bool _suppressLoginDialog;

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="LogoutEventArgs"/> class.
        /// </summary>
        public LogoutEventArgs()
            : this(string.Empty, false)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="LogoutEventArgs"/> class.
        /// </summary>
        /// <param name="suppressLoginDialog">
        /// The suppress login dialog.
        /// </param>
        public LogoutEventArgs(bool suppressLoginDialog)
            : this(string.Empty, suppressLoginDialog)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="LogoutEventArgs"/> class.
        /// </summary>
        /// <param name="message">
        /// The message.
        /// </param>
        public LogoutEventArgs(string message)
            : this(message, false)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="LogoutEventArgs"/> class.
        /// </summary>
        /// <param name="message">
        /// The message.
        /// </param>
        /// <param name="suppressLoginDialog">
        /// The suppress login dialog.
        /// </param>
        public LogoutEventArgs(string message, bool suppressLoginDialog)
        {
            // Only the string-taking overloads pass a caller's value here; the others pass
            // string.Empty, so Message is null only when a caller explicitly passes null.
            this._message = message;
            // Every overload that omits this flag passes false, so by default the login dialog is
            // not suppressed. Both fields are readonly, so every handler sees the values set here.
            this._suppressLoginDialog = suppressLoginDialog;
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

        /// <summary>
        /// Gets a value indicating whether suppress login dialog.
        /// </summary>
        public bool SuppressLoginDialog
        {
            get
            {
                return this._suppressLoginDialog;
            }
        }

        #endregion
    }
}
