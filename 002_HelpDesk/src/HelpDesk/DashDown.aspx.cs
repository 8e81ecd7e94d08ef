/*
 * Serves an HTTP handler that fetches the remote resource named by the URL request parameter and
 * returns its bytes to the caller as a binary download. ProcessRequest parses the address.
 * FetchRemote makes the requests and follows redirects one hop at a time. Before each hop
 * connects, IsPublicHttpUri checks that hop's scheme and resolved addresses. A malformed URL, a
 * refused address or an overlong redirect chain ends in a 400 error.
 */
using System;
using System.Data.SqlClient;
using System.Net;
using System.Net.Sockets;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Data.OleDb;
using ActiveUp.Net.Imap4;

namespace HelpDesk
{
    public class getgooglechart : System.Web.IHttpHandler
    {
        public void ProcessRequest(HttpContext context)
        {
            var sUrl = HttpUtility.UrlDecode(context.Request["URL"]);
            Uri target;
            // Only absolute URIs pass, so a relative or malformed value such as "chart.png" is
            // rejected with 400 before any network work.
            if (!Uri.TryCreate(sUrl, UriKind.Absolute, out target))
            {
                throw new HttpException(400, "Bad Request");
            }
            byte[] imageBytes = FetchRemote(target);
            HttpResponse response = context.Response;
            response.ClearContent();
            response.ClearHeaders();
            response.ContentType = "application/octet-stream";
            response.AppendHeader("content-length", imageBytes.Length.ToString());
            response.BinaryWrite(imageBytes);
        }

        private static byte[] FetchRemote(Uri target)
        {
            // hops runs from 0 to 50 inclusive, so at most 51 requests are made; if all 51 are
            // redirects, the loop ends and the 400 below is thrown.
            for (int hops = 0; hops <= 50; hops++)
            {
                IPAddress[] addresses;
                if (!IsPublicHttpUri(target, out addresses))
                {
                    throw new HttpException(400, "Bad Request");
                }
                // A plain http request goes to an address just checked, not to a second look-up of
                // the name, which could answer another one; the Host header keeps the name. An https
                // request keeps the name, which its certificate check needs.
                var request = (HttpWebRequest)WebRequest.Create(target.Scheme == Uri.UriSchemeHttp ? new UriBuilder(target) { Host = addresses[0].ToString() }.Uri : target);
                // Authority keeps the port when it is not the default, so a target on port 8080
                // sends a Host header such as name:8080.
                request.Host = target.Authority;
                // Redirects are followed by hand below so that each new target goes through
                // IsPublicHttpUri again; automatic following would skip that check.
                request.AllowAutoRedirect = false;
                using (var remote = (HttpWebResponse)request.GetResponse())
                {
                    int status = (int)remote.StatusCode;
                    string location = remote.Headers["Location"];
                    // A 3xx response without a Location header is not followed, and its body is
                    // returned like any other response.
                    if (status >= 300 && status < 400 && !string.IsNullOrEmpty(location))
                    {
                        target = new Uri(target, location);
                        continue;
                    }
                    using (var stream = remote.GetResponseStream())
                    using (var buffer = new System.IO.MemoryStream())
                    {
                        stream.CopyTo(buffer);
                        return buffer.ToArray();
                    }
                }
            }
            throw new HttpException(400, "Bad Request");
        }

        private static bool IsPublicHttpUri(Uri uri, out IPAddress[] addresses)
        {
            addresses = null;
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            {
                return false;
            }
            // Every resolved address must pass, not just the first, so a name that answers with a
            // mix of public and private addresses is refused outright.
            addresses = Dns.GetHostAddresses(uri.DnsSafeHost);
            foreach (IPAddress resolved in addresses)
            {
                // An IPv4-mapped IPv6 address is checked as the IPv4 address it stands for.
                IPAddress address = resolved.IsIPv4MappedToIPv6 ? resolved.MapToIPv4() : resolved;
                if (IPAddress.IsLoopback(address) || address.Equals(IPAddress.Any) || address.Equals(IPAddress.IPv6Any)
                    || address.IsIPv6LinkLocal || address.IsIPv6SiteLocal)
                {
                    return false;
                }
                byte[] b = address.GetAddressBytes();
                if (address.AddressFamily == AddressFamily.InterNetwork)
                {
                    if (b[0] == 0 || b[0] == 10 || b[0] == 127
                        || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
                        || (b[0] == 192 && b[1] == 168)
                        || (b[0] == 169 && b[1] == 254))
                    {
                        return false;
                    }
                }
                else if (address.AddressFamily == AddressFamily.InterNetworkV6 && (b[0] & 0xFE) == 0xFC)
                {
                    return false;
                }
            }
            // Reached only when every resolved address has passed all the checks above.
            return true;
        }

        public bool IsReusable { get { return false; } }
    }
}
