namespace UpdateServiceController.UpdateClientService1 {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="UpdateClientService1.IUpdateClientService")]
    public interface IUpdateClientService {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUpdateClientService/Update", ReplyAction="http://tempuri.org/IUpdateClientService/UpdateResponse")]
        void Update();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUpdateClientService/Update", ReplyAction="http://tempuri.org/IUpdateClientService/UpdateResponse")]
        System.Threading.Tasks.Task UpdateAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUpdateClientService/Ping", ReplyAction="http://tempuri.org/IUpdateClientService/PingResponse")]
        bool Ping();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUpdateClientService/Ping", ReplyAction="http://tempuri.org/IUpdateClientService/PingResponse")]
        System.Threading.Tasks.Task<bool> PingAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUpdateClientService/Restart", ReplyAction="http://tempuri.org/IUpdateClientService/RestartResponse")]
        void Restart();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUpdateClientService/Restart", ReplyAction="http://tempuri.org/IUpdateClientService/RestartResponse")]
        System.Threading.Tasks.Task RestartAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUpdateClientService/RefreshSettings", ReplyAction="http://tempuri.org/IUpdateClientService/RefreshSettingsResponse")]
        bool RefreshSettings();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUpdateClientService/RefreshSettings", ReplyAction="http://tempuri.org/IUpdateClientService/RefreshSettingsResponse")]
        System.Threading.Tasks.Task<bool> RefreshSettingsAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUpdateClientService/ShowMessage", ReplyAction="http://tempuri.org/IUpdateClientService/ShowMessageResponse")]
        bool ShowMessage(string message);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUpdateClientService/ShowMessage", ReplyAction="http://tempuri.org/IUpdateClientService/ShowMessageResponse")]
        System.Threading.Tasks.Task<bool> ShowMessageAsync(string message);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUpdateClientService/GetHelp", ReplyAction="http://tempuri.org/IUpdateClientService/GetHelpResponse")]
        NorraZo.Models.SupportFile GetHelp();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUpdateClientService/GetHelp", ReplyAction="http://tempuri.org/IUpdateClientService/GetHelpResponse")]
        System.Threading.Tasks.Task<NorraZo.Models.SupportFile> GetHelpAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUpdateClientService/PushToServer", ReplyAction="http://tempuri.org/IUpdateClientService/PushToServerResponse")]
        bool PushToServer();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUpdateClientService/PushToServer", ReplyAction="http://tempuri.org/IUpdateClientService/PushToServerResponse")]
        System.Threading.Tasks.Task<bool> PushToServerAsync();
    }
}
