// Stands in for the outside component-association server that AssociationClient calls at
// <Lorrania6ServiceAddress>/BRIRAVIK/AssociationService/Association. A repair is accepted only for
// a component that the registration replacement holds as registered.
using System;
using System.ServiceModel;
using BRIRAVIK.Data;
using BRIRAVIK.RailincProxy.DataContracts;
using BRIRAVIK.RailincProxy.ServiceContracts;

namespace BRIRAVIK.ServiceReplacements
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class AssociationServiceReplacement : IAssociationService
    {
        private readonly RegistrationServiceReplacement _registry;

        public AssociationServiceReplacement(RegistrationServiceReplacement registry)
        {
            _registry = registry;
        }

        public AssociationResponse ReportRepair(Guid componentId)
        {
            bool registered = _registry.IsRegistered(componentId);
            return new AssociationResponse
            {
                ComponentId = componentId,
                Status = registered ? AssociationStatus.Success : AssociationStatus.Failure,
                Timestamp = registered ? DateTimeOffset.Now : (DateTimeOffset?)null,
                Response = registered ? "Repair reported." : "Component is not registered.",
            };
        }
    }
}
