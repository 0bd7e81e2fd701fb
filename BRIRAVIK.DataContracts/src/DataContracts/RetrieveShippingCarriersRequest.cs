/*
 * Request for carriers that adds nothing to the inherited UserAuthenticationID.
 */
using System.Runtime.Serialization;

namespace BRIRAVIK.DataContracts
{
    [DataContract]
    public class RetrieveShippingCarriersRequest : RequestBase
    {
    }
}
