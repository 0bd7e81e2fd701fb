/*
 * Remote settings contract. Each of the four string properties has a request-reply getter and a
 * one-way setter, so a set returns no confirmation or fault. RefreshSettings is one-way too.
 */
using System.ServiceModel;

namespace BRIRAVIK.RailincProxy.ServiceContracts
{
    [ServiceContract(SessionMode = SessionMode.Allowed)]
    public interface IRailincServiceController
    {
        string Endpoint { [OperationContract] get; [OperationContract(IsOneWay = true)] set; }
        string UserName { [OperationContract] get; [OperationContract(IsOneWay = true)] set; }
        string Password { [OperationContract] get; [OperationContract(IsOneWay = true)] set; }
        string CompanyCode { [OperationContract] get; [OperationContract(IsOneWay = true)] set; }

        [OperationContract(IsOneWay = true)]
        void RefreshSettings();
    }
}
