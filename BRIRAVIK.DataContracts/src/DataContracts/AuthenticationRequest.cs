using System.Runtime.Serialization;

namespace BRIRAVIK.DataContracts
{
    /// <summary>
    /// Sent before any other call; it is the only request here that does not derive from
    /// RequestBase.
    /// </summary>
    [DataContract]
    public class AuthenticationRequest
    {
        /// <summary>
        /// The user's LORRANIA name
        /// </summary>
        [DataMember]
        public string UserName { get; set; }

        /// <summary>
        /// The user's LORRANIA password
        /// </summary>
        [DataMember]
        public string Password { get; set; }

        /// <summary>
        /// The shop's AAR shop code
        /// </summary>
        [DataMember]
        public string AARShopCode { get; set; }

        /// <summary>
        /// The workstation's machine number
        /// </summary>
        [DataMember]
        public int MachineNumber { get; set; }
    }
}
