/*
 * Exposes ticket and user operations as WCF JSON GET endpoints that do no work themselves. Each
 * operation rebuilds its arguments into a query string, URL-encoding the string ones, and answers
 * with an HTTP 302 to the matching route under ~/API, where the request is actually handled. The
 * return values (null or 0) never reach the client, because Redirect suppresses the response body.
 * APIServiceHostFactory turns the type name given by the .svc file into a hosted service.
 */
using System;
using System.Data.SqlClient;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Web;
using System.Web;
using Dapper;
using HelpDesk.BusinessLayer;
using HelpDesk.Models;
using NorviNix;

namespace HelpDesk
{
    /// <summary>
    /// WebServiceHostFactory for API.svc: Mono's factory leaves out the overload the .svc handler calls (with the
    /// service's type name), so this one finds the type and hosts it as WebServiceHostFactory does.
    /// </summary>
    public class APIServiceHostFactory : WebServiceHostFactory
    {
        public override ServiceHostBase CreateServiceHost(string constructorString, Uri[] baseAddresses)
        {
            // Passing true to Type.GetType makes it throw when the name cannot be resolved, so a
            // null type never reaches the base overload. A name without an assembly is looked up
            // in the calling assembly and mscorlib only.
            return CreateServiceHost(Type.GetType(constructorString, true), baseAddresses);
        }
    }

    /// <summary>
    /// WebGet without a UriTemplate maps each operation to its own name and binds the query-string
    /// parameters to the method arguments by name.
    /// </summary>
    [ServiceContract]
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    public class API
    {
        /// <summary>
        /// Redirects as HttpResponse.Redirect does, through the WCF response: Mono's WCF runs the operations without
        /// the request's HttpContext. The operations return right after it.
        /// </summary>
        static void Redirect(string url, bool endResponse = true)
        {
            // WebOperationContext.Current is set only while a WCF operation runs, so this must be
            // called from inside an operation.
            var response = WebOperationContext.Current.OutgoingResponse;
            // This sends 302 Found with a Location header, and a client that follows redirects
            // re-issues the GET against that URL.
            response.StatusCode = System.Net.HttpStatusCode.Redirect;
            response.Location = url;
            response.SuppressEntityBody = true; // an empty body would make Mono's WCF fail
        }

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        public string AddTicketFromEmail(string sharedSecret, string submitterEmail, int categoryId, string subject, string body)
        {
            // UrlEncode keeps characters such as & or = in a subject or body from splitting the
            // query string, while the int categoryId needs no encoding. ToAbsolute resolves ~
            // against the application root, so an application at /helpdesk yields
            // /helpdesk/API/AddTicketFromEmail/?sharedSecret=...
            Redirect(VirtualPathUtility.ToAbsolute(String.Format("~/API/AddTicketFromEmail/?sharedSecret={0}&submitterEmail={1}&categoryId={2}&subject={3}&body={4}", HttpUtility.UrlEncode(sharedSecret), HttpUtility.UrlEncode(submitterEmail), categoryId, HttpUtility.UrlEncode(subject), HttpUtility.UrlEncode(body))), endResponse: true);
            // The client sees only the redirect, because the body is suppressed and this value is
            // discarded.
            return null;
        }

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        public ViewTicketModel GetTicket(string sharedSecret, int ticketId)
        {
            // Here the ticket id goes in the path rather than the query string: ticketId 42 gives
            // ~/API/GetTicket/42?sharedSecret=...
            Redirect(VirtualPathUtility.ToAbsolute("~/API/GetTicket/" + ticketId + "?sharedSecret=" + HttpUtility.UrlEncode(sharedSecret)), endResponse: true);
            return null;
        }
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        public string AddTicketFromUsername(string sharedSecret, string submitterUsername, int categoryId, string subject, string body)
        {
            Redirect(VirtualPathUtility.ToAbsolute(String.Format("~/API/AddTicketFromUsername/?sharedSecret={0}&submitterUsername={1}&categoryId={2}&subject={3}&body={4}", HttpUtility.UrlEncode(sharedSecret), HttpUtility.UrlEncode(submitterUsername), categoryId, HttpUtility.UrlEncode(subject), HttpUtility.UrlEncode(body))), endResponse: true);
            return null;
        }

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        public int AddUser(string sharedSecret, string username, string password, string email, string firstName, string lastName, string phone, string location, bool sendWelcomeEmail)
        {
            // String.Format writes the bool sendWelcomeEmail as True or False in the URL.
            Redirect(VirtualPathUtility.ToAbsolute(String.Format("~/API/AddUser?sharedSecret={0}&username={1}&password={2}&email={3}&firstName={4}&lastName={5}&phone={6}&location={7}&sendWelcomeEmail={8}", HttpUtility.UrlEncode(sharedSecret), HttpUtility.UrlEncode(username), HttpUtility.UrlEncode(password), HttpUtility.UrlEncode(email), HttpUtility.UrlEncode(firstName), HttpUtility.UrlEncode(lastName), HttpUtility.UrlEncode(phone), HttpUtility.UrlEncode(location), sendWelcomeEmail)), endResponse: true);
            return 0;
        }

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        public void SetCustomFieldValue(string sharedSecret, int ticketId, int fieldId, string fieldValue)
        {
            // Convert.ToString returns a string argument unchanged, and String.Format writes a
            // null argument as empty text, so a null fieldValue is sent as an empty fieldValue=
            // parameter.
            Redirect(VirtualPathUtility.ToAbsolute(String.Format("~/API/SetCustomFieldValue?sharedSecret={0}&ticketId={1}&fieldId={2}&fieldValue={3}", HttpUtility.UrlEncode(sharedSecret), ticketId, fieldId, HttpUtility.UrlEncode(Convert.ToString(fieldValue)))));
        }
    }
}
