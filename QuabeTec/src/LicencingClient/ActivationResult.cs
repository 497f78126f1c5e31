namespace QuabeTec.LicencingClient {
    using System.Runtime.Serialization;
    
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="ActivationResult", Namespace="http://schemas.datacontract.org/2004/07/CaldaNixLicencing")]
    internal partial class ActivationResult : object {
        
        private bool ActivationSuccessfulField;
        
        private byte[] DataField;
        
        private QuabeTec.LicencingClient.ActivationState StateField;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool ActivationSuccessful {
            get {
                return this.ActivationSuccessfulField;
            }
            set {
                this.ActivationSuccessfulField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public byte[] Data {
            get {
                return this.DataField;
            }
            set {
                this.DataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public QuabeTec.LicencingClient.ActivationState State {
            get {
                return this.StateField;
            }
            set {
                this.StateField = value;
            }
        }
    }
}
