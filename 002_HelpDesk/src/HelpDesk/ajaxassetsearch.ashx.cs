/*
 * Autocomplete endpoint that writes, as plain text one per line, up to 20 asset model names from
 * the current instance that begin with the q query value.
 */
using System;
using System.Data.SqlClient;
using System.Web;
using Dapper;
using NorviNix;

namespace HelpDesk
{
    public class ajaxassetsearch : IHttpHandler, System.Web.SessionState.IRequiresSessionState, System.Web.SessionState.IReadOnlySessionState
    {

        public void ProcessRequest(HttpContext context)
        {
            HttpRequest request = context.Request;
            HttpResponse response = context.Response;
            // Expires = -1 marks the response as already expired, so the browser fetches
            // suggestions again instead of caching them.
            response.Expires = -1;

            string q = request.QueryString["q"];

            // A missing, empty or all-whitespace q ends the request with an empty response.
            if (String.IsNullOrEmpty(q))
                return;

            q = q.Trim();

            if (q.Length < 1)
                return;

            using (SqlConnection cn = DBUtils.GetNewConnection())
            {
                cn.Open();
                // The appended % turns the match into a prefix match, so q "Lap" matches "Laptop
                // 15".
                var assets = cn.Query("SELECT TOP 20 ItemID, ModelName as Name FROM hdAssets WHERE InstanceID=@InstanceID AND ModelName LIKE @Name",new {InstanceID = HelpDesk.BusinessLayer.Instance.CurrentInstanceID, Name = q+"%"});
                cn.Close();
                foreach (var asset in assets)
                    response.Write(asset.Name + "\r\n");
            }  
        }

        public bool IsReusable
        {
            // Returning false makes ASP.NET create a new handler instance for each request.
            get { return false; }
        }
    }
}
