/*
 * Static helpers for the business layer. The two URL methods share one lazily created dictionary
 * keyed by instance id and guarded by a lock on the VariousUtils type. A live request always
 * overwrites its instance's entry, while instance records fill an entry only when it is missing.
 * The comment renderers read from the database and return HTML. CryptoUtils adds random codes and
 * MD5 hex digests.
 */
using NorviNix;
using System;
using System.Data;
using System.Linq;
using System.Text;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Web;
using System.Security.Cryptography;


namespace HelpDesk.BusinessLayer
{
	public static class VariousUtils
	{
		private static Dictionary<int, string> _urlsCache;

		public static string GetAndCacheApplicationURL(HttpContext context)
		{
			string currURL = string.Format("{0}://{1}{2}{3}",
				context.Request.Url.Scheme,
				context.Request.Url.Host,
				context.Request.Url.Port == 80 ? string.Empty : ":" + context.Request.Url.Port,
				context.Request.ApplicationPath);

			if (!currURL.EndsWith("/"))
			{
				currURL = currURL + "/";
			}

			lock (typeof(VariousUtils))
			{
				if (_urlsCache == null)
				{
					_urlsCache = new Dictionary<int, string>();
				}

				// Once stored, GetApplicationURL for this id returns this URL without any instance
				// lookups.
				int currInstanceId = Instance.CurrentInstanceID;

				if (!_urlsCache.ContainsKey(currInstanceId))
				{
					_urlsCache.Add(currInstanceId, currURL);
				}
				else
				{
					_urlsCache[currInstanceId] = currURL;
				}

				return currURL;
			}
		}

		public static string GetApplicationURL(int instanceId)
		{
			lock (typeof(VariousUtils))
			{
				if (_urlsCache == null)
				{
					_urlsCache = new Dictionary<int, string>();
				}

				if (_urlsCache.ContainsKey(instanceId))
				{
					return _urlsCache[instanceId];
				}

				// Instance 0 is never looked up, so until a request caches its URL it gets "".
				if (instanceId != 0)
				{
					//if custom domain is defined - use it (check http//).  else - a regular domain.

					string url = Instance.GetInstanceUrlByCustomDomain(Instance.GetInstanceCustomDomain(instanceId));

					if (string.IsNullOrEmpty(url))
						url = Instance.GetInstanceUrlByName(Instance.GetInstanceName(instanceId));

					// Whatever the lookups return is cached, empty included, until a live request
					// for that instance overwrites it.
					_urlsCache.Add(instanceId, url);

					return url;
				}
			}

			return "";
		}

		public static string RenderLastIssueCommentsForAReport(int issueId, int numberOfComments, SqlCommand cmd)
		{
			// Both values are ints, so only numbers enter the SQL text. Comments come newest first
			// by CommentID.
			cmd.CommandText = @"SELECT TOP " + numberOfComments + @" hdComments.CommentDate, hdComments.Body, hdUsers.UserName
						FROM      hdComments LEFT OUTER JOIN
						hdUsers ON hdComments.UserID = hdUsers.UserID
						WHERE     hdComments.IssueID=" + issueId + @"
						ORDER BY hdComments.CommentID DESC";

			SqlDataReader r = cmd.ExecuteReader();
			string res = "";

			while (r.Read())
			{
				// The date uses the short "g" pattern of the current culture. A missing user from
				// the outer join reads as DBNull and renders as an empty name.
				res += string.Format("<span class='commentsAttr'>{0} <b>{1}</b></span>: {2}<br/>",
					Convert.ToDateTime(r["CommentDate"]).ToString("g"),
					HttpUtility.HtmlEncode(r["UserName"].ToString()),
					HttpUtility.HtmlEncode(r["Body"].ToString()));
			}

			// The reader is closed so the caller's command and connection can run further queries.
			r.Close();
			return res;
		}

		/// <summary>
		/// The same rendering on a connection of the caller's, open or closed; it is left as it was.
		/// </summary>
		public static string RenderLastIssueCommentsForAReport(int issueId, int numberOfComments, SqlConnection conn)
		{
			// The finally closes the connection only if this method opened it, even when the query
			// throws.
			bool wasOpen = conn.State == ConnectionState.Open;
			if (!wasOpen) conn.Open();
			try
			{
				using (SqlCommand cmd = new SqlCommand { Connection = conn })
				{
					return RenderLastIssueCommentsForAReport(issueId, numberOfComments, cmd);
				}
			}
			finally
			{
				if (!wasOpen) conn.Close();
			}
		}

		/// <summary>
		/// Parses the posted form for checkboxes named prefix + id with the value "1"
		/// (e.g. cbDel15=1) and returns their ids.
		/// </summary>
		public static List<int> GetCheckedIdsAfterPostback(HttpRequest request, string checkboxPrefix)
		{
			List<int> result = new List<int>();
			foreach (string key in request.Form.Keys)
			{
				if (key != null && key.StartsWith(checkboxPrefix))
				{
					int id = 0;
					// Re-reading the form under prefix+id rejects keys that parse to a different
					// id. For example, "cbDel015" parses to 15 and is dropped unless "cbDel15"
					// itself posted "1".
					if (int.TryParse(key.Substring(checkboxPrefix.Length), out id) && request.Form[checkboxPrefix + id] == "1")
					{
						result.Add(id);
					}
				}
			}
			return result;
		}

		private static readonly System.Text.RegularExpressions.Regex _bbCodeImg = new System.Text.RegularExpressions.Regex(
			@"\[img\](.*?)\[/img\]", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline);

		/// <summary>
		/// The editor sends the address inside [img]...[/img] HTML-encoded (e.g. "&amp;amp;" between
		/// query parameters); this decodes those addresses and leaves the rest of the text as it is.
		/// </summary>
		public static string DecodeBbCodeImgs(this string s)
		{
			if (string.IsNullOrEmpty(s))
				return s;
			// The lazy match decodes each [img]...[/img] pair separately, so text between two
			// images is left as it is.
			return _bbCodeImg.Replace(s, m => "[img]" + HttpUtility.HtmlDecode(m.Groups[1].Value) + "[/img]");
		}

		/// <summary>
		/// Version of the help desk assembly, e.g. "1.0.0.0".
		/// </summary>
		public static string GetVersion()
		{
			return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
		}

		public static int? GetCategorySectionId(int categoryId)
		{
			SqlCommand cmd = DBUtils.GetNewCommandObject();

			cmd.CommandText = "SELECT SectionID FROM hdCategories WHERE CategoryID=" + categoryId;
			cmd.Connection.Open();

			// "as int?" yields null both when no row matches and when SectionID is NULL.
			int? res = cmd.ExecuteScalar() as int?;

			cmd.Connection.Close();

			return res;
		}

		public static DateTime GetCurrTime()
		{
			// ServerTimeOffset is a number of hours added to the server's local clock.
			return DateTime.Now.AddHours(Settings.ServerTimeOffset);
		}

		public static DateTime GetCurrTime(int instanceId)
		{
			return DateTime.Now.AddHours(Settings.GetParticularInstanceSettingsObject(instanceId).ServerTimeOffset);
		}

		public static bool CheckListsForEqualContent(List<int> a, List<int> b)
		{
			bool res = false;

			// Counts must match and each element of a must appear somewhere in b. How many times a
			// value occurs is not compared, so [1,1,2] and [1,2,2] give true.
			if (a.Count == b.Count) 
			{
				if(a.Count==0) 
				{
					return true;
				}

				foreach (int ai in a)
				{
					res = false;
					
					foreach (int bi in b)
					{
						if (ai == bi) 
						{
							res = true;
							break;
						}
					}
					
					if(!res)
						break;
				}

			}

			return res;
		}
		
		public static string FormatCompanyName(string name, int? crmId)
		{
			string linkToCrmCompanyWebPage = null;

			if (crmId != null)
			{
				// CRMBaseUrl is a format string taking the id as {0}. When it is set, it wins over
				// CRMRootUrl.
				if (!string.IsNullOrEmpty(Settings.CRMBaseUrl))
					linkToCrmCompanyWebPage = string.Format(Settings.CRMBaseUrl, crmId);
				else
				if (!string.IsNullOrEmpty(Settings.CRMRootUrl))
					linkToCrmCompanyWebPage = string.Format(Settings.CRMRootUrl + "CompanyView.aspx?CompanyID={0}", crmId);
			}

			return linkToCrmCompanyWebPage == null
					? name
					: string.Format ("<a href=\"{0}\" target=\"_blank\">{1}</a>", linkToCrmCompanyWebPage, name);
		}
	}


	public static class CryptoUtils
	{
		public static string GenerateRandomCode(int length)
		{
			RNGCryptoServiceProvider objRandom = new RNGCryptoServiceProvider();
			string result = "";
			// The pattern holds 32 characters and 256 is divisible by 32, so each character is
			// equally likely. For example, byte 200 gives 200 % 32 = 8, which is 'J'.
			string strPattern = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
			int strLength = strPattern.Length;
			byte[] randomByte = new byte[1];

			for (int i = 0; i < length; i++)
			{
				objRandom.GetBytes(randomByte);
				result = result + strPattern.Substring(randomByte[0] % strLength, 1);
			}

			return result;
		}

		public static string MD5Hash(string input)
		{
			MD5 md5 = new MD5CryptoServiceProvider();

			byte[] buffer = System.Text.Encoding.UTF8.GetBytes(input);

			buffer = md5.ComputeHash(buffer);

			System.Text.StringBuilder sb = new System.Text.StringBuilder();

			foreach (byte b in buffer)
			{
				// Each byte becomes two lowercase hex digits, so the 16-byte hash gives 32
				// characters.
				sb.Append(b.ToString("x2").ToLower());
			}

			return sb.ToString();
		}
	}
}
