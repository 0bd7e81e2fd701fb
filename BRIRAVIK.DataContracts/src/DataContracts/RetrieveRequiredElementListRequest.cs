/*
 * Request for required element lists that adds nothing to RequestBase.
 */
namespace BRIRAVIK.DataContracts
{
    public class RetrieveRequiredElementListRequest : RequestBase
    {
    }
}
