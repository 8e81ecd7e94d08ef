/*
 * Builds and runs a filtered ticket search for the current instance and user. The constructor
 * prepares an empty result grid with the custom field definitions for the current user, and sets a
 * default start date. Callers then set the filter properties and call FindTickets. FindTickets
 * asks GetSearchQuery for the SQL text and its Dapper parameters, runs the query on one open
 * connection, and stores the dynamic rows in Grid.Tickets. GetSearchQuery keeps the column list,
 * joins, conditions and ordering as separate strings, adds to each one as filters apply, and joins
 * them at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorviNix;
using HelpDesk.BusinessLayer;
using System.Data.SqlClient;
using System.Data;
using Dapper;
using System.Web;

namespace HelpDesk.Models
{
    public class TicketSearchModel
    {
        /// <summary>
        /// Holds the result rows and the custom field definitions that decide which extra
        /// cf{FieldID} columns the query selects.
        /// </summary>
        public TicketGridModel Grid { get; private set; }

        /// <summary>
        /// DateFrom and DateTo are applied only when IsAdvancedSearch is true.
        /// </summary>
        public DateTime? DateFrom { get; set; }
        public DateTime? DateTo { get; set; }
        public int? FromUserId { get; set; }
        /// <summary>
        /// A positive value matches that status exactly, and a negative value excludes it: -3 gives
        /// StatusID&lt;&gt;3. Zero takes the "&lt;&gt;" branch and gives StatusID&lt;&gt;0.
        /// </summary>
        public int? StatusId { get; set; }
        public int? FromCompanyId { get; set; }
        public int? AssignedToUserId { get; set; }
        public int? PriorityId { get; set; }
        /// <summary>
        /// Category ids are written straight into an IN list. An empty list adds no category
        /// condition.
        /// </summary>
        public List<int> Categories { get; set; }
        /// <summary>
        /// Parsed into tag ids by TagUtils. A ticket matches if it carries any one of the tags.
        /// </summary>
        public string Tags { get; set; }
        /// <summary>
        /// Uses full-text ranking when the database supports it, and a LIKE on subject and body
        /// otherwise.
        /// </summary>
        public string SearchQuery { get; set; }
        public Dictionary<int, object> CustomFieldValues { get; set; }
        public bool IsAdvancedSearch { get; set; }


        public TicketSearchModel()
        {
            this.Grid = new TicketGridModel();
            // Whether the current user is a tech is passed to GetCustomFields, so the set of
            // fields loaded can depend on the user's role.
            this.Grid.CustomFields = CustomFields.GetCustomFields(Instance.CurrentInstanceID, UserUtils.IsTech(UserUtils.CurrentUserID), false, 0);
            // An empty list lets the grid render with no rows before any search has run.
            this.Grid.Tickets = Enumerable.Empty<dynamic>().ToList();
            // The default window is the last 14 days, but it only filters when IsAdvancedSearch is
            // set.
            this.DateFrom = VariousUtils.GetCurrTime().AddDays(-14);
            this.DateTo = null;
            this.Categories = new List<int>();
            this.CustomFieldValues = new Dictionary<int, object>();
        }


        public void FindTickets()
        {
            DynamicParameters parameters;
            string sqlQuery = GetSearchQuery(out parameters);
            using (var conn = NorviNix.DBUtils.GetNewOpenConnection())
            {
                // Each row is dynamic, so its members are the SELECT aliases, including
                // cf{FieldID} and Ranking when those were added.
                Grid.Tickets = conn.Query(sqlQuery, parameters).ToList();
                // Adds a LastComments member to every row, reusing the open connection for each
                // lookup. It is an empty string when ShowLastComments is off.
                foreach (var ticket in Grid.Tickets)
                    ticket.LastComments = this.Grid.ShowLastComments ? VariousUtils.RenderLastIssueCommentsForAReport(ticket.IssueID, Grid.NumberOfCommentsToShow, conn) : "";
            }
        }


        /// <summary>
        /// Returns the full SQL text and fills the parameters it refers to. Some values, such as
        /// category, tag and field ids, are written into the text instead.
        /// </summary>
        private string GetSearchQuery(out DynamicParameters parameters)
        {
            parameters = new DynamicParameters();

            // This holds only the column list, with no FROM. Later steps append Ranking and the cf
            // columns to it, or put CTEs in front of it.
            string sqlQuery = @"SELECT DISTINCT hdIssues.IssueID, hdIssues.Priority, hdIssues.StatusID, hdIssues.IssueDate,
					hdIssues.Subject, hdStatus.Name AS Status, hdIssues.UpdatedByUser, hdIssues.UpdatedByPerformer, hdIssues.CategoryID,
					hdUsers.UserName, hdUsers_1.UserName as Technician, hdUsers.FirstName, hdUsers.LastName, DueDate, 
					hdUsers_1.FirstName as TechFirstName, hdUsers_1.LastName as TechLastName, hdIssues.LastUpdated, hdIssues.UpdatedForTechView,
					hdIssues.UserID, hdCompanies.CompanyID, hdCompanies.Name AS CompanyName, hdIssues.AssignedToUserID,
					ISNULL(hdSections.Name + ' - ', '') + hdCategories.Name as Category ";

            // The inner joins drop issues with no matching status, user or category. The left
            // joins keep issues with no section, company or assignee, and these get nulls, for
            // example in Technician.
            string from = @"FROM hdIssues
				INNER JOIN hdStatus ON hdIssues.StatusID = hdStatus.StatusID
				INNER JOIN hdUsers ON hdIssues.UserID = hdUsers.UserID
				INNER JOIN hdCategories ON hdIssues.CategoryID=hdCategories.CategoryID
				LEFT OUTER JOIN hdSections ON hdCategories.SectionID=hdSections.SectionID
				LEFT JOIN hdCompanies ON hdUsers.CompanyID=hdCompanies.CompanyID
				LEFT JOIN hdUsers hdUsers_1 on hdIssues.AssignedToUserID=hdUsers_1.UserID ";

            // Every other condition is added with AND, so results never leave the current
            // instance.
            string where = " WHERE hdIssues.InstanceID=@InstanceID ";

            string order = "";

            parameters.Add("@InstanceID", Instance.CurrentInstanceID);

            //если только своя компания
            if (!UserUtils.IsCurrentUserAdmin() && !Settings.SeeEveryonesIssues)
            {
                where += " AND (hdIssues.UserID=@UserID OR hdIssues.CategoryID IN (SELECT CategoryID FROM hdCategoryPermissions WHERE UserID = @UserID)";
                // The company alternative is added only when the setting allows it or the user is
                // a manager, and only if the user has a company. Otherwise the user sees their own
                // tickets and tickets in permitted categories.
                if (Settings.SameCompanyUserPermission ||
                	UserUtils.CurrentUserInfo.IsManager)
                {
                	if (UserUtils.CurrentUserInfo.CompanyId != null)
                	{
                		where += " OR hdIssues.UserID IN (SELECT UserID FROM hdUsers WHERE CompanyID=@CompanyID)";
                		parameters.Add("@CompanyID", UserUtils.CurrentUserInfo.CompanyId);
                	}
                }
                // Added outside the company branch because both the own-ticket and
                // category-permission alternatives use @UserID. The ") " after it closes the group
                // opened above.
                parameters.Add("@UserID", UserUtils.CurrentUserID);
                where += ") ";
            }

            if (FromUserId != null)
            {
                where += @"
 AND hdIssues.UserID = @FromUserID ";
                parameters.Add("@FromUserID", FromUserId.Value);
            }

            if (FromCompanyId != null)
            {
                where += @"
 AND hdIssues.UserID IN (SELECT UserID FROM hdUsers WHERE CompanyID=@FromCompanyID) ";
                parameters.Add("@FromCompanyID", FromCompanyId.Value);
            }

            if (AssignedToUserId != null)
            {
                where += @"
 AND hdIssues.AssignedToUserID=@AssignedTo ";
                parameters.Add("@AssignedTo", AssignedToUserId.Value);
            }

            if (PriorityId != null)
            {
                where += @"
 AND hdIssues.Priority=@PriorityID ";
                parameters.Add("@PriorityID", PriorityId.Value);
            }

            if (IsAdvancedSearch)
            {
                // The comparison is strict, so an issue dated exactly at DateFrom is not returned.
                if (DateFrom != null)
                {
                    where += @"
 AND hdIssues.IssueDate > @DateFrom ";
                    parameters.Add("@DateFrom", DateFrom);
                }

                if (DateTo != null)
                {
                    where += @"
 AND hdIssues.IssueDate < @DateTo ";
                    // The time of day is dropped and the bound is set to 23:59 on that day, so a
                    // DateTo at 10:00 still covers issues from later that day.
                    parameters.Add("@DateTo", DateTo.Value.Date.AddHours(23).AddMinutes(59));
                }
            }

            // For Categories [3, 7] this appends "AND hdIssues.CategoryID IN (3,7)".
            if (Categories.Count > 0)
            {
                where += String.Format(@"
 AND hdIssues.CategoryID IN ({0})", String.Join(",", Categories.ToArray()));
            }

            if (StatusId != null)
            {
                // Math.Abs below turns a negative id back into a real status id for the "<>" test.
                string statusSign = (StatusId > 0) ? "=" : "<>";
                where += @"
 AND hdIssues.StatusID" + statusSign + "@StatusID ";
                parameters.Add("@StatusID", Math.Abs(StatusId.Value));
            }

            if (!String.IsNullOrWhiteSpace(Tags))
            {
                // Tags that do not resolve to ids add nothing. If none resolve, no tag condition
                // is applied.
                var tagsList = TagUtils.GetTagsFromTagString(Tags, Instance.CurrentInstanceID);
                // Aggregate throws on an empty sequence, so this check must come first. Tags 4 and
                // 9 give "TagID=4 OR TagID=9".
                if (tagsList.Any())
                {
                    where += " AND hdIssues.IssueID IN (SELECT IssueID FROM hdIssueTags WHERE ";
                    where += tagsList.Select(x => " hdIssueTags.TagID=" + x.TagID.ToString()).Aggregate((x, y) => x + " OR " + y);
                    where += ")";
                }
            }

            if (!string.IsNullOrWhiteSpace(SearchQuery))
            {
                var q = SearchQuery.Trim();
                // Full-text ranking needs both full text installed and the index set up. Otherwise
                // the query falls back to a plain substring match.
                if (DBUtils.IsFullTextInstalled() && DBUtils.IsFullTextIndexSetUp())
                {
                    // The CTEs are put in front of the SELECT built above, and the Ranking column
                    // is appended to its column list. Comment matches count at half weight and are
                    // summed per issue, so an issue ranked 80 with a comment ranked 40 scores 80 +
                    // 20 = 100. Each CTE keeps its 100 best-ranked matches.
                    sqlQuery = @"WITH MatchingIssues AS
									(SELECT TOP 100 dbo.hdIssues.IssueID,
									[RANK]
									FROM CONTAINSTABLE(dbo.hdIssues, (*), @ftQuery, 1000) AS FTMATCH
									INNER JOIN dbo.hdIssues (nolock) ON dbo.hdIssues.IssueID = FTMATCH.[KEY]
									where hdIssues.InstanceID = @instanceId
									ORDER BY [RANK] DESC),
								MatchingComments AS
									(SELECT TOP 100 dbo.hdComments.IssueID, [RANK]
									FROM CONTAINSTABLE(dbo.hdComments, (Body), @ftQuery, 1000) AS FTMATCH
									JOIN dbo.hdComments ON dbo.hdComments.CommentID = FTMATCH.[KEY]
									join dbo.hdIssues ON hdIssues.IssueID = hdComments.IssueID
									where hdIssues.InstanceID = @instanceId
									ORDER BY [RANK] DESC),
								BothRanked AS
									(SELECT IssueID, [RANK] 
									FROM MatchingIssues
									UNION ALL
									SELECT IssueID, [RANK] * 0.5
									FROM MatchingComments),
								CombinedRank AS
									(SELECT IssueID, SUM([RANK]) AS Ranking
									FROM BothRanked
									GROUP BY IssueID) " + sqlQuery + @", CombinedRank.Ranking ";

                    // Being an inner join, it limits the results to issues in CombinedRank, which
                    // holds at most 200 ranked matches.
                    from += @" INNER JOIN CombinedRank ON CombinedRank.IssueID = dbo.hdIssues.IssueID ";

                    var fts = new FullTextUtils();
                    // The trimmed text is converted by FullTextUtils into the form that
                    // CONTAINSTABLE expects.
                    parameters.Add("@ftQuery", fts.ToFtsQuery(q));
                    // Only the full-text path sets an ordering. Other searches return rows in
                    // whatever order the database chooses.
                    order = " ORDER BY CombinedRank.Ranking DESC";

                }
                else
                {
                    where += " AND (hdIssues.Subject LIKE @Query OR hdIssues.Body LIKE @Query) ";
                    // Wrapping the text in % makes it match anywhere in the subject or body.
                    parameters.Add("@Query", "%" + q + "%");
                }
            }

            // Filter values come from the posted form of the current request, so this needs
            // HttpContext.Current to be set.
            var customFieldValues = CustomFields.ReadCustomFieldsFromPostBack(HttpContext.Current, false);

            // Each filtered field gets its own inner join, aliased by field id. Tickets with no
            // value for that field are therefore excluded.
            foreach (int fieldId in customFieldValues.Keys)
            {
                var type = CustomFields.GetFieldType(fieldId);
                from += "INNER JOIN hdCustomFieldValues hdCustomFieldValues_" + fieldId.ToString() + " ON hdCustomFieldValues_" + fieldId.ToString() + ".IssueID = hdIssues.IssueID AND hdCustomFieldValues_" + fieldId.ToString() + ".FieldID=" + fieldId.ToString()+" ";
                // For a combo, the stored value is an option id. It is joined to its option row
                // and compared with the posted option id.
                if (type == CustomFieldType.SelectionCombo)
                {
                    from += "INNER JOIN hdCustomFieldOptions hdCustomFieldOptions_" + fieldId.ToString() + " ON hdCustomFieldOptions_" + fieldId.ToString() + ".FieldID=" + fieldId.ToString() + " AND hdCustomFieldOptions_" + fieldId.ToString() + ".OptionID=cast(hdCustomFieldValues_" + fieldId.ToString() + ".Value as int) ";
                    where += "\r\n AND (hdCustomFieldOptions_" + fieldId.ToString() + ".OptionID=@cfValue" + fieldId.ToString() + ")";
                    parameters.Add("@cfValue" + fieldId.ToString(), Convert.ToString(customFieldValues[fieldId]));
                }
                else if (type == CustomFieldType.Date)
                {
                    // The posted value must be a DateRange. BETWEEN includes both ends, and the
                    // bounds are written into the text as yyyy-MM-dd dates.
                    var range = (DateRange)customFieldValues[fieldId];
                    where += " AND (cast(hdCustomFieldValues_" + fieldId.ToString() + ".Value as datetime) BETWEEN '" + range.From.ToString("yyyy-MM-dd") + "' AND '" + range.To.ToString("yyyy-MM-dd") + "') ";
                }
                else if (type == CustomFieldType.Checkbox)
                {
                    where += " AND (cast(hdCustomFieldValues_" + fieldId.ToString() + ".Value as bit) = " + ((bool)customFieldValues[fieldId]? "1" : "0") + ") ";
                }
                else
                {
                    where += "\r\n AND (cast(hdCustomFieldValues_" + fieldId.ToString() + ".Value as varchar(max)) LIKE '%' + @cfValue" + fieldId.ToString() + " + '%')";
                    // Any other field type matches when its stored text contains the posted value
                    // anywhere.
                    parameters.Add("@cfValue" + fieldId.ToString(), Convert.ToString(customFieldValues[fieldId]));
                }
            }

            foreach (var field in Grid.CustomFields.Where(x => x.ShowInGrid))
            {
                // The "_1" suffix keeps these display joins apart from the filter joins, also from
                // those of a field whose id is this one's with a 1 after it (11 after 1). The left
                // join keeps tickets with no value, which then get a null in column cf{FieldID}.
                from += " LEFT JOIN hdCustomFieldValues hdCustomFieldValues_" + field.FieldID.ToString() + "_1 ON hdCustomFieldValues_" + field.FieldID.ToString() + "_1.IssueID = hdIssues.IssueID AND hdCustomFieldValues_" + field.FieldID.ToString() + "_1.FieldID=" + field.FieldID.ToString()+" ";
                // For a combo, the column shows the option's text rather than its stored id.
                if (field.Type == CustomFieldType.SelectionCombo)
                {
                    from += " LEFT JOIN hdCustomFieldOptions hdCustomFieldOptions_" + field.FieldID.ToString() + "_1 ON hdCustomFieldOptions_" + field.FieldID.ToString() + "_1.FieldID=" + field.FieldID.ToString() + " AND hdCustomFieldOptions_" + field.FieldID.ToString() + "_1.OptionID=cast(hdCustomFieldValues_" + field.FieldID.ToString() + "_1.Value as int) ";
                    sqlQuery += " , hdCustomFieldOptions_" + field.FieldID.ToString() + "_1.OptionValue AS cf" + field.FieldID.ToString() + " ";
                }
                else
                {
                    sqlQuery += ", hdCustomFieldValues_" + field.FieldID.ToString() + "_1.Value AS cf" + field.FieldID.ToString() + " ";
                }
            }

            // The order of pieces matters: the column list, which may start with CTEs, then the
            // joins, the conditions and the optional ORDER BY.
            return sqlQuery + from + where + order;
        }

    }
}
