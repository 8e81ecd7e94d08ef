/*
 * Serves a stored attachment by FileID: the row's name, bytes and ticket are read, and the bytes
 * are written only if the current user may view that ticket. The content type comes from the file
 * extension, and types other than the listed images are sent with a download header.
 */
using NorviNix;
using System;
using System.Web;
using System.Web.SessionState;
using System.Data.SqlClient;
using HelpDesk.BusinessLayer;

namespace HelpDesk
{
    public class GetAttachment : IHttpHandler, IReadOnlySessionState, IRequiresSessionState
    {
        private int _fileID;

        public void ProcessRequest(HttpContext context)
        {
            // A missing or non-numeric FileID is answered with 404, as is an ID with no row below.
            if (!int.TryParse(context.Request.QueryString["FileID"], out _fileID))
            {
                context.Response.StatusCode = 404;
                return;
            }

            using (SqlCommand cmd = new SqlCommand())
            {
                using (var conn = new SqlConnection(DBUtils._connStr))
                {
                    cmd.Connection = conn;
                    cmd.CommandText = @"SELECT FileName, FileData, IssueID FROM hdFileAttachments WHERE FileID=" + _fileID;
                    conn.Open();

                    var dr = cmd.ExecuteReader();
                    if (!dr.Read())
                    {
                        dr.Close();
                        conn.Close();
                        context.Response.StatusCode = 404;
                        return;
                    }

                    // All three values are read before the reader and connection close, so the
                    // permission check runs after the connection is released.
                    var issueID = Convert.ToInt32(dr["IssueID"]);
                    var bytes = (byte[])dr["FileData"];
                    var filename = dr["FileName"].ToString();
                    dr.Close();
                    conn.Close();

                    // When the check fails nothing is written, leaving an empty response with the
                    // default status.
                    if (TicketUtils.CheckTicketViewPermissionsForCurrentUserId(issueID, true))
                    {
                        string type = GetContentType(filename);
                        context.Response.ContentType = type;
                        if (type == "application/octet-stream")
                        {
                            context.Response.AppendHeader("Content-Disposition", "attachment;filename=\"" + filename + "\";");
                        }
                        context.Response.AddHeader("Content-Length", bytes.Length.ToString());

                        context.Response.BinaryWrite(bytes);
                    }
                }
            }
        }

        /// <summary>
        /// Takes the text after the last dot, lower-cased: "photo.JPG" gives "jpg" and image/jpeg.
        /// A name without a dot is taken whole, since LastIndexOf returns -1, and ends as
        /// application/octet-stream.
        /// </summary>
        public static string GetContentType(string filename)
        {
            string fileExt = filename.Substring(filename.LastIndexOf(".") + 1).ToLower();
            switch (fileExt)
            {
                case "png": return "image/png";
                case "jpg": return "image/jpeg";
                case "jpeg": return "image/jpeg";
                case "gif": return "image/gif";
                default: return "application/octet-stream";
            }
        }

        public bool IsReusable
        {
            get
            {
                return true;
            }
        }
    }
}
