/*
 * Reports the association status of one component by its Guid, with an optional timestamp and a
 * response string.
 */
using BRIRAVIK.Data;
using System;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace BRIRAVIK.RailincProxy.DataContracts
{
    [DataContract]
    public class AssociationResponse
    {
        [DataMember]
        public Guid ComponentId { get; set; }

        [DataMember]
        public AssociationStatus Status { get; set; }

        /// <summary>
        /// Nullable, so a status can arrive without a time.
        /// </summary>
        [DataMember]
        public DateTimeOffset? Timestamp { get; set; }
        
        [DataMember]
        public string Response { get; set; }
    }
}
