/*
 * Reports the registration status of one component by its Guid, with an optional registration date
 * and a response string.
 */
using BRIRAVIK.Data;
using System;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace BRIRAVIK.RailincProxy.DataContracts
{
    [DataContract]
    public class RegistrationResponse
    {
        [DataMember]
        public Guid ComponentGuid { get; set; }

        [DataMember]
        public RegistrationStatus RegistrationStatus { get; set; }

        /// <summary>
        /// Nullable, so a status can arrive without a registration date.
        /// </summary>
        [DataMember]
        public DateTimeOffset? RegistrationDate { get; set; }
        
        [DataMember]
        public string Response { get; set; }
    }
}
