/*
 * Single request-reply operation that takes a component id and returns an AssociationResponse;
 * sessions are allowed but not required.
 */
using System;
using System.ServiceModel;
using BRIRAVIK.RailincProxy.DataContracts;

namespace BRIRAVIK.RailincProxy.ServiceContracts
{
    [ServiceContract(SessionMode = SessionMode.Allowed)]
    public interface IAssociationService
    {
        [OperationContract(IsOneWay = false)]
        AssociationResponse ReportRepair(Guid componentId);
    }
}
