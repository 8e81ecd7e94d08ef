/*
 * Serves the help desk logo as a PNG over HTTP: the image bytes held in settings when present,
 * otherwise the images/logo.png file under the application. Responses may be cached privately for
 * one day, and one handler instance may serve many requests.
 */
using System;
using System.Web;
using System.Web.SessionState;

namespace HelpDesk
{
    public class LogoImage : IHttpHandler, IReadOnlySessionState
    {
        public void ProcessRequest(HttpContext context)
        {
            context.Response.Cache.SetCacheability(HttpCacheability.Private);
            context.Response.Cache.SetMaxAge(new TimeSpan(1, 0, 0, 0));
            context.Response.Cache.SetExpires(DateTime.Now.AddDays(1));
            context.Response.ContentType = "image/png";

            if (BusinessLayer.Settings.LogoImage != null)
            {
                byte[] arr = BusinessLayer.Settings.LogoImage;
                context.Response.OutputStream.Write(arr, 0, arr.Length);
            }
            else
            {
                context.Response.WriteFile(context.Server.MapPath("images/logo.png"));
            }
        }

        public bool IsReusable
        {
            get { return true; }
        }
    }
}
