/*
 * Returns the next load number as a string.
 */
using System.Runtime.Serialization;

namespace BRIRAVIK.DataContracts
{
    [DataContract]
    public class NextLoadNumberResponse : ResponseBase
    {
        [DataMember]
        public string LoadNumber { get; set; }
    }
}
