using System.Collections.Generic;
using System.ServiceModel;
using NorraZo.Models;

namespace NorraZo
{
    /// <summary>
    /// What the stations call. The names of the operations and parameters are those of the clients'
    /// generated copy (UpdateServiceController.UpdateService1.IUpdateServiceApp).
    /// </summary>
    [ServiceContract]
    public interface IUpdateServiceApp
    {
        /// <summary>
        /// Returns null for an app name the service does not manage, or whose version could not be
        /// read.
        /// </summary>
        [OperationContract]
        string GetCurrentVersionNumber(string appName, string machineId, string shopCode);

        [OperationContract]
        Dictionary<string, byte[]> GetAppFiles(string appName, string machineId, string shopCode);

        [OperationContract]
        byte[] GetFile(string appName, string path);

        [OperationContract]
        Dictionary<string, byte[]> GetFiles(string appName);

        [OperationContract]
        List<string> GetFileNames(string appName);

        /// <summary>
        /// Also false when the app is unknown or either version string fails to parse.
        /// </summary>
        [OperationContract]
        bool UpdateIsAvailable(string appName, string machineId, string shopCode, string versionNumber);

        [OperationContract]
        bool PutUpdateStation(UpdateStation station);

        [OperationContract]
        UpdateStation GetUpdateStation(string aarShopCode, short? machineNumber, string machineName, string computerName, string ipAddress, string application);

        [OperationContract]
        bool PutGetHelpRequest(GetHelpRequest request);

        /// <summary>
        /// The name "OVERRIDE" stores the archive under Uploads instead of installing it.
        /// </summary>
        [OperationContract]
        bool PutNewVersion(string name, string version, byte[] filesArchive);

        /// <summary>
        /// Only this operation names its reply action, so a client must expect its reply under that
        /// action.
        /// </summary>
        [OperationContract(ReplyAction = "http://tempuri.org/IUpdateServiceApp/PutFeatureRequest")]
        bool PutFeatureRequest(GetRequestFeature request);
    }
}
