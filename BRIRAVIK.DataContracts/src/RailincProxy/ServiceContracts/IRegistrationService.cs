/*
 * Duplex WCF contract for component registration. The service requires a session and calls back
 * through IRegistrationCallback on the same channel. Connect and Disconnect are request-reply and
 * take a shop code. The register, modify and remove calls are one-way and return nothing, so their
 * outcome reaches the client through the callback methods.
 */
using System;
using System.ServiceModel;
using BRIRAVIK.Data;

namespace BRIRAVIK.RailincProxy.ServiceContracts
{
    /// <summary>
    /// Every callback is one-way, so the service does not wait for the client to handle it.
    /// </summary>
    public interface IRegistrationCallback
    {
        [OperationContract(IsOneWay = true)]
        void RegistrationPending(Guid componentGuid);

        [OperationContract(IsOneWay = true)]
        void RegistrationComplete(Guid componentGuid, RegistrationStatus registrationStatus, DateTimeOffset? registrationDate, string response);

        [OperationContract(IsOneWay = true)]
        void Notify(string message);

        [OperationContract(IsOneWay = true)]
        void NotifyStatusChange();

        [OperationContract(IsOneWay = true)]
        void NotifyCountChange();
    }

    [ServiceContract(SessionMode = SessionMode.Required, CallbackContract = typeof(IRegistrationCallback))]
    public interface IRegistrationService
    {
        /// <summary>
        /// Read-only: only the getter is exposed as an operation.
        /// </summary>
        string ServiceStatus { [OperationContract] get; }

        [OperationContract(IsOneWay = false)]
        bool Connect(string shopCode);

        [OperationContract(IsOneWay = false)]
        bool Disconnect(string shopCode);

        [OperationContract(IsOneWay = true)]
        void RegisterComponent(Guid componentGuid);

        [OperationContract(IsOneWay = true)]
        void ModifyRegistration(Guid componentGuid);

        [OperationContract(IsOneWay = true)]
        void RemoveRegistration(Guid componentGuid);

        [OperationContract(IsOneWay = true)]
        void RegisterMultiple(Guid[] componentIds);
    }
}
