/*
 * Base MVC controller: unknown actions render the Error view, exceptions are reported along with
 * the referring URL before the default handling runs, and two helpers render a partial view to a
 * string and read integer ids from a posted multiselect field.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Mvc;
using NorviNix;
using HelpDesk.BusinessLayer;
using NorviNix.Security;



namespace HelpDesk.Controllers
{
    public class BaseController : Controller
    {
	
		#region	OnAnythingOverride

        /// <summary>
        /// Handles unknown actions
        /// </summary>
		/// <example> /kb/MyUnknownAction </example>
        protected override void HandleUnknownAction(string actionName){
			// Renders the Error view straight into the response instead of returning a result.
			View("Error").ExecuteResult(this.ControllerContext);
        }

        protected override void OnException(ExceptionContext filterContext)
        {
            var ex = filterContext.Exception;
            if (ex == null)
                return;

			// The referer is appended only when the request carries one.
			var referer = Request.UrlReferrer!=null ? "\n\nReferer: " + Request.UrlReferrer.ToString() : "";

			ExceptionHandler.SendErrorReport(ex.ToString() + referer,null);

            //call standard behavior, will show ASP.NET's yellow default error screen
            base.OnException(filterContext);
        }
        #endregion

		/// <summary>
		/// Renders a partial view into a string with this controller's ViewData and TempData. A
		/// null model leaves any model already in ViewData unchanged.
		/// </summary>
		protected string RenderRazorViewToString(string viewName, object model){
		        if (model != null)
			        ViewData.Model = model;

		        using (var sw = new System.IO.StringWriter())
		        {
			        var viewResult = ViewEngines.Engines.FindPartialView(ControllerContext, viewName);
			        var viewContext = new ViewContext(ControllerContext, viewResult.View,
										        ViewData, TempData, sw);
			        viewResult.View.Render(viewContext, sw);
			        viewResult.ViewEngine.ReleaseView(ControllerContext, viewResult.View);
			        return sw.GetStringBuilder().ToString();
		        }
	        }
            
            

	    /// <summary>
        /// gets multiselect *real* values
        /// </summary>
        /// <returns>empty list if -1 was selected</returns>
        protected List<int> GetSelectedItemsFromMultiselect(string id)
        {
            // Non-numeric tokens are skipped. Example: "3,x,5" gives [3, 5].
            List<int> items = new List<int>();
            var stringValue = Request.Form[id];
            if (stringValue != null)
            {
                string[] tokens = stringValue.Split(new string[] { "," },StringSplitOptions.RemoveEmptyEntries);
                foreach (var token in tokens)
                {
                    int i = 0;
                    if (Int32.TryParse(token, out i))
                    {
                        // -1 means "all": the list is emptied and parsing stops, so "3,-1,5" gives
                        // an empty list.
                        if (i == -1){ //"all" selected
                            items.Clear();
                            break;
                        }
                        else
                            items.Add(i);
                    }
                }

            }
            return items;
        }
    }
}
