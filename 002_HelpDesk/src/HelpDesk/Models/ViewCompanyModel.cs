/*
 * Gathers what a company page shows, all read in the constructor: the company row, its users, a
 * count of the tickets its users submitted, and up to ten tickets from the full ticket list
 * filtered by this company.
 */
namespace HelpDesk.Models
{
    using System.Collections.Generic;
    using System.Data.SqlClient;
    using System.Linq;

    using BusinessLayer;

    using Dapper;

    using NorviNix;

    public class CompanyInfo
    {
        public int CompanyID { get; set; }
        public string Name { get; set; }
        public string EmailDomain { get; set; }
        public string Notes { get; set; }
        public int CRMID { get; set; }
    }

    public class ViewCompanyModel
    {
        public CompanyInfo CompanyInfo {get; set;}
        public IEnumerable<UserInfo> Users { get; set; }
        public IEnumerable<dynamic> Tickets { get; set; }
        public bool ShowAllTicketsLink { get; set; }
        public int SubmittedTicketsCount { get; set; }

        public ViewCompanyModel(int companyId)
        {
            using (var conn = DBUtils.GetNewOpenConnection())
            {
                // Single throws when the company is not found in the current instance, so building
                // the model for an unknown id fails rather than leaving CompanyInfo null.
                this.CompanyInfo = conn.Query<CompanyInfo>(@"SELECT CompanyID, Name, EmailDomain, Notes, CRMID FROM hdCompanies WHERE CompanyId = @companyId AND InstanceID = @instanceId", new { companyId = companyId, instanceId = Instance.CurrentInstanceID }).Single();
                this.Users = conn.Query<UserInfo>(@"SELECT UserID, UserName, Email, FirstName, LastName from hdUsers WHERE CompanyID = @companyId AND InstanceID = @instanceId ORDER BY Username DESC", new { companyId = companyId, instanceId = Instance.CurrentInstanceID });
                // Counts hdIssues rows whose submitting user belongs to the company; this count is
                // separate from the ticket list built below.
                this.SubmittedTicketsCount = conn.Query<int>("SELECT COUNT(*) as SubmittedTicketsCount FROM hdIssues JOIN hdUsers on hdUsers.UserID = hdIssues.UserID WHERE hdUsers.CompanyID = @companyId", new { companyId = companyId }).Single();
                
                var ticketsModel = new TicketsModel(ListMode.ShowAll, null, null, null, null, companyId, null, null, null, null, -3, false, 0, null, false);

                // With more than ten tickets, only the first ten are kept and the link is turned
                // on. So 25 tickets show 10 with the link, while exactly 10 show all of them
                // without it.
                if (ticketsModel.Grid.Tickets.Count > 10)
                {
                    this.Tickets = ticketsModel.Grid.Tickets.Take(10);
                    this.ShowAllTicketsLink = true;
                }
                else
                {
                    this.Tickets = ticketsModel.Grid.Tickets;
                }
            }
        }
    }
}
