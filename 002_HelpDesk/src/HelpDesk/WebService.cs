using System.Web;
using System.Web.Services;

namespace HelpDesk
{
	[WebService(Namespace = "http://www.jitbit.com/hd-software/")]
	[WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
	[System.ComponentModel.ToolboxItem(false)]
	public class WebService : System.Web.Services.WebService
	{
		[WebMethod(true)]
		public int? GetHdIdFromCrmId(string sharedSecret, int crmId)
		{
			// Null means the secret was rejected. An unknown CRM id gives -1 instead.
			if (!VerifySharedSecret(sharedSecret))
				return null;

			return BusinessLayer.User.GetCompanyIdByCrmId(BusinessLayer.Instance.CurrentInstanceID, crmId) ?? -1; //here we return -1 instead of null because JSON will otherwise produce null, and thus Dev will have no means of  debugging
		}

		private bool VerifySharedSecret(string sharedSecret)
		{
			// An empty configured secret rejects every call.
			if (string.IsNullOrEmpty(BusinessLayer.Settings.AutoLoginSharedSecret))
				return false;

			var result = BusinessLayer.Settings.AutoLoginSharedSecret == sharedSecret;

			// The failure is logged first, so once brute force is detected even a correct secret
			// is refused.
			if(!result)
				Login.LogInvalidLoginAttempt(Context);

			if (Login.IsBruteForce(Context))
				return false;

			return result;
		}
	}

}
