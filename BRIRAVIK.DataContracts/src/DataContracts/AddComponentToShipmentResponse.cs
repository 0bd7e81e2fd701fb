/*
 * Response to adding a component; every member comes from ComponentResponse.
 */
using System.Runtime.Serialization;

namespace BRIRAVIK.DataContracts
{
    [DataContract]
    public class AddComponentToShipmentResponse : ComponentResponse
    {
    }
}
