// SOAP client of the IMKeyDelivery web service, in the form that a web reference generates,
// with the one method that the program calls. Its address is the App.config setting
// IMKeyDeliveryN3_IMKeyDeliveryService.
namespace DataClientUpdate.IMKeyDeliveryN3 {
    using System.Web.Services;
    using System.Web.Services.Protocols;

    [System.Web.Services.WebServiceBindingAttribute(Name="IMKeyDeliveryServiceSoap", Namespace="http://tempuri.org/")]
    public partial class IMKeyDeliveryService : System.Web.Services.Protocols.SoapHttpClientProtocol {

        public IMKeyDeliveryService() {
            this.Url = System.Configuration.ConfigurationManager.AppSettings["IMKeyDeliveryN3_IMKeyDeliveryService"];
        }

        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/ReportInstallResult", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string ReportInstallResult(string NatCode, int ClinSysID, string InstallerVersion, bool Result, string InstallMessage) {
            object[] results = this.Invoke("ReportInstallResult", new object[] {
                        NatCode,
                        ClinSysID,
                        InstallerVersion,
                        Result,
                        InstallMessage});
            return ((string)(results[0]));
        }
    }
}
