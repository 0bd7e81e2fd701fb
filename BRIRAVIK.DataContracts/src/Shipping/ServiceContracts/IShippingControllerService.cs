/*
 * Exposes three settings as operations: each getter is request-reply and each setter is one-way,
 * so a set returns without confirmation.
 */
using System.ServiceModel;

namespace BRIRAVIK.Shipping.ServiceContracts
{
    [ServiceContract]
    public interface IShippingControllerService
    {
        string ConnectionString { [OperationContract] get; [OperationContract(IsOneWay = true)] set; }

        string AARShopCode { [OperationContract] get; [OperationContract(IsOneWay = true)] set; }
        short MachineNumber { [OperationContract] get; [OperationContract(IsOneWay = true)] set; }
    }
}
