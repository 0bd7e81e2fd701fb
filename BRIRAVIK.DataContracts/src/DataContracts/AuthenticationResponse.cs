/*
 * Login result: a UserAuthenticationID Guid plus the failure flags and message inherited from
 * ResponseBase.
 */
using System;
using System.Runtime.Serialization;

namespace BRIRAVIK.DataContracts
{
    [DataContract]
    public class AuthenticationResponse : ResponseBase
    {
        [DataMember]
        public Guid UserAuthenticationID { get; set; }
    }
}
