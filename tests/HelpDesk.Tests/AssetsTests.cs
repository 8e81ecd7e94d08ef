// The asset inventory (Assets.aspx), the asset search, and assets on tickets and users, over HTTP against
// the copied site, with the asset types, manufacturers and suppliers the product's script seeds.
using System;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using HelpDesk.BusinessLayer;
using NUnit.Framework;
using Browser = HelpDesk.Tests.Visitor;

namespace HelpDesk.Tests
{
    /// <summary>
    /// Each test drives Assets.aspx as a WebForms postback through Browser. Model names get a
    /// random suffix, so tests sharing one database never match each other's rows.
    /// </summary>
    public class AssetsTests
    {
        const string P = Browser.P;
        static int Seeded(string table, string idColumn, string name) =>
            Convert.ToInt32(TestEnvironment.Execute("SELECT " + idColumn + " FROM " + table + " WHERE Name=@p0 AND InstanceID=0", name));
        /// <summary>
        /// The delete test expects this to give null once the row is gone.
        /// </summary>
        static object ItemId(string model) => TestEnvironment.Execute("SELECT ItemID FROM hdAssets WHERE ModelName=@p0", model);

        /// <summary>Adds an asset through the page's add form; returns the page the post answers with.</summary>
        static string Add(Browser admin, string model, string quantity = "2", string location = "Room 1")
        {
            // The add form is posted back from this freshly fetched page.
            string page = admin.Page("Assets.aspx");
            // Each added asset is a Computer from Generic via Local reseller, and its serial is
            // "SN-" plus the model. The delete test relies on this; the edit and export tests rely
            // on the column values set here.
            var response = admin.PostBack("Assets.aspx", page,
                P + "ddlTypesNew", Seeded("hdAssetTypes", "TypeID", "Computer").ToString(),
                P + "ddlManufacturersNew", Seeded("hdAssetManufacturers", "ManufacturerID", "Generic").ToString(),
                P + "ddlSuppliersNew", Seeded("hdAssetSuppliers", "SupplierID", "Local reseller").ToString(),
                P + "tbModelName", model, P + "tbQuantity", quantity, P + "tbNewSerialNumber", "SN-" + model,
                P + "tbNewLocation", location, P + "tbNewComments", "", P + "btnAdd", "Add");
            Assert.That(response.StatusCode, Is.EqualTo(HttpStatusCode.OK));
            return response.Content.ReadAsStringAsync().Result;
        }

        /// <summary>
        /// Six hex characters of a new Guid, for example "Laptop 3f9a1c".
        /// </summary>
        static string Unique(string name) => name + " " + Guid.NewGuid().ToString("N").Substring(0, 6);

        [Test]
        public void AddedAssetIsListedWithItsTypeManufacturerAndSupplier()
        {
            string model = Unique("Laptop");
            string page = Add(new Browser(), model);
            // The grid row's cells run Type, Model, Manufacturer, Supplier, Quantity, Serial.
            Assert.That(page, Does.Contain("<td>Computer</td><td>" + model + "</td><td>Generic</td><td>Local reseller</td><td>2</td><td>SN-" + model + "</td>"));
            Assert.That(page, Does.Contain("add new (disabled in demo)..."), "new types stay disabled in this build");
        }

        [Test]
        public void FilterByNameAndLocation()
        {
            var admin = new Browser();
            string first = Unique("Filtered"), second = Unique("Filtered");
            // Both names start with "Filtered", so only the location "Cellar " plus first, which
            // is unique, separates them. The check looks for ">" + second + "<" to find second as
            // a cell of its own.
            Add(admin, first, location: "Cellar " + first);
            string page = Add(admin, second, location: "Attic");
            string filtered = admin.PostBack("Assets.aspx", page, P + "tbNameFilter", "Filtered", P + "tbLocationFilter", "Cellar " + first,
                P + "btnFilter", "Filter").Content.ReadAsStringAsync().Result;
            Assert.That(filtered, Does.Contain(first).And.Not.Contain(">" + second + "<"));
        }

        [Test]
        public void InlineEditSavesTheRow()
        {
            var admin = new Browser();
            string model = Unique("Editable");
            string page = Add(admin, model);
            int id = Convert.ToInt32(ItemId(model));
            // the grid's "edit" link of the row, then its "save" link
            string row = Regex.Match(page, "<td>" + id + "</td><td>[^<]*</td><td>" + Regex.Escape(model) + "</td>.*?</tr>", RegexOptions.Singleline).Value;
            // The row's first postback link is its "edit" link; its quotes are HTML-encoded as
            // &#39;.
            string edit = Regex.Match(row, "__doPostBack\\(&#39;([^&]+)&#39;").Groups[1].Value;
            page = admin.PostBack("Assets.aspx", page, "__EVENTTARGET", edit, "__EVENTARGUMENT", "").Content.ReadAsStringAsync().Result;
            // Strips the trailing "ctl00" from the edit target and keeps the row prefix through
            // its last "$". For example, "gv$ctl03$ctl00" gives "gv$ctl03$", which names the edit
            // fields below.
            string item = Regex.Match(edit, @"^(.*\$)ctl00$").Groups[1].Value;
            string save = Regex.Match(page, "__doPostBack\\(&#39;([^&]+)&#39;,&#39;&#39;\\)\">save<").Groups[1].Value;
            // Field names follow the grid's generated ids: ctl00 is the model and ctl02 the
            // location.
            var response = admin.PostBack("Assets.aspx", page, "__EVENTTARGET", save, "__EVENTARGUMENT", "",
                item + "ddlTypesEdit", Seeded("hdAssetTypes", "TypeID", "Monitor").ToString(), item + "ctl00", model + " v2",
                item + "tbQuantity", "9", item + "ctl02", "Room 9");
            Assert.That(response.StatusCode, Is.EqualTo(HttpStatusCode.OK));
            Assert.That(TestEnvironment.Execute("SELECT ModelName + '|' + CAST(Quantity AS nvarchar(10)) + '|' + Location FROM hdAssets WHERE ItemID=@p0", id),
                Is.EqualTo(model + " v2|9|Room 9"));
            Assert.That(TestEnvironment.Execute("SELECT TypeID FROM hdAssets WHERE ItemID=@p0", id), Is.EqualTo(Seeded("hdAssetTypes", "TypeID", "Monitor")));
        }

        [Test]
        public void DeleteCheckedRemovesOnlyTheCheckedAsset()
        {
            var admin = new Browser();
            string kept = Unique("Kept"), deleted = Unique("Deleted");
            Add(admin, kept);
            string page = Add(admin, deleted);
            string button = Regex.Match(page, "name=\"([^\"]+btnDel)\"").Groups[1].Value;
            // Each row's checkbox is named "cbDel" plus its ItemID. Only the deleted asset's box
            // is sent, and the button's name is read from the page.
            admin.PostBack("Assets.aspx", page, "cbDel" + ItemId(deleted), "1", button, "Delete checked");
            Assert.That(ItemId(deleted), Is.Null);
            Assert.That(ItemId(kept), Is.Not.Null);
        }

        [Test]
        public void ExportToCsvAnswersWithTheAssets()
        {
            var admin = new Browser();
            string model = Unique("Exported");
            // A location with quotes and a comma checks CSV quoting: the field is wrapped in
            // quotes and inner quotes are doubled, giving "Room ""2"", east".
            Add(admin, model + " quoted", location: "Room \"2\", east");
            string page = Add(admin, model, quantity: "3");
            var response = admin.PostBack("Assets.aspx", page, P + "btnExportToCSV", "Export to CSV");
            Assert.That(response.Content.Headers.ContentType.MediaType, Is.EqualTo("text/csv"));
            string csv = response.Content.ReadAsStringAsync().Result;
            Assert.That(csv, Does.StartWith("ModelName,Quantity,SerialNumber,Location,Comments,Manufacturer,ManufacturerID,Supplier,Type\r\n"));
            Assert.That(csv, Does.Contain(model + ",3,SN-" + model + ",Room 1,,Generic," + Seeded("hdAssetManufacturers", "ManufacturerID", "Generic") + ",Local reseller,Computer\r\n"));
            Assert.That(csv, Does.Contain(model + " quoted,2,SN-" + model + " quoted,\"Room \"\"2\"\", east\",,Generic,"));
        }

        [Test]
        public void AssetSearchCompletesModelNames()
        {
            var admin = new Browser();
            string model = Unique("Searchable");
            Add(admin, model);
            // The first twelve characters are "Searchable", a space and one hex character. The
            // answer is one name per CRLF-ended line.
            Assert.That(admin.Page("ajaxassetsearch.ashx?q=" + Uri.EscapeDataString(model.Substring(0, 12))).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries),
                Does.Contain(model));
            Assert.That(admin.Page("ajaxassetsearch.ashx?q=" + Uri.EscapeDataString(model.Substring(1))), Is.Empty, "names are matched from their start");
        }

        [Test]
        public void TechnicianLinksAnAssetToATicketAndUnlinksIt()
        {
            var admin = new Browser();
            string model = Unique("Linked");
            Add(admin, model);
            int ticket = admin.NewTicket("asset ticket " + model, 1);
            string links = "SELECT COUNT(*) FROM hdAssetIssues WHERE IssueID=@p0 AND ItemID=@p1";

            // "Linked " is seven characters, so Substring(7) is the six-character suffix, for
            // example "asset3f9a1c".
            UserUtils.AddNewUser("asset" + model.Substring(7), "pw-asset", "asset" + model.Substring(7) + "@localhost", "A", "User", "", "", "", 0, false);
            // The plain user posts first, so a later link by the admin cannot hide a link the user
            // made.
            new Browser("asset" + model.Substring(7), "pw-asset").Post("Ticket/AddRelatedAsset", "ticketId", ticket.ToString(), "value", model);
            Assert.That(TestEnvironment.Execute(links, ticket, ItemId(model)), Is.EqualTo(0), "a plain user links nothing");

            admin.Post("Ticket/AddRelatedAsset", "ticketId", ticket.ToString(), "value", model);
            Assert.That(TestEnvironment.Execute(links, ticket, ItemId(model)), Is.EqualTo(1));
            Assert.That(admin.Page("Ticket/ViewTicket/" + ticket), Does.Contain("<span>" + model + "</span>"), "the ticket lists its assets");
            admin.Post("Ticket/RemoveRelatedAsset", "ticketId", ticket.ToString(), "value", model);
            Assert.That(TestEnvironment.Execute(links, ticket, ItemId(model)), Is.EqualTo(0));
            Assert.That(admin.Page("Ticket/ViewTicket/" + ticket), Does.Not.Contain("<span>" + model + "</span>"));
        }

        [Test]
        public void UsersAssetsAreListedOnTheirProfile()
        {
            var admin = new Browser();
            string model = Unique("Owned");
            Add(admin, model);
            // "Owned " is six characters, so Substring(6) is again the random suffix.
            int userId = UserUtils.AddNewUser("owner" + model.Substring(6), "pw-owner", "owner" + model.Substring(6) + "@localhost", "O", "Wner", "", "", "", 0, false);
            // no screen of this build hands an asset to a user: the row is written as the product's table holds it
            TestEnvironment.Execute("INSERT INTO hdAssetUsers (ItemID, UserID) VALUES (@p0, @p1)", ItemId(model), userId);
            // The profile shows each asset as "Type: Manufacturer Model (Serial)".
            Assert.That(admin.Page("ViewUser.aspx?UserID=" + userId), Does.Contain("Computer: Generic " + model + " (SN-" + model + ")"));
            Assert.That(admin.Page("User/View/" + userId), Does.Contain(model));
        }
    }
}
