/*
 * Autocomplete endpoint over hdTags that writes, one per line, up to 20 tag names of the current
 * instance that begin with the trimmed q query value.
 */
using System;
using System.Data.SqlClient;
using System.Web;
using Dapper;
using HelpDesk.BusinessLayer;
using NorviNix;

namespace HelpDesk
{
    public class ajaxtagsearch : IHttpHandler, System.Web.SessionState.IRequiresSessionState, System.Web.SessionState.IReadOnlySessionState
    {

        public void ProcessRequest(HttpContext context)
        {
            HttpRequest request = context.Request;
            HttpResponse response = context.Response;
            response.Expires = -1;

            string q = request.QueryString["q"];

            // A missing, empty or all-whitespace q returns nothing.
            if (String.IsNullOrEmpty(q))
                return;

            q = q.Trim();

            if (q.Length < 1)
                return;

            using (SqlConnection cn = DBUtils.GetNewConnection())
            {
                cn.Open();
                // Dapper maps the TagID and Name columns onto Tag by name, and the appended %
                // makes a prefix match, so q "net" returns tags such as "network".
                var tags = cn.Query<Tag>("SELECT TOP 20 TagID, Name FROM hdTags WHERE InstanceID=@InstanceID AND Name LIKE @Name", new { InstanceID = HelpDesk.BusinessLayer.Instance.CurrentInstanceID, Name = q + "%" });
                cn.Close();
                foreach (var tag in tags)
                    response.Write(tag.Name+"\r\n");
            }  
        }

        public bool IsReusable
        {
            // True lets ASP.NET reuse one instance across requests; the handler has no fields, so
            // all its state is local to ProcessRequest.
            get { return true; }
        }
    }
}
