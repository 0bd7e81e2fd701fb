/*
 * Data-contract record of one logged call: ID names its request and response trace files,
 * MessageId pairs the reply with the request, and HasResponse marks that a response was logged.
 */
using System;
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace ALRATRA.WcfTraceLogger
{
    /// <summary>
    /// Represents a Transaction between a Client and a Service.
    /// </summary>
    [DataContract]
    public class Transaction
    {
        [DataMember(Name = "messageid")]
        public Guid MessageId { get; set; }
        [DataMember(Name = "id")]
        public String ID { get; set; }
        [DataMember(Name = "timestamp")]
        public DateTime Timestamp { get; set; }
        [DataMember(Name = "hasresponse")]
        public Boolean HasResponse { get; set; }
        [DataMember(Name = "arguments")]
        public Dictionary<String, String> Arguments { get; set; }
    }
}
