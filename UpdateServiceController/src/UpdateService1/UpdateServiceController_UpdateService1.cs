namespace UpdateServiceController.UpdateService1 {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="UpdateService1.IUpdateServiceApp")]
    public interface IUpdateServiceApp {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUpdateServiceApp/GetCurrentVersionNumber", ReplyAction="http://tempuri.org/IUpdateServiceApp/GetCurrentVersionNumberResponse")]
        string GetCurrentVersionNumber(string appName, string machineId, string shopCode);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUpdateServiceApp/GetCurrentVersionNumber", ReplyAction="http://tempuri.org/IUpdateServiceApp/GetCurrentVersionNumberResponse")]
        System.Threading.Tasks.Task<string> GetCurrentVersionNumberAsync(string appName, string machineId, string shopCode);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUpdateServiceApp/GetAppFiles", ReplyAction="http://tempuri.org/IUpdateServiceApp/GetAppFilesResponse")]
        System.Collections.Generic.Dictionary<string, byte[]> GetAppFiles(string appName, string machineId, string shopCode);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUpdateServiceApp/GetAppFiles", ReplyAction="http://tempuri.org/IUpdateServiceApp/GetAppFilesResponse")]
        System.Threading.Tasks.Task<System.Collections.Generic.Dictionary<string, byte[]>> GetAppFilesAsync(string appName, string machineId, string shopCode);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUpdateServiceApp/GetFile", ReplyAction="http://tempuri.org/IUpdateServiceApp/GetFileResponse")]
        byte[] GetFile(string appName, string path);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUpdateServiceApp/GetFile", ReplyAction="http://tempuri.org/IUpdateServiceApp/GetFileResponse")]
        System.Threading.Tasks.Task<byte[]> GetFileAsync(string appName, string path);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUpdateServiceApp/GetFiles", ReplyAction="http://tempuri.org/IUpdateServiceApp/GetFilesResponse")]
        System.Collections.Generic.Dictionary<string, byte[]> GetFiles(string appName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUpdateServiceApp/GetFiles", ReplyAction="http://tempuri.org/IUpdateServiceApp/GetFilesResponse")]
        System.Threading.Tasks.Task<System.Collections.Generic.Dictionary<string, byte[]>> GetFilesAsync(string appName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUpdateServiceApp/GetFileNames", ReplyAction="http://tempuri.org/IUpdateServiceApp/GetFileNamesResponse")]
        string[] GetFileNames(string appName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUpdateServiceApp/GetFileNames", ReplyAction="http://tempuri.org/IUpdateServiceApp/GetFileNamesResponse")]
        System.Threading.Tasks.Task<string[]> GetFileNamesAsync(string appName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUpdateServiceApp/UpdateIsAvailable", ReplyAction="http://tempuri.org/IUpdateServiceApp/UpdateIsAvailableResponse")]
        bool UpdateIsAvailable(string appName, string machineId, string shopCode, string versionNumber);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUpdateServiceApp/UpdateIsAvailable", ReplyAction="http://tempuri.org/IUpdateServiceApp/UpdateIsAvailableResponse")]
        System.Threading.Tasks.Task<bool> UpdateIsAvailableAsync(string appName, string machineId, string shopCode, string versionNumber);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUpdateServiceApp/PutUpdateStation", ReplyAction="http://tempuri.org/IUpdateServiceApp/PutUpdateStationResponse")]
        bool PutUpdateStation(NorraZo.UpdateStation station);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUpdateServiceApp/PutUpdateStation", ReplyAction="http://tempuri.org/IUpdateServiceApp/PutUpdateStationResponse")]
        System.Threading.Tasks.Task<bool> PutUpdateStationAsync(NorraZo.UpdateStation station);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUpdateServiceApp/GetUpdateStation", ReplyAction="http://tempuri.org/IUpdateServiceApp/GetUpdateStationResponse")]
        NorraZo.UpdateStation GetUpdateStation(string aarShopCode, System.Nullable<short> machineNumber, string machineName, string computerName, string ipAddress, string application);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUpdateServiceApp/GetUpdateStation", ReplyAction="http://tempuri.org/IUpdateServiceApp/GetUpdateStationResponse")]
        System.Threading.Tasks.Task<NorraZo.UpdateStation> GetUpdateStationAsync(string aarShopCode, System.Nullable<short> machineNumber, string machineName, string computerName, string ipAddress, string application);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUpdateServiceApp/PutGetHelpRequest", ReplyAction="http://tempuri.org/IUpdateServiceApp/PutGetHelpRequestResponse")]
        bool PutGetHelpRequest(NorraZo.Models.GetHelpRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUpdateServiceApp/PutGetHelpRequest", ReplyAction="http://tempuri.org/IUpdateServiceApp/PutGetHelpRequestResponse")]
        System.Threading.Tasks.Task<bool> PutGetHelpRequestAsync(NorraZo.Models.GetHelpRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUpdateServiceApp/PutNewVersion", ReplyAction="http://tempuri.org/IUpdateServiceApp/PutNewVersionResponse")]
        bool PutNewVersion(string name, string version, byte[] filesArchive);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUpdateServiceApp/PutNewVersion", ReplyAction="http://tempuri.org/IUpdateServiceApp/PutNewVersionResponse")]
        System.Threading.Tasks.Task<bool> PutNewVersionAsync(string name, string version, byte[] filesArchive);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUpdateServiceApp/PutFeatureRequest", ReplyAction="http://tempuri.org/IUpdateServiceApp/PutFeatureRequest")]
        bool PutFeatureRequest(NorraZo.Models.GetRequestFeature request);
    }


    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="UpdateService1.IUpdateServiceController")]
    public interface IUpdateServiceController {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUpdateServiceController/StartFileWatcher", ReplyAction="http://tempuri.org/IUpdateServiceController/StartFileWatcherResponse")]
        bool StartFileWatcher();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUpdateServiceController/StartFileWatcher", ReplyAction="http://tempuri.org/IUpdateServiceController/StartFileWatcherResponse")]
        System.Threading.Tasks.Task<bool> StartFileWatcherAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUpdateServiceController/StopFileWatcher", ReplyAction="http://tempuri.org/IUpdateServiceController/StopFileWatcherResponse")]
        bool StopFileWatcher();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUpdateServiceController/StopFileWatcher", ReplyAction="http://tempuri.org/IUpdateServiceController/StopFileWatcherResponse")]
        System.Threading.Tasks.Task<bool> StopFileWatcherAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUpdateServiceController/PollCurrentVersions", ReplyAction="http://tempuri.org/IUpdateServiceController/PollCurrentVersionsResponse")]
        bool PollCurrentVersions();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUpdateServiceController/PollCurrentVersions", ReplyAction="http://tempuri.org/IUpdateServiceController/PollCurrentVersionsResponse")]
        System.Threading.Tasks.Task<bool> PollCurrentVersionsAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUpdateServiceController/ForceWebUpdate", ReplyAction="http://tempuri.org/IUpdateServiceController/ForceWebUpdateResponse")]
        bool ForceWebUpdate();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUpdateServiceController/ForceWebUpdate", ReplyAction="http://tempuri.org/IUpdateServiceController/ForceWebUpdateResponse")]
        System.Threading.Tasks.Task<bool> ForceWebUpdateAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUpdateServiceController/SaveSettings", ReplyAction="http://tempuri.org/IUpdateServiceController/SaveSettingsResponse")]
        bool SaveSettings(string rootDirectory, System.Nullable<System.TimeSpan> webUpdateTime, string supportContact);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUpdateServiceController/SaveSettings", ReplyAction="http://tempuri.org/IUpdateServiceController/SaveSettingsResponse")]
        System.Threading.Tasks.Task<bool> SaveSettingsAsync(string rootDirectory, System.Nullable<System.TimeSpan> webUpdateTime, string supportContact);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUpdateServiceController/GetSettings", ReplyAction="http://tempuri.org/IUpdateServiceController/GetSettingsResponse")]
        NorraZo.SettingsResponse GetSettings();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUpdateServiceController/GetSettings", ReplyAction="http://tempuri.org/IUpdateServiceController/GetSettingsResponse")]
        System.Threading.Tasks.Task<NorraZo.SettingsResponse> GetSettingsAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUpdateServiceController/GetManagedApps", ReplyAction="http://tempuri.org/IUpdateServiceController/GetManagedAppsResponse")]
        NorraZo.Models.AppVersion[] GetManagedApps();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUpdateServiceController/GetManagedApps", ReplyAction="http://tempuri.org/IUpdateServiceController/GetManagedAppsResponse")]
        System.Threading.Tasks.Task<NorraZo.Models.AppVersion[]> GetManagedAppsAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUpdateServiceController/GetUpdateStations", ReplyAction="http://tempuri.org/IUpdateServiceController/GetUpdateStationsResponse")]
        NorraZo.UpdateStation[] GetUpdateStations();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUpdateServiceController/GetUpdateStations", ReplyAction="http://tempuri.org/IUpdateServiceController/GetUpdateStationsResponse")]
        System.Threading.Tasks.Task<NorraZo.UpdateStation[]> GetUpdateStationsAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUpdateServiceController/PutOfflineGetHelpRequest", ReplyAction="http://tempuri.org/IUpdateServiceController/PutOfflineGetHelpRequestResponse")]
        bool PutOfflineGetHelpRequest(NorraZo.Models.GetHelpRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUpdateServiceController/PutOfflineGetHelpRequest", ReplyAction="http://tempuri.org/IUpdateServiceController/PutOfflineGetHelpRequestResponse")]
        System.Threading.Tasks.Task<bool> PutOfflineGetHelpRequestAsync(NorraZo.Models.GetHelpRequest request);
    }
}
