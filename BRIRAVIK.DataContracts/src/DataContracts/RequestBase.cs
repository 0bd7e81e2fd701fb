/*
 * Request base whose UserAuthenticationID is sent with each derived request.
 */
using System;
using System.Runtime.Serialization;

namespace BRIRAVIK.DataContracts
{
    [DataContract]
    public class RequestBase
    {
        [DataMember]
        public Guid UserAuthenticationID { get; set; }
    }
}
