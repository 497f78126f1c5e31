namespace QuabeTec.LicencingClient {
    
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    internal partial class ServiceClient : System.ServiceModel.ClientBase<QuabeTec.LicencingClient.IService>, QuabeTec.LicencingClient.IService {
        
        public ServiceClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public QuabeTec.LicencingClient.ActivationResult PerformActivation(string MachineHash, System.Guid LicenceKey, int Port) {
            return base.Channel.PerformActivation(MachineHash, LicenceKey, Port);
        }
        
        public System.Threading.Tasks.Task<QuabeTec.LicencingClient.ActivationResult> PerformActivationAsync(string MachineHash, System.Guid LicenceKey, int Port) {
            return base.Channel.PerformActivationAsync(MachineHash, LicenceKey, Port);
        }
        
        public bool UpdateActivation(System.Guid ActivationID, string MachineHash, int Port) {
            return base.Channel.UpdateActivation(ActivationID, MachineHash, Port);
        }
        
        public System.Threading.Tasks.Task<bool> UpdateActivationAsync(System.Guid ActivationID, string MachineHash, int Port) {
            return base.Channel.UpdateActivationAsync(ActivationID, MachineHash, Port);
        }
        
        public string RequestMigration(string OldKey, string NewEmailAddress) {
            return base.Channel.RequestMigration(OldKey, NewEmailAddress);
        }
        
        public System.Threading.Tasks.Task<string> RequestMigrationAsync(string OldKey, string NewEmailAddress) {
            return base.Channel.RequestMigrationAsync(OldKey, NewEmailAddress);
        }
        
        public QuabeTec.LicencingClient.LicenceSummary[] GetLicenceSummaries(System.Guid[] LicenceKeys) {
            return base.Channel.GetLicenceSummaries(LicenceKeys);
        }
        
        public System.Threading.Tasks.Task<QuabeTec.LicencingClient.LicenceSummary[]> GetLicenceSummariesAsync(System.Guid[] LicenceKeys) {
            return base.Channel.GetLicenceSummariesAsync(LicenceKeys);
        }
        
        public QuabeTec.LicencingClient.LicenceSummary GetLicenceSummary(System.Guid LicenceKey) {
            return base.Channel.GetLicenceSummary(LicenceKey);
        }
        
        public System.Threading.Tasks.Task<QuabeTec.LicencingClient.LicenceSummary> GetLicenceSummaryAsync(System.Guid LicenceKey) {
            return base.Channel.GetLicenceSummaryAsync(LicenceKey);
        }
    }
}
