/*
 * Shows news items as a paged list. With an rss query parameter, it returns them as an RSS 2.0
 * feed instead of the page. Both paths read the same list from
 * BusinessLayer.News.GetNewsList(true).
 */
using NorviNix;
using System;
using System.Text;
using System.Data;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Web.Configuration;
using HelpDesk.BusinessLayer;

namespace HelpDesk
{
	public partial class News : HDPage
	{
		protected string pagerString = "";

		protected void Page_Load(object sender, EventArgs e)
		{
			if (Request.QueryString["rss"] == null)
			{
				BindRepeater();
				aNews.Visible = IsAdmin;
			}
			else
			{
				// Clears any output, writes the feed as XML, and ends the response, so no page
				// markup follows.
				Response.Clear();
				Response.ContentType = "text/xml";
				Response.Write(GetRssXML());
				Response.End();
			}
		}

		private void BindRepeater()
		{
			var pds = new PagedDataSource();
			pds.DataSource = BusinessLayer.News.GetNewsList(true).DefaultView;
			pds.AllowPaging = true;

			int pageNum = 0;

			// A missing or non-numeric page value leaves index 0, the first page. The links below
			// use the zero-based index and display that index plus one.
			if (Request.QueryString["page"] != null)
				int.TryParse(Request.QueryString["page"], out pageNum);

			pds.CurrentPageIndex = pageNum;

			// The pager lists every page. With 3 pages on index 1, it shows 1 as a link, 2 as
			// plain text and 3 as a link. With a single page, no pager string is built.
			if (pds.PageCount > 1)
			{
				divPager.Visible = true;

				for (int i = 0; i < pds.PageCount; i++)
				{
					if (i == pageNum)
					{
						pagerString += " " + (i + 1);
					}
					else
					{
						pagerString += " <a href=\"?Page=" + i + "\">" + (i + 1) + "</a>";
					}
				}
			}

			rptNews.DataSource = pds;
			rptNews.DataBind();
		}

		private string GetRssXML()
		{
			var sb = new StringBuilder();
			sb.AppendLine("<?xml version=\"1.0\"?>");
			sb.AppendLine("<rss version=\"2.0\">");
			sb.AppendLine("<channel>");

			sb.AppendLine("<title>Helpdesk - News</title>");
			sb.AppendLine("<link>" + VariousUtils.GetAndCacheApplicationURL(Context) + "News.aspx</link>");
			sb.AppendLine("<description>HelpDesk - Latest News and Announcements</description>");
			sb.AppendLine("<language>en-us</language>");
			sb.AppendLine("<docs>http://blogs.law.harvard.edu/tech/rss</docs>");
			sb.AppendLine("<generator>Jitbit AspNetForum</generator>");

			var dt = BusinessLayer.News.GetNewsList(true);
			int i = 0;
			foreach (DataRow dr in dt.Rows)
			{
				// The first row's date is used for the channel's pubDate and lastBuildDate.
				if (i == 0)
				{
					// The "r" format produces RFC 1123 dates, which is the form RSS expects.
					sb.AppendLine(string.Format("<pubDate>{0}</pubDate>", ((DateTime)dr["NewsDate"]).ToString("r")));
					sb.AppendLine(string.Format("<lastBuildDate>{0}</lastBuildDate>", ((DateTime)dr["NewsDate"]).ToString("r")));
				}
				i++;
				sb.AppendLine("<item>");
				sb.AppendLine(string.Format("<link>{0}</link>", BusinessLayer.News.GetNewsUrl(Convert.ToInt32(dr["NewsID"]), Context)));
				// The subject is XML-escaped, while the body is converted from BBCode to HTML and
				// placed in CDATA.
				sb.AppendLine("<title>" + System.Security.SecurityElement.Escape(dr["Subject"].ToString()) + "</title>");
				sb.AppendLine(string.Format("<description><![CDATA[{0}]]></description>", StringUtils.BBCode2HTML(dr["Body"].ToString())));
				sb.AppendLine(string.Format("<pubDate>{0}</pubDate>", ((DateTime)dr["NewsDate"]).ToString("r")));

				sb.AppendLine("</item>");
			}

			sb.AppendLine("</channel>");
			sb.AppendLine("</rss>");

			return sb.ToString();
		}
	}
}
