/*
 * Exposes help-desk operations over HTTP in two groups. Actions in the first group take a
 * sharedSecret argument and check it through VerifySharedSecret, which compares it with
 * Settings.AutoLoginSharedSecret, logs each mismatch and refuses once brute force is detected.
 * Actions marked APIAuthorize instead rely on APIAuthorizeAttribute, which decodes a Basic-style
 * Authorization header and validates the credentials against the domain or the local login model.
 * The attribute then stores the user's ID in UserUtils.CurrentUserID before the action runs, and
 * most of those actions read it to check ticket permissions and to act on that user's behalf.
 */
using HelpDesk.BusinessLayer;
using HelpDesk.Models;
using NorviNix;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Newtonsoft.Json;
using System.DirectoryServices.AccountManagement;
using System.Text;
using System.DirectoryServices;
using LumiSoft.Net.Mail;

namespace HelpDesk.Controllers
{
    /// <summary>
    /// API endpoints to provide external access to Jitbit
    /// Check filter APIAuthorize for more info
    /// </summary>
    [AllowAnonymous] //this is normal - we use our own "authentication"
    public class APIController : Controller
    {
        /// <summary>
        /// ValidateInput(false) lets raw message text, which can hold markup such as HTML bodies,
        /// reach the action without ASP.NET request validation rejecting it.
        /// </summary>
        [HttpPost, ValidateInput(false)]
        public ActionResult Push(string message, string sharedSecret)
        {
            if (!VerifySharedSecret(sharedSecret)) return Content("Auth failed: wrong shared secret: " + HttpUtility.HtmlEncode(sharedSecret));
            try
            {
                // The text is encoded to UTF-8 bytes, passed through PrepareEmailForParsing and
                // parsed by LumiSoft's Mail_Message.ParseFromByte; the resulting MIME object goes
                // to MailChecker.ProcessEmailObject with null or empty values for its other
                // arguments.
                var mimeMessage = Mail_Message.ParseFromByte(NorviNix.EmailProcessingHelpers.PrepareEmailForParsing(System.Text.Encoding.UTF8.GetBytes(message)));
                MailChecker.ProcessEmailObject(mimeMessage, null, "", null);
            }
            catch (Exception ex)
            {
                return Content(ex.Message + "\n\n" + ex.StackTrace);
            }

            // The literal "OK" comes back only when parsing and processing both finished without
            // throwing, so callers can test for that exact reply.
            return Content("OK");
        }
        
        /// <summary>
        /// Get ticket by ID, authorized by the shared secret
        /// </summary>
        [ValidateInput(false)]
        public ActionResult GetTicket(int id, string sharedSecret)
        {
            if (!VerifySharedSecret(sharedSecret)) return Content("Auth failed: wrong shared secret: " + HttpUtility.HtmlEncode(sharedSecret));

            var t = ViewTicketModel.CreateModel(id, HelpDesk.BusinessLayer.Instance.CurrentInstanceID);
            // CreateModel looks the ticket up within the current instance; a null result yields
            // the plain-text reply "ticket not found" instead of JSON.
            if (t == null) return Content("ticket not found");

            // AllowGet is needed because MVC's Json result otherwise refuses GET requests, and
            // this action has no HttpPost restriction.
            return Json(t, JsonRequestBehavior.AllowGet);
        }

        [ValidateInput(false)]
        public ActionResult AddUser(string sharedSecret, string username, string password,  string email, string firstName, string lastName, string phone, string location, bool sendWelcomeEmail)
        {
            if (!VerifySharedSecret(sharedSecret)) return new HttpUnauthorizedResult("Auth failed: wrong shared secret: " + sharedSecret);

            // The user is created in the current instance, and whatever AddNewUser returns is sent
            // back as text through ToString.
            return Content(UserUtils.AddNewUser(username, password, email, firstName, lastName, phone, location, "", Instance.CurrentInstanceID, sendWelcomeEmail, null, "", null).ToString()); 
        }

        /// <summary>
        /// [ver 3.2] Service method to add tickets from 3rd-party, e.g. using windows scripts or whatever
        /// </summary>
        public ActionResult AddTicketFromEmail(string sharedSecret, string submitterEmail, int categoryId, string subject, string body)
        {
            if (!VerifySharedSecret(sharedSecret)) return new HttpUnauthorizedResult("Auth failed: wrong shared secret: " + sharedSecret);

            var id = UserHelpers.GetUserIDByEmail(submitterEmail, Instance.CurrentInstanceID);
            // A submitter that cannot be matched by email yields ID 0, and the action replies "0"
            // without creating a ticket.
            if (id == 0) return Content("0");

            // New tickets always get Normal priority; the reply is the ToString of AddNewTicket's
            // result.
            return Content(TicketUtils.AddNewTicket(id, categoryId, subject, body, TicketPriority.Normal, Instance.CurrentInstanceID).ToString());
        }

        /// <summary>
        /// [ver 3.2] Service method to add tickets from 3rd-party, e.g. using windows scripts or whatever
        /// </summary>
        public ActionResult AddTicketFromUsername(string sharedSecret, string submitterUsername, int categoryId, string subject, string body)
        {
            if (!VerifySharedSecret(sharedSecret)) return new HttpUnauthorizedResult("Auth failed: wrong shared secret: " + sharedSecret);

            var id = UserHelpers.GetUserIDByUsername(submitterUsername, Instance.CurrentInstanceID);
            // Same flow as AddTicketFromEmail except the submitter is found by username; an
            // unknown username also replies "0".
            if (id == 0) return Content("0");

            return Content(TicketUtils.AddNewTicket(id, categoryId, subject, body, TicketPriority.Normal, Instance.CurrentInstanceID).ToString());
        }

        /// <summary> 
        /// [ver 5.0] Set value for custom field (for this ticketid) 
        /// </summary>
        public ActionResult SetCustomFieldValue(string sharedSecret, int ticketId, int fieldId, string fieldValue)
        {
            if (!VerifySharedSecret(sharedSecret)) return new HttpUnauthorizedResult("Auth failed: wrong shared secret: " + sharedSecret);

            CustomFields.SetFieldValue(ticketId, fieldId, fieldValue);
            // Once SetFieldValue returns, the action answers with a bare 200 status and no body.
            return new HttpStatusCodeResult(200);
        }


        #region internal stuff (to be used by local app only)

        /// <summary>
        /// Ping remote server to auth only / may be used to check connection
        /// </summary>
        [APIAuthorize]
        public ActionResult Authorization()
        {
            // By the time this runs APIAuthorize has set CurrentUserID, so the reply is the
            // authenticated user's info, which makes the call usable as a credential and
            // connection check.
            return Json(UserUtils.GetUserInfoById<UserInfo>(UserUtils.CurrentUserID), JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// All available ticket statuses for this ticket
        /// </summary>
        [APIAuthorize]
        public ActionResult GetAvailableStatuses(int id)
        {
            // Starts from the full status list, then narrows or extends it by the ticket's current
            // status and the caller's role: tech in the ticket's category, admin, or ticket owner.
            var statuses = ViewTicketModel.GetStatuses().ToList();
            var ticket = TicketUtils.GetTicketBasicInfo(id);
            var isTech = TicketUtils.IsTechInCategory(UserUtils.CurrentUserID, ticket.CategoryID);
            var isOwner = (ticket.UserID == UserUtils.CurrentUserID);

            if (isTech || UserUtils.IsCurrentUserAdmin())
            {
                // For a New ticket a tech or admin sees only Takeover, which maps to In process;
                // an owner who is neither keeps the full list.
                if (ticket.StatusID == (int)TicketStatusHardCoded.New) //only "Takeover-In-process"
                {
                    statuses.Clear();
                    statuses.Add(new TicketStatus() { ButtonCaption = "Takeover", Name = "In process", StatusID = (int)TicketStatusHardCoded.Inprocess });
                }
            }

            // A ticket in any status other than Closed, In process or New can be sent back to In
            // process by its owner, a tech or an admin.
            if (ticket.StatusID != (int)TicketStatusHardCoded.Closed && ticket.StatusID != (int)TicketStatusHardCoded.Inprocess && ticket.StatusID != (int)TicketStatusHardCoded.New) //"back to inprocess"
                if (isOwner || isTech || UserUtils.IsCurrentUserAdmin())
                    statuses.Add(new TicketStatus() { ButtonCaption = "Back to in-process", Name = "In process", StatusID = (int)TicketStatusHardCoded.Inprocess });

            // A Closed ticket offers only Reopen to owner, tech or admin; other callers keep the
            // unfiltered list.
            if (ticket.StatusID == (int)TicketStatusHardCoded.Closed) // Only "Reopen"
            {
                if (isOwner || isTech || UserUtils.IsCurrentUserAdmin())
                {
                    statuses.Clear();
                    statuses.Add(new TicketStatus() { ButtonCaption = "Reopen", Name = "In process", StatusID = (int)TicketStatusHardCoded.Inprocess });
                }
            }

            // Close is appended for every status except New and Closed, so a New ticket viewed by
            // an admin ends with just Takeover.
            if (ticket.StatusID != (int)TicketStatusHardCoded.New && ticket.StatusID != (int)TicketStatusHardCoded.Closed)
                if (isTech || UserUtils.IsCurrentUserAdmin() || ticket.UserID == UserUtils.CurrentUserID)
                    statuses.Add(new TicketStatus() { ButtonCaption = "Close", Name = "Closed", StatusID = (int)TicketStatusHardCoded.Closed });

            return Json(statuses, JsonRequestBehavior.AllowGet);
        }

        [HttpPost, APIAuthorize]
        public void SetTicketStatus(int id, int statusId)
        {
            // A caller without view permission gets no change and, since the action is void, no
            // error either.
            if (!TicketUtils.CheckTicketViewPermissionsForCurrentUserId(id))
                return;

            // Closed goes through CloseIssue, while In process is routed by the old status so that
            // it matches the Takeover, Reopen and Back to in-process choices GetAvailableStatuses
            // offers.
            if (statusId == (int)TicketStatusHardCoded.Closed)
            {
                TicketUtils.CloseIssue(id, UserUtils.CurrentUserID, null, false);
            }
            else
            {
                if (statusId == (int)TicketStatusHardCoded.Inprocess)
                {
                    // An old status of New is handled by TakeoverTicket, Closed by ReOpenIssue,
                    // and anything else by a plain ChangeStatus.
                    var oldstatus = TicketUtils.GetTicketBasicInfo(id).StatusID;
                    if (oldstatus == (int)TicketStatusHardCoded.New)
                    {
                        TicketUtils.TakeoverTicket(id, UserUtils.CurrentUserID, Instance.CurrentInstanceID);
                    }
                    else if (oldstatus == (int)TicketStatusHardCoded.Closed)
                    {
                        TicketUtils.ReOpenIssue(id, UserUtils.CurrentUserID, false);
                    }
                    else
                    {
                        TicketUtils.ChangeStatus(id, statusId, UserUtils.CurrentUserID);
                    }
                }
                else
                {
                    // Every other target status, including custom ones, is applied directly with
                    // ChangeStatus.
                    TicketUtils.ChangeStatus(id, statusId, UserUtils.CurrentUserID);
                }
            }
        }

        /// <summary>
        /// List of availibe tickets
        /// </summary>
        [APIAuthorize]
        public ActionResult Tickets(string mode, int? categoryid, int? statusId, int? fromUserid, int? fromCompanyId, int? handledByUserID, string tagName, int count = 10, int offset = 0)
        {
            ListMode m;
            if (!string.IsNullOrEmpty(mode))
            {
                // The mode is compared case-insensitively, so "UNCLOSED" works; unknown, null or
                // empty modes all fall back to ShowAll.
                switch (mode.ToLower())
                {
                    case "unanswered": m = ListMode.Unanswered; break;
                    case "unclosed": m = ListMode.Unclosed; break;
                    case "all": m = ListMode.ShowAll; break;
                    default: m = ListMode.ShowAll; break;
                }
            }
            else
                m = ListMode.ShowAll;

            // offset is handed to TicketsModel, while count only trims the grid it returns with
            // Take, so a count larger than the grid returns all of it.
            var model = new TicketsModel(m, categoryid, null, statusId, fromUserid, fromCompanyId, handledByUserID, tagName, null, null, -17, false, offset, null, true);

            // Json.NET serializes here instead of MVC's Json helper, writing dates in the
            // Microsoft "/Date(milliseconds)/" form.
            var config = new JsonSerializerSettings() { DateFormatHandling = Newtonsoft.Json.DateFormatHandling.MicrosoftDateFormat };
            return Content(JsonConvert.SerializeObject(model.Grid.Tickets.Take(count), config), "application/json");
        }

        /// <summary>
        /// Get ticket details
        /// </summary>
        [HttpGet, APIAuthorize]
        public ActionResult Ticket(int id)
        {
            // Permission is checked before existence, so a caller without access gets the same 404
            // as for a missing ticket.
            if (!TicketUtils.CheckTicketViewPermissionsForCurrentUserId(id))
                return new HttpNotFoundResult("Ticket not found");

            if (!TicketUtils.TicketExists(id, Instance.CurrentInstanceID))
            {
                // A missing ticket may have been merged; when FindMergedTicketId returns a
                // different ID the client gets a permanent redirect to it, where permissions are
                // checked again, otherwise a 404.
                var mergedId = TicketUtils.FindMergedTicketId(id);
                if (mergedId != id) return RedirectToActionPermanent("Ticket", new { id = mergedId });
                return new HttpNotFoundResult("Ticket not found");
            }

            var ticketModel = new TicketDetailsModel(ViewTicketModel.CreateModel(id, Instance.CurrentInstanceID));
            // Leading and trailing carriage-return and line-feed characters are trimmed before
            // BBCode image tags are decoded and the body is converted from BBCode to HTML.
            ticketModel.Body = (ticketModel.Body.Trim(Environment.NewLine.ToCharArray())).DecodeBbCodeImgs().BBCode2HTML();
            
            return Json(ticketModel, JsonRequestBehavior.AllowGet);
        }

        [HttpPost, APIAuthorize, ValidateInput(false)]
        public void Comment(int id, string body, bool forTechsOnly = false)
        {
            if (!TicketUtils.CheckTicketViewPermissionsForCurrentUserId(id))
                return;

            // The comment is added as the current user together with the ticket's current
            // subscriber IDs; forTechsOnly defaults to false when the caller omits it.
            TicketComments.AddCommentToTicket(id, UserUtils.CurrentUserID, body, forTechsOnly, false, TicketSubscribers.GetTicketSubscribersIds(id).ToList(), false, UserUtils.CurrentUserID);
        }


        [HttpGet, APIAuthorize]
        public ActionResult Comments(int id)
        {
            if (!TicketUtils.CheckTicketViewPermissionsForCurrentUserId(id))
                return new HttpNotFoundResult("Ticket not found");

            var ticketComments = new TicketCommentsModel(id);
            foreach (var comment in ticketComments.Comments)
            {
                // Each body gets the same trim and BBCode-to-HTML conversion as the ticket body in
                // Ticket, changing the model's objects in place before they are serialized.
                comment.Body = (comment.Body.Trim(Environment.NewLine.ToCharArray())).DecodeBbCodeImgs().BBCode2HTML();
            }

            return Json(ticketComments.Comments, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Get comment templates
        /// </summary>
        [HttpGet, APIAuthorize]
        public ActionResult CommentTemplates()
        {
            var templates = TicketComments.GetCommentTemplateList(Instance.CurrentInstanceID);
            foreach (var template in templates)
            {
                // Template bodies are URL-decoded so clients receive plain text.
                template.Body = System.Web.HttpUtility.UrlDecode(template.Body);
            }
            return Json(templates, JsonRequestBehavior.AllowGet);
        }


        [APIAuthorize, HttpPost]
        public void SavePushToken(string token)
        {
            // The token is saved for the authenticated user; the user ID comes from APIAuthorize,
            // never from the request.
            UserUtils.SavePushToken(UserUtils.CurrentUserID, token);
        }

        #endregion


        /// <summary>verify spec generated token</summary>
        internal static bool VerifySharedSecret(string sharedSecret)
        {
            // With no secret configured every secret-based call fails, including one that sends a
            // null or empty secret.
            if (string.IsNullOrEmpty(Settings.AutoLoginSharedSecret)) return false;

            var result = Settings.AutoLoginSharedSecret == sharedSecret;

            if (!result) //we only log failed attempts - otherwise it's too costly to log this
                LoginUtils.LogInvalidLoginAttempt(System.Web.HttpContext.Current, false);

            // The brute-force check runs after the failure is logged, so the attempt that crosses
            // the limit already counts, and once it trips even a correct secret is refused.
            if (LoginUtils.IsBruteForce(System.Web.HttpContext.Current, false))
                return false;

            return result;
        }
    }

    /// <summary>
    /// API key Authorization attribute
    /// When a user quieres an action (whatever URL contains APIAuthorize attribute), this code will be called first
    /// </summary>
    public class APIAuthorizeAttribute : AuthorizeAttribute
    {
        /// <summary>
        /// Runs before each APIAuthorize action: resolves the caller from the Authorization header,
        /// records the ID in UserUtils.CurrentUserID and sets httpContext.User to a GenericIdentity
        /// named after the user.
        /// </summary>
        protected override bool AuthorizeCore(HttpContextBase httpContext)
        {
            string username = string.Empty;

            int? userId = CheckAuthorizationAndGetUserId(HttpContext.Current.Request, out username);
            if (!userId.HasValue) return false;

            if (userId.HasValue)
            {
                UserUtils.CurrentUserID = userId.Value;

                //fake Principal
                System.Security.Principal.IIdentity genericIdentity =
                   new System.Security.Principal.GenericIdentity(username);
                System.Security.Principal.IPrincipal genericPrincipal =
                  new System.Security.Principal.GenericPrincipal(genericIdentity, new string[0]);
                // The principal carries an empty role list; it only gives the request an
                // authenticated name.
                httpContext.User = genericPrincipal;
            }

            return userId.HasValue;
        }

        protected override void HandleUnauthorizedRequest(AuthorizationContext filterContext)
        {
            //Returning FORBIDDEN, cause we don't want to trigger a login prompt
            filterContext.Result = new HttpStatusCodeResult(403, "Incorrect username or password");
        }

        private int? CheckAuthorizationAndGetUserId(HttpRequest req, out string username)
        {
            username = string.Empty;

            // A request without an Authorization header is rejected before any decoding.
            if (req.Headers["Authorization"] == null) return null;

            // The text after the last space is Base64-decoded as UTF-8 into "username:password";
            // for example "Basic am9objpwdw==" becomes "john:pw".
            string usernameAndPassword = Encoding.UTF8.GetString(Convert.FromBase64String(req.Headers["Authorization"].Substring(req.Headers["Authorization"].LastIndexOf(" "))));
            // Splitting at the first colon lets the password itself contain colons.
            username = usernameAndPassword.Substring(0, usernameAndPassword.IndexOf(":"));
            string providedPassword = usernameAndPassword.Substring(usernameAndPassword.IndexOf(":") + 1);

            // Under Windows authentication the domain must accept the credentials and a help-desk
            // user with that username must exist; a valid domain login with no such user falls
            // through to null.
            if (ADUtils.IsWindowsAuthentication())
            {
                using (var pc = new PrincipalContext(ContextType.Domain))
                {
                    if (pc.ValidateCredentials(username, providedPassword))
                    {
                        var userId = UserHelpers.GetUserIDByUsername(username, Instance.CurrentInstanceID);
                        if (userId != 0) return userId;
                    }
                }
            }
            else
            {
                // Otherwise the local login model validates; a failed validation and a null
                // UserInfo both end in null, which AuthorizeCore turns into the 403 reply.
                var loginModel = new LoginUserModel() { Password = providedPassword, Username = username };
                UserInfo userInfo;
                if (loginModel.ValidateLogin(out userInfo))
                {
                    if (userInfo != null) return userInfo.UserID;
                }
                else return null;
            }

            return null;
        }
    }
}
