/*
 * Serves the administrator pages of the help desk: users (list, bulk delete, directory sync, CSV
 * import and export), custom fields and their options, ticket categories and sections with
 * ordering and per-user permissions, automation rules, news and billing. The AdminsOnly filter on
 * the class applies to every action. Most actions pass their arguments to static business-layer
 * helpers or model classes, many scoped by the current instance ID. Actions that change data
 * either redirect to the page that lists the change or, for drag-and-drop and inline calls, return
 * empty content or a small JSON object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Mvc;
using System.Web;
using System.Text;
using System.Web.UI;
using HelpDesk.BusinessLayer;
using HelpDesk.Models;
using NorviNix;
using NorviNix.Csv;
using HelpDesk.Resources;

namespace HelpDesk.Controllers
{
	[AdminsOnly]
	public class AdminController : BaseController
	{
		/// <summary>
		/// Sets the highlighted menu entry for every admin action before the base class runs its
		/// own pre-action logic.
		/// </summary>
		protected override void OnActionExecuting(ActionExecutingContext filterContext)
		{
			ViewBag.ActiveMenu = MenuElements.Admin;
			base.OnActionExecuting(filterContext);
		}

		#region General pages

		public ActionResult GetPartialView(string viewname)
		{
			return PartialView(viewname);
		}

		/// <summary>
		/// Renders the input for one custom field inside the rule editor; the data-property-name
		/// attribute is passed to the partial as an HTML attribute so the editor script can tell
		/// which rule property the input fills.
		/// </summary>
		public ActionResult RenderCustomFieldInputForRuleEditor(int fieldId, string dataPropertyName)
		{
			ViewData["FieldType"] = CustomFields.GetFieldType(fieldId);
			ViewData["FieldId"] = fieldId;

			var dictionary = new Dictionary<string, object>();
			dictionary.Add("data-property-name", dataPropertyName);
			ViewData["HtmlAttributes"] = dictionary;

			return PartialView("Rules/_CustomFieldInput");
		}

		/// <summary>
		/// Maps the app-relative path to the physical file and sends it as a plain-text download
		/// rather than letting the server execute it.
		/// </summary>
		public ActionResult IisAdScript()
		{
			var filename = Request.RequestContext.HttpContext.Request.MapPath("~/iis_auth.asp");
			Response.AppendHeader("Content-Disposition", "attachment; filename=iis_auth.asp");
			return File(filename, "text/plain");
		}


		public ActionResult Index()
		{
			ViewBag.NewVer = IsNewVersionAvailable();
			return View();
		}


		public ActionResult Widget()
		{
			return View();
		}

		public ActionResult WidgetTest()
		{
			return View();
		}
		#endregion General pages

		#region Users

		/// <summary>
		/// The list mode arrives as an int and is cast straight to UserListMode; the model runs its
		/// own search with the given page and sort column.
		/// </summary>
		public ActionResult Users(int page = 0, string sort = "UserName", int listMode = 1)
		{
			var model = new AdminUsersModel
			{
				CurrentPageNumber = page,
				ListMode = (UserListMode)listMode,
				OrderByName = sort
			};

			model.Search();

			return View(model);
		}

		[HttpPost]
		public ActionResult BulkDeleteUsers()
		{
			var request = System.Web.HttpContext.Current.Request;

			// Collects the IDs of every posted checkbox whose name uses the "cbDel" prefix; each
			// one is deleted in turn.
			var checkedIds = VariousUtils.GetCheckedIdsAfterPostback(request, "cbDel");
			foreach (var userId in checkedIds)
			{
				UserUtils.DeleteUser(userId);
			}

			return RedirectToAction("Users");
		}


		public ActionResult UsersAdSync()
		{
			UserUtils.SyncFromAd();
			return RedirectToAction("Users");
		}


		/// <summary>
		/// Creates new NON AD user accounts from an uploaded CSV file
		/// </summary>
		public ActionResult UsersUploadCsv()
		{
			// Check if the CSV file exists. Else Return to Users Page
			if (Request.Files.Count == 0)
				return RedirectToAction("Users");

			// Only the first uploaded file is read; any further files are ignored.
			var file = Request.Files[0];

			// The second CsvReader argument is false, so the first line is read as data, not as a
			// header row.
			var reader = new CsvReader(new StreamReader(file.InputStream), false);

			while (reader.ReadNextRecord())
			{
				var username = "";
				var firstname = "";
				var lastname = "";
				var email = "";
				var companyName = "";
				var password = "";

				// Columns are read in the order username, first name, last name, email, password,
				// company. If reading one throws, for example on a short row, the columns read
				// before it keep their values and the rest stay empty strings.
				try
				{
					username = reader[0];
					firstname = reader[1];
					lastname = reader[2];
					email = reader[3];
					password = reader[4];
					companyName = reader[5];
				}
				catch
				{

				}
				// The company is looked up by name or created first so its ID can be attached to
				// the new user. An ArgumentException from either call skips only that row, and the
				// import continues with the next record.
				try
				{
					var companyId = UserUtils.GetOrCreateCompanyByName(HelpDesk.BusinessLayer.Instance.CurrentInstanceID, companyName);
					UserUtils.AddNewUser(username, password, email, firstname, lastname, "", "", "", HelpDesk.BusinessLayer.Instance.CurrentInstanceID, false, companyId, "", null);
				}
				catch (ArgumentException)
				{

				}
			}

			return RedirectToAction("Users");
		}

		public ActionResult UsersCsv()
		{
			// Paging is turned off so the search returns every user, not one page.
			AdminUsersModel model = new AdminUsersModel { UsePaging = false };
			model.Search();

			var csvString = new StringBuilder();
			foreach (var user in model.Users)
			{
				// Each field is escaped with ToCsvField and joined by commas, with CRLF line
				// endings. The column order here (username, email, first name, last name, company,
				// phone, location) is not the order UsersUploadCsv reads.
				csvString.Append(string.Join(",", new[] {

					user.Username,
					user.Email,
					user.FirstName,
					user.LastName,
					user.CompanyName,
					user.Phone,
					user.Location
			}.Select(field => field.ToCsvField())));
				csvString.Append("\r\n");
			}

			Response.BufferOutput = true;
			Response.AddHeader("content-disposition", "attachment; filename = users.csv");
			return Content(csvString.ToString(), "text/csv");
		}

		/// <summary>
		/// Only the instance with ID 0 ever checks; every other instance gets false without a
		/// network call.
		/// </summary>
		private bool IsNewVersionAvailable()
		{
			if (HelpDesk.BusinessLayer.Instance.CurrentInstanceID != 0)
				return false;

			// The result is cached under "newVer" with a one-day absolute expiry, so the remote
			// check runs at most once per expiry while the entry stays in the cache.
			if (HttpRuntime.Cache["newVer"] == null)
			{
				bool newVersionAvailable;
				try
				{
					//check if new version available
					var wc = new System.Net.WebClient();
					var stream = wc.OpenRead("http://updates.example/getversion.ashx?ProductID=13");
					var sr = new StreamReader(stream);
					var knownFreeVer = sr.ReadToEnd();
					stream.Close();

					newVersionAvailable = !VariousUtils.GetVersion().StartsWith(knownFreeVer);
				}
				catch
				{
					// Any failure while fetching counts as no new version, and that false is
					// cached like a real answer.
					newVersionAvailable = false;
				}

				HttpRuntime.Cache.Add("newVer", newVersionAvailable, null, DateTime.Now.AddDays(1), System.Web.Caching.Cache.NoSlidingExpiration,
					System.Web.Caching.CacheItemPriority.Normal, null
				   );
			}
			return (bool)HttpRuntime.Cache["newVer"];
		}
		#endregion Users

		#region Custom Fields

		public ActionResult CustomFieldOptions(int fieldId)
		{
			var model = new CustomFieldOptionsModel(fieldId);
			return View(model);
		}

		[HttpPost, ValidateAntiForgeryToken]
		public ActionResult DeleteCustomFieldOption(int optionId)
		{
			CustomFields.DeleteFieldOption(optionId);
			return Json(new { success = true });
		}

		public ActionResult AddCustomFieldOption(string optionValue, int fieldId)
		{
			CustomFields.AddFieldOption(fieldId, optionValue);
			return RedirectToAction("CustomFieldOptions", new { fieldId });
		}

		public ActionResult EditCustomField(int id)
		{
			var model = EditCustomFieldModel.CreateModel(id);
			return View(model);
		}

		[HttpPost]
		public ActionResult EditCustomField(int id, EditCustomFieldModel model)
		{
			// The route ID overrides any FieldID posted in the form; the category list is rebuilt
			// from the "catSelect" multiselect before saving.
			model.FieldID = id;
			model.Categories = GetSelectedItemsFromMultiselect("catSelect");

			model.SaveToDb();

			//if user clicked "edit options" - then redirect to options page
			if (!string.IsNullOrEmpty(Request.Form["btnEditOptions"]))
			{
				return RedirectToAction("CustomFieldOptions", new { fieldId = id });
			}
			return RedirectToAction("ViewCustomFields");
		}


		public ActionResult EditCustomFieldOption(int optionId, string optionValue)
		{
			CustomFields.EditFieldOption(optionId, optionValue);
			return Json(new { success = true });
		}
		#endregion Custom Fields

		#region Categories & News

		public ActionResult Categories()
		{
			var model = new CategoriesModel();
			return View(model);
		}

		#endregion Categories & News

		#region Rules

		public ActionResult Rules()
		{
			// Rules with an empty or null name are left out of the list.
			var rules = AutomationRule.GetRulesByInstanceId(HelpDesk.BusinessLayer.Instance.CurrentInstanceID).Where(r => !(string.IsNullOrEmpty(r.RuleName)));
			return View(rules);
		}

		public ActionResult EditRule(int id)
		{
			var model = new EditRuleModel(id);
			return View(model);
		}

		public ActionResult NewRule()
		{
			// The rule is created in the database first, and its new ID is used to open the
			// editor.
			var newRule = AutomationRule.AddNewRule(HelpDesk.BusinessLayer.Instance.CurrentInstanceID);
			return RedirectToAction("EditRule", new { id = newRule.RuleID });
		}

		[HttpPost, ValidateAntiForgeryToken]
		public ActionResult DeleteRule(int id)
		{
			AutomationRule.DeleteRuleById(id, HelpDesk.BusinessLayer.Instance.CurrentInstanceID);
			return RedirectToAction("Rules");
		}
		#endregion Rules

		#region News

		public ActionResult News()
		{
			var model = new AdminNewsModel();
			return View(model);
		}

		/// <summary>
		/// Request validation is off so the news body may contain markup; an invalid model
		/// re-renders the News view with the posted values.
		/// </summary>
		[ValidateInput(false)]
		[HttpPost]
		public ActionResult AddNews(AdminNewsModel model)
		{
			if (ModelState.IsValid)
			{
				HelpDesk.BusinessLayer.News.AddNews(UserUtils.CurrentUserID, model.Subject, model.Body);
				return RedirectToAction("News");
			}
			return View("News", model);
		}


		[HttpPost, ValidateAntiForgeryToken]
		public ActionResult DeleteNews(int id)
		{
			HelpDesk.BusinessLayer.News.DeleteNews(id);
			return RedirectToAction("News");
		}

		public ActionResult MoveCatUp(int id)
		{
			var model = new CategoriesModel();
			model.MoveCategoryUp(id);
			return Content(string.Empty);
		}

		public ActionResult ChangeCatOrder()
		{
			// Reads the dragged order as a comma-separated list of IDs from "categories[]",
			// dropping empty entries before passing it on.
			var allNewOrder = Request.Form["categories[]"].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
			CategoriesModel.ChangeCategoriesOrderAfterDragAndDrop(allNewOrder);

			return Content(string.Empty);
		}

		public ActionResult MoveCatDown(int id)
		{
			var model = new CategoriesModel();
			model.MoveCategoryDown(id);
			return Content(string.Empty);
		}

		public ActionResult MoveSectionUp(int id)
		{
			var model = new CategoriesModel();
			model.MoveSectionUp(id);
			return RedirectToAction("Categories");
		}

		public ActionResult MoveSectionDown(int id)
		{
			var model = new CategoriesModel();
			model.MoveSectionDown(id);
			return RedirectToAction("Categories");
		}

		[HttpPost, ValidateAntiForgeryToken]
		public ActionResult DeleteCat(int id)
		{
			TicketUtils.DeleteCategory(id);
			return RedirectToAction("Categories");
		}

		[HttpPost, ValidateAntiForgeryToken]
		public ActionResult DeleteSection(int id)
		{
			TicketUtils.DeleteSection(id);
			return RedirectToAction("Categories");
		}

		public ActionResult CreateCategory(string categoryName, int sectionSelect)
		{
			// A section value of -1 means no section, so it becomes null. For example,
			// sectionSelect=-1 passes null and sectionSelect=4 passes 4.
			int? section = (sectionSelect != -1) ? sectionSelect : (int?)null;
			var id = 0;
			if (!string.IsNullOrEmpty(categoryName))
			{
				id = TicketUtils.CreateCategory(categoryName, HelpDesk.BusinessLayer.Instance.CurrentInstanceID, section);
			}

			// An empty name leaves the ID at 0 and returns to the list; otherwise the editor for
			// the new category opens.
			if (id != 0) return RedirectToAction("EditCategory", new { id });
			return RedirectToAction("Categories");
		}

		public ActionResult CreateSection(string sectionName)
		{
			if (!string.IsNullOrEmpty(sectionName))
			{
				TicketUtils.CreateSection(sectionName, HelpDesk.BusinessLayer.Instance.CurrentInstanceID);
			}

			return RedirectToAction("Categories");
		}

		[HttpGet]
		public ActionResult EditSection(int id)
		{
			return View(new EditSectionModel(id));
		}

		[HttpPost]
		public ActionResult EditSection(EditSectionModel model)
		{
			// Saves only when validation passes, but redirects to the list either way, so invalid
			// input is dropped without a message.
			if (ModelState.IsValid)
			{
				model.SaveToDb();
			}
			return RedirectToAction("Categories");
		}

		[HttpGet]
		public ActionResult EditCategory(int id)
		{
			return View(new EditCategoryModel(id));
		}

		[HttpPost]
		public ActionResult EditCategory(EditCategoryModel model)
		{
			if (ModelState.IsValid)
			{
				model.SaveToDb();
			}
			return RedirectToAction("Categories");
		}

		/// <summary>
		/// Adds permission for user to access private category
		/// </summary>
		public ActionResult AddCategoryPermission(int id, int userId)
		{
			// The helper takes the user ID first and the category ID second.
			UserUtils.AddCategoryPermission(userId, id);
			return RedirectToAction("EditCategory", new { id });
		}
		/// <summary>
		/// Removes permission for user to access private category
		/// </summary>
		public ActionResult DelCategoryPermission(int id, int userId)
		{
			UserUtils.DelCategoryPermission(userId, id);
			return RedirectToAction("EditCategory", new { id });
		}

		public ActionResult DelAllPermissionsFromCategory(int id)
		{
			UserUtils.DelAllUserPermissionsFromCategory(id);
			return RedirectToAction("EditCategory", new { id });
		}
		#endregion


		public ActionResult Billing()
		{
			// Instance 0 has no billing page and goes to the admin index; trial instances get a
			// separate view.
			if (HelpDesk.BusinessLayer.Instance.CurrentInstanceID == 0)
			{
				return RedirectToAction("Index", "Admin");
			}

			if (HelpDesk.BusinessLayer.Instance.IsTrial())
			{
				return View("BillingTrial");
			}

			var model = AdminBillingModel.GetCurrentCustomerSubscription();
			return View(model);
		}

		/// <summary>
		/// Validation is off because the hidden condition and action fields carry serialized
		/// markup. Those raw strings and the trigger type are passed to the rule model to store.
		/// </summary>
		[ValidateInput(false)]
		public ActionResult SaveRule(int id, string name, string hdnConditions, string hdnActions, int TriggerType)
		{
			var editModel = new EditRuleModel(id);
			editModel.SaveRule(name, hdnConditions, hdnActions, TriggerType);
			return RedirectToAction("Rules");
		}


		public ActionResult ViewCustomFields()
		{
			var model = new CustomFieldsModel();
			return View(model);
		}

		public ActionResult CreateCustomField(CustomFieldInfo field)
		{
			// A field is created only when it has a name; either way the list is shown again.
			if (!(string.IsNullOrEmpty(field.FieldName)))
			{
				CustomFields.AddField(field.FieldName, field.Type, HelpDesk.BusinessLayer.Instance.CurrentInstanceID, field.ForTechsOnly, field.Mandatory, field.ShowInGrid);
			}
			return RedirectToAction("ViewCustomFields");
		}

		[HttpPost, ValidateAntiForgeryToken]
		public ActionResult DeleteCustomField(int id)
		{
			CustomFields.DeleteField(id);
			return RedirectToAction("ViewCustomFields");
		}

		public ActionResult ChangeFieldsOrder()
		{
			// Same pattern as ChangeCatOrder, reading the ordered IDs from "customFields[]".
			var allNewOrder = Request.Form["customFields[]"].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
			CustomFieldsModel.ChangeCustomFieldsOrderAfterDragAndDrop(allNewOrder);

			return Content(string.Empty);
		}


	}
}
