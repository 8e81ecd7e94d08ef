/*
 * Stores and reads knowledge-base articles in the KBArticles table through short-lived SQL
 * connections from DBUtils, and keeps a per-instance cache of category listings. The cache key is
 * "KB" plus the instance ID. GetKBCategories fills it for non-tech callers, and PublishTicketToKB
 * and CreateKBArticle remove it so the next listing is rebuilt. Article IDs come from the hdIssues
 * identity, so published tickets and newly written articles never share an ID.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Web;
using System.Web.Caching;
using Dapper;
using NorviNix;

namespace HelpDesk.BusinessLayer
{
	public static class KBUtils
	{
		/// <summary>
		/// For non-tech callers, returns the cached list while it exists and otherwise rebuilds it.
		/// Tech callers always get a fresh query. Each row is a category with at least one matching
		/// article, its article count and its section.
		/// </summary>
		public static IEnumerable<TicketCategory> GetKBCategories(bool isTech)
		{
			if (System.Web.HttpRuntime.Cache["KB" + HelpDesk.BusinessLayer.Instance.CurrentInstanceID] == null || isTech)
			{
				string query = @"SELECT COUNT(ArticleID) as TicketCount, hdCategories.Name, hdCategories.CategoryID, hdSections.Name as Section, hdSections.SectionID,
				ISNULL(hdSections.Name + ' \ ','') + hdCategories.Name as NameWithSection, ISNULL(hdSections.OrderByNumber, -10000) as SectionOrder, hdCategories.ForTechsOnly
				FROM hdCategories
				INNER JOIN KBArticles ON hdCategories.CategoryID = KBArticles.CategoryID
				LEFT OUTER JOIN hdSections ON hdCategories.SectionID = hdSections.SectionID
				WHERE hdCategories.InstanceID=@InstanceID";

				// Non-tech listings count only public articles, so a category whose articles are
				// all tech-only drops out.
				if (!isTech)
				{
					query += " AND KBArticles.ForTechsOnly = 0 ";
				}

				// Categories without a section get SectionOrder -10000, so they sort before every
				// sectioned category and their NameWithSection has no prefix.
				query += " GROUP BY hdSections.Name, hdCategories.Name, hdCategories.CategoryID, hdSections.SectionID, ISNULL(hdSections.Name + ' \\ ','') + hdCategories.Name, ISNULL(hdSections.OrderByNumber, -10000), hdCategories.OrderByNumber, hdCategories.ForTechsOnly\r\n				ORDER BY SectionOrder, hdSections.SectionID, hdCategories.OrderByNumber";

				IEnumerable<TicketCategory> result;

				using (var connection = DBUtils.GetNewOpenConnection())
				{
					result = connection.Query<TicketCategory>(query, new
					{
						InstanceID = HelpDesk.BusinessLayer.Instance.CurrentInstanceID
					});
				}

				// Only the public listing is cached, for 30 minutes absolute. Tech listings are
				// never stored, so they cannot leak into it.
				if (!isTech)
					System.Web.HttpRuntime.Cache.Add("KB" + HelpDesk.BusinessLayer.Instance.CurrentInstanceID, result, null, System.DateTime.Now.AddMinutes(30), Cache.NoSlidingExpiration, System.Web.Caching.CacheItemPriority.Normal, null);

				return result;
			}
			else
				return System.Web.HttpRuntime.Cache["KB" + HelpDesk.BusinessLayer.Instance.CurrentInstanceID] as IEnumerable<TicketCategory>;
		}


		public static void UpdateKBArticle(int articleId, string subject, string body, bool techsOnly)
		{
			// Subjects longer than 1000 characters are cut to their first 1000.
			if (subject.Length > 1000)
				subject = subject.Substring(0, 1000);

			SqlConnection myConnection = new SqlConnection(DBUtils._connStr);
			SqlCommand myCommand = new SqlCommand();
			myCommand.Connection = myConnection;
			myCommand.CommandText = "UPDATE KBArticles SET Subject=@Subject, Body=@Body, ForTechsOnly = @techsOnly WHERE ArticleID=@ArticleID";
			myCommand.Parameters.Clear();
			myCommand.Parameters.AddWithValue("@ArticleID", articleId);
			myCommand.Parameters.AddWithValue("@Subject", subject);
			myCommand.Parameters.AddWithValue("@Body", body);
			myCommand.Parameters.AddWithValue("@techsOnly", techsOnly);
			myConnection.Open();
			myCommand.ExecuteNonQuery();
			myConnection.Close();
		}

		public static void PublishTicketToKB(int ticketId, int instanceId, bool forTechsOnly)
		{
			using (var connection = DBUtils.GetNewOpenConnection())
			{
				// The ticket's IssueID becomes the ArticleID, so an existing row means the ticket
				// is already published.
				if (connection.Query<int>("SELECT ArticleID FROM KBArticles WHERE ArticleID=@ticketId", new { ticketId }).Any())
					return; //already posted

				// The body is the ticket body, then a [hr] line, then each non-system, non-empty
				// comment followed by two newlines, joined with FOR XML PATH. If there are no such
				// comments, the subquery is NULL and ISNULL leaves the body unchanged.
				connection.Execute(@"
					INSERT INTO KBArticles (ArticleID, InstanceID, CategoryID, [Subject], Body, ForTechsOnly)
					SELECT IssueID, InstanceID, CategoryID, [Subject],
						Body + ISNULL(char(10) + '[hr]' + char(10) + (SELECT body + char(10) + char(10) AS [text()] From hdComments where issueID = hdIssues.IssueID AND IsSystem=0 AND Body<>'' For XML PATH (''), TYPE).value('.', 'nvarchar(max)'), ''),
						" + (forTechsOnly ? "1" : "0") + @" as ForTechsOnly
					FROM hdIssues 
					WHERE IssueID = @IssueID", new { IssueID = ticketId });
			}

			// Clears the cached public listing so the new article's category is counted.
			HttpRuntime.Cache.Remove("KB" + instanceId);
		}

		public static int CreateKBArticle(int instanceId, int userId, int categoryId, string subject, string body, bool forTechsOnly)
		{
			int newId;
			// A row is inserted into hdIssues only to take its identity value and is then deleted.
			// This keeps new article IDs in the same sequence as ticket IDs, so they cannot
			// collide with articles published from tickets.
			using (var connection = DBUtils.GetNewOpenConnection())
			{
				//insert ticket
				newId = connection.Query<int>(@"INSERT INTO hdIssues (UserID, CategoryID, Subject, Body, InstanceID)
					VALUES (@userId, @categoryId, @subject, @body, @instanceId)
					SELECT CAST(SCOPE_IDENTITY() as int)",
					new { userId, categoryId, subject, body, instanceId }).First();

				//delete the temporary ticket, only its ID is needed
				connection.Execute(@"delete from hdIssues where IssueID=@newId", new { newId });

				//insert KB article
				connection.Execute(@"INSERT INTO KBArticles (ArticleID, InstanceID, CategoryID, [Subject], Body, ForTechsOnly)
					VALUES (@newId, @instanceId, @categoryId, @subject, @body, @forTechsOnly)", new { newId, instanceId, categoryId, subject, body, forTechsOnly });
			}

			// Drops the cached listing for this instance so the next public read queries again.
			HttpRuntime.Cache.Remove("KB" + instanceId);

			return newId;
		}

		public static void DeleteArticleFromKB(int articleId)
		{
			using (var connection = DBUtils.GetNewOpenConnection())
			{
				connection.Execute("DELETE FROM KBArticles WHERE ArticleID=@ArticleID", new { ArticleID = articleId });
			}

			Attachments.DeleteAllKBArticleAttachments(articleId);
		}

		public static bool ArticleIdExists(int articleId)
		{
			bool result;
			using (var connection = DBUtils.GetNewOpenConnection())
			{
				// True if any row has this ID.
				result = connection.Query("SELECT ArticleID FROM KBArticles WHERE ArticleID=@articleId", new { articleId }).Any();
			}
			
			return result;
		}
	}
}
