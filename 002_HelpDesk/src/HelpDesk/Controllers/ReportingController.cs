/*
 * Serves the technician-only reporting pages. Each action builds a report model from query or form
 * values, has the model fetch its data, and renders a view. Dynamics and Speed fill in a missing
 * date range and reject ranges longer than a year through ModelState, so the model loads data only
 * for a valid range. TechnicianStat and the posted Summary can also send the same model through an
 * Excel view, by rewriting the response headers when an Excel button value is posted. Summary
 * stores the chosen dates in cookies, and the GET Summary action reads them back to prefill the
 * form.
 */
using System;
using System.Web;
using System.Web.Mvc;
using HelpDesk.BusinessLayer;
using System.Net.Mail;
using System.Net.Mime;
using NorviNix;
using System.Data;
using System.Web.Security;
using HelpDesk.Resources;

namespace HelpDesk.Controllers
{
	[TechsOnly]
	public class ReportingController : BaseController
	{
		public ActionResult Dynamics(DateTime? dateFrom, DateTime? dateTo, int groupBy = 1)
		{
			// The default window starts at midnight seven days back and ends at 23:59:59 today, so
			// it spans just under eight days.
			dateFrom = dateFrom ?? VariousUtils.GetCurrTime().Date.AddDays(-7);
			dateTo = dateTo ?? VariousUtils.GetCurrTime().Date.AddHours(23).AddMinutes(59).AddSeconds(59);
			// An over-long range still renders the view with the error, but GetData is skipped
			// because ModelState is then invalid.
			if (dateTo.Value.Subtract(dateFrom.Value).TotalDays > 365)
				ModelState.AddModelError("long", "Error: 1 year is a maximum period");

			var model = new Models.DynamicsReportModel
			{
				DateFrom = dateFrom.Value,
				DateTo = dateTo.Value,
			    Categories = GetSelectedItemsFromMultiselect("catSelect"),
				GroupBy = groupBy
			};

			if (ModelState.IsValid)
				model.GetData();

			return View(model);
		}

		public ActionResult TechnicianStat(DateTime? dateFrom, DateTime? dateTo, string btnExcel = null)
		{
			var model = new Models.TechnicianReportModel();

			if (dateFrom != null)
				model.DateFrom = dateFrom.Value;
			if (dateTo != null)
				model.DateTo = dateTo.Value;

			model.Search();

			//View
			if (btnExcel == null)
				return View(model);

			// A non-null btnExcel means the Excel button was posted. The response is cleared and
			// relabelled as a downloadable .xls file, and the same model is rendered through a
			// separate view.
			Response.Clear();
			Response.ContentType = "application/vnd.ms-excel";
			Response.Charset = "iso-8859-1";
			Response.BufferOutput = true;
			Response.AddHeader("content-disposition", "attachment; filename = exportdata.xls");
			return View("TechnicianStatExcel", model);
		}

		public ActionResult CustomReport()
		{
			var model = new Models.CustomReportModel();
			return View(model);
		}

		[HttpPost]
		public ActionResult CustomReport(Models.CustomReportModel model)
		{
			model.BuildReport();
			return View(model);
		}

		public ActionResult Summary()
		{
			var model = new Models.SummaryReportModel();
			
			// The cookies hold dates written as yyyy-MM-dd by the POST action. DateTime.Parse
			// throws if a cookie's value cannot be read as a date.
			if(Request.Cookies["ReportDateFrom"]!=null)
				model.DateFrom = DateTime.Parse(Request.Cookies["ReportDateFrom"].Value);

			if (Request.Cookies["ReportDateTo"] != null)
				model.DateTo = DateTime.Parse(Request.Cookies["ReportDateTo"].Value);

			return View(model);
		}

		[HttpPost]
		public ActionResult Summary(string btnSearch, string btnExcel, 
			int? priorityId, int? statusId, string tagString, DateTime? dateFrom, DateTime? dateTo, int? numberOfEntries,
			string containingText, DateTime? closeDateFrom, DateTime? closeDateTo, bool showLastComments = false, int? fromCompanyId = null)
		{
			var reportFilter = CustomFields.ReadCustomFieldsFromPostBack(System.Web.HttpContext.Current, false);
			var categoryIds = GetSelectedItemsFromMultiselect("catSelect");

			//set report dates filter cookie
			var cookieDateFrom = new HttpCookie("ReportDateFrom", "") {Expires = DateTime.Now.AddDays(-1)};
			var cookieDateTo = new HttpCookie("ReportDateTo", "") {Expires = DateTime.Now.AddDays(-1)};

			if (dateFrom != null)
			{
				// A supplied date overwrites the empty value and extends the cookie's life to
				// fourteen days.
				cookieDateFrom.Value = dateFrom.Value.ToString("yyyy-MM-dd");
				cookieDateFrom.Expires = DateTime.Now.AddDays(14);
			}

			if (dateTo != null)
			{
				cookieDateTo.Value = dateTo.Value.ToString("yyyy-MM-dd");
				cookieDateTo.Expires = DateTime.Now.AddDays(14);
			}

			Response.Cookies.Add(cookieDateTo);
			Response.Cookies.Add(cookieDateFrom);

			var model = new Models.SummaryReportModel
			{
				DateFrom = dateFrom,
				DateTo = dateTo,
				CloseDateFrom = closeDateFrom,
				CloseDateTo = closeDateTo,
				Categories = categoryIds,
				ShowLastComments = showLastComments,
				NumberOfCommentsToShow = numberOfEntries ?? 0,
				Statuses = GetSelectedItemsFromMultiselect("statusId"),
				Priorities = GetSelectedItemsFromMultiselect("priorityId"),
				ContainingText = containingText,
				Tags = tagString,
				FromCompanyId = fromCompanyId,
			};

			model.Search(reportFilter);

			//View
			if (btnExcel == null)
				return View(model);

			Response.Clear();
			Response.ContentType = "application/vnd.ms-excel";
			Response.Charset = "iso-8859-1";
			Response.BufferOutput = true;
			Response.AddHeader("content-disposition", "attachment; filename = exportdata.xls");
			return View("SummaryExcel", model);

		}

		#region *** Basic ***

		public ActionResult Index()
		{
			return View();
		}

		public ActionResult CompanyStat()
		{
			var model = new Models.CompanyReportModel();
			return View(model);
		}

		public ActionResult UserStat()
		{
			var model = new Models.UserReportModel();
			return View(model);
		}

		public ActionResult Speed(DateTime? dateFrom, DateTime? dateTo, int groupBy = 7)
		{
			// Speed looks back one month by default and groups by 7 unless told otherwise, while
			// Dynamics looks back a week and groups by 1.
			dateFrom = dateFrom ?? VariousUtils.GetCurrTime().Date.AddMonths(-1);
			dateTo = dateTo ?? VariousUtils.GetCurrTime().Date.AddHours(23).AddMinutes(59).AddSeconds(59);
			if (dateTo.Value.Subtract(dateFrom.Value).TotalDays > 365)
				ModelState.AddModelError("long", "Error: 1 year is a maximum period");

			var model = new Models.SpeedReportModel
			{
				DateFrom = dateFrom.Value,
				DateTo = dateTo.Value,
				Categories = GetSelectedItemsFromMultiselect("catSelect"),
				GroupBy = groupBy
			};

			if (ModelState.IsValid)
				model.GetData();

			return View(model);
		}

		#endregion
	}
}
