/*
 * Request-reply form of the registration operations, with no callback contract and sessions
 * allowed but not required. Each call waits for a RegistrationResponse, and RegisterMultiple
 * returns an array of them for the given ids.
 */
using System;
using System.ServiceModel;
using BRIRAVIK.RailincProxy.DataContracts;

namespace BRIRAVIK.RailincProxy.ServiceContracts
{
    [ServiceContract(SessionMode = SessionMode.Allowed)]
    public interface IRegistrationServiceV2
    {
        [OperationContract(IsOneWay = false)]
        RegistrationResponse RegisterComponent(Guid componentGuid);

        [OperationContract(IsOneWay = false)]
        RegistrationResponse ModifyRegistration(Guid componentGuid);

        [OperationContract(IsOneWay = false)]
        RegistrationResponse RemoveRegistration(Guid componentGuid);

        [OperationContract(IsOneWay = false)]
        RegistrationResponse[] RegisterMultiple(Guid[] componentIds);
    }
}
