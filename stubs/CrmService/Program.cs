// The CRM web service stand-in for runs and tests here (the CRM can't be had): a SOAP endpoint on 127.0.0.1 that answers
// GetCompaniesList(sharedSecret) with the companies of its data file, and a SOAP fault for a wrong shared secret.
// Usage: CrmService <port> <shared secret> [companies file: one "id,name" a line; default companies.csv beside it]
using System.Data;
using System.Net;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace CrmServiceStandIn;

static class Program
{
    const string Soap = "http://schemas.xmlsoap.org/soap/envelope/";

    static void Main(string[] args)
    {
        int port = int.Parse(args[0]);
        string secret = args[1];
        string file = args.Length > 2 ? args[2] : Path.Combine(AppContext.BaseDirectory, "companies.csv");
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Console.WriteLine($"CRM web service stand-in on http://127.0.0.1:{port}/ (any path ending in webservice.asmx)");
        while (true)
        {
            var context = listener.GetContext();
            try { Answer(context, secret, file); }
            catch (Exception e) { Console.Error.WriteLine(e); }
            finally { context.Response.Close(); }
        }
    }

    static void Answer(HttpListenerContext context, string secret, string file)
    {
        var response = context.Response;
        if (context.Request.HttpMethod != "POST" || !context.Request.Url.AbsolutePath.EndsWith("webservice.asmx", StringComparison.OrdinalIgnoreCase))
        {
            response.StatusCode = 404;
            return;
        }
        var request = new XmlDocument();
        request.Load(context.Request.InputStream);
        var ns = new XmlNamespaceManager(request.NameTable);
        ns.AddNamespace("soap", Soap);
        // the operation element names the service's namespace; the answer uses the same one
        var call = request.SelectSingleNode("/soap:Envelope/soap:Body/*", ns) as XmlElement;
        string given = call?.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.LocalName == "sharedSecret")?.InnerText;

        response.ContentType = "text/xml; charset=utf-8";
        using var writer = XmlWriter.Create(response.OutputStream, new XmlWriterSettings { Encoding = new UTF8Encoding(false) });
        writer.WriteStartElement("soap", "Envelope", Soap);
        writer.WriteStartElement("soap", "Body", Soap);
        if (call == null || call.LocalName != "GetCompaniesList" || given != secret)
        {
            response.StatusCode = 500;
            writer.WriteStartElement("soap", "Fault", Soap);
            writer.WriteElementString("faultcode", call?.LocalName == "GetCompaniesList" ? "soap:Client" : "soap:Server");
            writer.WriteElementString("faultstring", call?.LocalName == "GetCompaniesList" ? "Invalid shared secret" : "Unknown operation");
            writer.WriteElementString("detail", "");
            writer.WriteEndElement();
        }
        else
        {
            var table = new DataTable("Companies");
            table.Columns.Add("CompanyID", typeof(int));
            table.Columns.Add("Name", typeof(string));
            foreach (var line in File.ReadAllLines(file).Where(l => l.Trim() != ""))
            {
                var parts = line.Split(',', 2);
                table.Rows.Add(int.Parse(parts[0].Trim()), parts[1].Trim());
            }
            table.AcceptChanges();
            writer.WriteStartElement("GetCompaniesListResponse", call.NamespaceURI);
            writer.WriteStartElement("GetCompaniesListResult", call.NamespaceURI);
            ((IXmlSerializable)table).WriteXml(writer);
            writer.WriteEndElement();
            writer.WriteEndElement();
        }
        writer.WriteEndElement();
        writer.WriteEndElement();
    }
}
