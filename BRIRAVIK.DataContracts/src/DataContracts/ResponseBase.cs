/*
 * Common response fields: separate flags for authentication failure and transaction failure plus a
 * message, so errors travel inside the normal response body.
 */
using System.Runtime.Serialization;

namespace BRIRAVIK.DataContracts
{
    [DataContract]
    public class ResponseBase
    {
        [DataMember]
        public bool AuthenticationFailed { get; set; }

        [DataMember]
        public bool TransactionFailed { get; set; }

        [DataMember]
        public string ResponseMessage { get; set; }
    }
}
