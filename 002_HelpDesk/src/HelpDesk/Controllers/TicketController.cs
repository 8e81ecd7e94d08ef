/*
 * Handles the ticket page and the AJAX calls it makes. Most actions check that the current user
 * may see the ticket, make one change through TicketUtils or another business-layer class, and
 * answer with JSON, a partial view, or a JavaScript snippet for the browser to run. Toolbar
 * actions rebuild a fresh ViewTicketModel, apply the change to it, and re-render the
 * _TicketToolbar partial so the client can replace that part of the page. Denied requests mostly
 * return null, which yields an empty response. Several actions reply only with script that sends
 * the browser to ~/trial.aspx.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using HelpDesk.BusinessLayer;
using System.Web.Security;
using HelpDesk.Models;
using NorviNix;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Data.SqlClient;
using System.Net.Mail;
using System.Net.Mime;
using HelpDesk.Resources;
using Dapper;

namespace HelpDesk.Controllers
{
	[Authorize]
	public class TicketController : BaseController
	{
		[AcceptVerbs(HttpVerbs.Get)]
		public ActionResult ViewTicket(int ticketId)
		{
		    // The permission check comes before the existence check, so a user without access gets
		    // the same not-found page whether or not the ticket exists.
		    if (!TicketUtils.CheckTicketViewPermissionsForCurrentUserId(ticketId))
		    {
		        ExceptionHandler.RenderErrorPage(LangStrings.NoTicketsFound,false);
		        return null;
		    }

			//see if ticket exists
			if (!TicketUtils.TicketExists(ticketId, Instance.CurrentInstanceID))
			{
				//look for merged!
				var mergedToTicket = TicketUtils.FindMergedTicketId(ticketId);
				// FindMergedTicketId returns the same id when no merge is recorded. A different id
				// produces a permanent redirect to the ticket this one was merged into.
				if (mergedToTicket != ticketId)
					return RedirectToActionPermanent("ViewTicket", new {ticketId = mergedToTicket});
				// RenderErrorPage writes the error page itself, so the action returns null instead
				// of a result.
				ExceptionHandler.RenderErrorPage(LangStrings.NoTicketsFound,false);
				return null;
			}

			//update last view history!
			TicketUtils.UpdateViewHistory(ticketId, System.Web.HttpContext.Current);

			var viewModel = ViewTicketModel.CreateModel(ticketId, Instance.CurrentInstanceID);

			return View(viewModel);
		}

		// toolbar refresh  
		public ActionResult RefreshToolbar(int ticketId)
		{
			if (!TicketUtils.CheckTicketViewPermissionsForCurrentUserId(ticketId))
				return null;

			var viewModel = ViewTicketModel.CreateModel(ticketId, Instance.CurrentInstanceID);
			return PartialView("_TicketToolbar", viewModel);
		}

		//change priority
		public ActionResult ChangePriority(int ticketId, int priorityId)
		{
			// Ignores both arguments and answers with script that sends the browser to
			// ~/trial.aspx.
			return JavaScript("window.location='" + Url.Content("~/trial.aspx") + "';");
		}

		//Refresh comments (new comment added!)
		public ActionResult RefreshComments(int ticketId)
		{
			if (!TicketUtils.CheckTicketViewPermissionsForCurrentUserId(ticketId))
				return null;

			return PartialView("_TicketComments", new TicketCommentsModel(ticketId));
		}

		//change category
		public ActionResult ChangeCategory(int ticketId, int categoryId)
		{
			return JavaScript("window.location='" + Url.Content("~/trial.aspx") + "';");
		}

		//change status
		public ActionResult ChangeStatus(int ticketId, int newStatusId)
		{
			if (!TicketUtils.CheckTicketViewPermissionsForCurrentUserId(ticketId))
				return null;

			var viewModel = ViewTicketModel.CreateModel(ticketId, Instance.CurrentInstanceID);
			// The status change is applied to the freshly loaded model, and the same model then
			// renders the toolbar with the new state.
			viewModel.ChangeStatus(newStatusId);
			return PartialView("_TicketToolbar", viewModel);
		}

		public ActionResult TakeOver(int ticketId)
		{
			if (!TicketUtils.CheckTicketViewPermissionsForCurrentUserId(ticketId))
				return null;

			var viewModel = ViewTicketModel.CreateModel(ticketId, Instance.CurrentInstanceID);
			viewModel.TakeOver();
			return PartialView("_TicketToolbar", viewModel);
		}

		public ActionResult Reopen(int ticketId)
		{
			if (!TicketUtils.CheckTicketViewPermissionsForCurrentUserId(ticketId))
				return null;

			var viewModel = ViewTicketModel.CreateModel(ticketId, Instance.CurrentInstanceID);
			viewModel.Reopen();
			return PartialView("_TicketToolbar", viewModel);
		}

		// delete attachment
		public ActionResult DeleteAttachment(int fileId)
		{
			Attachments.DeleteAttachment(fileId, UserUtils.CurrentUserID, false);
			return Json(new {});
		}

		public ActionResult DeleteComment(int commentId)
		{
			// only an administrator or the comment's author, as on the comment's edit page
			using (var conn = DBUtils.GetNewOpenConnection())
				if (!UserUtils.IsCurrentUserAdmin() && conn.Query<int?>("SELECT UserID FROM hdComments WHERE CommentID=@commentId", new { commentId }).FirstOrDefault() != UserUtils.CurrentUserID)
					return Json(new {});

			TicketComments.DeleteCommentByID(commentId);

			return Json(new {});
		}

		//Closes ticket (if required)
		public ActionResult Close(int ticketId)
		{
			if (!TicketUtils.CheckTicketViewPermissionsForCurrentUserId(ticketId))
				return null;

			bool success;
			try
			{
				// CloseIssue signals a refusal, such as unfilled mandatory custom fields according
				// to the alert below, with an ApplicationException. Other exceptions are not
				// caught here.
				TicketUtils.CloseIssue(ticketId, UserUtils.CurrentUserID);
				success = true;
			}
			catch (ApplicationException)
			{
				success = false;
			}

			// AJAX callers get script: on success it navigates to the ticket list, otherwise it
			// shows an alert. Normal requests are redirected either to the list or back to the
			// ticket.
			if (Request.IsAjaxRequest())
				return success ? JavaScript("window.location='" + Url.Action("Index", "Tickets") + "';") : JavaScript("alert('The ticket cannot be closed. Please fill all the mandatory custom fields');");

			return success ? RedirectToAction("Index", "Tickets") : RedirectToAction("ViewTicket", "Ticket", new { ticketId = ticketId });
		}

		//Deletes ticket
		public ActionResult DeleteTicket(int? ticketId)
		{
			// as the toolbar offers it: an administrator, or the ticket's author unless the settings restrict deletion
			if (!UserUtils.IsCurrentUserAdmin() && (Settings.RestrictIssueDeletion || TicketUtils.GetTicketBasicInfo(ticketId.Value)?.UserID != UserUtils.CurrentUserID))
				return null;

			TicketUtils.DeleteIssue(ticketId.Value);

			var urlHelper = new UrlHelper(this.Request.RequestContext);

			// The client receives the list URL as JSON and navigates to it itself.
			return Json(new { url = urlHelper.Action("Index", "Tickets") });
		}

		//Marks ticket as spam and remove the use who submitted it
		public ActionResult MarkSpam(int ticketId)
		{
			if (!UserUtils.IsCurrentUserAdmin())
				return null;

			// The author id is read before the ticket is deleted, so it is at hand for disabling
			// that user afterwards.
			var ticketInfo = TicketUtils.GetTicketBasicInfo(ticketId);
			var authorId = ticketInfo.UserID;

			TicketUtils.DeleteIssue(ticketId);

			//remove user!
			UserUtils.Disable(authorId);

			var urlHelper = new UrlHelper(this.Request.RequestContext);

			return Json(new { url = urlHelper.Action("Index", "Tickets") });
		}

		public ActionResult GetTechsForCategory(int categoryId)
		{
			var users = TicketDetailsModel.GetTechUsersForCategory(categoryId);
			return Json(users);
		}

		public ActionResult PublishToKBPublicly(int ticketId)
		{
			// The ticket is published to the knowledge base, and the browser is then sent to the
			// KB view, whose id is built as the ticket id followed by a dash.
			KBUtils.PublishTicketToKB(ticketId, Instance.CurrentInstanceID, false);
			var ticket = ViewTicketModel.CreateModel(ticketId, Instance.CurrentInstanceID);

			return JavaScript("window.location='" + Url.Action("View", "KB", new { id = ticketId + "-"}) + "';");
		}

		public ActionResult PublishToKBForTechs(int ticketId)
		{
			return JavaScript("window.location='" + Url.Content("~/trial.aspx") + "';");
		}

		public ActionResult DeleteRelatedTicket(int ticketId, int linkedTicketId)
		{
			TicketUtils.UnlinkTickets(ticketId, linkedTicketId);

			return Json(new {});
		}

		[ValidateInput(false)]
		[HttpPost]
		public ActionResult AddComment(int ticketId, FormCollection formValues)
		{
			var request = System.Web.HttpContext.Current.Request;

			// Subscribers are the ids checked in the cbSubs checkboxes. Attachments combine
			// uploaded files with any linked from Google in the form.
			var subscriberIds = VariousUtils.GetCheckedIdsAfterPostback(request, "cbSubs");

			var fileAttachments = Attachments.GetAttachmentFromPostedFiles(request.Files);
			fileAttachments.AddRange(Attachments.GetGoogleAttachmentsFromPostback(Request.Form));

			bool commentsDisabled;
			// The comment is marked technicians-only when cbTechsOnly is posted as "1".
			TicketComments.AddCommentToTicket(
				ticketId,
				UserUtils.CurrentUserID,
				formValues["tbNewComment"],
				formValues["cbTechsOnly"] == "1",
				false,
				subscriberIds, false, null, out commentsDisabled, false, fileAttachments, null, null);

			//some ticket categories disable the ability to insert comments!
			if (Convert.ToBoolean(formValues["inptCommentAndResolve"]))
				return Close(ticketId);

			if (Request.IsAjaxRequest())
			{
				var ticketCommentsModel = new TicketCommentsModel(ticketId);
				return PartialView("_TicketComments", ticketCommentsModel);
			}

			return RedirectToAction("ViewTicket", new { ticketId = ticketId });
		}

		public ActionResult GetTicketLastUpdatedDate(int ticketId)
		{
			// The "hhmmss" format uses a 12-hour clock without date, so 14:05:09 becomes "020509".
			// The client can compare successive values to detect a change.
			return Json(new { result = TicketUtils.GetTicketLastUpdated(ticketId).ToString("hhmmss") });
		}

		//removes selected subscriber from ticket
		public ActionResult RemoveSubscriber(int ticketId, int userId)
		{
			// as the comments list: technicians who may see the ticket get the remove links
			if (!UserUtils.IsCurrentUserTech() || !TicketUtils.CheckTicketViewPermissionsForCurrentUserId(ticketId))
				return null;

			TicketSubscribers.RemoveSubscriber(ticketId, userId);

			return Json(new { });
		}

		public ActionResult DeleteTemplate(int templateId)
		{
			TicketComments.DeleteCommentTemplateByID(templateId);
			return Json(new {});
		}

		public ActionResult SaveTemplate(string name, string body)
		{
			TicketComments.SaveCommentTemplate(name, body, Instance.CurrentInstanceID);
			return Json(new { });
		}

		public ActionResult SaveCustomFieldValue(int ticketId, int fieldId, string value)
		{
			CustomFields.SetFieldValue(ticketId, fieldId, value);
            return Json(new { });
		}

		public ActionResult AddTag(int ticketId, string value)
		{
			// Empty tag text is ignored. TagTicket takes the value before the ticket id, while
			// UnTagTicket takes the ticket id first.
			if (!string.IsNullOrEmpty(value))
				TagUtils.TagTicket(value, ticketId, Instance.CurrentInstanceID);

			return Json(new {});
		}

		public ActionResult RemoveTag(int ticketId, string value)
		{
			if (!string.IsNullOrEmpty(value))
				TagUtils.UnTagTicket(ticketId, value, Instance.CurrentInstanceID);

			return Json(new { });
		}

		public ActionResult AddRelatedAsset(int ticketId, string value)
		{
            // Non-technicians get the same empty JSON as a successful call, so the client cannot
            // tell the two apart.
            if (!UserUtils.IsTech(UserUtils.CurrentUserID))
                return Json(new { });

			BusinessLayer.Assets.AddAssetToTicket(value, ticketId, Instance.CurrentInstanceID);
			return Json(new { });
		}

		public ActionResult RemoveRelatedAsset(int ticketId, string value)
		{
            if (!UserUtils.IsTech(UserUtils.CurrentUserID))
                return Json(new { });

			BusinessLayer.Assets.RemoveAssetFromTicket(value, ticketId, Instance.CurrentInstanceID);
			return Json(new { });

		}

		public ActionResult CopyTicket(int ticketId)
		{
			var newId = TicketUtils.CloneTicket(ticketId);
			return JavaScript("window.location='" + Url.Action("ViewTicket", new { ticketId = newId }) + "'");
		}

		public ActionResult SaveTime(int ticketId, string time)
		{
			// SaveTimeSpent returns the value to show, which is sent back so the page can display
			// it.
			var value = TicketDetailsModel.SaveTimeSpent(ticketId, time);
			return Json(new { time = value });
		}

		public ActionResult SaveDueDate(int ticketId, string date)
		{
			return JavaScript("window.location='" + Url.Content("~/trial.aspx") + "';");
		}

		public ActionResult SaveAssignee(int ticketId, int? userId)
		{
			// A null user leaves the assignment unchanged. Otherwise the reply carries the id and
			// full name for the page to display.
			if (userId == null)
				return Json(new { });

			TicketUtils.AssignTicketToUser(ticketId, userId.Value, UserUtils.CurrentUserID);
			return Json(new { userId = userId, userName = UserUtils.GetUserFullName(userId.Value) });
		}

		public ActionResult GetAssignee(int ticketId)
		{
			var id = TicketUtils.GetTicketAssigneeId(ticketId);

			// No assignee is reported as user 0 with an empty name, the same shape RemoveAssignee
			// returns. A user record that cannot be found still returns the id, but with an empty
			// name.
			if (id.HasValue)
			{
				var user = UserUtils.GetUserInfoById<UserInfo>(id.Value);
				string userName = "";
				if (user != null)
					userName = UserUtils.GetUserFullName(user.Username, user.FirstName, user.LastName);

				return Json(new { userId = id, userName = userName });
			}
			else
				return Json(new { userId = 0, userName = "" });
		}

		public ActionResult RemoveAssignee(int ticketId)
		{
			// Assigning user 0 is how the assignee is cleared.
			TicketUtils.AssignTicketToUser(ticketId, 0, UserUtils.CurrentUserID);
			return Json(new { userId = 0, userName = "" });
		}

		public ActionResult SaveSubmitter(int ticketId, int userId = 0)
		{
			// A zero user id returns empty JSON. Any other id gets the same trial-page redirect as
			// the other unavailable edits.
			if (userId == 0)
				return Json(new {});
			return JavaScript("window.location='" + Url.Content("~/trial.aspx") + "';");
		}

		public ActionResult GetCurrentStatusName(int ticketId)
		{
			return Json(new { name = ViewTicketModel.GetCurrentStatusName(ticketId)});
		}

		[ValidateInput(false)]
		public ActionResult UpdateTicket(int ticketId, string subject, string body)
		{
			if (!UserUtils.IsCurrentUserTech())
				return null;

			// The edited HTML is stored as BBCode. It is converted back to HTML for the reply so
			// the page shows the body as it was saved.
			body = StringUtils.HTML2BBCode(body);
			TicketUtils.UpdateTicket(ticketId, subject, body);

			return Json(new { body = StringUtils.BBCode2HTML(body, "") });
		}

		[HttpGet]
		public ActionResult Forward(int id)
		{
			if (!TicketUtils.CheckTicketViewPermissionsForCurrentUserId(id))
			{
				ExceptionHandler.RenderErrorPage(LangStrings.NoTicketsFound, false);
				return null;
			}

			return View(new TicketForwardModel(id));
		}

		[ValidateInput(false)]
		[HttpPost]
		public ActionResult Forward(TicketForwardModel model, int id)
		{
			if (!TicketUtils.CheckTicketViewPermissionsForCurrentUserId(id))
			{
				ExceptionHandler.RenderErrorPage(LangStrings.NoTicketsFound, false);
				return null;
			}

			model.TicketId = id;
			// Recipients can come from the free-text To field, from the checked cbSubs users, or
			// from both. At least one source must be non-empty.
			model.ToUserIds = VariousUtils.GetCheckedIdsAfterPostback(System.Web.HttpContext.Current.Request, "cbSubs");

			if (string.IsNullOrEmpty(model.To) && !model.ToUserIds.Any())

				ModelState.AddModelError(string.Empty, "Specify one or more recipients please");

			if (ModelState.IsValid)
			{
				// On success the browser returns to the ticket. Otherwise the form is shown again
				// with the error.
				model.Send();
				return RedirectToAction("ViewTicket", new { ticketId = id});
			}
			else
				return View(model);
		}

		[AcceptVerbs(HttpVerbs.Get)]
		public ActionResult Print(int id)
		{
			if (!TicketUtils.CheckTicketViewPermissionsForCurrentUserId(id))
			{
				ExceptionHandler.RenderErrorPage(LangStrings.NoTicketsFound, false);
				return null;
			}

			// A single ticket is wrapped in an array so Print and PrintMultiple can share one view
			// that expects a sequence.
			var viewModel = new[] { ViewTicketModel.CreateModel(id, Instance.CurrentInstanceID) };
			return View(viewModel);
		}

		[AcceptVerbs(HttpVerbs.Get)]
		public ActionResult PrintMultiple(IEnumerable<int> ids)
		{
			var models = new List<ViewTicketModel>();

			foreach (int id in ids)
			{
				//filter out the IDs the user has no access to
				if (!TicketUtils.CheckTicketViewPermissionsForCurrentUserId(id))
					continue;

				models.Add(ViewTicketModel.CreateModel(id, Instance.CurrentInstanceID));
			}

			return View("Print", models);
		}

		public void RemoveBadge(int ticketId)
		{
            // The action returns void, so callers get an empty response whether or not the badges
            // were removed.
            if (!UserUtils.IsCurrentUserTech())
                return;

			TicketUtils.RemoveBadges(ticketId);
		}
	}
}
