/*
 * Runs a filtered ticket search for a summary report and collects totals and chart data from the
 * results. The constructor sets default filters and loads the custom field definitions that the
 * current user may see. Search turns those definitions, the filter properties and a map of custom
 * field values into one SQL query run through Dapper. It then adds a LastComments value to each
 * row, sums times, and counts tickets per category and status into the chart strings. The static
 * helpers format a time difference as text for display.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Dapper;
using HelpDesk.BusinessLayer;
using NorviNix;

namespace HelpDesk.Models
{
    public class SummaryReportModel : TicketGridModel
    {
        public SummaryReportModel()
        {
            // These definitions decide which custom field columns and joins Search adds, so they
            // must be loaded before Search runs.
            CustomFields = HelpDesk.BusinessLayer.CustomFields.GetCustomFields(Instance.CurrentInstanceID, UserUtils.IsTech(UserUtils.CurrentUserID));
            // Starts as an empty list so a view can list Tickets before any search has run.
            Tickets = Enumerable.Empty<dynamic>().ToList();

            //defaults
            DateFrom = VariousUtils.GetCurrTime().AddDays(-14);
            DateTo = null;
            CloseDateFrom = null;
            CloseDateTo = null;
            ShowLastComments = false;
            NumberOfCommentsToShow = 2;

            Categories = new List<int>();
            Statuses = new List<int>();
            Priorities = new List<int>();
        }

        public DateTime? DateFrom { get; set; }
        public DateTime? DateTo { get; set; }
        public DateTime? CloseDateFrom { get; set; }
        public DateTime? CloseDateTo { get; set; }
        public bool ShowLastComments { get; set; }
        public int NumberOfCommentsToShow { get; set; }

        public List<int> Categories { get; set; }
        public List<int> Statuses { get; set; }
        public List<int> Priorities { get; set; }

        public string ContainingText { get; set; }
        public int? FromCompanyId { get; set; }
        public string Tags { get; set; }


        /// <summary>
        /// Keys of customFieldValues are field IDs; the WHERE parts built from them use the table
        /// aliases joined in the first loop, so each key should be one of CustomFields.
        /// </summary>
        public void Search(Dictionary<int, object> customFieldValues)
        {
            var joinPart = "";
            var selectPart = "";

            var dbParams = new DynamicParameters();

            // Each custom field gets its own aliased join, so its value comes out as column
            // cf{FieldID}; for field 7 the column is cf7.
            foreach (var field in CustomFields)
            {
                joinPart += " LEFT JOIN hdCustomFieldValues hdCustomFieldValues_" + field.FieldID + " ON hdCustomFieldValues_" + field.FieldID + ".IssueID = hdIssues.IssueID AND hdCustomFieldValues_" + field.FieldID + ".FieldID=" + field.FieldID + " ";
                if (field.Type == CustomFieldType.SelectionCombo)
                {
                    // For a selection field the stored value is an option ID, so a second join
                    // fetches the option's text, and that text is what cf{FieldID} holds.
                    joinPart += " LEFT JOIN hdCustomFieldOptions hdCustomFieldOptions_" + field.FieldID + " ON hdCustomFieldOptions_" + field.FieldID + ".FieldID=" + field.FieldID +
                        " AND hdCustomFieldOptions_" + field.FieldID + ".OptionID=cast(hdCustomFieldValues_" + field.FieldID + ".Value as int) ";
                    selectPart += " , hdCustomFieldOptions_" + field.FieldID + ".OptionValue AS cf" + field.FieldID + " ";
                }
                else
                {
                    selectPart += ", hdCustomFieldValues_" + field.FieldID + ".Value AS cf" + field.FieldID + " ";
                }
            }


            var customFieldValuesQuery = "";
            foreach (var fieldID in customFieldValues.Keys)
            {
                var fieldType = HelpDesk.BusinessLayer.CustomFields.GetFieldType(fieldID);

                if (fieldType == CustomFieldType.SelectionCombo)
                {
                    customFieldValuesQuery += "\r\n AND (hdCustomFieldOptions_" + fieldID + ".OptionID=@cfValue" + fieldID + ")";
                    dbParams.Add("@cfValue" + fieldID, Convert.ToString(customFieldValues[fieldID]));
                }
                else if (fieldType == CustomFieldType.Date)
                {
                    // The value must be a DateRange here. The dates are written without a time, so
                    // To means midnight at the start of that day in the BETWEEN test.
                    var dates = (DateRange)customFieldValues[fieldID];
                    customFieldValuesQuery += " AND (cast(hdCustomFieldValues_" + fieldID + ".Value as datetime) BETWEEN '" + dates.From.ToString("yyyy-MM-dd") + "' AND '" + dates.To.ToString("yyyy-MM-dd") + "') ";
                }
                else if (fieldType == CustomFieldType.Checkbox)
                {
                    // The value must be a bool here; it is compared as a bit, 1 or 0.
                    customFieldValuesQuery += " AND (cast(hdCustomFieldValues_" + fieldID + ".Value as bit) = " + (((bool)customFieldValues[fieldID]) ? "1" : "0") + ") ";

                }
                else
                {

                    customFieldValuesQuery += "\r\n AND (hdCustomFieldValues_" + fieldID + ".Value=@cfValue" + fieldID + ")";
                    dbParams.Add("@cfValue" + fieldID, Convert.ToString(customFieldValues[fieldID]));
                }
            }

            // Category is shown as "Section / Category" when the category has a section. With no
            // section, the NULL from the join makes ISNULL give an empty prefix, so only the
            // category name is shown.
            var selectQuery = @"SELECT hdIssues.IssueID, hdIssues.StatusID, hdIssues.IssueDate, hdIssues.Subject, hdIssues.Body,
					hdStatus.Name AS Status, hdUsers.Username, Performers.Username as Performer, ISNULL(hdSections.Name + ' / ', '')  + hdCategories.Name as Category,
					hdIssues.ResolvedDate, hdIssues.TimeSpentInSeconds, hdIssues.StartDate, hdCompanies.Name as Company, hdIssues.DueDate " + selectPart + @"
				FROM hdIssues
				INNER JOIN hdStatus ON hdIssues.StatusID = hdStatus.StatusID
				INNER JOIN hdCategories ON hdIssues.CategoryID = hdCategories.CategoryID
				INNER JOIN hdUsers ON hdUsers.UserID = hdIssues.UserID
				LEFT OUTER JOIN hdCompanies on hdCompanies.CompanyID=hdUsers.CompanyID
				LEFT OUTER JOIN hdSections on hdCategories.SectionID=hdSections.SectionID
				LEFT OUTER JOIN hdUsers Performers ON hdIssues.AssignedToUserID=Performers.UserID " + joinPart +
                              @"
				WHERE hdIssues.InstanceID=" + Instance.CurrentInstanceID + " " + customFieldValuesQuery;




            // Users who are not admins see only their own tickets and tickets in categories they
            // have permission for, unless the setting lets everyone see all issues.
            if (!UserUtils.IsCurrentUserAdmin() && !Settings.SeeEveryonesIssues)
            {
                selectQuery += " AND (hdIssues.UserID=@UserID OR hdIssues.CategoryID IN (SELECT CategoryID FROM hdCategoryPermissions WHERE UserID = @UserID)) ";
                dbParams.Add("@UserID", UserUtils.CurrentUserID);
            }

            // An empty list means no category filter; the IDs are joined into a comma list such as
            // "3,5,8".
            if (Categories.Count > 0)
            {
                selectQuery += string.Format("AND (hdIssues.CategoryID IN ({0}))", string.Join(",", Categories.ToArray()));
            }

            // The comparison is strict against midnight, so a ticket stamped at exactly midnight
            // on DateFrom is left out.
            if (DateFrom != null)
            {
                selectQuery += "\r\n AND hdIssues.IssueDate > @DateFrom ";
                dbParams.Add("@DateFrom", DateFrom.Value.Date);
            }

            if (DateTo != null)
            {
                selectQuery += "\r\n AND hdIssues.IssueDate < @DateTo ";
                // DateTo is pushed to 23:59:59 on that day so that the whole day counts; with the
                // strict less-than, times after 23:59:59 are left out.
                dbParams.Add("@DateTo", DateTo.Value.Date.AddHours(23).AddMinutes(59).AddSeconds(59));
            }

            if (CloseDateFrom != null)
            {
                selectQuery += "\r\n AND hdIssues.ResolvedDate > @CloseDateFrom ";
                // The close-date bounds follow the same rules as the issue-date bounds, but they
                // test ResolvedDate, so tickets that are not resolved drop out when either bound
                // is set.
                dbParams.Add("@CloseDateFrom", CloseDateFrom.Value.Date);
            }

            if (CloseDateTo != null)
            {
                selectQuery += "\r\n AND hdIssues.ResolvedDate < @CloseDateTo ";
                dbParams.Add("@CloseDateTo", CloseDateTo.Value.Date.AddHours(23).AddMinutes(59).AddSeconds(59));
            }

            if (Statuses.Count > 0)
            {
                selectQuery += string.Format("AND (hdIssues.StatusID IN ({0}))", string.Join(",", Statuses.ToArray()));
            }

            if (Priorities.Count > 0)
            {
                selectQuery += string.Format("AND (hdIssues.Priority IN ({0}))", string.Join(",", Priorities.ToArray()));
            }

            // This filters by the company of the ticket's creator, not by the assigned performer.
            if (FromCompanyId != null)
            {
                selectQuery += "\r\n AND hdIssues.UserID IN (SELECT UserID FROM hdUsers WHERE CompanyID=@CompanyID) ";
                dbParams.Add("@CompanyID", FromCompanyId.Value);
            }

            if (!string.IsNullOrWhiteSpace(Tags))
            {
                // Tags that give no match for this instance are dropped; if none remain, no tag
                // filter is added.
                var tags = TagUtils.GetTagsFromTagString(Tags, Instance.CurrentInstanceID);
                if (tags.Any())
                {
                    selectQuery += " AND hdIssues.IssueID IN (SELECT IssueID FROM hdIssueTags WHERE ";
                    // Aggregate without a seed throws on an empty sequence, which the Any check
                    // above prevents; two tags give "TagID=4 OR TagID=9".
                    selectQuery += tags.Select(x => " hdIssueTags.TagID=" + x.TagID).Aggregate((x, y) => x + " OR " + y);
                    selectQuery += ")";
                }
            }

            if (!string.IsNullOrEmpty(ContainingText))
            {
                // Full-text search is used only when it is both installed and indexed; otherwise
                // it falls back to a LIKE substring match on Subject and Body.
                if (DBUtils.IsFullTextInstalled() && DBUtils.IsFullTextIndexSetUp())
                {
                    selectQuery += " AND CONTAINS(hdIssues.*, @ftQuery)";
                    // The text is wrapped in double quotes so CONTAINS treats it as a single
                    // phrase and not as full-text operators; a double quote inside it is doubled.
                    dbParams.Add("@ftQuery", "\"" + ContainingText.Replace("\"", "\"\"") + "\"");
                }
                else
                {
                    selectQuery += " AND (hdIssues.Subject LIKE @Query OR hdIssues.Body LIKE @Query) ";
                    dbParams.Add("@Query", "%" + ContainingText + "%");
                }
            }


            using (var dbConn = DBUtils.GetNewOpenConnection())
            {
                // Rows are buffered into a list first so that the same open connection can be used
                // to render comments for each row.
                Tickets = dbConn.Query(selectQuery, dbParams, buffered: true).ToList();
                foreach (dynamic issue in Tickets)
                {
                    // Every row gets a LastComments value, empty when comments are off, so the
                    // view can read it without checking.
                    if (ShowLastComments)
                    {
                        issue.LastComments = VariousUtils.RenderLastIssueCommentsForAReport(issue.IssueID, NumberOfCommentsToShow, dbConn);
                    }
                    else
                    {
                        issue.LastComments = "";
                    }
                }
            }


            // These totals and counts are not reset here, so a second Search on the same instance
            // adds to the earlier results.
            foreach (dynamic issue in Tickets)
            {
                TotalTimeSpent += TimeSpan.FromSeconds(issue.TimeSpentInSeconds);
                // Response time counts only started tickets (StartDate minus IssueDate); duration
                // counts only resolved ones (ResolvedDate minus IssueDate).
                if (issue.StartDate != null)
                    TotalResponseTime += ((System.DateTime)issue.StartDate) - issue.IssueDate;
                if (issue.ResolvedDate != null)
                    TotalDuration += issue.ResolvedDate - issue.IssueDate;

                var cat = (string)issue.Category;
                var status = (string)issue.Status;
                // Counts are keyed by the display labels, so two categories with the same label
                // are counted as one.
                if (_dictCategories.ContainsKey(cat))
                {
                    _dictCategories[cat]++;
                }
                else
                {
                    _dictCategories[cat] = 1;
                }

                if (_dictStatus.ContainsKey(status))
                {
                    _dictStatus[status]++;
                }
                else
                {
                    _dictStatus[status] = 1;
                }
            }

            // Builds a JS array of [label, count] pairs, e.g. [["Sales / Billing", 4],["Support",
            // 2]]. Labels are written as JavaScript strings (quotes, backslashes and markup
            // escaped).
            CategoryChartJson = "[";
            StatusChartJson = "[";
            // With no tickets both strings stay "[]".
            if (Tickets.Any())
            {
                // needsComma puts a comma before every pair except the first, so the array has no
                // trailing comma.
                var needsComma = false;
                foreach (var key in _dictCategories.Keys)
                {
                    if (needsComma) CategoryChartJson += ",";
                    else needsComma = true;
                    CategoryChartJson += string.Format("[\"{0}\", {1}]", System.Web.HttpUtility.JavaScriptStringEncode(key), _dictCategories[key]);
                }

                needsComma = false;
                foreach (var key in _dictStatus.Keys)
                {
                    if (needsComma) StatusChartJson += ",";
                    else needsComma = true;
                    StatusChartJson += string.Format("[\"{0}\", {1}]", System.Web.HttpUtility.JavaScriptStringEncode(key), _dictStatus[key]);
                }
            }
            CategoryChartJson += "]";
            StatusChartJson += "]";
        }

       

        /// <summary>
        /// Running sums over every ticket Search returned, for the report's summary totals.
        /// </summary>
        public TimeSpan TotalTimeSpent = TimeSpan.Zero;
        public TimeSpan TotalResponseTime = TimeSpan.Zero;
        public TimeSpan TotalDuration = TimeSpan.Zero;
        /// <summary>
        /// Ticket counts per category label and per status name, turned into the chart strings at
        /// the end of Search.
        /// </summary>
        private Dictionary<string, int> _dictCategories = new Dictionary<string, int>();
        private Dictionary<string, int> _dictStatus = new Dictionary<string, int>();
        public string CategoryChartJson;
        public string StatusChartJson;

        /// <summary>
        /// Returns the first date minus the second as text, or an empty string if either value is
        /// null or a database NULL.
        /// </summary>
        public static string CalculateDuration(object dateOne, object dateTwo)
        {
            if (dateOne == null || dateOne is DBNull) return "";
            if (dateTwo == null || dateTwo is DBNull) return "";
            var time = ((DateTime)dateOne).Subtract((DateTime)dateTwo);
            return TimeSpanToString(time);
        }

        /// <summary>
        /// Seconds are dropped and days appear only when positive; 1 day 2 h 5 m gives " 1d 2h 5m",
        /// and 3 h 7 m gives " 3h 7m", each with a leading space.
        /// </summary>
        public static string TimeSpanToString(TimeSpan duration)
        {
            var timeString = "";
            if (duration.Days > 0) timeString += " " + duration.Days + "d";
            timeString += " " + duration.Hours + "h";
            timeString += " " + duration.Minutes + "m";
            return timeString;
        }
    }
}
