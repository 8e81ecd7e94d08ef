using System.Web.Mvc;

namespace NorviNix
{
	/// <summary>
	/// MVC helpers.
	/// </summary>
	public static class WebHelpers
	{
		/// <summary>
		/// The absolute URL (scheme and host of the current request) of a controller action.
		/// </summary>
		public static string AbsoluteAction(UrlHelper url, string action, string controller)
		{
			var requestUrl = url.RequestContext.HttpContext.Request.Url;
			return url.Action(action, controller, null, requestUrl.Scheme);
		}
	}
}
