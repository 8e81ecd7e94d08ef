/*
 * Builds the data behind a ticket list page. The constructor stores the filter arguments and loads
 * statuses, categories and sections, then calls GetStats and then GetTicketsList. GetStats fills
 * per-user counters, which are cached in the session when no filter is set, and for admins it also
 * fills instance totals. GetTicketsList builds one SQL query from the list mode, permissions,
 * filters and custom fields, and runs it. It then counts tickets per category and section, drops
 * entries with no tickets, tallies tags and cuts one page of rows, with category and section
 * filtering done in memory after the query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using HelpDesk.BusinessLayer;
using HelpDesk.Resources;
using NorviNix;
using Dapper;

namespace HelpDesk.Models
{
	public class TicketsModel
	{
		/// <summary>
		/// Rows per page, used both to cut the page and to decide ShowMoreButton.
		/// </summary>
		public const int PAGE_SIZE = 50;		
		/// <summary>
		/// Number of rows already shown; GetTicketsList skips this many before taking a page.
		/// </summary>
		private int _shownRows;
		/// <summary>
		/// When true, GetTicketsList adds no custom field joins or columns and leaves
		/// Grid.CustomFields empty.
		/// </summary>
		private bool _noCustomFields;

		public int? FromUserId { get; private set; }
		public int? FromCompanyId { get; private set; }
		public int? HandledByUserId { get; private set; }
		public int? CategoryId { get; private set; }
		public int? SectionId { get; private set; }
		public int? StatusId { get; private set; }
		public ListMode ListMode { get; private set; }
		public string TicketsByTagName { get; private set; }
		public DateTime? DateFrom { get; private set; }
		public DateTime? DateTo { get; private set; }
		public bool UnassignedOnly { get; private set; }
		public bool ShowMoreButton { get; private set; }

		public Dictionary<int, TicketCategory> Categories { get; private set; }
		public Dictionary<int, TicketSection> Sections { get; private set; }
		public IEnumerable<Tag> Tags { get; private set; }
		public int TotalTicketsCount { get; private set; }
		public int TicketsInProgressCount { get; private set; }
		public int NewTicketsCount { get; private set; }
		public int ResolvedTicketsCount { get; private set; }
		public int UnclosedTicketsCount { get; private set; }
		public int SubmittedByMeTicketCount { get; private set; }
		public int UnClosedAndAssignedToMeCount { get; private set; }
		public int UnansweredTicketsCount { get; private set; }
		public TicketGridModel Grid { get; private set; }

		public int OrderByColumn { get; private set; }


		/// <summary>
		/// Only date range, submitter, company, nonzero status and the unassigned flag count as
		/// filters; category, section, tag and handled-by do not. GetStats uses this to decide
		/// whether to fill the cached per-user counters.
		/// </summary>
		public bool IsModelFiltered()
		{
			return DateFrom != null || DateTo != null || FromUserId.HasValue || FromCompanyId.HasValue || (StatusId.HasValue && StatusId.Value != 0) || UnassignedOnly;
		}

		public IEnumerable<TicketStatus> AvailableStatuses { get; private set; }

		/// <summary>
		/// Needs HttpContext.Current with a session, because GetStats and ShowTutorial read it.
		/// Categories and Sections must be filled before GetTicketsList runs, because it counts
		/// tickets into them and then removes entries with none.
		/// </summary>
		public TicketsModel(ListMode listMode, int? categoryId, int? sectionId, int? statusId, int? fromUserId, int? fromCompanyId, int? handledByUserId, string tagName, DateTime? dateFrom, DateTime? dateTo, int orderByColumn, bool unassignedOnly = false, int shownRows = 0, List<string> hiddenColumns = null, bool noCustomFields = false)
        {
			ListMode = listMode;
			CategoryId = categoryId;
			SectionId = sectionId;
			StatusId = statusId;
			FromCompanyId = fromCompanyId;
			FromUserId = fromUserId;
			HandledByUserId = handledByUserId;
			TicketsByTagName = tagName;
			DateFrom = dateFrom;
			DateTo = dateTo;
			UnassignedOnly = unassignedOnly;
			OrderByColumn = orderByColumn;
			_shownRows = shownRows;
			_noCustomFields = noCustomFields;
			AvailableStatuses = TicketUtils.GetAvailableStatuses();
			Categories = TicketUtils.GetCategories(-1, CategoriesListType.AllCategories).ToDictionary(cat => cat.CategoryID);//dictionary for faster lookups
			Sections = TicketUtils.GetSections().ToDictionary(s => s.SectionID);

			Grid = new TicketGridModel { AllowSorting = true, HiddenColumns = hiddenColumns };
			GetStats();
			GetTicketsList();
		}

		/// <summary>
		/// A tech gets true at most once per session, because the first read sets the "Tutorial"
		/// key. When true, it also sets TechTutorialShown in hdUsers, so later sessions get false
		/// as well. Users who are not techs never set the key and always get false.
		/// </summary>
		public bool ShowTutorial
		{
			get
			{
				bool showTutorial = false;

				var session = HttpContext.Current.Session;
				if (session["Tutorial"] == null)
					if (UserUtils.IsCurrentUserTech())
					{
						session["Tutorial"] = 0;
						showTutorial = !UserUtils.CurrentUserInfo.TechTutorialShown;
						if(showTutorial)
							using (var conn = DBUtils.GetNewOpenConnection())
								conn.Execute("UPDATE hdUsers SET TechTutorialShown=1 WHERE UserID=" + UserUtils.CurrentUserID);
					}

				return showTutorial;
			}
		}

        /// <summary>
        /// Handled-by takes precedence over the tag. A tag name is returned only if TagUtils finds
        /// an ID for it in the current instance; otherwise the result is null. Returned text is
        /// HTML-encoded.
        /// </summary>
        public string GetFromHtmlString()
        {
            if(HandledByUserId != null)
                return LangStrings.HandledBy + " " + HttpUtility.HtmlEncode(UserUtils.GetUserNameById((HandledByUserId.Value)));
            if (!String.IsNullOrEmpty(this.TicketsByTagName))
            {
                var tagId = TagUtils.GetTagID(this.TicketsByTagName, Instance.CurrentInstanceID);
                if (tagId.HasValue) return HttpUtility.HtmlEncode(this.TicketsByTagName);
            }
            return null;
        }


		/// <summary>
		/// On an unfiltered view, fills SubmittedByMeTicketCount and, for techs,
		/// UnClosedAndAssignedToMeCount, caching them for 3 and 5 minutes. A user who is not a tech
		/// returns before the admin totals; with a filter set, both per-user counters stay 0.
		/// </summary>
		private void GetStats()
		{
			var session = HttpContext.Current.Session;
			using (var conn = DBUtils.GetNewOpenConnection())
			{
				if (!this.IsModelFiltered())
				{
					// A non-null result from GetWithTimeout means the entry is still valid, and
					// the value is then read through the plain indexer and cast to int.
					if (session.GetWithTimeout("SubmittedByMeTicketCount") != null)
						this.SubmittedByMeTicketCount = (int)session["SubmittedByMeTicketCount"];
					else
					{
						SubmittedByMeTicketCount = conn.Query<int>("SELECT COUNT(IssueID) FROM hdIssues WHERE StatusID<>3 AND UserID=" + UserUtils.CurrentUserID + " AND InstanceID=" + Instance.CurrentInstanceID).FirstOrDefault();
						session.AddWithTimeout("SubmittedByMeTicketCount", SubmittedByMeTicketCount, TimeSpan.FromMinutes(3));
					}

					if (UserUtils.IsCurrentUserTech())
					{
						if (session.GetWithTimeout("UnClosedAndAssignedToMeCount") != null)
							this.UnClosedAndAssignedToMeCount = (int)session["UnClosedAndAssignedToMeCount"];
						else
						{
							UnClosedAndAssignedToMeCount = conn.Query<int>("SELECT COUNT(IssueID) FROM hdIssues WHERE StatusID<>3 AND AssignedToUserID=" + UserUtils.CurrentUserID + " AND InstanceID=" + Instance.CurrentInstanceID).FirstOrDefault();
							session.AddWithTimeout("UnClosedAndAssignedToMeCount", UnClosedAndAssignedToMeCount, TimeSpan.FromMinutes(5));
						}

					}
					else
						return;
				}
			}

			// Only admins get the instance-wide totals below; for everyone else they stay 0.
			if(!UserUtils.IsCurrentUserAdmin())
				return;

			var stats = TicketStats.GetStatsObject(Instance.CurrentInstanceID);

            // When the instance has no tickets and CreateWelcomeTickets returns true, the total is
            // set to 1 while the other counts keep their stored values.
            if (stats.TotalTicketsCount == 0 && TicketUtils.CreateWelcomeTickets())
                stats.TotalTicketsCount = 1;

			TotalTicketsCount = stats.TotalTicketsCount;
			NewTicketsCount = stats.NewTicketsCount;
			ResolvedTicketsCount = stats.ResolvedTicketsCount;
			UnansweredTicketsCount = stats.UnansweredTicketsCount;

			// Both counts are derived from the totals. Example: 40 total, 10 new and 25 resolved
			// gives 5 in progress and 15 unclosed.
			TicketsInProgressCount = TotalTicketsCount - NewTicketsCount - ResolvedTicketsCount;
			UnclosedTicketsCount = TotalTicketsCount - ResolvedTicketsCount;
		}


		private void GetTicketsList()
		{
			// Used below to let users who are not admins see tickets in the categories allowed to
			// them.
			var categoryString = TicketUtils.GetAllowedCategoriesStringForCurrentTech();

			var tagID = TagUtils.GetTagID(TicketsByTagName, Instance.CurrentInstanceID);
			var parameters = new DynamicParameters();
			string joins = "", columns = "";

			// Without a selected category, the Category column is the section name, " - ", then
			// the category name. ISNULL drops the prefix when the category has no section.
			if (CategoryId == null)
			{
				columns += ", ISNULL(hdSections.Name + ' - ', '') + hdCategories.Name as Category ";
				joins += " LEFT OUTER JOIN hdSections ON hdCategories.SectionID=hdSections.SectionID ";
			}
			else
				columns += ", '' as Category "; //since "Category" field is not requested when a specific category is requested. This is to avoid dynamic typing issues

			if (!_noCustomFields) //if FALSE - ignore custom fields and don't request their columns from db or show in the grid. This is because if there are too many joins (each custom field adds an additional join), the query will be too slow
			{
				Grid.CustomFields = CustomFields.GetCustomFields(Instance.CurrentInstanceID, UserUtils.IsTech(UserUtils.CurrentUserID), true);
				foreach (var cf in Grid.CustomFields)
				{
					// Each custom field gets its own join aliased with its FieldID, and its value
					// is exposed as column cf plus the FieldID.
					joins += " LEFT JOIN hdCustomFieldValues hdCustomFieldValues_" + cf.FieldID + " ON hdCustomFieldValues_" + cf.FieldID + ".IssueID = hdIssues.IssueID AND hdCustomFieldValues_" + cf.FieldID + ".FieldID=" + cf.FieldID + " ";

					if (cf.Type == CustomFieldType.SelectionCombo)
					{
						// For selection combos, the stored value is cast to int to find the
						// matching option row.
						joins += " LEFT JOIN hdCustomFieldOptions hdCustomFieldOptions_" + cf.FieldID + " ON hdCustomFieldOptions_" + cf.FieldID + ".FieldID=" + cf.FieldID + " AND hdCustomFieldOptions_" + cf.FieldID + ".OptionID=cast(hdCustomFieldValues_" + cf.FieldID + ".Value as int) ";
						columns += " , hdCustomFieldOptions_" + cf.FieldID + ".OptionValue AS cf" + cf.FieldID + " "; //show option string, not numeric id					
					}
					else
						columns += ", hdCustomFieldValues_" + cf.FieldID + ".Value AS cf" + cf.FieldID + " ";
				}
			}
			else
				Grid.CustomFields = Enumerable.Empty<CustomFieldInfo>();

			string sql = 
			@"SELECT hdIssues.IssueID, hdIssues.Priority, hdIssues.StatusID, hdIssues.IssueDate,
					hdIssues.Subject, hdStatus.Name AS Status, hdIssues.UpdatedByUser, hdIssues.UpdatedByPerformer, hdIssues.CategoryID,
					hdUsers.UserName, hdUsers_1.UserName as Technician, hdUsers.FirstName, hdUsers.LastName, DueDate, 
					hdUsers_1.FirstName as TechFirstName, hdUsers_1.LastName as TechLastName, hdIssues.LastUpdated, hdIssues.UpdatedForTechView,
					hdIssues.UserID, hdCompanies.CompanyID, hdCompanies.Name AS CompanyName, hdCategories.SectionID, hdIssues.AssignedToUserID " + columns + @"FROM hdIssues
				INNER JOIN hdStatus ON hdIssues.StatusID = hdStatus.StatusID
				INNER JOIN hdUsers ON hdIssues.UserID = hdUsers.UserID
				INNER JOIN hdCategories ON hdIssues.CategoryID=hdCategories.CategoryID
				LEFT JOIN hdCompanies ON hdUsers.CompanyID=hdCompanies.CompanyID
				LEFT JOIN hdUsers hdUsers_1 on hdIssues.AssignedToUserID=hdUsers_1.UserID " + joins + " WHERE hdIssues.InstanceID=@InstanceID ";

			// AssignedToUser and SubmittedByUser limit rows to the current user. Other modes add a
			// single OR group for users who are not admins when SeeEveryonesIssues is off: own
			// tickets, allowed categories, subscribed tickets, and optionally tickets from the
			// user's company.
			if (ListMode == ListMode.AssignedToUser)
				sql += (" AND hdIssues.AssignedToUserID=@UserID ");
			else if (ListMode == ListMode.SubmittedByUser)
				sql += (" AND hdIssues.UserID=@UserID ");
			else
			{
                if (!UserUtils.IsCurrentUserAdmin() && !Settings.SeeEveryonesIssues)
                {
                    sql += (" AND (hdIssues.UserID=@UserID ");

                    if (!String.IsNullOrEmpty(categoryString))
                        sql += String.Format(" OR hdIssues.CategoryID IN ({0}) ", categoryString);

                    sql += " OR hdIssues.IssueID IN (SELECT IssueID FROM hdIssueSubscribers WHERE UserID=@UserID)";

                    // The company clause and its @CompanyID parameter are added only when the user
                    // has a company.
                    if (Settings.SameCompanyUserPermission || UserUtils.CurrentUserInfo.IsManager)
                        if (UserUtils.CurrentUserInfo.CompanyId != null)
                        {
                            sql += " OR hdIssues.UserID IN (SELECT UserID FROM hdUsers WHERE CompanyID=@CompanyID)";
                            parameters.Add("@CompanyID", UserUtils.CurrentUserInfo.CompanyId);
                        }

                    sql += ")"; //endif                
                }
			}

			// Every mode except ShowAll excludes StatusID 3.
			sql += ListMode == ListMode.ShowAll ? "" : " AND hdIssues.StatusID<>3 ";

			// StarredPage uses the Unanswered conditions plus tickets whose due date is before the
			// current time.
			if (ListMode == ListMode.StarredPage)
			{
				sql += " AND (hdIssues.UpdatedByUser=1 OR hdIssues.UpdatedForTechView=1 OR hdIssues.StatusID=1 OR hdIssues.DueDate < @nowdate) ";
				parameters.Add("@nowdate", VariousUtils.GetCurrTime());
			}
			else if (ListMode == ListMode.Unanswered)
				sql += " AND (hdIssues.UpdatedByUser=1 OR hdIssues.UpdatedForTechView=1 OR hdIssues.StatusID=1) ";

			if (FromUserId != null)
				sql += " AND hdIssues.UserID=" + FromUserId;

			if (FromCompanyId != null)
				sql += " AND hdIssues.UserID IN (SELECT UserID FROM hdUsers WHERE CompanyID=" + FromCompanyId + ")";

			if (HandledByUserId != null)
				sql += " AND hdIssues.AssignedToUserID=" + HandledByUserId;

			// The sign of StatusId picks the operator: positive matches that status and negative
			// excludes it, so -2 gives StatusID<>2. Zero adds no status filter.
			if (StatusId != null && StatusId.Value != 0)
			{
				string eqOperator = (StatusId >= 0) ? "=" : "<>";

				sql += "\r\n AND hdIssues.StatusID" + eqOperator + "@StatusID ";
				parameters.Add("@StatusID", Math.Abs(StatusId.Value));
			}

			// Applied only when GetTagID returned an ID.
			if (tagID != null)
			{
				sql += " AND hdIssues.IssueID IN (SELECT IssueID FROM hdIssueTags WHERE TagID=@TagID) ";
				parameters.Add("@TagID", tagID.Value);
			}

			// Added in every case because the base WHERE uses @InstanceID and several clauses use
			// @UserID.
			parameters.Add("@UserID", UserUtils.CurrentUserID);
			parameters.Add("@InstanceID", Instance.CurrentInstanceID);

			// Both date bounds are exclusive.
			if (DateFrom != null)
			{
				sql += " AND hdIssues.IssueDate > @DateFrom ";
				parameters.Add("@DateFrom", DateFrom);
			}
			if (DateTo != null)
			{
				sql += " AND hdIssues.IssueDate < @DateTo ";
				parameters.Add("@DateTo", DateTo);
			}
			
			if (UnassignedOnly)
				sql += " AND hdIssues.AssignedToUserID IS NULL ";

			// OrderByColumn is a column position whose sign gives the direction, so -5 gives ORDER
			// BY 5 DESC. The upper bound grows with the number of custom fields; 0 or an
			// out-of-range value adds no ORDER BY.
			if (OrderByColumn != 0 && (Math.Abs(OrderByColumn) <= 24 + Grid.CustomFields.Count()))
				sql += " ORDER BY " + Math.Abs(OrderByColumn) + ((OrderByColumn < 0) ? " DESC" : "");

			using (var conn = DBUtils.GetNewOpenConnection())
			{
				// All matching rows are loaded; paging happens in memory at the end.
				Grid.Tickets = conn.Query(sql, parameters, buffered: true).ToList();

				// All tag links of the instance are read here and later matched to tickets in
				// memory.
				var ticketTags = conn.Query<dynamic>(
					@"SELECT hdTags.TagID, hdTags.Name, hdIssueTags.IssueID
					FROM hdTags INNER JOIN hdIssueTags ON hdTags.TagID=hdIssueTags.TagID
					where hdtags.InstanceID=@InstanceID",
					new { InstanceID = Instance.CurrentInstanceID });

				// Walking backwards keeps RemoveAt from shifting rows not yet visited. Counts are
				// incremented before the category and section filters, so they include rows those
				// filters then remove.
				for (int i = Grid.Tickets.Count - 1; i >= 0; i--) //going backwards
				{
					var ticket = Grid.Tickets[i];

					dynamic cat = Categories[ticket.CategoryID];
					cat.TicketCount++;

					int? sectionId = ticket.SectionID;

					if (sectionId != null)
					{
						dynamic tktSection = Sections[sectionId.Value];
						tktSection.TicketCount++; ;
					}


					//remove ticket if it doesn't belong to any of selected cats
					if (CategoryId != null && CategoryId.Value != 0 && ticket.CategoryID != CategoryId.Value)
                        Grid.Tickets.RemoveAt(i);
                    else if ((SectionId != null && SectionId.Value != 0) && (ticket.SectionID == null || ticket.SectionID != SectionId))
                        Grid.Tickets.RemoveAt(i);
				}

                //remove categories which have 0 ticks in the current filter
                var categoriesToRemove = Categories.Where(category=>category.Value.TicketCount == 0).Select(category=>category.Value.CategoryID).ToList();
                // The IDs are collected with ToList first, so the dictionary is not changed while
                // it is being enumerated.
                foreach(var id in categoriesToRemove)
                    Categories.Remove(id);


                //remove sections which have 0 ticks in the current filter
                var sectionsToRemove = Sections.Where(section=>section.Value.TicketCount==0).Select(section=>section.Value.SectionID).ToList();
                foreach (var id in sectionsToRemove)
                    Sections.Remove(id);


				// Grid.Tickets is evaluated here, before paging replaces it, so tag counts cover
				// every remaining filtered row and not just the page.
				var joinedTags = Grid.Tickets.Join(ticketTags, tkt => tkt.IssueID, tag => tag.IssueID, (tkt, tag) => new { id = tkt.IssueID, tagid = tag.TagID, tagname = tag.Name });

				// The query is deferred, so the grouping runs each time Tags is enumerated.
				Tags =
					from tag in joinedTags
					group tag by new { tag.tagid, tag.tagname } into g
					orderby g.Key.tagname
					select new Tag
					{
						Name = g.Key.tagname,
						TagID = g.Key.tagid,
						TagCount = g.Count()
					};

				// Compares the full row count with the end of the requested page. Example: 120
				// rows, _shownRows 50: 120 > 100, so the button shows; with _shownRows 100 it is
				// hidden, as it is with exactly 100 rows.
				ShowMoreButton = Grid.Tickets.Count() > _shownRows + PAGE_SIZE;

				// Example: with _shownRows 50, Skip and Take return rows 51 to 100 of the filtered
				// list.
				if (_shownRows != 0)
					Grid.Tickets = Grid.Tickets.Skip(_shownRows).Take(PAGE_SIZE).ToList();
				else
                    Grid.Tickets = Grid.Tickets.Take(PAGE_SIZE).ToList();
			}
		}
	}
}
