// Stands in for the outside component-registration server (registration V2, request-reply) that
// RegistrationClientV2 calls at <Lorrania6ServiceAddress>/BRIRAVIK/RegistrationService/Registration2018.
// It keeps its registry in memory: a component is registered once; modifying or removing needs a
// registration.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using BRIRAVIK.Data;
using BRIRAVIK.RailincProxy.DataContracts;
using BRIRAVIK.RailincProxy.ServiceContracts;

namespace BRIRAVIK.ServiceReplacements
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class RegistrationServiceReplacement : IRegistrationServiceV2
    {
        private readonly Dictionary<Guid, DateTimeOffset> _registered = new Dictionary<Guid, DateTimeOffset>();

        public bool IsRegistered(Guid componentGuid)
        {
            lock (_registered) return _registered.ContainsKey(componentGuid);
        }

        public RegistrationResponse RegisterComponent(Guid componentGuid)
        {
            return Record(componentGuid, false, RegistrationStatus.Failure, "Component is already registered.", "Registered.");
        }

        public RegistrationResponse ModifyRegistration(Guid componentGuid)
        {
            return Record(componentGuid, true, RegistrationStatus.ModificationFailure, "Component is not registered.", "Registration modified.");
        }

        /// <summary>
        /// Dates the component's registration now, unless its being registered already differs
        /// from what the request needs.
        /// </summary>
        private RegistrationResponse Record(Guid componentGuid, bool mustBeRegistered, RegistrationStatus failure, string failed, string done)
        {
            lock (_registered)
            {
                if (_registered.ContainsKey(componentGuid) != mustBeRegistered)
                    return Reply(componentGuid, failure, null, failed);
                _registered[componentGuid] = DateTimeOffset.Now;
                return Reply(componentGuid, RegistrationStatus.Success, _registered[componentGuid], done);
            }
        }

        public RegistrationResponse RemoveRegistration(Guid componentGuid)
        {
            lock (_registered)
            {
                if (!_registered.Remove(componentGuid))
                    return Reply(componentGuid, RegistrationStatus.NullifyFailure, null, "Component is not registered.");
                return Reply(componentGuid, RegistrationStatus.Success, DateTimeOffset.Now, "Registration removed.");
            }
        }

        public RegistrationResponse[] RegisterMultiple(Guid[] componentIds)
        {
            return componentIds.Select(RegisterComponent).ToArray();
        }

        private static RegistrationResponse Reply(Guid componentGuid, RegistrationStatus status, DateTimeOffset? date, string response)
        {
            return new RegistrationResponse { ComponentGuid = componentGuid, RegistrationStatus = status, RegistrationDate = date, Response = response };
        }
    }
}
