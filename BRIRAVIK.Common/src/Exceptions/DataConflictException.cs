using System;

namespace BRIRAVIK.Common.Exceptions
{
    /// <summary>
    /// Thrown when a change conflicts with the state of the data, such as deleting a shipment
    /// that is no longer incomplete; its message says why.
    /// </summary>
    public class DataConflictException : Exception
    {
        public DataConflictException(string message)
            : base(message)
        {
        }
    }
}
