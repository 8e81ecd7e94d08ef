namespace HelpDesk.JitbitCRM {
    using System.Diagnostics;
    using System.Web.Services;
    using System.ComponentModel;
    using System.Web.Services.Protocols;
    using System;
    using System.Xml.Serialization;
    using System.Data;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.0.30319.1")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="webserviceSoap", Namespace="http://www.jitbit.com/crm-software/")]
    public partial class webservice : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        private System.Threading.SendOrPostCallback GetCompaniesListOperationCompleted;

        private bool useDefaultCredentialsSetExplicitly;
        
        public webservice() {
            this.Url = "http://server.com/crm/webservice.asmx";
            if ((this.IsLocalFileSystemWebService(this.Url) == true)) {
                this.UseDefaultCredentials = true;
                this.useDefaultCredentialsSetExplicitly = false;
            }
            else {
                this.useDefaultCredentialsSetExplicitly = true;
            }
        }
        
        public new string Url {
            get {
                return base.Url;
            }
            set {
                if ((((this.IsLocalFileSystemWebService(base.Url) == true) 
                            && (this.useDefaultCredentialsSetExplicitly == false)) 
                            && (this.IsLocalFileSystemWebService(value) == false))) {
                    base.UseDefaultCredentials = false;
                }
                base.Url = value;
            }
        }
        
        public new bool UseDefaultCredentials {
            get {
                return base.UseDefaultCredentials;
            }
            set {
                base.UseDefaultCredentials = value;
                this.useDefaultCredentialsSetExplicitly = true;
            }
        }
        
        public event GetCompaniesListCompletedEventHandler GetCompaniesListCompleted;
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.jitbit.com/crm-software/GetCompaniesList", RequestNamespace="http://www.jitbit.com/crm-software/", ResponseNamespace="http://www.jitbit.com/crm-software/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public System.Data.DataTable GetCompaniesList(string sharedSecret) {
            object[] results = this.Invoke("GetCompaniesList", new object[] {
                        sharedSecret});
            return ((System.Data.DataTable)(results[0]));
        }
        
        public void GetCompaniesListAsync(string sharedSecret) {
            this.GetCompaniesListAsync(sharedSecret, null);
        }
        
        public void GetCompaniesListAsync(string sharedSecret, object userState) {
            if ((this.GetCompaniesListOperationCompleted == null)) {
                this.GetCompaniesListOperationCompleted = new System.Threading.SendOrPostCallback(this.OnGetCompaniesListOperationCompleted);
            }
            this.InvokeAsync("GetCompaniesList", new object[] {
                        sharedSecret}, this.GetCompaniesListOperationCompleted, userState);
        }
        
        private void OnGetCompaniesListOperationCompleted(object arg) {
            if ((this.GetCompaniesListCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.GetCompaniesListCompleted(this, new GetCompaniesListCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        public new void CancelAsync(object userState) {
            base.CancelAsync(userState);
        }
        
        private bool IsLocalFileSystemWebService(string url) {
            if (((url == null) 
                        || (url == string.Empty))) {
                return false;
            }
            System.Uri wsUri = new System.Uri(url);
            if (((wsUri.Port >= 1024) 
                        && (string.Compare(wsUri.Host, "localHost", System.StringComparison.OrdinalIgnoreCase) == 0))) {
                return true;
            }
            return false;
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.0.30319.1")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class GetCompaniesListCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal GetCompaniesListCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        public System.Data.DataTable Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((System.Data.DataTable)(this.results[0]));
            }
        }
    }
}
