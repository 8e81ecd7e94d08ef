using NorviNix;
using System;
using System.Data;
using System.Web;
using System.Web.Caching;
using System.Transactions;
using HelpDesk;
using HelpDesk.BusinessLayer;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Linq;
using Dapper;

namespace HelpDesk.BusinessLayer
{
    //************************* NEWS ************************
    /// <summary>
    /// Provides methods and objects for functionality related to adding, editing, querying and deleting news articles in the database
    /// </summary>
    public static class News
    {
        /// <summary>
        /// Adds a new news article to the database
        /// </summary>
        /// <param name="userId">ID of the user who is the author of the news article</param>
        /// <param name="subj">Subject of the news article</param>
        /// <param name="body">Body/content of the news article</param>
        public static void AddNews(int userId, string subj, string body)
        {
            SqlCommand cmd = DBUtils.GetNewCommandObject();
            cmd.CommandText = "INSERT INTO hdNews (UserID, Subject, Body, InstanceID, NewsDate) "
                + "VALUES (@UserID, @Subject, @Body, @InstanceID, @NewsDate)";
            cmd.Parameters.AddWithValue("@UserID", userId);
            cmd.Parameters.AddWithValue("@Subject", subj);
            cmd.Parameters.AddWithValue("@Body", body);
            // Every list and latest-news query filters on InstanceID, so an article is only listed
            // in the instance that was current when it was added.
            cmd.Parameters.AddWithValue("@InstanceID", HelpDesk.BusinessLayer.Instance.CurrentInstanceID);
            // The two-week queries compare this value with the database's getdate(), so both
            // clocks are assumed to agree.
            cmd.Parameters.AddWithValue("@NewsDate", VariousUtils.GetCurrTime());
            cmd.Connection.Open();
            cmd.ExecuteNonQuery();
            cmd.Connection.Close();
        }

        /// <summary>
        /// Gets a list of all news articles
        /// </summary>
        /// <param name="withBody">Specify whether to include the Body field in the results</param>
        /// <returns>A DataTable with the following columns: NewsID, NewsDate, Subject, Body (if requested)</returns>
        public static DataTable GetNewsList(bool withBody)
        {
            DataTable dt = new DataTable();
            SqlCommand cmd = DBUtils.GetNewCommandObject();
            if (!withBody)
            {
                // Newest first is by NewsID, the insertion order, not by NewsDate.
                cmd.CommandText = "SELECT NewsID, NewsDate, Subject FROM hdNews WHERE InstanceID=" + Instance.CurrentInstanceID + " ORDER BY NewsID DESC";
            }
            else
            {
                cmd.CommandText = "SELECT NewsID, NewsDate, Subject, Body FROM hdNews WHERE InstanceID=" + Instance.CurrentInstanceID + " ORDER BY NewsID DESC";
            }
            cmd.Connection.Open();
            SqlDataReader reader = cmd.ExecuteReader();
            dt.Load(reader);
            // Load has already copied every row into the table, so closing the reader and
            // connection leaves the returned table usable.
            reader.Close();
            cmd.Connection.Close();
            return dt;
        }

        /// <summary>
        /// Gets a list of all news articles of the current instance as typed items, newest first
        /// </summary>
        /// <param name="withBody">Specify whether to include the Body field in the results (Body is null otherwise)</param>
        public static IEnumerable<NewsItem> GetNewsItems(bool withBody)
        {
            using (SqlConnection cn = DBUtils.GetNewOpenConnection())
            {
                return cn.Query<NewsItem>("SELECT NewsID, NewsDate, Subject" + (withBody ? ", Body" : "") +
                    " FROM hdNews WHERE InstanceID=@InstanceID ORDER BY NewsID DESC",
                    new { InstanceID = Instance.CurrentInstanceID }).ToList();
            }
        }

        /// <summary>
        /// Deletes a news article of the current instance
        /// </summary>
        /// <param name="newsId">ID of the news article to delete</param>
        public static void DeleteNews(int newsId)
        {
            SqlCommand cmd = DBUtils.GetNewCommandObject();
            cmd.CommandText = "DELETE FROM hdNews WHERE NewsID=@NewsID AND InstanceID=@InstanceID";
            cmd.Parameters.AddWithValue("@NewsID", newsId);
            cmd.Parameters.AddWithValue("@InstanceID", Instance.CurrentInstanceID);
            cmd.Connection.Open();
            cmd.ExecuteNonQuery();
            cmd.Connection.Close();
        }

        /// <summary>
        /// Returns a list of the latest 5 news articles from the last 2 weeks
        /// </summary>
        /// <returns>A DataTable with the following columns: NewsID, NewsDate, Subject, Body</returns>
        public static DataTable Get5LatestNewsForLast2Weeks()
        {
            DataTable dt = new DataTable();
            SqlCommand cmd = DBUtils.GetNewCommandObject();
            // getdate()-14 subtracts 14 whole days including the time of day: run at 15:00, it
            // keeps articles dated after 15:00 fourteen days earlier, not after midnight.
            cmd.CommandText = "SELECT TOP 5 NewsID, NewsDate, Subject, Body FROM hdNews WHERE InstanceID=" + Instance.CurrentInstanceID + " AND NewsDate>getdate()-14 ORDER BY NewsID DESC";
            cmd.Connection.Open();
            SqlDataReader reader = cmd.ExecuteReader();
            dt.Load(reader);
            reader.Close();
            cmd.Connection.Close();
            return dt;
        }

        /// <summary>
        /// Gets the latest news article from the last 2 weeks
        /// </summary>
        /// <param name="subject">The output subject of the news article</param>
        /// <param name="body">The output body of the news article</param>
        /// <param name="newsDate">The output date of the news article</param>
        /// <returns>True if retrieved OK and anything was found</returns>
        public static bool Get1LatestNewsForLast2Weeks(out string subject, out string body, out DateTime newsDate)
        {
            bool result = false;
            // Out parameters must be assigned on every path; these defaults are what the caller
            // gets when nothing is found.
            subject = body = null;
            newsDate = DateTime.MinValue;
            using (SqlCommand cmd = DBUtils.GetNewCommandObject())
            {
                cmd.CommandText = "SELECT TOP 1 NewsDate, Subject, Body FROM hdNews WHERE InstanceID=" + Instance.CurrentInstanceID + " AND NewsDate>getdate()-14 ORDER BY NewsID DESC";
                cmd.Connection.Open();
                SqlDataReader reader = cmd.ExecuteReader();
                // Read returns false when no article is in the window, leaving result false and
                // the defaults in place.
                result = reader.Read();
                if (result)
                {
                    // A DBNull Subject or Body becomes an empty string here, not null.
                    subject = reader["Subject"].ToString();
                    body = reader["Body"].ToString();
                    // The direct cast requires NewsDate to be non-null; a DBNull would throw
                    // InvalidCastException.
                    newsDate = (DateTime)reader["NewsDate"];
                }
                reader.Close();
                cmd.Connection.Close();
            }
            return result;
        }

        /// <summary>
        /// Gets a news article by its ID
        /// </summary>
        /// <param name="newsId">ID of the news article to get</param>
        /// <returns>A DataRow representing the news article with the following columns: NewsID, NewsDate, Subject, Body</returns>
        public static DataRow GetNewsArticle(int newsId)
        {
            DataTable dt = new DataTable();
            SqlCommand cmd = DBUtils.GetNewCommandObject();
            cmd.CommandText = "SELECT NewsID, NewsDate, Subject, Body FROM hdNews WHERE NewsID=" + newsId + " AND InstanceID=" + Instance.CurrentInstanceID;
            cmd.Connection.Open();
            SqlDataReader reader = cmd.ExecuteReader();
            dt.Load(reader);
            reader.Close();
            cmd.Connection.Close();
            // Null means the current instance has no article with this ID; callers must check before reading columns.
            if (dt.Rows.Count == 0) return null;
            return dt.Rows[0];
        }

        /// <summary>
        /// Gets URL of the specified news article
        /// </summary>
        /// <param name="newsID">ID of the news article to get URL to</param>
        /// <param name="context">The current HttpContext</param>
        /// <returns>URL of the specified article</returns>
        public static string GetNewsUrl(int newsID, HttpContext context)
        {
            string appUrl = VariousUtils.GetAndCacheApplicationURL(context);
            // An unknown application URL yields an empty string rather than null.
            if (appUrl == null) return "";
            // For NewsID 42 this appends "NewsView.aspx?NewsID=42" to the application URL (which ends with "/").
            return appUrl + "NewsView.aspx?NewsID=" + newsID;
        }
    }
}
