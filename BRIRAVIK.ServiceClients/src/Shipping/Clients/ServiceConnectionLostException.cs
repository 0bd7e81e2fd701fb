/*
 * Defines an exception for a failed service connection, whose constructors all pass their
 * arguments to Exception.
 */
namespace BRIRAVIK.Shipping.Clients
{
    using System;

    public class ServiceConnectionLostException : Exception
    {
        /// <summary>
        /// With no arguments, a fixed default message is used.
        /// </summary>
        public ServiceConnectionLostException() : base("Failed to establish connection to the service.")
        {
        }

        public ServiceConnectionLostException(string message) : base(message)
        {
        }

        /// <summary>
        /// Keeps the underlying failure as InnerException.
        /// </summary>
        public ServiceConnectionLostException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
