/*
 * WCF contract for the OEE operations. Each of its eight request-reply operations takes one
 * request type from BRIRAVIK.DataContracts.Oee and returns the matching response, and every
 * response derives from ResponseBase. ServiceContract sets no session mode, so the default,
 * Allowed, applies. Callers should read AuthenticationFailed and TransactionFailed before using a
 * response's other members.
 */
using System.ServiceModel;

namespace BRIRAVIK.ServiceContracts.Oee
{
    [ServiceContract]
    public interface IOeeService
    {
        [OperationContract]
        BRIRAVIK.DataContracts.Oee.SetRunRateResponse SetRunRate(BRIRAVIK.DataContracts.Oee.SetRunRateRequest request);

        [OperationContract]
        BRIRAVIK.DataContracts.Oee.RetrieveRunRateResponse RetrieveRunRate(BRIRAVIK.DataContracts.Oee.RetrieveRunRateRequest request);

        [OperationContract]
        BRIRAVIK.DataContracts.Oee.NotifyUnitCompleteResponse NotifyUnitComplete(BRIRAVIK.DataContracts.Oee.NotifyUnitCompleteRequest request);

        [OperationContract]
        BRIRAVIK.DataContracts.Oee.StartRunRateResponse StartRunRate(BRIRAVIK.DataContracts.Oee.StartRunRateRequest request);

        [OperationContract]
        BRIRAVIK.DataContracts.Oee.StopRunRateResponse StopRunRate(BRIRAVIK.DataContracts.Oee.StopRunRateRequest request);

        /// <summary>
        /// RetrieveQuotaRequest and RetrieveQuotaResponse declare no members of their own, so this
        /// call returns only the ResponseBase fields.
        /// </summary>
        [OperationContract]
        BRIRAVIK.DataContracts.Oee.RetrieveQuotaResponse RetrieveQuota(BRIRAVIK.DataContracts.Oee.RetrieveQuotaRequest request);

        [OperationContract]
        BRIRAVIK.DataContracts.Oee.SetQuotaResponse SetQuota(BRIRAVIK.DataContracts.Oee.SetQuotaRequest request);

        [OperationContract]
        BRIRAVIK.DataContracts.Oee.RetrieveMachineResponse RetrieveMachine(BRIRAVIK.DataContracts.Oee.RetrieveMachineRequest request);
    }
}
