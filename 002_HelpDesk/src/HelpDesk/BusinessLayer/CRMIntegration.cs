using System;
using System.Data;
using System.Linq;
using System.Web.Services.Protocols;

namespace HelpDesk.BusinessLayer
{
	/// <summary>
	/// Reads the company list of the CRM whose root URL is set in the settings (CRMRootUrl, the
	/// same root the company links of VariousUtils.FormatCompanyName use), through the CRM's SOAP
	/// web service at CRMRootUrl + "webservice.asmx".
	/// </summary>
	public static class CRMIntegration
	{
		/// <summary>
		/// The generated SOAP client of the CRM web service vendored with the site (the class
		/// "webservice" in the CRM folder, with GetCompaniesList(string sharedSecret)).
		/// </summary>
		private static readonly Type _crmClientType = typeof(CRMIntegration).Assembly.GetTypes()
			.FirstOrDefault(t => t.Name == "webservice" && typeof(SoapHttpClientProtocol).IsAssignableFrom(t)
				&& t.GetMethod("GetCompaniesList", new[] { typeof(string) }) != null);

		/// <summary>
		/// The CRM's companies (columns CompanyID int, Name), asked with the CRMSharedKey setting;
		/// null when no CRM URL is set. Errors of the web service call reach the caller.
		/// </summary>
		public static DataTable GetCompanies()
		{
			string rootUrl = Settings.CRMRootUrl;
			if (string.IsNullOrEmpty(rootUrl) || rootUrl.Trim() == "")
				return null;

			rootUrl = rootUrl.Trim();
			if (!rootUrl.EndsWith("/"))
				rootUrl += "/";

			using (var client = (SoapHttpClientProtocol)Activator.CreateInstance(_crmClientType))
			{
				client.Url = rootUrl + "webservice.asmx";
				dynamic crm = client;
				return (DataTable)crm.GetCompaniesList(Settings.CRMSharedKey ?? "");
			}
		}
	}
}
