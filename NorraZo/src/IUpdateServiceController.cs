using System;
using System.Collections.Generic;
using System.ServiceModel;
using NorraZo.Models;

namespace NorraZo
{
    /// <summary>
    /// What the service's controller calls. The names are those of the generated copy
    /// (UpdateServiceController.UpdateService1.IUpdateServiceController).
    /// </summary>
    [ServiceContract]
    public interface IUpdateServiceController
    {
        [OperationContract]
        bool StartFileWatcher();

        [OperationContract]
        bool StopFileWatcher();

        [OperationContract]
        bool PollCurrentVersions();

        [OperationContract]
        bool ForceWebUpdate();

        /// <summary>
        /// A null or empty rootDirectory keeps the current root. The other two values are written
        /// on every call.
        /// </summary>
        [OperationContract]
        bool SaveSettings(string rootDirectory, TimeSpan? webUpdateTime, string supportContact);

        [OperationContract]
        SettingsResponse GetSettings();

        [OperationContract]
        List<AppVersion> GetManagedApps();

        [OperationContract]
        UpdateStationList GetUpdateStations();

        /// <summary>
        /// This is handled exactly like PutGetHelpRequest, apart from one extra log line.
        /// </summary>
        [OperationContract]
        bool PutOfflineGetHelpRequest(GetHelpRequest request);
    }
}
