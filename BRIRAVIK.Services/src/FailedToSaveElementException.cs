using System;

namespace BRIRAVIK.Services
{
    /// <summary>
    /// Thrown when an element could not be saved.
    /// </summary>
    public class FailedToSaveElementException : Exception
    {
        /// <summary>
        /// Message detailing the reason this exception was thrown.
        /// </summary>
        public string Message { get; set; }

        public FailedToSaveElementException(string message)
            : base(message ?? "Failed to save element.")
        {
            // A null message falls back to the same default text passed to the base constructor.
            // This property hides Exception.Message.
            Message = message ?? "Failed to save element.";
        }
    }
}
