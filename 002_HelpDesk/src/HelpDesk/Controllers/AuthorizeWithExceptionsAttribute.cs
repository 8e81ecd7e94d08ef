using System;
using System.Web;
using System.Web.Mvc;
using HelpDesk.BusinessLayer;

namespace HelpDesk.Controllers
{
	/// <summary>
	/// Admins-only security
	/// </summary>
	public class AdminsOnlyAttribute : AuthorizeAttribute
	{
		/// <summary>
		/// Both checks must pass. A false result makes the base attribute treat the request as
		/// unauthorized.
		/// </summary>
		protected override bool AuthorizeCore(HttpContextBase httpContext)
		{
			return (base.AuthorizeCore(httpContext) && UserUtils.IsCurrentUserAdmin());
		}
	}

	public class TechsOnlyAttribute : AuthorizeAttribute
	{
		protected override bool AuthorizeCore(HttpContextBase httpContext)
		{
			return (base.AuthorizeCore(httpContext) && UserUtils.IsCurrentUserTech());
		}
	}

	/// <summary>
	/// This attribute replaces the built in MVC authorization system
	/// 
	/// The reason why is that the existing AuthorizedAttribute doesn't
	/// recognize AllowAnonymous attributes on both the controller and 
	/// the action method. It works on one or the other but not both at
	/// the same time. This attribute checks for AllowAnonymous on the 
	/// controller and/or the action method.
	/// </summary>
	public class AuthorizeWithExceptionsAttribute : AuthorizeAttribute
	{
		public override void OnAuthorization(AuthorizationContext filterContext)
		{
			// The inherit flag is true, so AllowAnonymous declared on a base controller or
			// overridden action also skips the check.
			var skipAuthorization = filterContext.ActionDescriptor.IsDefined(typeof(AllowAnonymousAttribute), true)
			|| filterContext.ActionDescriptor.ControllerDescriptor.IsDefined(typeof(AllowAnonymousAttribute), true);

			// If either the action or the controller is marked, authorization is skipped entirely.
			if (!skipAuthorization)
			{
				base.OnAuthorization(filterContext);
			}
		}
	}

	/// <summary>
	/// This attribute allows a controller or a controller action
	/// to be accessed without having to log into the AccountController
	/// </summary>
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
	public class AllowAnonymousAttribute : Attribute
	{
	}
}
