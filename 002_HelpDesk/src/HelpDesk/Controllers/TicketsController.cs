/*
 * Serves the ticket list, its paging and sorting, search and CSV export, bulk actions, and
 * new-ticket submission. OnActionExecuting runs before every action. It skips its gate for actions
 * marked AllowAnonymous and sends other unauthenticated users to the KB or to the login page.
 * Index fills missing filters from request cookies, writes the final values back as cookies and
 * builds a TicketsModel; GetMore builds the same model from explicit parameters plus an offset.
 * Index stamps Session["LatestTicketDate"], and IsNewTicketCreatedRecently later compares that
 * stamp with Settings.LatestTicketDate for polling clients.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Text;
using HelpDesk.BusinessLayer;
using HelpDesk.Models;



namespace HelpDesk.Controllers
{
    /// <summary>
    /// Only actions without AllowAnonymous pass the gate in OnActionExecuting, and only
    /// authenticated users reach base.OnActionExecuting.
    /// </summary>
    public class TicketsController : BaseController
    {
        /// <summary>
        /// Setting filterContext.Result stops MVC from running the action. The KB test comes before
        /// the login test, so when the KB is enabled and anonymous KB access is allowed, an
        /// unauthenticated non-Windows user lands on KB/Index, not the login page.
        /// </summary>
        protected override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            // check if anonymous access is allowed..
            var attributes = filterContext.ActionDescriptor.GetCustomAttributes(true);
            // Only attributes declared on the action method are inspected here; an exempt action
            // skips base.OnActionExecuting entirely.
            if (attributes.Any(a => a is AllowAnonymousAttribute))
            { return; } //user allowed to execute this action

            // OK, it's a restricted action
            var currUser = User.Identity;

            // if not logged in && not a Windows-logged-in user && KB is enabled && we allow anonymous -- let them see the KB
            if (!currUser.IsAuthenticated && !NorviNix.ADUtils.IsWindowsAuthentication() 
                && !Settings.DisableKB && Settings.AllowAnonymousKBAccess) 

               {
                // This request never reaches the ticket action; the user sees the KB index
                // instead.
                filterContext.Result = RedirectToAction("Index", "KB");
            }
            else
            //OK, unauthenticated users aren't allowed either..We've given up on them!
            if (!currUser.IsAuthenticated)
            {
                // RedirectToLoginPage writes a redirect to the configured forms login page onto
                // the current response, carrying the requested URL as the return URL.
                System.Web.Security.FormsAuthentication.RedirectToLoginPage();
                filterContext.Result = new EmptyResult(); //the redirect is the answer: the action doesn't run
            }
            else
            {
                // Authenticated users go on through the base controller's own pre-action handling.
                base.OnActionExecuting(filterContext);
            }
        }

        /// <summary>
        /// Saves only the first posted file against ticketId, which defaults to 0 when no ticket id
        /// is posted. The response is plain text: an empty string when nothing was uploaded,
        /// otherwise the attachment URL.
        /// </summary>
        [AllowAnonymous]
        [HttpPost]
        public ActionResult UploadFileIframe(int ticketId=0)
        {
            string target = "";

            // Reads the files from the raw request, not from bound parameters, so the form field
            // names do not matter here.
            var attachments = Attachments.GetAttachmentFromPostedFiles(System.Web.HttpContext.Current.Request.Files);
            if (attachments.Any()) //user may choose not to upload any files
            {                
                // Any further files in the same post are not stored.
                var attachId = Attachments.AddAttachment(ticketId, UserUtils.CurrentUserID, attachments[0], HelpDesk.BusinessLayer.Instance.CurrentInstanceID);
                // The URL is absolute: the application URL, then GetAttachment.ashx?FileID=, then
                // the new id. For example, id 42 ends in GetAttachment.ashx?FileID=42.
                target = VariousUtils.GetAndCacheApplicationURL(System.Web.HttpContext.Current) + "GetAttachment.ashx?FileID=" + attachId; //relative url works only in Framed mode... found the sucker! 
            }

            //this is the only way to make it work, u have to return a string with url for iframe redirect SMH!
            return Content(target);
        }

        /// <summary>
        /// Returns refresh "true" only when the global latest ticket date is strictly later than
        /// this session's stamp, then moves the stamp forward so each newer ticket reports once per
        /// session. Example: stamp 10:00, setting 10:05 gives "true" and a stamp of 10:05; the next
        /// poll gives "false". The first call in a session, with no stamp, gives "false".
        /// </summary>
        public ActionResult IsNewTicketCreatedRecently()
        {
            bool value;
            if (Session["LatestTicketDate"] == null || Settings.LatestTicketDate <= (DateTime)Session["LatestTicketDate"])
            {                
                value = false;
            }
            else
            {
                // This branch runs only when the stored date is earlier, so the comparison always
                // yields true here.
                value = Settings.LatestTicketDate > (DateTime)Session["LatestTicketDate"];
            }
            Session["LatestTicketDate"] = Settings.LatestTicketDate;
            // refresh is sent as the lowercase string "true" or "false", not as a JSON boolean.
            // AllowGet lets GET polling receive JSON, which MVC otherwise refuses.
            return Json(new{refresh = value.ToString().ToLower()}, JsonRequestBehavior.AllowGet); //json
        }


        /// <summary>
        /// Stores the chosen sort column and direction in session state only. Index reads and
        /// writes the sortColNum cookie, not these session keys.
        /// </summary>
        public ActionResult SaveSortingCol(int colNum, bool isDesc)
        {
            Session["sortColNum"] = colNum;
            Session["sortColIsDesc"] = isDesc;

            // Json without AllowGet answers only non-GET requests; GET callers get an error.
            return Json(new{}); //json
        }

        /// <summary>
        /// Each filter is taken from the request value if present, otherwise from its cookie unless
        /// filterPressed is set, otherwise left null. resetFilter clears category, dates, status,
        /// user, company and the unassigned flag; sectionId, handledByUserId and tag pass through
        /// as given. The final values are written back to cookies, so the next visit without
        /// parameters restores them.
        /// </summary>
        public ActionResult Index(string mode, int? categoryId, int? sectionId, int? statusId, int? fromUserId, int? fromCompanyId, int? handledByUserId, string tag, DateTime? dateFrom, DateTime? dateTo, bool cbUnassigned = false, int? sortBy = null, bool filterPressed = false, bool resetFilter = false)
        {
            // first, check if this user is logged in and if so, update their last activity time
            if (UserUtils.CurrentUserID != 0)
            {
                // Refreshes last-activity data only for logged-in users, whose id is non-zero.
                UserUtils.UpdateLastSeenDate(Request.UserHostAddress, Request.UserHostName, Request.UserAgent);
            }

            // An explicit mode in the request wins; the cookie restores the tab last shown.
            if (mode == null && Request.Cookies["listMode"] != null)
            {
                mode = Request.Cookies["listMode"].Value;
            }

            if (!sortBy.HasValue)
            {
                if (Request.Cookies["sortColNum"] != null)
                {
                    // Expects the integer text that this action itself writes to the same cookie
                    // further down.
                    sortBy = int.Parse(Request.Cookies["sortColNum"].Value);
                }
                else
                {
                    // Default sort column, used when neither the request nor a cookie gives one.
                    sortBy = -17;
                }                
            }

            if (resetFilter)
            {
                //a bit hacky, but no time
                categoryId = null;
                // Clearing these to null also blanks their cookies below, because a null
                // Nullable<T> formats as an empty string.
                dateFrom = null;
                dateTo = null;
                statusId = null;
                fromUserId = null;
                fromCompanyId = null;
                cbUnassigned = false;
            }
            else
            {
                // A categoryId of 0 means "all categories": category and section are both cleared,
                // and their cookies become empty so later visits do not restore them.
                if (categoryId == 0)
                {
                    categoryId = null;
                    sectionId = null;
                }
                else
                {
                    // Cookies are consulted only when neither id came in. A non-empty category
                    // cookie wins and clears sectionId; the section cookie is used only when there
                    // is no category cookie. Example: categoryId cookie "5" and sectionId cookie
                    // "2" give category 5 and no section.
                    if (categoryId == null && sectionId == null)
                    {
                        if (Request.Cookies["categoryId"] != null && !string.IsNullOrEmpty(Request.Cookies["categoryId"].Value))
                        {
                            categoryId = int.Parse(Request.Cookies["categoryId"].Value);
                            sectionId = null;
                        }
                        else
                        {
                            if (Request.Cookies["sectionId"] != null && !string.IsNullOrEmpty(Request.Cookies["sectionId"].Value))
                            {
                                sectionId = int.Parse(Request.Cookies["sectionId"].Value);
                                categoryId = null;
                            }
                        }
                    }
                }
                

                if (!filterPressed) //check cookies only if user did not explicitly pressed "submit filter" - else use the posted values
                {
                    // The blocks below share one pattern: a value already set is kept, a non-empty
                    // cookie supplies a missing value, and an empty or absent cookie leaves it
                    // null or false.
                    if (dateFrom == null)
                    {
                        if (Request.Cookies["dateFrom"] != null)
                        {
                            if (!string.IsNullOrEmpty(Request.Cookies["dateFrom"].Value))
                            {
                                // The cookie is written with DateTime?.ToString() and parsed back
                                // with Convert.ToDateTime. Both use the current culture, so the
                                // value round-trips only when the culture stays the same.
                                dateFrom = Convert.ToDateTime(Request.Cookies["dateFrom"].Value);
                            }
                            else
                            {
                                dateFrom = null;
                            }
                        }
                    }

                    if (dateTo == null)
                    {
                        if (Request.Cookies["dateTo"] != null)
                        {
                            if (!string.IsNullOrEmpty(Request.Cookies["dateTo"].Value))
                            {
                                dateTo = Convert.ToDateTime(Request.Cookies["dateTo"].Value);
                            }
                            else
                            {
                                dateTo = null;
                            }
                        }
                    }

                    if (statusId == null)
                    {
                        if (Request.Cookies["statusId"] != null)
                        {
                            if (!string.IsNullOrEmpty(Request.Cookies["statusId"].Value))
                            {
                                statusId = int.Parse(Request.Cookies["statusId"].Value);
                            }
                            else
                            {
                                statusId = null;
                            }
                        }
                    }

                    if (fromUserId == null)
                    {
                        if (Request.Cookies["fromUserId"] != null)
                        { 
                            if (!string.IsNullOrEmpty(Request.Cookies["fromUserId"].Value))
                                {
                                fromUserId = int.Parse(Request.Cookies["fromUserId"].Value);
                                }
                            else
                            {
                                fromUserId = null;
                            }
                        }
                    }

                    if (fromCompanyId == null)
                    {
                        if (Request.Cookies["fromCompanyId"] != null)
                        {
                            if (!string.IsNullOrEmpty(Request.Cookies["fromCompanyId"].Value))
                            {
                                fromCompanyId = int.Parse(Request.Cookies["fromCompanyId"].Value);
                            }
                            else
                            {
                                fromCompanyId = null;
                            }
                        }
                    }

                    // An explicit false cannot be told apart from an absent value, so a stored
                    // "True" cookie turns the flag back on unless the filter was submitted or
                    // reset.
                    if (cbUnassigned == false)
                    {
                        if (Request.Cookies["cbUnassigned"] != null)
                        {
                            if (!string.IsNullOrEmpty(Request.Cookies["cbUnassigned"].Value))
                            {
                                cbUnassigned = Convert.ToBoolean(Request.Cookies["cbUnassigned"].Value);
                            }
                            else
                            {
                                cbUnassigned = false;
                            }
                        }
                    }                    
                }                
            }

            // Parsing ignores case, and a missing mode becomes Unclosed. A name that is not a
            // ListMode member makes Enum.Parse throw ArgumentException.
            var modeAsEnum = (ListMode)Enum.Parse(typeof (ListMode), mode ?? "Unclosed", true);

            // The tab index is the enum's underlying integer value.
            ViewBag.ActiveTabIndex = (int)modeAsEnum;

            //save user's prefs to cookies..
            Response.Cookies.Add(new HttpCookie("listMode", modeAsEnum.ToString()));
            // Only the sort cookie gets an expiry (5 days). The other cookies below have no
            // Expires, so they are session cookies that last until the browser closes.
            Response.Cookies.Add(new HttpCookie("sortColNum", sortBy.ToString()) { Expires = DateTime.Now.AddDays(5) });
            // Null ids are written as empty strings, which the restore logic above treats as "no
            // filter".
            Response.Cookies.Add(new HttpCookie("categoryId", categoryId.ToString()));
            Response.Cookies.Add(new HttpCookie("sectionId", sectionId.ToString()));
            Response.Cookies.Add(new HttpCookie("dateFrom", dateFrom.ToString()));
            Response.Cookies.Add(new HttpCookie("dateTo", dateTo.ToString()));
            Response.Cookies.Add(new HttpCookie("statusId", statusId.ToString()));
            Response.Cookies.Add(new HttpCookie("fromUserId", fromUserId.ToString()));
            Response.Cookies.Add(new HttpCookie("fromCompanyId", fromCompanyId.ToString()));
            Response.Cookies.Add(new HttpCookie("cbUnassigned", cbUnassigned.ToString()));

            // sortBy.Value cannot be null here, because the sort block above always assigns it.
            var model = new TicketsModel(modeAsEnum, categoryId, sectionId, statusId, fromUserId, fromCompanyId, handledByUserId, tag, dateFrom, dateTo, sortBy.Value, cbUnassigned, hiddenColumns: GetHiddenColumns());

            // Stamps the session with the date the shown list reflects, the baseline
            // IsNewTicketCreatedRecently compares against.
            Session["LatestTicketDate"] = Settings.LatestTicketDate;//update this session, so we can check for new tickets later

            return View(model);
        }

        //triggered by click on "GetMore"
        public ActionResult GetMore(string mode, int? categoryId, int? sectionId, int? statusId, int? fromUserId, int? fromCompanyId, int? handledByUserId, string tag, DateTime? dateFrom, DateTime? dateTo, int numTicketsShown,int sortBy, bool cbUnassigned = false)
        {
            //HACK: to make the CSS work properly, set the tab column highlighted
            ListMode modeAsEnum = (ListMode)Enum.Parse(typeof(ListMode), mode ?? "Unclosed");
            // Unlike Index, this Enum.Parse call is case-sensitive, so the mode must match a
            // ListMode name exactly.
            ViewBag.ActiveTabIndex = (int)modeAsEnum;

            // Reads no cookies, so the client must resend every filter. numTicketsShown tells the
            // model how many rows already appear on the page.
            var model = new TicketsModel(modeAsEnum, categoryId, sectionId, statusId, fromUserId, fromCompanyId, handledByUserId, tag, dateFrom, dateTo, sortBy, cbUnassigned, numTicketsShown, hiddenColumns: GetHiddenColumns());

            // Returns the extra rows rendered through the _TicketRow partial, plus whether a
            // further "more" button is needed.
            return Json(new { html = RenderRazorViewToString("_TicketRow", model.Grid), hasMore = model.ShowMoreButton }); //json
        }

        //gets a list of columns user chose not to display
        private List<string> GetHiddenColumns()
        {
            // Each read re-adds the cookie with a fresh 20-day expiry, so the choice expires only
            // after 20 days without a list view.
            if (Request.Cookies["hiddenColumns"] != null)
            {
                Response.Cookies.Add(new HttpCookie("hiddenColumns", Request.Cookies["hiddenColumns"].Value) {Expires = DateTime.Now.AddDays(20)});
                // The stored list is separated by "%2C", the URL-encoded comma, and empty pieces
                // are dropped. Example: "Status%2CCategory" gives ["Status", "Category"].
                return Request.Cookies["hiddenColumns"].Value.Split(new[] {"%2C"}, StringSplitOptions.RemoveEmptyEntries).ToList();
            }

            // No cookie means every column is shown.
            return new List<string>();
        }

        //bulk-action handler
        public ActionResult BulkAction(string actionName)
        {
            // Checked ticket ids come from the posted "cbDel" checkboxes. An unrecognised
            // actionName matches no case and changes nothing, and the response is an empty JSON
            // object either way.
            var request = System.Web.HttpContext.Current.Request;

            var checkedIds = VariousUtils.GetCheckedIdsAfterPostback(request, "cbDel");

            switch (actionName)
            {
                case "delete":
                    if (!UserUtils.IsCurrentUserAdmin()) break; //the list offers bulk actions to administrators only
                    foreach (var id in checkedIds)
                    {
                        TicketUtils.DeleteIssue(id);
                    }

                    break;
                case "close":
                    {
                        foreach (var id in checkedIds)
                        {
                            // Tickets the current user cannot view are skipped silently; the rest
                            // are closed in the user's name.
                            if (TicketUtils.CheckTicketViewPermissionsForCurrentUserId(id))
                                TicketUtils.CloseIssue(id, UserUtils.CurrentUserID);
                        }

                        break;
                    }
                case "link":
                    // Link and merge act on the whole id set in one call instead of per ticket;
                    // merge also records the current user.
                    TicketUtils.LinkTickets(checkedIds);
                    break;
                case "merge":
                    TicketUtils.MergeTickets(checkedIds, UserUtils.CurrentUserID);
                    break;
                case "assign":
                    {
                        // When tbTech is missing or not an integer, no ticket is reassigned.
                        if (int.TryParse(Request.Form["tbTech"], out var techId))
                        {
                            foreach (var id in checkedIds)
                            {
                                TicketUtils.AssignTicketToUser(id, techId, UserUtils.CurrentUserID);
                            }
                        }

                        break;
                    }
                case "priority":
                    {
                        // The posted value is parsed as an int and narrowed to short before the
                        // enum cast, so a missing or non-numeric ddlPriority throws before any
                        // ticket changes.
                        TicketPriority p = (TicketPriority)(short)int.Parse(Request.Form["ddlPriority"]); //int to enum
                        foreach (var id in checkedIds)
                        {
                            TicketUtils.ChangeTicketPriority(id, UserUtils.CurrentUserID, p);
                        }
                        break;
                    }
                case "category":
                    {
                        // As with priority, bulkCatSelect must hold an integer; the same category
                        // id is then applied to every checked ticket.
                        int category = int.Parse(Request.Form["bulkCatSelect"]);
                        foreach (var id in checkedIds)
                        {
                            TicketUtils.ChangeTicketCategory(id, category, UserUtils.CurrentUserID);
                        }
                        break;
                    }
            }
                      
            // Like SaveSortingCol, this JSON result is returned only to non-GET requests.
            return Json(new { }); //json
        }

        //the endpoint for all search queries
        [HttpGet]
        public ActionResult Search(string query)
        {
            // A numeric query that names an existing ticket in the current instance opens that
            // ticket. Any other numeric text, such as an id from another instance, is searched as
            // plain text.
            if (int.TryParse(query, out var ticketId) && TicketUtils.TicketExists(ticketId, HelpDesk.BusinessLayer.Instance.CurrentInstanceID)) //try to 'open', maybe user passed ticketId
            {
                return RedirectToAction("ViewTicket", "Ticket", new { id = ticketId });
            }


            DateTime? searchDateFrom = null;
            DateTime? searchDateTo = null;

            // These cookies hold yyyy-MM-dd dates written by the POST overload, so searches
            // prefill the remembered date range.
            if (Request.Cookies["ReportDateFrom"] != null)
            {
                searchDateFrom = DateTime.Parse(Request.Cookies["ReportDateFrom"].Value);
            }

            if (Request.Cookies["ReportDateTo"] != null)
            {
                searchDateTo = DateTime.Parse(Request.Cookies["ReportDateTo"].Value);
            }            

            if (!string.IsNullOrEmpty(query))
            {
                // Calls the POST overload directly rather than redirecting. isAdvancedSearch is
                // false, so a query shorter than 3 characters, such as "ab", redirects back to the
                // empty search form.
                return Search(searchDateFrom,searchDateTo, query, null, null, null, null, false, null, false, null, null, null, false);
            }
            else
            {
                // An empty query shows the search form prefilled with the remembered dates.
                return View(new TicketSearchModel
                    {                        
                        DateFrom = searchDateFrom,
                        DateTo = searchDateTo
                    }
                );
            }
        }

        //advanced search
        [HttpPost]
        public ActionResult Search(
            DateTime? dateFrom,
            DateTime? dateTo,
            string searchQuery,
            int? fromUserId,
            int? fromCompanyId,
            int? assignedToUserId,
            int? statusId,
            bool isAdvancedSearch,
            int? ticketId,
            bool resultsInCSV,
            string tagString,
            int? numberOfEntries,
            int? priorityId,
            bool showLastComments = false
            )
        {
            // A simple search needs at least 3 characters and must not be all whitespace; an
            // advanced search skips this check.
            if (!isAdvancedSearch)
            {
                if (string.IsNullOrWhiteSpace(searchQuery) || searchQuery.Length < 3)
                {
                    return RedirectToAction("Search", "Tickets");
                }
            }

            //Save search dates to cookies so we can show it back later when user re-opens search-window later
            var dateFromCookie = new HttpCookie("ReportDateFrom", "") {  Expires = DateTime.Now.AddDays(-1)};
            // Both cookies start with an expiry in the past, so a date left empty deletes the
            // remembered cookie in the browser. A date that is given overrides this with its value
            // and a 14-day expiry.
            var dateToCookie = new HttpCookie("ReportDateTo", "") { Expires = DateTime.Now.AddDays(-1) };

            if (dateFrom != null)
            {
                // The yyyy-MM-dd format keeps the cookie independent of the server culture when
                // the GET Search parses it back.
                dateFromCookie.Value = dateFrom.Value.ToString("yyyy-MM-dd");
                dateFromCookie.Expires = DateTime.Now.AddDays(14);
            }

            if (dateTo != null)
            {
                dateToCookie.Value = dateTo.Value.ToString("yyyy-MM-dd");
                dateToCookie.Expires = DateTime.Now.AddDays(14);
            }

            Response.Cookies.Add(dateToCookie);
            Response.Cookies.Add(dateFromCookie);

            // Categories come from the posted "catSelect" multiselect, not from a parameter.
            var model = new TicketSearchModel()
            {
                            SearchQuery = searchQuery,
                            DateFrom = dateFrom,
                            DateTo = dateTo,
                            FromUserId = fromUserId,
                            FromCompanyId = fromCompanyId,
                            StatusId = statusId,
                            AssignedToUserId = assignedToUserId,
                            Categories = GetSelectedItemsFromMultiselect("catSelect"),
                            IsAdvancedSearch = isAdvancedSearch,
                            Tags = tagString,
                            PriorityId = priorityId
                        };
            model.Grid.ShowLastComments = showLastComments;
            // A missing numberOfEntries becomes 0.
            model.Grid.NumberOfCommentsToShow = numberOfEntries ?? 0;

            // FindTickets fills model.Grid.Tickets, so it has to run after every criterion and
            // grid option above is set.
            model.FindTickets();

            //if search was made from CSV window
            if (resultsInCSV)
            {
                // Clearing first discards any output already buffered. The Content-Disposition
                // header makes the browser save the response as search.csv.
                Response.Clear();
                Response.ContentType = "text/csv";
                Response.AddHeader("Content-Disposition", "attachment;filename=search.csv");
                var data = new StringBuilder();

                // With no matches the body stays empty, with no header row either.
                if (model.Grid.Tickets.Any())
                {
                    data.Append(String.Join(",", new[] {
                        "Ticket ID",
                        "Ticket subject",
                        "From",
                        "From username",
                        "Company",
                        "Ticket date",
                        "Last updated",
                        "Priority",
                        "Status",
                        "Category",
                        "Tech",
                        "Tech username"



                    })  + "\r\n");

                    foreach (var rep in model.Grid.Tickets)
                    { 
                        // Each text field is wrapped in quotes, and embedded quotes are doubled.
                        // Example: He said "hi" becomes "He said ""hi""". A null field becomes "".
                        // The id is unquoted, and dates use the server's default ToString format.
                        data.Append(String.Join(",", new[] {
                                        rep.IssueID.ToString(),
                                        "\"" + rep.Subject?.Replace("\"", "\"\"") + "\"", 
                                        "\"" + (rep.FirstName + " " + rep.LastName).Replace("\"", "\"\"") + "\"", 
                                        "\"" + rep.UserName?.Replace("\"", "\"\"") + "\"", 
                                        "\"" + rep.CompanyName?.Replace("\"", "\"\"") + "\"",
                                        "\"" + rep.IssueDate.ToString() + "\"",
                                        "\"" + rep.LastUpdated.ToString() + "\"",
                                        "\"" + TicketUtils.GetPriorityDescription((TicketPriority)Convert.ToInt64(rep.Priority)) + "\"",
                                        "\"" + rep.Status?.Replace("\"", "\"\"") + "\"",
                                        "\"" + rep.Category?.Replace("\"", "\"\"") + "\"",
                                        "\"" + (rep.TechFirstName + " " + rep.TechLastName).Replace("\"", "\"\"") + "\"",
                                        "\"" + rep.Technician?.Replace("\"", "\"\"") + "\""
                            } )+ "\r\n");
                    }
                }

                // The whole CSV is built in memory and sent as one string.
                return Content(data.ToString(), "text/csv");
            }

            return View(model);
        }

        
        //ajax call from /new
        [AllowAnonymous]
        public ActionResult RefreshNewTicketCustomFields(int categoryId)
        {
            // Returns the custom-field inputs for the chosen category, with the list depending on
            // whether the current user is a tech. It is open to anonymous visitors because the
            // new-ticket form is.
            return PartialView("_NewTicketFields", CustomFields.GetCustomFields(HelpDesk.BusinessLayer.Instance.CurrentInstanceID, UserUtils.IsCurrentUserTech(), false, categoryId));
        }

        //new ticket form
        [AllowAnonymous]
        [ValidateInput(false)]
        [HttpGet]
        public ActionResult New(int? ownerId)
        {
            //auto-login as windows user 
            if (NorviNix.ADUtils.IsWindowsAuthentication() && !User.Identity.IsAuthenticated)
                return new HttpStatusCodeResult(401);

            // Guests are refused only when guest submission is off, no user id is set and the
            // principal is not a WindowsPrincipal. Under Windows authentication, the 401 above
            // makes the server challenge the browser for credentials before this check is reached.
            if (!Settings.AllowGuestSubmission && UserUtils.CurrentUserID == 0 && (!(User is System.Security.Principal.WindowsPrincipal)))
            { //non-authenticated guest tries to open a new ticket form.. isn't allowed so we'll redirect him to login page
                return RedirectToAction("Login", "User");
            }

            // OnBehalf is set exactly when an ownerId is supplied.
            return View(new NewTicketModel { OnBehalfUserId = ownerId, OnBehalf = ownerId != null });
        }

        //new ticket creation        
        [AllowAnonymous]
        [ValidateInput(false)]
        [HttpPost]
        public ActionResult New(NewTicketModel model)
        {
            // "e-mail" is a field that people leave empty. When it is filled, the form is
            // redisplayed without its model, no ticket is created and no error is shown.
            var honeypot = Request.Form["e-mail"]; 
            if (!string.IsNullOrWhiteSpace(honeypot)) return View(); //check for robots and bots

            //auto-login as windows user 
            if(NorviNix.ADUtils.IsWindowsAuthentication() && !User.Identity.IsAuthenticated)
                return new HttpStatusCodeResult(401);

            // The same guest gate as the GET form, repeated because the POST can be sent without
            // loading the form.
            if (!Settings.AllowGuestSubmission && UserUtils.CurrentUserID == 0 && (!(User is System.Security.Principal.WindowsPrincipal)))
            { //non-authenticated guest tries to submit new ticket and isn't allowed so we'll redirect him to login page
                return RedirectToAction("Login", "User"); 
            }


            if (ModelState.IsValid)
            {                
                // A CategoryID of -1 counts as no category chosen, so the form is returned with a
                // general error.
                if (model.CategoryID == -1)
                {
                    ModelState.AddModelError(string.Empty, "Please specify a category");
                    return View(model);
                }

                // Only guests must give an email, which is the only contact the ticket would have
                // for them.
                if (UserUtils.CurrentUserID == 0 && string.IsNullOrEmpty(model.Email))
                {
                    ModelState.AddModelError("Email", "Please specify email");
                    return View(model);
                }

                // Creates the ticket from the model and the current HTTP context (which may
                // include posted files) and returns the new ticket id.
                int issueID = model.CreateTicket(System.Web.HttpContext.Current);

                // If a guest puts in an issue, make 'em wait for the admin to reply!
                if (UserUtils.CurrentUserID == 0)
                {
                    // Guests cannot open the ticket page, so they go to Thanks instead; the t=1
                    // marker is added only when the request's query string carries SimpleMaster.
                    if (!string.IsNullOrEmpty(Request.QueryString["SimpleMaster"]))
                    {
                        return RedirectToAction("Thanks", new { t = 1 }); //"&t=1" - means "guest with simple-master submitted a ticket"
                    }
                    else
                    {
                        return RedirectToAction("Thanks");
                    }
                }
                else
                {
                    // A logged-in user goes straight to the new ticket.
                    return RedirectToAction("ViewTicket", "Ticket", new { id = issueID });
                }
            }

            // Reached when model binding or validation failed; the view shows the ModelState
            // errors.
            return View(model);
        }

        [AllowAnonymous]
        public ActionResult Thanks()
        {
            // Open to anonymous visitors, because guests land here after submitting a ticket.
            return View();
        }

        [AllowAnonymous]
        public ActionResult GetSimilarFromKB(string subj, int catId = -1)
        {
            // The subject is URL-decoded before the KB lookup, and catId is -1 when omitted.
            // AllowGet lets the new-ticket form request this JSON with GET.
            return Json(NewTicketModel.GetSimilarFromKB(HttpUtility.UrlDecode(subj), catId, UserUtils.IsCurrentUserTech()), JsonRequestBehavior.AllowGet);
        }


    }
}
