/*
 * Builds the ticket list page. Page_Load turns the query string and the session mode into filter
 * fields. On first load it binds a per-category count repeater and a grid of the most recently
 * updated tickets, and for admins it fills the counters and a technician list.
 * BindCategoriesRepeater and BindIssuesGridForCategoryOrSection each append the same filter
 * clauses to the shared cmd, so a filter added to one must be added to the other to keep counts
 * and rows in step. The grid query also gets one join and one column per custom field, and
 * gridIssues_ItemDataBound adds sort keys, overdue styling and a widened footer while rows bind.
 * Each bulk action button acts on the checked tickets, then rebinds both the repeater and the
 * grid.
 */
using NorviNix;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Collections.Generic;
using HelpDesk.BusinessLayer;

namespace HelpDesk
{
	/// <summary>
	/// Displays the list of tickets; this page is <c>Active Tickets</c> tab.
	/// </summary>
	public partial class ActiveTickets : HDSortablePageWithTree
	{
		#region Constants
		/// <summary>
		/// Count of grid columns declared before any custom field column; custom columns start at
		/// this index, and the footer span is derived from it.
		/// </summary>
		const int GRID_COLUMNS_STANDARD_COUNT = 9;
		/// <summary>
		/// Number of fixed fields the grid query selects before custom fields: 19 named fields plus
		/// Category make 20, so custom field i is read from record index 20 + i.
		/// </summary>
		const int DATASOURCE_COLUMNS_STANDARD_COUNT = 20;
		/// <summary>
		/// Rows requested on a normal bind, and the number added by each More click.
		/// </summary>
		const int PAGE_SIZE = 50;
		#endregion

		#region Properties
		/// <summary>
		/// These counts are filled only by GetStats, which returns early for non-admins, so they
		/// stay zero for everyone else.
		/// </summary>
		protected int NewTicketsCount { get; private set; }

		protected int TotalTicketsCount { get; private set; }

		protected int ResolvedTicketsCount { get; private set; }

		protected int TicketsInProgressCount { get; private set; }

		protected int UnassignedTicketsCount { get; private set; }
		
		protected int UnclosedTicketsCount { get; private set; }

		/// <summary>
		/// Left at zero, like SubmittedByMeTicketCount, when a FromUserID, FromCompanyID or
		/// HandledByUserID filter is in the query string.
		/// </summary>
		protected int UnClosedAndAssignedToMeCount { get; private set; }

		protected int SubmittedByMeTicketCount { get; private set; }

		#endregion

		/// <summary>
		/// Set from the list mode in Page_Load; at most one of these four mode flags is true, and
		/// all false means the default unclosed list.
		/// </summary>
		bool _bAssignedToCurrentUser;
		bool _bSubmittedByCurrentUser;
		bool _bShowClosed;
		bool _bUnanswered;
		bool _bUnassignedOnly;
		/// <summary>
		/// Date bounds from the filter text boxes; DateTime.MinValue, which TryParse leaves on
		/// empty or bad input, means no bound.
		/// </summary>
		DateTime _from;
		DateTime _to;
		/// <summary>
		/// Number of custom fields, set before the grid binds so that the footer span computed
		/// during binding includes them.
		/// </summary>
		int _customFieldsCount;
		/// <summary>
		/// Only one of these three is set, because Page_Load checks the query string keys in the
		/// order FromUserID, FromCompanyID, HandledByUserID.
		/// </summary>
		int? _fromUserId;
		int? _handledByUserId;
		int? _fromCompanyId;
		/// <summary>
		/// Comma-separated category list spliced into an IN clause; set only for non-admins when
		/// SeeEveryonesIssues is off, which is the one case where the queries read it.
		/// </summary>
		string _allowedCategoriesList;
		/// <summary>
		/// Footer row captured during grid binding so the bind method can blank it afterwards.
		/// </summary>
		DataGridItem _gridFooterItem;

		/// <summary>
		/// Initializes elements on the page.
		/// </summary>
		protected void Page_Load(object sender, EventArgs e)
		{
			ActiveMenuElement = MenuElements.Tickets;

			// select the "mode" and save it into SessionData
			string mode = Request.QueryString["mode"];
			// An explicit mode in the URL wins; otherwise the last mode saved in session is
			// reused.
			if (mode == null)
				mode = Session["TicketsListMode"] as string;	// to keep the mode after bounce to the tickets

			if (mode != null)
			{
				_bAssignedToCurrentUser = (mode == "AssignedToUser");
                _bSubmittedByCurrentUser = (mode == "SubmittedByUser");
				_bShowClosed = (mode == "ShowAll");
				_bUnanswered = (mode == "Unanswered");

				// Unclosed is the default list, so it clears the saved mode instead of storing it;
				// any other value, known or not, is stored.
				if (mode == "Unclosed")
					Session["TicketsListMode"] = null;
				else
					Session["TicketsListMode"] = mode;
			}

			// if url contains FromUserID=.. or FromCompanyID=.. 
			if (!string.IsNullOrEmpty(Request.QueryString["FromUserID"]))
			{
				// Only the first of the three filter keys present is used; the others are ignored.
				_fromUserId = int.Parse(Request.QueryString["FromUserID"]);

				spanShowFrom.InnerHtml = GetLocalResourceObject("colFromResource1.HeaderText") + " " + HttpUtility.HtmlEncode(BusinessLayer.User.GetUserNameById(_fromUserId.Value, cmd));

                tblShowFrom.Visible = true;
			}
			else if (!string.IsNullOrEmpty(Request.QueryString["FromCompanyID"]))
			{
				_fromCompanyId = int.Parse(Request.QueryString["FromCompanyID"]);

				string companyName;
				int? parentCompanyId;
				BusinessLayer.User.GetCompanyDataById(_fromCompanyId.Value, cmd, out companyName, out parentCompanyId);
				// The company name is HTML-encoded before FormatCompanyName receives it together
				// with the parent company id.
				spanShowFrom.InnerHtml = GetLocalResourceObject("colFromResource1.HeaderText") + " " + VariousUtils.FormatCompanyName(HttpUtility.HtmlEncode(companyName), parentCompanyId);

				tblShowFrom.Visible = true;
			}
            else if (!string.IsNullOrEmpty(Request.QueryString["HandledByUserID"]))
            {
                _handledByUserId = int.Parse(Request.QueryString["HandledByUserID"]);

                spanShowFrom.InnerHtml = GetLocalResourceObject("colTechnicianResource1.HeaderText") + " " + HttpUtility.HtmlEncode(BusinessLayer.User.GetUserNameById(_handledByUserId.Value, cmd));

                tblShowFrom.Visible = true;
            }

			// The Unanswered, assigned-to-me and submitted-by-me tabs show for admins and techs;
			// the assign controls and the unassigned filter show for admins only.
			liUnanswered.Visible = liUnclosedAssigned.Visible = (IsAdmin || IsTech);
			btnAssign.Visible = ddlUsers.Visible = IsAdmin;
			cbUnassigned.Visible = IsAdmin;
            liSubmitted.Visible = liUnanswered.Visible;

			// style <li>
			if (_bShowClosed)
				liShowAll.Attributes["class"] = "active2";

			if (_bAssignedToCurrentUser)
				liUnclosedAssigned.Attributes["class"] = "active2";

            if (_bSubmittedByCurrentUser)
                liSubmitted.Attributes["class"] = "active2";

			if (_bUnanswered)
				liUnanswered.Attributes["class"] = "active2";

			// With no mode flag set, the Unclosed tab is marked active, which also covers an
			// unrecognised mode.
			if (!_bAssignedToCurrentUser && !_bShowClosed && !_bUnanswered && !_bSubmittedByCurrentUser)
				liUnclosed.Attributes["class"] = "active2";


			gridIssues.Columns[7].Visible = IsAdmin;
			gridIssues.Columns[4].Visible = IsTech;

			// Filters are read on every request, including postbacks, because the button handlers
			// that rebind run after Page_Load and rely on these fields.
			DateTime.TryParse(tbDateFrom.Text, out _from);
			DateTime.TryParse(tbDateTo.Text, out _to);
			_bUnassignedOnly = cbUnassigned.Checked;

			// The priority list texts come from TicketUtils, in the order Low, Normal, High at
			// items 0 to 2.
			ddlPriority.Items[0].Text = TicketUtils.GetPriorityDescription(TicketPriority.Low);
			ddlPriority.Items[1].Text = TicketUtils.GetPriorityDescription(TicketPriority.Normal);
			ddlPriority.Items[2].Text = TicketUtils.GetPriorityDescription(TicketPriority.High);

			if (!IsAdmin && !Settings.SeeEveryonesIssues)
				_allowedCategoriesList = TicketUtils.GetAllowedCategoriesStringForCurrentTech();

			// First load only; on later requests the button handlers do the rebinding.
			if (!IsPostBack)
			{
				ShowLatestNews();
				BindCategoriesRepeater();

				// The grid is bound only when the repeater found at least one category with
				// matching tickets; otherwise BindCategoriesRepeater has already hidden it.
				if (rptCategories.Items.Count != 0)
				{
					BindIssuesGrid(PAGE_SIZE);

					if (IsAdmin)
					{
						// Each tech user becomes an item whose value is the UserID, which
						// btnAssign_Click parses.
						DataTable adminsDataTable = BusinessLayer.User.GetTechUsers();
						ddlUsers.Items.Clear();
						foreach (DataRow row in adminsDataTable.Rows)
						{
							string fullName = BusinessLayer.User.GetUserFullName(row["UserName"], row["FirstName"], row["LastName"], true);	// returns null if nothing is supplied
							ddlUsers.Items.Add(new ListItem(fullName, row["UserID"].ToString()));
						}
					}
				}
			}

			// Stats are refreshed on the first load and on full postbacks, but not on partial
			// UpdatePanel postbacks.
			if (!IsPostBack || !ScriptManager.GetCurrent(this.Page).IsInAsyncPostBack)
				GetStats();
		}

		private void ShowLatestNews()
		{
			string subject, body;
			DateTime postedDate;
			// The news box is shown only when a news item came back; the body is shortened by
			// SmartTrim with a limit of 100 and shown under the bold subject.
			if (BusinessLayer.News.Get1LatestNewsForLast2Weeks(out subject, out body, out postedDate))
			{
				divNews.Visible = true;
				
				body = StringUtils.SmartTrim(body, 100);
				lblLatestNews.Text = string.Format("<b>{0}</b><br/>{1}", subject, body);
			}
			else
			{
				divNews.Visible = false;
			}
		}

		/// <summary>
		/// Executes SQL to get tickets count.
		/// </summary>
		private void GetStats()
		{
			// The stats block stays hidden if BindCategoriesRepeater already hid it, and for
			// non-admins nothing is queried.
			divStats.Visible = divStats.Visible && IsAdmin;
			if (!IsAdmin) return;

            bool userIdSpecified = _fromUserId.HasValue || _fromCompanyId.HasValue || _handledByUserId.HasValue;

			cn.Open();

			// Instance-wide counts are cached per instance id for three minutes absolute, so they
			// can lag behind changes by up to that long.
			if (Cache["NewTicketsCount" + Instance.CurrentInstanceID] != null)
				NewTicketsCount = (int)Cache["NewTicketsCount" + Instance.CurrentInstanceID];
			else
			{
				cmd.CommandText = "SELECT COUNT(IssueID) FROM hdIssues WHERE StatusID=1 AND InstanceID=" + Instance.CurrentInstanceID;
				NewTicketsCount = (int)cmd.ExecuteScalar();
				Cache.Add("NewTicketsCount" + Instance.CurrentInstanceID, NewTicketsCount, null, DateTime.Now.AddMinutes(3), System.Web.Caching.Cache.NoSlidingExpiration, System.Web.Caching.CacheItemPriority.Normal, null);
			}

			if (Cache["TotalTicketsCount" + Instance.CurrentInstanceID] != null)
				TotalTicketsCount = (int)Cache["TotalTicketsCount" + Instance.CurrentInstanceID];
			else
			{
				cmd.CommandText = "SELECT COUNT(IssueID) FROM hdIssues WHERE InstanceID=" + Instance.CurrentInstanceID;
				TotalTicketsCount = (int)cmd.ExecuteScalar();
				Cache.Add("TotalTicketsCount" + Instance.CurrentInstanceID, TotalTicketsCount, null, DateTime.Now.AddMinutes(3), System.Web.Caching.Cache.NoSlidingExpiration, System.Web.Caching.CacheItemPriority.Normal, null);
			}

			if (Cache["ResolvedTicketsCount" + Instance.CurrentInstanceID] != null)
				ResolvedTicketsCount = (int)Cache["ResolvedTicketsCount" + Instance.CurrentInstanceID];
			else
			{
				cmd.CommandText = "SELECT COUNT(IssueID) FROM hdIssues WHERE StatusID=3 AND InstanceID=" + Instance.CurrentInstanceID;
				ResolvedTicketsCount = (int)cmd.ExecuteScalar();
				Cache.Add("ResolvedTicketsCount" + Instance.CurrentInstanceID, ResolvedTicketsCount, null, DateTime.Now.AddMinutes(3), System.Web.Caching.Cache.NoSlidingExpiration, System.Web.Caching.CacheItemPriority.Normal, null);
			}

            // The per-user counts are not cached because they depend on CurrentUserID, and they
            // are skipped when the list is filtered by another user, company or technician.
            if (!userIdSpecified)
            {
                cmd.CommandText = "SELECT COUNT(IssueID) FROM hdIssues WHERE StatusID<>3 AND UserID=" + CurrentUserID + " AND InstanceID=" + Instance.CurrentInstanceID;
                SubmittedByMeTicketCount = (int)cmd.ExecuteScalar();
            }

            if (!userIdSpecified)
            {
                cmd.CommandText = "SELECT COUNT(IssueID) FROM hdIssues WHERE StatusID<>3 AND AssignedToUserID=" + CurrentUserID + " AND InstanceID=" + Instance.CurrentInstanceID;
                UnClosedAndAssignedToMeCount = (int)cmd.ExecuteScalar();
            }

			if (Cache["UnassignedTicketsCount" + Instance.CurrentInstanceID] != null)
				UnassignedTicketsCount = (int)Cache["UnassignedTicketsCount" + Instance.CurrentInstanceID];
			else
			{
				cmd.CommandText = "SELECT COUNT(IssueID) FROM hdIssues WHERE StatusID<>3 AND hdIssues.AssignedToUserID is null AND InstanceID=" + Instance.CurrentInstanceID;
				UnassignedTicketsCount = (int)cmd.ExecuteScalar();
				Cache.Add("UnassignedTicketsCount" + Instance.CurrentInstanceID, UnassignedTicketsCount, null, DateTime.Now.AddMinutes(3), System.Web.Caching.Cache.NoSlidingExpiration, System.Web.Caching.CacheItemPriority.Normal, null);
			}
			
			cn.Close();

			// Derived counts: with 100 total, 10 in StatusID 1 and 60 in StatusID 3, in progress
			// is 100 - 10 - 60 = 30 and unclosed is 100 - 60 = 40.
			TicketsInProgressCount = TotalTicketsCount - NewTicketsCount - ResolvedTicketsCount;
			UnclosedTicketsCount = TotalTicketsCount - ResolvedTicketsCount;

            if (!userIdSpecified)
            {
                // Each count is appended to its tab label in parentheses, e.g. " (40)" for 40
                // unclosed tickets.
                lblUnclosedIssues.Text += " (" + UnclosedTicketsCount + ")";
                lblUnclosedAssignedTo.Text += " (" + UnClosedAndAssignedToMeCount + ")";
                lblSubmitted.Text += " (" + SubmittedByMeTicketCount + ")";
                lblShowAll.Text += " (" + TotalTicketsCount + ")";
            }
		}

		/// <summary>
		/// Binds repeater that displays a list of categories with ticket count for each.
		/// </summary>
		void BindCategoriesRepeater()
		{
			// cmd is shared with the grid and stats queries, so parameters left from an earlier
			// query are cleared first.
			cmd.Parameters.Clear();
			cmd.CommandText = @"SELECT COUNT(hdIssues.IssueID) as IssuesCount, hdCategories.Name, hdCategories.CategoryID, hdSections.Name as Section, hdSections.SectionID
					FROM hdIssues
					INNER JOIN hdCategories ON hdCategories.CategoryID = hdIssues.CategoryID
					LEFT OUTER JOIN hdSections ON hdCategories.SectionID = hdSections.SectionID
					WHERE hdCategories.InstanceID=@InstanceID ";
			// Visibility scope: assigned-to-me and submitted-by-me take precedence; otherwise a
			// restricted user sees their own tickets, tickets in allowed categories, and tickets
			// they subscribe to.
			if (_bAssignedToCurrentUser)
				cmd.CommandText += " AND hdIssues.AssignedToUserID=@UserID ";
            else if (_bSubmittedByCurrentUser)
                cmd.CommandText += " AND hdIssues.UserID=@UserID ";
            else if (!IsAdmin && !Settings.SeeEveryonesIssues)
                cmd.CommandText += " AND (hdIssues.UserID=@UserID " +
                        (!string.IsNullOrEmpty(_allowedCategoriesList) ? string.Format(" OR hdIssues.CategoryID IN ({0}) ", _allowedCategoriesList) : "") +
                        " OR hdIssues.IssueID IN (SELECT IssueID FROM hdIssueSubscribers WHERE UserID=@UserID))";

			// These clauses mirror those in BindIssuesGridForCategoryOrSection so the per-category
			// counts match the grid; StatusID 3 rows are left out unless ShowAll is on.
			cmd.CommandText += (_bShowClosed ? "" : " AND hdIssues.StatusID<>3 ");
			// Unanswered keeps tickets in StatusID 1 with no performer update, or tickets with
			// UpdatedByUser set.
			cmd.CommandText += (_bUnanswered ? " AND ((hdIssues.StatusID=1 AND hdIssues.UpdatedByPerformer=0) OR hdIssues.UpdatedByUser=1) " : "");
			
			if (_fromUserId.HasValue)
				cmd.CommandText += " AND hdIssues.UserID=" + _fromUserId.Value;
			if (_fromCompanyId.HasValue)
				cmd.CommandText += " AND hdIssues.UserID IN (SELECT UserID FROM hdUsers WHERE CompanyID=" + _fromCompanyId.Value + ")";
            if (_handledByUserId.HasValue)
                cmd.CommandText += " AND hdIssues.AssignedToUserID=" + _handledByUserId.Value + "";
			
			// Both date bounds are exclusive, and each is added only when its text box parsed.
			if (_from != DateTime.MinValue)
			{
				cmd.CommandText += " AND hdIssues.IssueDate > @DateFrom ";
				cmd.Parameters.AddWithValue("@DateFrom", _from);
			}
			if (_to != DateTime.MinValue)
			{
				cmd.CommandText += " AND hdIssues.IssueDate < @DateTo ";
				cmd.Parameters.AddWithValue("@DateTo", _to);
			}
			if (_bUnassignedOnly)
				cmd.CommandText += " AND hdIssues.AssignedToUserID IS NULL ";

			cmd.CommandText += " GROUP BY hdSections.Name, hdCategories.Name, hdCategories.CategoryID, hdSections.SectionID";
			cmd.CommandText += " ORDER BY hdSections.Name, hdCategories.Name";

			// @UserID and @InstanceID are always added, even when the text does not reference
			// @UserID.
			cmd.Parameters.AddWithValue("@UserID", CurrentUserID);
			cmd.Parameters.AddWithValue("@InstanceID", Instance.CurrentInstanceID);

			cn.Open();
			
			SqlDataReader sdr = cmd.ExecuteReader();
			rptCategories.DataSource = sdr;
			rptCategories.DataBind();
			sdr.Close();

			cn.Close();

			// An empty result hides the repeater, grid and stats; the filter table stays visible
			// on postbacks so that a filter which matched nothing can be changed.
			bool noIssues = (rptCategories.Items.Count == 0);
			lblNoIssues.Visible = noIssues;

			rptCategories.Visible = !noIssues;
			tblCategories.Visible = !noIssues;
			gridIssues.Visible = !noIssues;
			divStats.Visible = !noIssues;
			tblFilter.Visible = !noIssues || IsPostBack;
		}
		#region Issues grid handling
        /// <summary>
        /// CategoryID in the query string wins over SectionID; passing 0 for either means no
        /// restriction.
        /// </summary>
        void BindIssuesGrid(int topNTickets = PAGE_SIZE)
        {
            if (Request.QueryString["CategoryID"] != null && Request.QueryString["CategoryID"].Trim().Length != 0)
            {
                int categoryId = int.Parse(Request.QueryString["CategoryID"]);
                BindIssuesGridForCategoryOrSection(categoryId, 0, topNTickets);
            }
            else if (Request.QueryString["SectionID"] != null && Request.QueryString["SectionID"].Trim().Length != 0)
            {
                int sectionId = int.Parse(Request.QueryString["SectionID"]);
                BindIssuesGridForCategoryOrSection(0, sectionId, topNTickets);
            }
            else
                BindIssuesGridForCategoryOrSection(0, 0, topNTickets);
        }

		void BindIssuesGridForCategoryOrSection(int categoryId, int sectionId, int topNTickets)
		{
			cmd.Parameters.Clear();
			
			string sqlJoin = "";
			string sqlCustomFields = "";

			// Categories and sections are joined only when no single category is selected; the
			// section filter below depends on this join and is applied only in that case.
			if (categoryId == 0)
			{
				sqlCustomFields += ", ISNULL(hdSections.Name + ' - ', '') + hdCategories.Name + ' |' as Category ";
				
				// the category column shows section and category names - that's why we join categories and sections
				sqlJoin += @" INNER JOIN hdCategories ON hdIssues.CategoryID=hdCategories.CategoryID 
								LEFT OUTER JOIN hdSections ON hdCategories.SectionID=hdSections.SectionID ";
			}
			else
			{
				// A Category column is still selected, so the fixed field count stays 20 either
				// way.
				sqlCustomFields += ", '' as Category ";
			}

			// first time we add columns
			bool addCustomFieldColumns = (gridIssues.Columns.Count < GRID_COLUMNS_STANDARD_COUNT + 1);

			// get all customfields definitions
			DataTable customFieldsDataTable = CustomFields.GetFields(Instance.CurrentInstanceID, BusinessLayer.User.IsTech(CurrentUserID));
			_customFieldsCount = customFieldsDataTable.Rows.Count;

			foreach (DataRow row in customFieldsDataTable.Rows)
			{
				string customFieldId = row["FieldID"].ToString();
				string customFieldName = row["FieldName"].ToString();
				// Single quotes are doubled because the name becomes a quoted column alias.
				string customFieldNameVariableSafe = customFieldName.Replace("'", "''");
				
				// Each field gets its own aliased join, e.g. field 7 joins as
				// hdCustomFieldValues_7, so several fields can be read from the same table in one
				// row.
				sqlJoin += " LEFT JOIN hdCustomFieldValues hdCustomFieldValues_" + customFieldId + 
							" ON hdCustomFieldValues_" + customFieldId + ".IssueID = hdIssues.IssueID AND hdCustomFieldValues_" + customFieldId + ".FieldID=" + customFieldId + " ";

				CustomFieldType customFieldType = (CustomFieldType) Convert.ToInt32(row["Type"]);
				
				// if this is a combobox (SelectionCombo), we need to join options
				if (customFieldType == CustomFieldType.SelectionCombo)
				{
					// Combo values hold an option id, which is cast to int to look up the option
					// text that is shown.
					sqlJoin += " LEFT JOIN hdCustomFieldOptions hdCustomFieldOptions_" + customFieldId + " ON hdCustomFieldOptions_" + customFieldId + ".FieldID=" + customFieldId +
						" AND hdCustomFieldOptions_" + customFieldId + ".OptionID=cast(hdCustomFieldValues_" + customFieldId + ".Value as int) ";

					sqlCustomFields += " , hdCustomFieldOptions_" + customFieldId + ".OptionValue AS '" + customFieldNameVariableSafe + "' ";
				}
				else
				{
					sqlCustomFields += ", hdCustomFieldValues_" + customFieldId + ".Value AS '" + customFieldNameVariableSafe + "' ";
				}

				// add them to the grid
				if (addCustomFieldColumns)
				{
					// DataField is the unescaped name, which is what the quoted alias resolves to
					// in the result.
					BoundColumn column = new BoundColumn();
					column.HeaderText = customFieldName;
					column.DataField = customFieldName;
					column.HeaderStyle.Wrap = false;
					gridIssues.Columns.Add(column);
				}
			}

			// get issues for this category			
			cmd.CommandText = @"SELECT TOP " + topNTickets + @" hdIssues.IssueID, hdIssues.Priority, hdIssues.StatusID, hdIssues.IssueDate,
					hdIssues.Subject, hdStatus.Name AS Status, hdIssues.UpdatedByUser, hdIssues.UpdatedByPerformer,
					hdUsers.UserName, hdUsers_1.UserName as Technician, hdUsers.FirstName, hdUsers.LastName, DueDate, 
					hdUsers_1.FirstName as TechFirstName, hdUsers_1.LastName as TechLastName, hdIssues.LastUpdated,
					hdIssues.UserID, hdCompanies.CompanyID, hdCompanies.Name AS CompanyName " + sqlCustomFields + @"FROM hdIssues
				INNER JOIN hdStatus ON hdIssues.StatusID = hdStatus.StatusID
				INNER JOIN hdUsers ON hdIssues.UserID = hdUsers.UserID
				LEFT JOIN hdCompanies ON hdUsers.CompanyID=hdCompanies.CompanyID
				LEFT JOIN hdUsers hdUsers_1 on hdIssues.AssignedToUserID=hdUsers_1.UserID " + sqlJoin + " WHERE hdIssues.InstanceID=@InstanceID ";
			if (_bAssignedToCurrentUser)
				cmd.CommandText += " AND hdIssues.AssignedToUserID=@UserID ";
            else if (_bSubmittedByCurrentUser)
                cmd.CommandText += " AND hdIssues.UserID=@UserID ";
			else if (!IsAdmin && !Settings.SeeEveryonesIssues)
				cmd.CommandText += " AND (hdIssues.UserID=@UserID " +
						(!string.IsNullOrEmpty(_allowedCategoriesList) ? string.Format(" OR hdIssues.CategoryID IN ({0}) ", _allowedCategoriesList) : "") +
						" OR hdIssues.IssueID IN (SELECT IssueID FROM hdIssueSubscribers WHERE UserID=@UserID))";

			cmd.CommandText += (_bShowClosed ? "" : " AND hdIssues.StatusID<>3 ");		// if claused to hide closed tickets
			cmd.CommandText += (_bUnanswered ? " AND (hdIssues.UpdatedByUser=1 OR (hdIssues.StatusID=1 AND hdIssues.UpdatedByPerformer=0)) " : "");	// if clause to show waiting for my reply tickets

			if (_fromUserId.HasValue)
				cmd.CommandText += " AND hdIssues.UserID=" + _fromUserId.Value;
			if (_fromCompanyId.HasValue)
				cmd.CommandText += " AND hdIssues.UserID IN (SELECT UserID FROM hdUsers WHERE CompanyID=" + _fromCompanyId.Value + ")";
            if (_handledByUserId.HasValue)
                cmd.CommandText += " AND hdIssues.AssignedToUserID=" + _handledByUserId.Value + "";

			if (categoryId != 0)
			{
				cmd.CommandText += " AND hdIssues.CategoryID = @CategoryID "; // if the clause to select specific category
				cmd.Parameters.AddWithValue("@CategoryID", categoryId);
			}
			else if (sectionId != 0)
			{
				cmd.CommandText += " AND hdCategories.SectionID = @SectionID "; // if the clause to select specific section
				cmd.Parameters.AddWithValue("@SectionID", sectionId);
			}
	
			cmd.Parameters.AddWithValue("@UserID", CurrentUserID);
			cmd.Parameters.AddWithValue("@InstanceID", Instance.CurrentInstanceID);
									
			if (_from != DateTime.MinValue)
			{
				cmd.CommandText += " AND hdIssues.IssueDate > @DateFrom ";
				cmd.Parameters.AddWithValue("@DateFrom", _from);
			}
			if(_to != DateTime.MinValue)
			{
				cmd.CommandText += " AND hdIssues.IssueDate < @DateTo ";
				cmd.Parameters.AddWithValue("@DateTo", _to);
			}
			if (_bUnassignedOnly)
			    cmd.CommandText += " AND hdIssues.AssignedToUserID IS NULL ";

			cmd.CommandText += " ORDER BY hdIssues.LastUpdated DESC";

			cn.Open();
			{
				// Binding runs gridIssues_ItemDataBound for each row and for the footer, which
				// sets _gridFooterItem before the check below.
				SqlDataReader sdr = cmd.ExecuteReader();
				gridIssues.DataSource = sdr;
				gridIssues.DataBind();
				sdr.Close();
				cn.Close();

				// if less than N are shown - no MORE button
				int displayedTicketsCount = gridIssues.Items.Count;
				// Fewer rows than requested, e.g. 37 rows for TOP 50, means every match is already
				// shown, so the footer's first cell is emptied.
				if (displayedTicketsCount < topNTickets)
				{
					if (_gridFooterItem != null)
						_gridFooterItem.Cells[0].Text = "";
				}
			}
		}

		protected void gridIssues_ItemDataBound(object sender, DataGridItemEventArgs e)
		{
			// highlight overdue tickets for technicians
			if (e.Item.ItemType == ListItemType.Item || e.Item.ItemType == ListItemType.AlternatingItem)
			{
				// The data source is a SqlDataReader, so each DataItem is read as an IDataRecord.
				IDataRecord row = (IDataRecord)e.Item.DataItem;

				// Clicking a row calls the client-side TicketClick with the issue id.
				e.Item.Attributes["onclick"] = string.Format("TicketClick({0})", row["IssueID"]);

				// for sorting columns, inserting invisible value
				e.Item.Cells[1].Attributes.Add("sorttable_customkey", row["Priority"].ToString());
				// Formatting dates as yyyyMMddHHmm gives fixed-width digits from year down to
				// minute, so sorting the keys as text sorts them in time.
				e.Item.Cells[3].Attributes.Add("sorttable_customkey", ((DateTime)row["IssueDate"]).ToString("yyyyMMddHHmm"));
				e.Item.Cells[6].Attributes.Add("sorttable_customkey", ((DateTime)row["LastUpdated"]).ToString("yyyyMMddHHmm"));

				// for customfields - make sortable as dates
				if (gridIssues.Columns.Count > GRID_COLUMNS_STANDARD_COUNT)
				{
					// Grid cell 9 + i shows the custom field read from record index 20 + i.
					for (int i = 0; i < gridIssues.Columns.Count - GRID_COLUMNS_STANDARD_COUNT; i++)
					{
						object customField = row[DATASOURCE_COLUMNS_STANDARD_COUNT + i];
						try
						{
							// Values that do not convert to a date throw and are skipped, so only
							// date-like custom values get a sort key.
							DateTime customFieldDate = Convert.ToDateTime(customField);
							e.Item.Cells[GRID_COLUMNS_STANDARD_COUNT + i].Attributes.Add(
								"sorttable_customkey", customFieldDate.ToString("yyyyMMddHHmm"));
						}
						catch
						{
						}
					}
				}

				// highlight
				int status = (int)row["StatusID"];
				// A row counts as overdue only for techs, when the ticket is not Closed, DueDate
				// is present, and its date is before the current time.
				if (IsTech)
				{
					if (status != (int)TicketStatusHardCoded.Closed)
					{
						object dueDate = row["DueDate"];
						if (dueDate != DBNull.Value)
						{
							if (((DateTime)dueDate).Date < VariousUtils.GetCurrTime())
							{
								// The grid's item style is applied first, so its CSS class is on
								// the row before overdue is appended.
								if(e.Item.ItemType == ListItemType.Item)
									e.Item.ApplyStyle(gridIssues.ItemStyle);
								else
									e.Item.ApplyStyle(gridIssues.AlternatingItemStyle);
								e.Item.CssClass += " overdue";
							}
						}
					}
				}

				if (status == (int)TicketStatusHardCoded.New)
					// status "NEW"
					e.Item.Cells[2].Font.Bold = true;
			}

			// The footer keeps cell 0 and stretches cell 1 across 9 - 2 + _customFieldsCount
			// columns, e.g. 10 with three custom fields; the cells after it are hidden.
			if (e.Item.ItemType == ListItemType.Footer)
			{
				// make footer column wider
				e.Item.Cells[1].ColumnSpan = GRID_COLUMNS_STANDARD_COUNT - 2 + _customFieldsCount;
				// Non-admins get cell 1 emptied.
				if (!IsAdmin)
					e.Item.Cells[1].Text = "";

				// remove all other cells
				for (int i = 2; i < e.Item.Cells.Count; i++)
				{
					e.Item.Cells[i].Visible = false;
				}

				// Saved for BindIssuesGridForCategoryOrSection, which inspects it once binding
				// ends.
				_gridFooterItem = e.Item;
			}
		}

		/// <summary>
		/// Removes the issue in Grid after the post-back.
		/// </summary>
		protected void btnDel_Click(object sender, EventArgs e)
		{
			// Each ticket is deleted separately; then the repeater and grid both rebind so counts
			// and rows reflect the change, back at PAGE_SIZE rows.
			List<int> ids = GetCheckedIdsFromGridAfterPostback();
			foreach (int issueId in ids)
			{
				TicketUtils.DeleteIssue(issueId);
			}

			BindCategoriesRepeater();
			BindIssuesGrid(PAGE_SIZE);
		}

		protected void btnMerge_Click(object sender, EventArgs e)
		{
			List<int> ids = GetCheckedIdsFromGridAfterPostback();
			// All checked ids go to MergeTickets in one call, along with the acting user.
			TicketUtils.MergeTickets(ids, CurrentUserID);

			BindCategoriesRepeater();
			BindIssuesGrid(PAGE_SIZE);
		}

		protected void btnLink_Click(object sender, EventArgs e)
		{
			List<int> ids = GetCheckedIdsFromGridAfterPostback();
			// Checked ids are linked in a single call.
			TicketUtils.LinkTickets(ids);

			BindCategoriesRepeater();
			BindIssuesGrid(PAGE_SIZE);
		}

		protected void btnAssign_Click(object sender, EventArgs e)
		{
			// The selected value is a UserID that Page_Load filled in from the tech users list.
			int assignToUserId = int.Parse(ddlUsers.SelectedValue);

			List<int> ids = GetCheckedIdsFromGridAfterPostback();

			foreach (int issueId in ids)
			{
				TicketUtils.AssignTicketToUser(issueId, assignToUserId);
			}

			BindCategoriesRepeater();
			BindIssuesGrid(PAGE_SIZE);
		}

		protected void btnChangePriority_Click(object sender, EventArgs e)
		{
			// The selected item value is cast straight to TicketPriority.
			TicketPriority newPriority = (TicketPriority)int.Parse(ddlPriority.SelectedValue);

			List<int> ids = GetCheckedIdsFromGridAfterPostback();

			foreach (int issueId in ids)
			{
				TicketUtils.ChangeTicketPriority(issueId, CurrentUserID, newPriority);
			}

			BindCategoriesRepeater();
			BindIssuesGrid(PAGE_SIZE);
		}
		#endregion

		#region search filtering, ticket count grid
		protected void btnFilterRefresh_Click(object sender, EventArgs e)
		{
			// Filters were already reread in Page_Load, so a refresh only needs to rebind.
			BindCategoriesRepeater();
			BindIssuesGrid(PAGE_SIZE);
		}
        
		protected void btnClose_Click(object sender, EventArgs e)
		{
			List<int> ids = GetCheckedIdsFromGridAfterPostback();

			foreach (int id in ids)
			{
				// Each checked ticket is closed as the current user, with null and false passed
				// for the remaining arguments.
				TicketUtils.CloseIssue(id, CurrentUserID, null, false);
			}

			BindCategoriesRepeater();
			BindIssuesGrid(PAGE_SIZE);
		}
		#endregion

		protected void btnMore_Click(object sender, EventArgs e)
		{
			// No saved count means this is the first click: 50 already shown plus 50 gives 100;
			// later clicks add 50 to the saved count, giving 150, 200 and so on.
			int topNTickets = 100; // PAGE_SIZE == 50 initally

			if (this.ViewState["TicketsShown"] != null)
				topNTickets = (int)this.ViewState["TicketsShown"] + PAGE_SIZE;

			BindIssuesGrid(topNTickets);

			// The new count is kept in ViewState for the next click.
			this.ViewState["TicketsShown"] = topNTickets;
		}
	}
}
