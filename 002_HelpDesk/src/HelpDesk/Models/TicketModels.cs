/*
 * Builds the view models behind the help-desk ticket and user pages, and most of them load their
 * data with Dapper over a new open connection that a using block disposes.
 * ViewTicketModel.CreateModel reads one ticket row and sets flags for the current user.
 * TicketDetailsModel is built by copying such a model, so CreateModel must run first, and then
 * adds tags, the status name and the on-behalf submitter. The ticket actions change StatusID in
 * memory and pass the change to TicketUtils. AdminUsersModel and ViewUserModel list users and
 * their assets and tickets, while the register and new-user classes carry form input checked by
 * data annotations.
 */
namespace HelpDesk.Models {
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.Linq;
    using System.Runtime.Serialization;
    using System.Text.RegularExpressions;

    using Dapper;

    using HelpDesk.BusinessLayer;

    using NorviNix;

    /// <summary>
    /// Only the members marked DataMember are written by a data-contract serializer, so the Updated
    /// and Is flags below stay out of the serialized ticket and exist only on the server-side
    /// object.
    /// </summary>
    [DataContract]
    public class ViewTicketModel {
        [DataMember]
        public int TicketID { get; protected set; }

        [DataMember]
        public int UserID { get; protected set; }

        [DataMember]
        public int? AssignedToUserID { get; protected set; }

        [DataMember]
        public DateTime IssueDate { get; protected set; }

        [DataMember]
        public string Subject { get; protected set; }

        [DataMember]
        public string Body { get; set; }

        [DataMember]
        public TicketPriority Priority { get; protected set; }

        [DataMember]
        public int StatusID { get; protected set; }

        [DataMember]
        public int CategoryID { get; protected set; }

        [DataMember]
        public DateTime? DueDate { get; protected set; }

        [DataMember]
        public DateTime? ResolvedDate { get; protected set; }

        [DataMember]
        public DateTime? StartDate { get; protected set; }

        [DataMember]
        public int TimeSpentInSeconds { get; protected set; }

        /// <summary>
        /// The three Updated flags are filled straight from the hdIssues columns of the same names
        /// in CreateModel.
        /// </summary>
        public bool UpdatedByUser { get; set; }

        public bool UpdatedByPerformer { get; set; }
        
        public bool UpdatedForTechView { get; set; }

        /// <summary>
        /// This flag and the two after it are not columns; CreateModel works them out from the
        /// current user after the row is read.
        /// </summary>
        public bool IsCurrentUserTechInThisCategory { get; protected set; }

        public bool IsCurrentCategoryForTechsOnly { get; protected set; }

        public bool SubmittedByCurrentUser { get; protected set; }

        public bool IsInKb { get; private set; }

        /// <summary>
        /// The protected constructor lets Dapper materialize rows in CreateModel and lets
        /// TicketDetailsModel derive from this class, while other code has to go through
        /// CreateModel.
        /// </summary>
        protected ViewTicketModel() {
        }

        /// <summary>
        /// View TicketModel to display ticket details
        /// </summary>
        /// <param name="ticketId"></param>
        /// <param name="instanceId"></param>
        /// <returns></returns>
        public static ViewTicketModel CreateModel(int ticketId, int instanceId) {
            // The query is limited to both the instance and the ticket ID, so an ID from another
            // instance yields no row, and the method then returns null without filling the flags.
            using (var dapperDBCOn = DBUtils.GetNewOpenConnection()) {
                // Dapper maps columns onto properties by name, which is why IssueID is aliased to
                // TicketID.
                var ticketInfo = dapperDBCOn.Query<ViewTicketModel>(
                    @"SELECT hdIssues.IssueID as TicketID, hdIssues.UserID, hdIssues.AssignedToUserID,
						hdIssues.IssueDate, hdIssues.Subject, hdIssues.Body, hdIssues.StatusID, hdIssues.Priority,
						hdIssues.StatusID, hdIssues.CategoryID, hdIssues.DueDate, 
						hdIssues.ResolvedDate, hdIssues.TimeSpentInSeconds, hdIssues.StartDate, hdIssues.StartDate,
						hdIssues.UpdatedByUser, hdIssues.UpdatedByPerformer, hdIssues.UpdatedForTechView
					FROM hdIssues
					WHERE hdIssues.InstanceID=@InstanceID AND hdIssues.IssueID = @IssueID", new {InstanceID = instanceId, IssueID = ticketId}).FirstOrDefault();

                if (ticketInfo != null) {
                    // These flags compare the ticket against UserUtils.CurrentUserID, so the same
                    // ticket can give different flags for different callers.
                    ticketInfo.IsCurrentUserTechInThisCategory = TicketUtils.IsTechInCategory(UserUtils.CurrentUserID, ticketInfo.CategoryID);
                    ticketInfo.SubmittedByCurrentUser = ticketInfo.UserID == UserUtils.CurrentUserID;
                    // FirstOrDefault returns null when the ticket's category is not in the list (0, a
                    // general request, or a deleted one); such a ticket is not for techs only.
                    ticketInfo.IsCurrentCategoryForTechsOnly = TicketUtils.GetCategories(Instance.CurrentInstanceID, CategoriesListType.AllCategories).Where(c => c.CategoryID == ticketInfo.CategoryID).FirstOrDefault()?.ForTechsOnly ?? false;
                    // IsInKb is true when a KBArticles row has an ArticleID equal to this ticket's
                    // ID.
                    ticketInfo.IsInKb = dapperDBCOn.Query("SELECT ArticleID FROM KBArticles WHERE ArticleID=@ticketId", new { ticketId }).Any();
                }

                return ticketInfo;
            }
        }

        /// <summary>
        /// Lists every status defined for the current instance, with the caption used for its
        /// button.
        /// </summary>
        public static IEnumerable<TicketStatus> GetStatuses() {
            using (var dapperDBCOn = DBUtils.GetNewOpenConnection()) {
                return dapperDBCOn.Query<TicketStatus>(
                    @"SELECT StatusID, Name, ButtonCaption FROM hdStatus 
												WHERE InstanceID=@InstanceID",
                    new { InstanceID = Instance.CurrentInstanceID });
            }
        }

        /// <summary>
        /// The in-memory StatusID is set first so that this object already shows the new status,
        /// and TicketUtils then records the change as made by the current user.
        /// </summary>
        public void ChangeStatus(int newStatusID) {
            StatusID = newStatusID;
            TicketUtils.ChangeStatus(TicketID, newStatusID, UserUtils.CurrentUserID);
        }

        /// <summary>
        /// Taking a ticket over sets the local status to InProgress and passes the current user and
        /// instance to TicketUtils.
        /// </summary>
        public void TakeOver() {
            StatusID = (int)TicketStatusBaseType.InProgress;
            TicketUtils.TakeoverTicket(TicketID, UserUtils.CurrentUserID, Instance.CurrentInstanceID);
        }

        /// <summary>
        /// Reopening also sets the local status to InProgress, the same value TakeOver uses.
        /// </summary>
        public void Reopen() {
            StatusID = ((int)TicketStatusBaseType.InProgress);
            TicketUtils.ReOpenIssue(TicketID, UserUtils.CurrentUserID, false);
        }

        /// <summary>
        /// Closing passes null and false to TicketUtils.CloseIssue along with the ticket and the
        /// current user.
        /// </summary>
        public void Close() {
            StatusID = (int)TicketStatusBaseType.Closed;
            TicketUtils.CloseIssue(TicketID, UserUtils.CurrentUserID, null, false);
        }

        /// <summary>
        /// Looks the status name up through the ticket's StatusID. First() throws
        /// InvalidOperationException when the ticket ID has no row or its status has none.
        /// </summary>
        public static string GetCurrentStatusName(int ticketId) {
            string currentStatusName;
            using (var dapperDBCOn = DBUtils.GetNewOpenConnection()) {
                currentStatusName = dapperDBCOn.Query<string>(
                        @"SELECT Name FROM hdStatus 
											JOIN hdIssues ON hdStatus.StatusID = hdIssues.StatusID
											WHERE IssueID=@ticketID",
                        new { ticketID = ticketId }).First();
            }

            return currentStatusName;
        }
    }

    public class RelatedTicketsModel {
        /// <summary>
        /// List of all linked / related tickets
        /// </summary>
        public IEnumerable<TicketBasicInfo> RelatedTickets { get; private set; }

        /// <summary>
        /// Ticket ID (current tikcet to find related tickets for)
        /// </summary>
        public int TicketId { get; private set; }

        /// <summary>
        /// The linked tickets are read once, here, using a connection that is opened for this
        /// purpose and disposed before the constructor returns.
        /// </summary>
        public RelatedTicketsModel(int ticketId) {
            this.TicketId = ticketId;
            using (var dapperDBCOn = DBUtils.GetNewOpenConnection()) {
                this.RelatedTickets = TicketUtils.GetLinkedTickets(ticketId, dapperDBCOn);
            }
            
        }
    }

    public class TicketAttachmentsModel {
        public IEnumerable<FileAttachment> Attachments { get; private set; }
        /// <summary>
        /// Loads the ticket's attachments in file-name order. Each CommentDate is the date of the
        /// comment the file belongs to, or the ticket's IssueDate when CommentID matches no
        /// comment, because of the ISNULL over the two left joins.
        /// </summary>
        public TicketAttachmentsModel(int ticketId) {
            using (var dapperDBCOn = DBUtils.GetNewOpenConnection()) {
                Attachments = dapperDBCOn.Query<FileAttachment>(
                        @"SELECT hdFileAttachments.IssueID, hdFileAttachments.UserID, FileID, FileName, hdFileAttachments.CommentID,
						ISNULL(hdComments.CommentDate, hdIssues.IssueDate) as CommentDate, hdFileAttachments.GoogleDriveUrl
					FROM hdFileAttachments
					LEFT JOIN hdComments ON hdFileAttachments.CommentID=hdComments.CommentID
					LEFT JOIN hdIssues ON hdIssues.IssueID = hdFileAttachments.IssueID
					WHERE hdFileAttachments.IssueID=@IssueID ORDER BY FileName",
                        new { IssueID = ticketId });
            }
        }
    }

    public class TicketDetailsModel : ViewTicketModel {
        public IEnumerable<Tag> Tags { get; private set; }

        public string Status { get; private set; }

        public string OnBehalfUserName { get; private set; }

        /// <summary>
        /// Copies the fields of an already loaded ticket one by one, and then makes extra queries
        /// for the data that only the details page needs.
        /// </summary>
        public TicketDetailsModel(ViewTicketModel baseModel) {
            this.TicketID = baseModel.TicketID;
            this.UserID = baseModel.UserID;
            this.AssignedToUserID = baseModel.AssignedToUserID;
            this.IssueDate = baseModel.IssueDate;
            this.Subject = baseModel.Subject;
            this.Body = baseModel.Body;
            this.Priority = baseModel.Priority;
            this.StatusID = baseModel.StatusID;
            this.CategoryID = baseModel.CategoryID;
            this.DueDate = baseModel.DueDate;
            this.ResolvedDate = baseModel.ResolvedDate;
            this.TimeSpentInSeconds = baseModel.TimeSpentInSeconds;
            this.IsCurrentUserTechInThisCategory = baseModel.IsCurrentUserTechInThisCategory;
            this.SubmittedByCurrentUser = baseModel.SubmittedByCurrentUser;
            this.StartDate = baseModel.StartDate;
            this.UpdatedByPerformer = baseModel.UpdatedByPerformer;
            this.UpdatedByUser = baseModel.UpdatedByUser;
            this.UpdatedForTechView = baseModel.UpdatedForTechView;

            this.Tags = TagUtils.GetTicketTags(baseModel.TicketID);
            using (var dapperDBCOn = DBUtils.GetNewOpenConnection()) {
                // The status name is looked up by the copied StatusID, and First() throws if no
                // hdStatus row has that ID.
                Status = dapperDBCOn.Query<string>("SELECT Name FROM hdStatus WHERE StatusID=@StatusID", new { StatusID }).First();
                // OnBehalfUserName is null unless an hdOnBehalfIssues row for this ticket names
                // the submitting user.
                OnBehalfUserName = dapperDBCOn.Query<string>(
                        @"SELECT hdUsers.UserName
					FROM hdUsers INNER JOIN
					hdOnBehalfIssues ON hdUsers.UserID = hdOnBehalfIssues.SubmittedByUserID
					WHERE hdOnBehalfIssues.IssueID=@TicketID", new { TicketID }).FirstOrDefault();
            }
        }

        /// <summary>
        /// Get a list of Tech users for performer selection for selected category. If Categoryid == 0 for general requests.
        ///	A list of all techs for this instance, including all administrators, ordered by the number of tickets currently assigned
        ///	Admins wont have tickets assigned to and won't be enumerated, but 0 tickets is the lowest value, 
        ///	rather than "", so they'd be still at the top
        /// </summary>
        /// <returns>Users list</returns>
        public static IEnumerable<UserInfo> GetTechUsersForCategory(int categoryId) {
            // Returns every administrator in the instance plus each user with a permission row for
            // the category, in user-name order. TicketsAssigned counts that user's instance
            // tickets whose StatusID is not 3, and it is null when the user has no such tickets
            // because of the left join.
            using (var dapperDBCOn = DBUtils.GetNewOpenConnection()) {
                return dapperDBCOn.Query<UserInfo>(
                    @"SELECT hdUsers.UserName, hdUsers.FirstName, hdUsers.LastName, hdUsers.UserID, tickets.TicketsAssigned
					FROM hdUsers
					LEFT JOIN
						(SELECT Count(IssueID) as TicketsAssigned, AssignedToUserID	FROM hdIssues WHERE InstanceID=@InstanceID AND StatusID<>3 GROUP BY AssignedToUserID) tickets
						ON (hdUsers.UserID=tickets.AssignedToUserID)
					WHERE hdUsers.InstanceID=@InstanceID
					AND (hdUsers.IsAdministrator=1
						OR hdUsers.UserID IN
						(SELECT UserID FROM hdCategoryPermissions WHERE CategoryID=@categoryId))
					ORDER BY hdUsers.UserName",
                new {
                    InstanceID = Instance.CurrentInstanceID,
                    categoryId = categoryId
                });
            }
        }

        /// <summary>
        /// Save total time (in secs) spent on this ticket (by a tech, usually)
        /// </summary>
        /// <param name="ticketId"></param>
        /// <param name="time"></param>
        /// <returns>Summed information about the saved time</returns>
        public static string SaveTimeSpent(int ticketId, string time) {
            // Null and empty input return null before any database work.
            if (string.IsNullOrEmpty(time)) return null;

            // Two parts are read as minutes and seconds, so "1:30" gives 90 seconds. Three parts
            // are read as hours, minutes and seconds, so "2:15:00" gives 8100 seconds. Any other
            // count returns null, and int.Parse throws FormatException on a part that is not a
            // number.
            var timeSplit = time.Split(':');
            TimeSpan t;

            if (timeSplit.Length == 2) {
                t = new TimeSpan(0, int.Parse(timeSplit[0]), int.Parse(timeSplit[1]));
            } else if (timeSplit.Length == 3) {
                t = new TimeSpan(int.Parse(timeSplit[0]), int.Parse(timeSplit[1]), int.Parse(timeSplit[2]));
            }
            else {
                return null;
            }

            using (var dapperDBCOn = DBUtils.GetNewOpenConnection()) {
                
                // The parsed value replaces the stored total rather than adding to it.
                dapperDBCOn.Execute("UPDATE hdIssues SET TimeSpentInSeconds=@TimeSpentInSeconds WHERE IssueID=@issueId", new {issueId = ticketId, TimeSpentInSeconds = t.TotalSeconds});
                
                // The total is read back from the row instead of reusing t, so the text returned
                // reflects what the database now holds, and a ticket ID with no row returns null.
                var timeSpentResult = dapperDBCOn.Query("SELECT TimeSpentInSeconds FROM hdIssues WHERE IssueID=@issueId", new {issueId = ticketId}).FirstOrDefault();
                if (timeSpentResult == null) return null;
                var totalSeconds = (int)timeSpentResult.TimeSpentInSeconds;
           
                t = TimeSpan.FromSeconds(totalSeconds);
                
                // Whole hours, days included, as the ticket details show them: 90000 seconds (25
                // hours) is shown as "25:00:00".
                return ((int)t.TotalHours).ToString("00") + t.ToString(@"\:mm\:ss");
            }
        }

        /// <summary>
        /// Save ticket due date (by a tech, usually)
        /// </summary>
        /// <param name="ticketId"></param>
        /// <param name="date"></param>
        /// <returns></returns>
        public static string SaveDueDate(int ticketId, string date) {
            // A date that parses and is today or later is saved, and its short date string is
            // returned. Null or empty input clears the due date and returns an empty string. A
            // date in the past or text that does not parse throws FormatException.
            DateTime dateTime;
            string savedDueDate = "";
            
            //if date is valid DateTime and not in the past
            if (DateTime.TryParse(date, out dateTime) && dateTime.Date >= DateTime.Now.Date) {
                TicketUtils.ChangeTicketDueDate(ticketId, UserUtils.CurrentUserID, dateTime);
                savedDueDate = dateTime.ToShortDateString();
            }
                //remove the due date
            else if (String.IsNullOrEmpty(date)) {
                TicketUtils.ChangeTicketDueDate(ticketId, UserUtils.CurrentUserID, null);
            }
            else {
                throw new FormatException();
            }

            return savedDueDate;
        }
    }


    /// <summary>
    /// Lists the users of the current instance for the admin pages, filtered by ListMode, sorted by
    /// OrderByName and optionally cut into pages of PAGE_SIZE.
    /// </summary>
    public class AdminUsersModel {
        public IEnumerable<UserInfo> Users { get; private set; }
        public UserListMode ListMode { get; set; }
        public int CurrentPageNumber { get; set; }
        public string OrderByName { get; set; }
        public bool UsePaging { get; set; }
        public int PageCount { get; private set; }

        private const int PAGE_SIZE = 30;
        /// <summary>
        /// The defaults select the first page of enabled users sorted by UserName, with paging on.
        /// </summary>
        public AdminUsersModel() {
            Users = Enumerable.Empty<UserInfo>();
            ListMode = UserListMode.All;
            CurrentPageNumber = 0;
            UsePaging = true;
            OrderByName = "UserName";
        }

        public void Search() {
            // This default filter applies to UserListMode.All and to any mode the switch does not
            // name. The AdminsOnly and TechsOnly filters replace it, so disabled users are
            // included in those lists.
            var listMode = @"AND hdUsers.Disabled=0";

            switch (ListMode) {
                case UserListMode.AdminsOnly:
                    listMode = @"AND hdUsers.IsAdministrator=1";
                    break;
                case UserListMode.TechsOnly:
                    listMode = @"AND (hdUsers.IsAdministrator=1 OR hdUsers.UserID IN (SELECT UserID FROM hdCategoryPermissions))";
                    break;
                case UserListMode.ShowDisabled:
                    listMode = @"AND hdUsers.Disabled=1";
                    break;
            }

            // OrderByName is spliced into the SQL text, so everything but ASCII letters is
            // stripped first; "UserName DESC" becomes "UserNameDESC".
            OrderByName = Regex.Replace(OrderByName, "[^a-zA-Z]", "");

            var query = @"SELECT hdUsers.UserID, hdUsers.UserName, hdUsers.FirstName, hdUsers.LastName,
					hdUsers.CompanyID, hdCompanies.Name as CompanyName, 
					hdUsers.Email, hdUsers.SendEmail, hdUsers.LastSeen, hdUsers.Disabled, hdUsers.Phone, hdUsers.Location
				FROM hdUsers
				LEFT JOIN hdCompanies ON hdUsers.CompanyID=hdCompanies.CompanyID
				WHERE hdUsers.InstanceID=@InstanceID "+ listMode + @"
				ORDER BY " + OrderByName;

            using (var dapperDBCOn = DBUtils.GetNewOpenConnection()) {
                Users = dapperDBCOn.Query<UserInfo>(query, new { InstanceID = Instance.CurrentInstanceID });
            }

            // PageCount is counted from the unpaged list: 45 users give 45 / 30 + 1 = 2 pages.
            this.PageCount = Users.Count() / PAGE_SIZE + 1;

            if (UsePaging) {
                Users = DBUtils.GetPage<UserInfo>(Users, PAGE_SIZE, CurrentPageNumber);
            }
        }
    }

    public class ViewUserModel {
        public UserInfo ViewedUser { get; private set; }
        public bool ViewingCurrentUser { get; private set; }

        public IEnumerable<dynamic> Assets { get; private set; }
        public bool ShowAssets { get; private set; }

        public IEnumerable<dynamic> Tickets { get; private set; }
        public bool ShowAllTicketsLink { get; set; }

        public ViewUserModel(int userId) {
            // When no user has this ID, the constructor returns early and leaves Assets and
            // Tickets unset, so callers must check ViewedUser before using them.
            ViewingCurrentUser = userId == UserUtils.CurrentUserID;
            ViewedUser = UserUtils.GetUserInfoById<UserInfo>(userId);
            if(ViewedUser == null)
            {
                return;
            }
            // Assets are shown only when they are not turned off in Settings and the viewer is a
            // tech or is looking at their own profile. Otherwise Assets stays an empty sequence.
            ShowAssets = !Settings.DisableAssets && (UserUtils.IsCurrentUserTech() || ViewingCurrentUser);
            Assets = Enumerable.Empty<dynamic>();

            using (var dapperDBCOn = DBUtils.GetNewOpenConnection()) {
                if (ShowAssets) {
                    Assets = dapperDBCOn.Query(
                        @"SELECT hdAssets.ModelName, hdAssetManufacturers.Name as Manufacturer, hdAssetTypes.Name as Type, hdAssets.SerialNumber
							FROM hdAssets
							INNER JOIN hdAssetManufacturers ON hdAssetManufacturers.ManufacturerID=hdAssets.ManufacturerID
							INNER JOIN hdAssetTypes ON hdAssetTypes.TypeID=hdAssets.TypeID
							INNER JOIN hdAssetUsers ON hdAssetUsers.ItemID = hdAssets.ItemID
							WHERE hdAssetUsers.UserID=@UserID", new {UserID = ViewedUser.UserID});
                }


                // The tickets come from a TicketsModel built with the viewed user's ID. Only the
                // first seven are kept, and ShowAllTicketsLink tells the view there are more.
                var model = new TicketsModel(ListMode.ShowAll, null, null, null, ViewedUser.UserID, null, null, null, null, null, -3, false, 0);
                if (model.Grid.Tickets.Count > 7) {
                    Tickets = model.Grid.Tickets.Take(7);
                    ShowAllTicketsLink = true;
                }
                else {
                    Tickets = model.Grid.Tickets;
                }
            }
        }
    }

    public class RegisterUserModel {
        [Required]
        public string Username { get; set; }

        [Required]
        public string Email { get; set; }

        /// <summary>
        /// The password must be 6 to 100 characters long, and the Compare attribute on
        /// PasswordConfirm requires the two fields to match.
        /// </summary>
        [StringLength(100, ErrorMessage = "The {0} must be at least {2} characters long.", MinimumLength = 6)]
        [DataType(DataType.Password)]
        [Required]
        public string Password { get; set; }

        [Required]
        [DataType(DataType.Password)]
        [System.Web.Mvc.Compare("Password", ErrorMessage = "The password and confirmation password do not match.")]
        public string PasswordConfirm { get; set; }

        [Required]
        public string Captcha { get; set; }
        
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Phone { get; set; }
        public string Location { get; set; }
        public string Lang { get; set; }
    }

    public class NewUserModel {
        [Required]
        public string Username { get; set; }
        [Required]
        public string Email { get; set; }
        /// <summary>
        /// Password has no Required attribute here, so it may be left empty, but a value that is
        /// given must still be 6 to 100 characters long.
        /// </summary>
        [StringLength(100, ErrorMessage = "The {0} must be at least {2} characters long.", MinimumLength = 6)]
        [DataType(DataType.Password)]
        public string Password { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }

        public bool IsAdmin { get; set; }
        public bool SendWelcomeEmail { get; set; }
        public int? CompanyId { get; set; }

        /// <summary>
        /// The welcome e-mail is on by default unless the form turns it off.
        /// </summary>
        public NewUserModel() {
            SendWelcomeEmail = true;
        }
    }
}
