/*
 * Manages tags on help-desk tickets and knowledge-base articles, and caches per-instance ticket
 * counts. Tag names are trimmed and lowercased, then resolved per instance through AddOrGetTag,
 * which inserts a hdTags row when none matches. The tagging methods then add link rows to
 * hdIssueTags or KBArticleTags only when the pair is absent. The four adding methods (single and
 * multi, for tickets and articles) end with DeleteUnusedTags, which prunes tags that nothing links
 * to any more. Each database step opens its own connection through DBUtils.GetNewOpenConnection,
 * and TicketStats keeps four counts per instance in HttpRuntime.Cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Data.Linq;
using NorviNix;
using System.ComponentModel.DataAnnotations;
using HelpDesk.BusinessLayer;
using Dapper;

namespace HelpDesk.BusinessLayer
{
	/// <summary>
	/// Row shape for tag queries. TagCount is filled only by the aggregate queries; the per-item
	/// queries select it as 0, and AddOrGetTag leaves it at 0.
	/// </summary>
	public class Tag{

		public int TagID {get; set;}

		public string Name {get; set;}

		public int TagCount {get; set;}
	}
    
    

	public class TagUtils{

		/// <summary>
		/// Returns the tag's id for this instance, creating the hdTags row first if the normalized
		/// name is not there yet, so every caller that resolves a name through here can add tags as
		/// a side effect.
		/// </summary>
		private static Tag AddOrGetTag(string name, int instanceId){

			// Normalizing before the lookup makes " Printer" and "printer" resolve to the same
			// row.
			name = name.Trim().ToLower();
			
			var tag = new Tag(){ Name = name.Trim().ToLower() };

			var id = GetTagID(name, instanceId);
			if (id != null)
				tag.TagID = id.Value;
			else{
				// SELECT @@IDENTITY comes back as a decimal, so it is read as decimal and then
				// cast to int for TagID.
				using(var conn = DBUtils.GetNewOpenConnection())
					tag.TagID = (int)conn.Query<decimal>("INSERT INTO hdTags (Name, InstanceID) VALUES (@Name, @InstanceID) SELECT @@IDENTITY", 
						new{Name = name, InstanceID = instanceId}).FirstOrDefault();
			}

			return tag;
		}

		/// <summary>
		/// Compares the name exactly as passed, with no trimming or lowercasing, so a caller
		/// outside AddOrGetTag must normalize first to find a stored tag; returns null when no row
		/// matches.
		/// </summary>
		public static int? GetTagID(string name, int instanceId){
			int? id;

			using( var conn = DBUtils.GetNewOpenConnection())
				id = conn.Query<int?>("SELECT TagID FROM hdTags WHERE Name=@Name AND InstanceID=@InstanceID", 
					new{Name = name, InstanceID = instanceId}).FirstOrDefault();

			return id;
		}

		/// <summary>
		/// Replaces the ticket's whole tag set with the comma-separated names in tags.
		/// </summary>
		public static void MultitagTicket(string tags, int instanceId, int ticketId){

			using( var conn = DBUtils.GetNewOpenConnection()){
			
				// Clearing first is what turns this into a replace rather than an append.
				UnTagTicket(ticketId);

				//add unexistent tags
				var tagList = GetTagsFromTagString(tags, instanceId);

				// The if-not-exists guard keeps a repeated name such as "a,a" from inserting the
				// same link twice.
				foreach(var t in tagList){
					conn.Execute(@"if not exists (SELECT TagID FROM hdIssueTags WHERE TagID=@TagID and IssueID=@IssueID)
						INSERT INTO hdIssueTags (TagID, IssueID) VALUES (@TagID, @IssueID)", 
						new{TagID = t.TagID, IssueID = ticketId});
				}
			}

			// Runs after the new links exist, so tags that were just re-linked survive and only
			// those dropped by the clear are removed.
			DeleteUnusedTags(instanceId);
		}



		/// <summary>
		/// Adds one tag to the ticket and keeps its existing tags.
		/// </summary>
		public static void TagTicket(string tagName, int ticketId, int instanceId){
			
			var tagId = AddOrGetTag(tagName, instanceId).TagID;
			
			//insert if not exists
			using(var conn = DBUtils.GetNewOpenConnection())
				conn.Execute(@"if not exists (SELECT TagID FROM hdIssueTags WHERE TagID=@TagID and IssueID=@IssueID)
					INSERT INTO hdIssueTags (TagID, IssueID) VALUES (@TagID, @IssueID)", 
					new{TagID = tagId, IssueID = ticketId});

			DeleteUnusedTags(instanceId);
		}

		
		
		public static void TagKBArticle(string tagName, int articleId, int instanceId){
			
            var tagId = AddOrGetTag(tagName, instanceId).TagID;

			//insert if not exists
			using(var conn = DBUtils.GetNewOpenConnection())
				conn.Execute(@"if not exists (SELECT TagID FROM KBArticleTags WHERE TagID=@TagID and ArticleID=@ArticleID)
					INSERT INTO KBArticleTags (TagID, ArticleID) VALUES (@TagID, @ArticleID)", 
					new{TagID = tagId, ArticleID = articleId});

			DeleteUnusedTags(instanceId);
		}

		
		
		/// <summary>
		/// Same replace sequence as MultitagTicket, applied to KBArticleTags.
		/// </summary>
		public static void MultitagKbArticle(string tags, int instanceId, int articleId){
			
			using( var conn = DBUtils.GetNewOpenConnection()){
			
				UnTagKBArticle(articleId);

				//add unexistent tags
				var tagList = GetTagsFromTagString(tags, instanceId);

				foreach(var t in tagList){
					conn.Execute(@"if not exists (SELECT TagID FROM KBArticleTags WHERE TagID=@TagID and ArticleID=@ArticleID)
						INSERT INTO KBArticleTags (TagID, ArticleID) VALUES (@TagID, @ArticleID)", 
						new{TagID = t.TagID, ArticleID = articleId});
				}
			}

			DeleteUnusedTags(instanceId);
		}
		
		
		
		private static void UnTagTicket(int ticketId){
			using(var conn = DBUtils.GetNewOpenConnection())
				conn.Execute("DELETE FROM hdIssueTags WHERE IssueID=@IssueID", new{IssueID = ticketId});
		}

		
		
		/// <summary>
		/// Resolving through AddOrGetTag inserts an unknown name into hdTags before the delete
		/// runs, and this overload does not call DeleteUnusedTags afterwards.
		/// </summary>
		public static void UnTagTicket(int ticketId, string tagName, int instanceId){

			var tagId = AddOrGetTag(tagName, instanceId).TagID;

			using(var conn = DBUtils.GetNewOpenConnection())
				conn.Execute("DELETE FROM hdIssueTags WHERE IssueID=@IssueID AND TagID=@TagID", new{IssueID = ticketId, TagID = tagId});
		}

		
		
		public static void UnTagKBArticle(int articleId, string tagName, int instanceId){
			
            var tagId = AddOrGetTag(tagName, instanceId).TagID;

			using(var conn = DBUtils.GetNewOpenConnection())
				conn.Execute("DELETE FROM KBArticleTags WHERE ArticleID=@ArticleID AND TagID=@TagID", new{ArticleID = articleId, TagID = tagId});
		}
		
		
		private static void UnTagKBArticle(int articleId){
			using(var conn = DBUtils.GetNewOpenConnection())
				conn.Execute("DELETE FROM KBArticleTags WHERE ArticleID=@articleId", new{articleId = articleId});
		}

		
		
		public static IEnumerable<Tag> GetAllTags(int instanceId, bool unclosedTicketsOnly = true)
		{
			// The inner join leaves out tags with no ticket links. With unclosedTicketsOnly it
			// also joins hdIssues and drops issues with StatusID 3, so TagCount counts only the
			// remaining issues.
			var sql = @"SELECT hdTags.TagID, hdTags.Name, COUNT(hdIssueTags.IssueID) as TagCount
						FROM hdTags
						INNER JOIN hdIssueTags ON hdIssueTags.TagID=hdTags.TagID " + 

						(unclosedTicketsOnly?" INNER JOIN hdIssues ON hdIssues.IssueID=hdIssueTags.IssueID " : "") + @"
					WHERE hdTags.InstanceID=@InstanceID " + 

					(unclosedTicketsOnly?"AND hdIssues.StatusID<>3" : "") + @"
					GROUP BY hdTags.TagID, hdTags.Name";
			
			// The InstanceID parameter comes from Instance.CurrentInstanceID, not from the
			// instanceId argument.
			using( var conn = DBUtils.GetNewOpenConnection())
				return conn.Query<Tag>(sql, new{ InstanceID = Instance.CurrentInstanceID });
		}

        /// <summary>
        /// Get knowledgebase tags
        /// </summary>
        public static IEnumerable<Tag> GetAllKbTags(int instanceId)
        {
            // Both the tag and the linked article must belong to the instance; TagCount is the
            // number of linked articles.
            var sql = @"SELECT hdTags.TagID, hdTags.Name, COUNT(KBArticleTags.ArticleID) as TagCount
						FROM hdTags
						INNER JOIN KBArticleTags ON KBArticleTags.TagID=hdTags.TagID
						INNER JOIN KBArticles ON KBArticleTags.ArticleID=KBArticles.ArticleID
						WHERE hdTags.InstanceID=@InstanceID AND KBArticles.InstanceID=@InstanceID
						GROUP BY hdTags.TagID, hdTags.Name";

            using (var conn = DBUtils.GetNewOpenConnection())
                return conn.Query<Tag>(sql, new { InstanceID = Instance.CurrentInstanceID });
        }

		/// <summary>
		/// Example: "a, ,b,,a" splits into "a", " ", "b", "a"; the blank entry is skipped, and the
		/// result holds three tags, two of them the same row. Each name goes through AddOrGetTag,
		/// so missing tags are created here.
		/// </summary>
		public static List<Tag> GetTagsFromTagString(string tags, int instanceId){
			var tagNames = tags.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);

			var tagList = new List<Tag>();

			if (tagNames.Length > 0){
				foreach(var tagName in tagNames){
					if (string.IsNullOrWhiteSpace(tagName))
						continue;

					var tag = AddOrGetTag(tagName, instanceId);
					
					tagList.Add(tag);
				}
			}
			return tagList;
		}

		/// <summary>
		/// Scales font sizes linearly between 10px and 30px according to each tag's TagCount and
		/// fills format once per tag: {0} id, {1} HTML-encoded name, {2} style attribute, {3}
		/// count.
		/// </summary>
		public static string GetTagCloudHTML(IEnumerable<Tag> tags, string format){
			
			string stringToReturn = "";

			//calc font sizes
			int max_fontsize = 30;
			int min_fontsize = 10;
			var max_count = 0;
			var min_count = 0;

			if (tags.Any()){
				max_count = tags.Max(x=>x.TagCount);
				min_count = tags.Min(x=>x.TagCount);
			}

			// When all counts are equal, or there is a single tag, the range is forced to 1 to
			// avoid dividing by zero, and every size comes out as 10.
			var range = max_count - min_count == 0 ? 1 : max_count - min_count;
			
			int size;
			foreach(var tag in tags){
				// Integer arithmetic: with counts 2 to 12 (range 10), a count of 7 gives 10 +
				// (5*20)/10 = 20px.
				size = min_fontsize + ((tag.TagCount - min_count)*(max_fontsize - min_fontsize))/range;

				stringToReturn+= String.Format(format, tag.TagID, HttpUtility.HtmlEncode(tag.Name), "style='font-size:" + size + "px'", tag.TagCount);
			}

			return stringToReturn;
		}
        
        

		public static IEnumerable<Tag> GetTicketTags(int ticketId)
		{
			string sql;
			IEnumerable<Tag> tags;
            using (var conn = DBUtils.GetNewOpenConnection())
			{
				// TagCount is selected as a constant 0 because per-ticket counts are not needed
				// here.
				sql = @"SELECT hdTags.TagID, hdTags.Name, 0 AS TagCount
					FROM hdTags
					INNER JOIN hdIssueTags ON hdIssueTags.TagID=hdTags.TagID
					WHERE hdIssueTags.IssueID=@IssueID";
						tags = conn.Query<Tag>(sql, new{ IssueID = ticketId });
			}

            return tags;
		}



        /// <summary>
        /// Get tag list for KB Article
        /// </summary>
        public static IEnumerable<Tag> GetKBArticleTags(int articleId)
        {
            string sql;
            IEnumerable<Tag> tags;
            using (var conn = DBUtils.GetNewOpenConnection())
            {
                sql = @"SELECT hdTags.TagID, hdTags.Name, 0 AS TagCount
					FROM hdTags
					INNER JOIN KBArticleTags ON KBArticleTags.TagID=hdTags.TagID
					WHERE KBArticleTags.ArticleID=@ArticleID";
                tags = conn.Query<Tag>(sql, new { ArticleID = articleId });
            }

            return tags;
        }

		
		

		/// <summary>
		/// Orphan link rows must go first: a link to a deleted issue would otherwise keep its tag
		/// counted as used.
		/// </summary>
		private static void DeleteUnusedTags(int instanceId){
			
			using( var conn = DBUtils.GetNewOpenConnection()){
				// This statement has no instance filter and clears such links for every instance.
				conn.Execute("DELETE FROM hdIssueTags WHERE IssueID NOT IN (SELECT IssueID FROM hdIssues)");

				// A tag is kept while any ticket or article links to it, and only tags of the
				// given instance are deleted.
				conn.Execute(@"DELETE FROM hdTags
						WHERE TagID NOT IN (SELECT TagID FROM hdIssueTags)
						AND  TagID NOT IN (SELECT TagID FROM KBArticleTags)
						AND hdTags.InstanceID=@InstanceID", new{InstanceID = instanceId});
			}

		}
	}



	/// <summary>
	/// Per-instance ticket counts. Instances are built only through GetStatsObject and are shared
	/// through the cache.
	/// </summary>
	public class TicketStats{

		private int _instanceId;

			
		public int TotalTicketsCount {get; set;}


		public int NewTicketsCount {get; set;}


		public int ResolvedTicketsCount {get; set;}
		
		public int UnansweredTicketsCount {get; set;}


		private TicketStats(int instanceId){
			_instanceId = instanceId;
		}


		private void CalculateAll(){
			
			using(var conn = DBUtils.GetNewOpenConnection()){
	
				// The instance id is an int and is concatenated straight into the SQL text. COUNT
				// always yields one row, so First and FirstOrDefault read the same value.
				TotalTicketsCount = conn.Query<int>("SELECT COUNT(IssueID) FROM hdIssues WHERE InstanceID=" + _instanceId).First();

				NewTicketsCount = conn.Query<int>("SELECT COUNT(IssueID) FROM hdIssues WHERE StatusID=1 AND InstanceID=" + _instanceId).FirstOrDefault();

				ResolvedTicketsCount = conn.Query<int>("SELECT COUNT(IssueID) FROM hdIssues WHERE StatusID=3 AND InstanceID=" + _instanceId).FirstOrDefault();

				// Unanswered means a StatusID other than 3 together with either update flag set or
				// StatusID 1.
				UnansweredTicketsCount = conn.Query<int>(@"SELECT COUNT(IssueID) FROM hdIssues WHERE StatusID<>3 
												AND (hdIssues.UpdatedByUser=1 OR hdIssues.UpdatedForTechView=1 OR hdIssues.StatusID=1) 
												AND InstanceID=" + _instanceId).FirstOrDefault();
			}
		}
        
        

		 /// <summary>gets "ticket stats" object, which contains summary info like total ticket count,
        /// etc. This object is cache, and periodically refreshed.
        /// </summary>
        public static TicketStats GetStatsObject(int instanceId){

            // The key "Stats" plus the instance id gives each instance its own entry; a hit
            // returns the shared object without any query.
            var stats = HttpRuntime.Cache["Stats" + instanceId] as TicketStats;
            if (stats != null)
                return stats;

            stats = new TicketStats(instanceId);

            stats.CalculateAll();

			// Absolute expiry three minutes out, with no sliding, so counts can be up to three
			// minutes stale unless ResetStats removes the entry first.
			HttpRuntime.Cache.Add("Stats" + instanceId, stats, null,DateTime.Now.AddMinutes(3), System.Web.Caching.Cache.NoSlidingExpiration,System.Web.Caching.CacheItemPriority.Normal,null);
            
            return stats;
        }

        /// <summary>resets stats cache, forcing a re-calculation
        /// </summary>
        public static void ResetStats(int instanceId){
            HttpRuntime.Cache.Remove("Stats" + instanceId);
        }

        /// <summary>resets *only* the unanswered-stats cache, without a full stat-reset
        /// </summary>
        public static void ResetUnansweredStats(int instanceId)
        {
            // Updates the cached object in place, so every holder of it sees the new count and the
            // three-minute expiry is unchanged. When nothing is cached this does nothing, and the
            // next GetStatsObject computes every count anyway.
            var stats = HttpRuntime.Cache["Stats" + instanceId] as TicketStats;
            if (stats != null)
            {
                using(var conn = DBUtils.GetNewOpenConnection())
					stats.UnansweredTicketsCount = conn.Query<int>(@"SELECT COUNT(IssueID) FROM hdIssues WHERE StatusID<>3 
													AND (hdIssues.UpdatedByUser=1 OR hdIssues.UpdatedForTechView=1 OR hdIssues.StatusID=1) 
													AND InstanceID=" + instanceId).FirstOrDefault();
            }
        }

        /// <summary>resets the ticket counts cached in the current user's session
        /// </summary>
        public static void ResetCurrentSessionStatsCache(){
            // Does nothing outside a request or when session state is off.
            if (HttpContext.Current!=null && HttpContext.Current.Session!=null){
                HttpContext.Current.Session.Remove("SubmittedByMeTicketCount");
                HttpContext.Current.Session.Remove("UnClosedAndAssignedToMeCount");
            }
        }

	}

}
