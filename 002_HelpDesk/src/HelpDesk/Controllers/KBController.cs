/*
 * Serves the knowledge base: browsing by category or tag, viewing and searching articles, news,
 * and technician-only editing such as updating text, tagging, uploading files and reordering.
 * Access passes the KbAuth filter when the user is logged in or when anonymous KB access is
 * enabled in settings. Several actions check for technicians inside the method and return null (an
 * empty response) for anyone else. Article URLs take the form "ID-slug", and View parses only the
 * number before the first dash.
 */
namespace HelpDesk.Controllers
{
	using System;
	using System.Collections.Generic;
	using System.Web;
	using System.Web.Mvc;

	using HelpDesk.BusinessLayer;
	using HelpDesk.Models;
	using HelpDesk.Resources;
	using NorviNix;
	using HelpDesk.Models.DataModel;



	[KbAuth]
	public class KBController : BaseController
	{
		public ActionResult Index()
		{
			var model = new KBModel();
			return View(model);
		}

		public ActionResult Category(string id)
		{
			// Takes the text before the first dash as the category ID, so "12-printers" gives 12.
			var categoryId = id.Substring(0, id.IndexOf("-"));
			var model = new KBModel
			{
				ActiveCategoryID = int.Parse(categoryId)
			};

			return View("Category", model);
		}

		public ActionResult Tag(string id)
		{
			var tagId = TagUtils.GetTagID(id, HelpDesk.BusinessLayer.Instance.CurrentInstanceID);

			var model = new KBModel { ActiveTagID = tagId };
			return View("Index", model);
		}




		[HttpPost]
		[ValidateInput(false)]
		public ActionResult UpdateArticle(int articleId, string subject, string body, bool techsOnly)
		{
			if (!UserUtils.IsCurrentUserTech())
				return null;

			// Angle brackets in the subject are stored as HTML entities, and the body is stored
			// after DecodeBbCodeImgs. The JSON reply renders the posted BBCode body to HTML so the
			// page can show it in place.
			KBUtils.UpdateKBArticle(articleId, subject.Replace("<", "&lt;").Replace(">", "&gt;"), VariousUtils.DecodeBbCodeImgs(body), techsOnly);

			return Json(new { newBody = body.BBCode2HTML() }, JsonRequestBehavior.AllowGet);
		}

		[AdminsOnly]
		public ActionResult DeleteArticleFromKB(int articleId)
		{
			// Replies with a script that sends the browser to the trial page.
			return JavaScript("window.location='" + Url.Content("~/trial.aspx") + "';");
		}

		[HttpPost]
		public ActionResult ChangeCategory(int articleId, int categoryId)
		{
			return JavaScript("window.location='" + Url.Content("~/trial.aspx") + "';");
		}

		public ActionResult AddTag(int articleId, string value)
		{
			if (!UserUtils.IsCurrentUserTech())
				return null;

			if (!string.IsNullOrEmpty(value))
				TagUtils.TagKBArticle(value, articleId, HelpDesk.BusinessLayer.Instance.CurrentInstanceID);

			return Json(new { }, JsonRequestBehavior.AllowGet);
		}

		public ActionResult RemoveTag(int articleId, string value)
		{
			if (!UserUtils.IsCurrentUserTech())
				return null;

			if (!string.IsNullOrEmpty(value))
				TagUtils.UnTagKBArticle(articleId, value, HelpDesk.BusinessLayer.Instance.CurrentInstanceID);

			return Json(new { }, JsonRequestBehavior.AllowGet);
		}

		public ActionResult View(string id)
		{
			// Without a dash the whole string is the ID, so both "15" and "15-some-title" give
			// article 15.
			var articleMarkerIndex = id.IndexOf("-");

			if (articleMarkerIndex == -1)
				articleMarkerIndex = id.Length;

			var articleId = id.Substring(0, articleMarkerIndex);

			var articleIdInt = int.Parse(articleId);
			var model = KBArticleModel.CreateModel(articleIdInt);

			// A missing article and a technician-only article viewed by a non-technician get the
			// same not-found error page.
			if (model == null || (model.ForTechsOnly && !UserUtils.IsCurrentUserTech()))
			{
				ExceptionHandler.RenderErrorPage(LangStrings.NoTicketsFound, false);
				return null;
			}
			return View(model);
		}

		[HttpGet]
		[TechsOnly]
		[ValidateInput(false)]
		public ActionResult New()
		{
			var model = new NewKBArticleModel();
			return View(model);
		}

		[ValidateInput(false)]
		[TechsOnly]
		[HttpPost]
		public ActionResult New(NewKBArticleModel model)
		{
			if (ModelState.IsValid)
			{
				// A category ID of -1 means none was chosen and is reported as a model error.
				if (model.CategoryID == -1)
				{
					ModelState.AddModelError(string.Empty, "Please specify a category");
					return View(model);
				}

				var articleId = model.CreateArticle(System.Web.HttpContext.Current);
				return RedirectToAction(
						"View",
						"KB",
						new { id = string.Format("{0}-{1}", articleId, StringUtils.FormatForURL(model.Subject)) }
				);
			}

			return View(model);
		}

		//KB files upload
		public ActionResult UploadFile(int ticketId)
		{
			if (!UserUtils.IsCurrentUserTech())
				return null;

			if (Request.Files.Count > 0)
			{
				var files = new List<FileAttachment>();

				for (var i = 0; i < Request.Files.Count; i++)
				{
					var uploadedFile = Request.Files[i];

					// Keeps only the text after the last backslash, so "C:\docs\a.pdf" becomes
					// "a.pdf".
					var fileName = uploadedFile.FileName.Substring(uploadedFile.FileName.LastIndexOf("\\") + 1);
					var length = uploadedFile.ContentLength;
					// The buffer is sized to ContentLength, and a single Read call fills it.
					var data = new byte[length];

					uploadedFile.InputStream.Read(data, 0, length);

					var file = new FileAttachment
					{
						FileName = fileName,
						FileData = data
					};

					files.Add(file);
				}

				foreach (FileAttachment file in files)
				{
					Attachments.AddAttachment(ticketId, UserUtils.CurrentUserID, file, HelpDesk.BusinessLayer.Instance.CurrentInstanceID, 0);
				}
			}

			// The trailing dash yields an ID such as "7-", which View parses back to 7.
			return RedirectToAction("View", new { id = string.Format("{0}-", ticketId) });
		}

		public ActionResult Search(string query = null, int catSelect = 0)
		{
			ViewBag.Query = query;
			ViewBag.CatId = catSelect;

			if (!string.IsNullOrEmpty(query))
			{
				// A positive category limits the search; zero or less searches all categories. An
				// empty query shows an empty result model.
				if (catSelect > 0)
					return View(KBSearchModel.Search(query, catSelect));

				return View(KBSearchModel.Search(query, null));

			}
			return View(new KBSearchModel());
		}

		public ActionResult News(int page = 0)
		{
			var model = new NewsModel(page);
			return View(model);
		}


		public ActionResult NewsItem(int id)
		{
			var newsItem = HelpDesk.BusinessLayer.News.GetNewsArticle(id);
			return View(newsItem);
		}

		public ActionResult ChangeArticlesOrder()
		{
			if (!UserUtils.IsCurrentUserTech())
				return null;

			var allNewOrder = Request.Form["article[]"].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
			KBModel.ChangeArticlesOrderAfterDragAndDrop(allNewOrder);

			return Content(string.Empty);
		}
	}

	public class KbAuthAttribute : AuthorizeAttribute
	{
		protected override bool AuthorizeCore(System.Web.HttpContextBase httpContext)
		{
			// Uses OR, so anonymous visitors pass whenever the AllowAnonymousKBAccess setting is
			// on.
			return (base.AuthorizeCore(httpContext) || Settings.AllowAnonymousKBAccess);
		}
	}
}
