/*
 * Single request-reply Restart operation; the caller waits for its bool result.
 */
using System.ServiceModel;

namespace BRIRAVIK.ServiceContracts.ServiceController
{
    [ServiceContract(SessionMode = SessionMode.Allowed)]
    public interface IServiceController
    {
        [OperationContract(IsOneWay = false)]
        bool Restart();
    }
}
