/*
 * Ties the web application's lifecycle together. On start it registers the MVC routes, starts the
 * mail checker and calls Start on TicketAutoCloser, TicketEscalator and TicketScheduler. The first
 * request that carries a URL builds a ping address from the application URL, stores it in the
 * static _urlToPing and starts KeepAlive with it. Application_End stops the mail checker and then
 * pings that address once more. An oversized upload gets a plain message instead of an error
 * report; any other error is reported, and a TypeInitializationException also unloads the app
 * domain.
 */
using NorviNix;
using System;
using System.Web;
using System.Web.SessionState;
using System.DirectoryServices;
using System.Web.Security;
using System.Security.Principal;
using HelpDesk.BusinessLayer;
using System.Threading;
using System.Web.Mvc;
using System.Web.Routing;

namespace HelpDesk
{
    public class Global : System.Web.HttpApplication
    {
        /// <summary>
        /// Compared against the ErrorCode of both the outer HttpUnhandledException and the inner
        /// HttpException in IsMaxRequestExceededException.
        /// </summary>
        const int TimedOutExceptionCode = unchecked((int)0x80004005);

        /// <summary>
        /// Null until a request with a URL arrives; once set it is not recomputed, so KeepAlive is
        /// started once per app domain.
        /// </summary>
        private static string _urlToPing = null;

        private static Timer _escalationTimer;
        private static Timer _recurringTimer;        
        private static TicketAutoCloser _ticketAutoCloser;
        private static TicketEscalator _ticketEscalator;
        private static TicketScheduler _ticketScheduler;
        protected void Application_Start(Object sender, EventArgs e)
        {
            _urlToPing = null;
            RegisterRoutes(RouteTable.Routes);
            StartMailChecker();
            TicketAutoCloser.Start();
            TicketEscalator.Start();
            TicketScheduler.Start();
        }
        /// <summary>
        /// The MVC screens: {controller}/{action}/{id}, with ViewTicket reached by ticketId as well as by id
        /// </summary>
        public static void RegisterRoutes(RouteCollection routes)
        {
            routes.IgnoreRoute("{resource}.axd/{*pathInfo}");
            // Routes are tried in order, so this one must stay ahead of Default for
            // Ticket/ViewTicket/7 to bind 7 to ticketId instead of id.
            routes.MapRoute("ViewTicket", "Ticket/ViewTicket/{ticketId}", new { controller = "Ticket", action = "ViewTicket" });
            routes.MapRoute("Default", "{controller}/{action}/{id}", new { controller = "Tickets", action = "Index", id = UrlParameter.Optional });
        }

        protected void Application_End(Object sender, EventArgs e)
        {
            StopMailChecker();

            // If the application ends before serving any request with a URL, nothing is pinged.
            if (_urlToPing != null)
            {
                KeepAlive.PingUrl(_urlToPing);
            }
        }


        protected void Application_Error(object sender, EventArgs e)
        {
            Exception exc = Server.GetLastError();
            // The error is cleared so no error page or report follows; the message is written and
            // Response.End stops the request there.
            if (IsMaxRequestExceededException(exc))
            {
                // Handle it
                Server.ClearError();
                Response.Write("You're uploading a file that is too big. Please contact the server admin so he changes the \"maxRequestLength\" settings in .config file");
                Response.End();
                return;
            }
            ExceptionHandler.SendErrorReport(exc);
            
            // This fixes the TypeInitializationException
            if (exc is TypeInitializationException)
            {
                // A type whose static initializer threw stays unusable for the rest of the app
                // domain, so unloading lets the next request start a fresh domain that runs the
                // initializer again.
                HttpRuntime.UnloadAppDomain();
            }
        }


        protected void Application_BeginRequest(Object Sender,EventArgs e)
        {
            // A request that can't supply an address is skipped; a later request tries again while
            // _urlToPing is still null.
            if (_urlToPing == null)
            {
                if (HttpContext.Current == null)
                {
                    return;
                }

                if (HttpContext.Current.Request.Url == null)
                {
                    return;
                }

                string appUrl = VariousUtils.GetAndCacheApplicationURL(HttpContext.Current);
                // The handler name is appended with no separator, so the result is only well
                // formed when appUrl ends with a slash.
                _urlToPing = appUrl + "ajaxutils.ashx";
                KeepAlive.Start(_urlToPing);
            }
        }

        /// <summary>
        /// The mail checker's timer lives in MailChecker; these stay for the pages that restart
        /// it through the application object.
        /// </summary>
        public void StartMailChecker()
        {
            MailChecker.StartMailChecker();
        }

        public void StopMailChecker()
        {
            MailChecker.StopMailChecker();
        }

        private static bool IsMaxRequestExceededException(Exception e)
        {
            Exception inner;
            
            HttpUnhandledException uhe = e as HttpUnhandledException;
            // Only one level is unwrapped: an HttpUnhandledException carrying the code is judged
            // by its inner exception, and anything else is judged as it is.
            if (uhe != null && uhe.ErrorCode == TimedOutExceptionCode)
            {
                inner = uhe.InnerException;
            }
            else
            {
                inner = e;
            }

            HttpException he = inner as HttpException;
            // A request that is too large is recognised by its error code together with a stack
            // trace that passes through the request reader: GetEntireRawContent, or MakeInputStream on Mono.
            if (he != null && he.ErrorCode == TimedOutExceptionCode && (he.StackTrace.Contains("GetEntireRawContent") || he.StackTrace.Contains("MakeInputStream")))
            {
                return true;
            }
            return false;

        }
        
    }
}
