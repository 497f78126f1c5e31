namespace QuabeTec.LicencingClient {
    using System.Runtime.Serialization;
    
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="LicenceSummary", Namespace="http://schemas.datacontract.org/2004/07/CaldaNixLicencing")]
    internal partial class LicenceSummary : object {
        
        private System.Nullable<System.DateTime> ExpiresField;
        
        private System.Guid GradeField;
        
        private string GradeNameField;
        
        private System.Guid LicenceKeyField;
        
        private System.Guid ProductField;
        
        private string ProductNameField;
        
        private int UsageField;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Nullable<System.DateTime> Expires {
            get {
                return this.ExpiresField;
            }
            set {
                this.ExpiresField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Guid Grade {
            get {
                return this.GradeField;
            }
            set {
                this.GradeField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string GradeName {
            get {
                return this.GradeNameField;
            }
            set {
                this.GradeNameField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Guid LicenceKey {
            get {
                return this.LicenceKeyField;
            }
            set {
                this.LicenceKeyField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Guid Product {
            get {
                return this.ProductField;
            }
            set {
                this.ProductField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ProductName {
            get {
                return this.ProductNameField;
            }
            set {
                this.ProductNameField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int Usage {
            get {
                return this.UsageField;
            }
            set {
                this.UsageField = value;
            }
        }
    }
}
