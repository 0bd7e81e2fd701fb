/*
 * Answer to a search validity check, alongside the ComponentResponse members.
 */
using System.Runtime.Serialization;

namespace BRIRAVIK.DataContracts
{
    [DataContract]
    public class GetIsSearchValidResponse : ComponentResponse
    {
        /// <summary>
        /// Nullable, so it can hold true, false or no answer.
        /// </summary>
        [DataMember]
        public bool? Response { get; set; }
    }
}
