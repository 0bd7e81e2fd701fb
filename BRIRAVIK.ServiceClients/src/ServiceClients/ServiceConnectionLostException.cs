/*
 * Defines an exception for a failed or lost service connection, with constructors that all pass a
 * message and an optional inner exception to Exception.
 */
using System;

namespace BRIRAVIK.ServiceClients
{
    public class ServiceConnectionLostException : Exception
    {
        /// <summary>
        /// Chains to the message-only constructor with a fixed default text.
        /// </summary>
        public ServiceConnectionLostException()
            :this("Failed to establish connection to the service.")
        {

        }
        /// <summary>
        /// Passes null as the inner exception.
        /// </summary>
        public ServiceConnectionLostException(string message)
            : base(message, null)
        {

        }

        public ServiceConnectionLostException(string message, Exception innerException)
            : base(message, innerException)
        {

        }
    }
}
