using System.Runtime.Serialization;

namespace NorraZo.Models
{
    /// <summary>
    /// A station's request for help, mailed to support with its files attached: what a feature request
    /// carries, with a ticket number and more addresses to copy.
    /// </summary>
    [DataContract]
    public class GetHelpRequest : GetRequestFeature
    {
        [DataMember]
        public string TicketNumber { get; set; }

        /// <summary>
        /// More addresses to copy, separated by commas.
        /// </summary>
        [DataMember]
        public string CcList { get; set; }
    }
}
