/*
 * Shows and edits the recurrence schedule of one ticket, named by the TicketID query string.
 * Page_Load runs on every request: it loads any existing schedule into fields, toggles the
 * scheduled and not-scheduled labels, the link and the delete button, and fills the form on first
 * load only. The save and delete handlers rely on those fields, then redirect to the ticket view.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Collections.Generic;

namespace HelpDesk
{
    public partial class TicketSchedule : HDPage
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            ActiveMenuElement = MenuElements.Tickets;

            // int.Parse throws if TicketID is missing or not numeric. Because this runs on
            // postbacks too, the button handlers always see the current schedule.
            _ticketId = int.Parse(Request.QueryString["TicketID"]);
            _originalTicketInfo = HelpDesk.BusinessLayer.TicketScheduler.GetScheduledTicketOriginal(_ticketId);
            lnkOriginal.Visible = lblScheduled.Visible = btnDelete.Visible = (_originalTicketInfo != null);
            lblNotScheduled.Visible = !lblScheduled.Visible;
                

            if (_originalTicketInfo != null)
            {
                lnkOriginal.HRef = "ViewIssue.aspx?IssueID=" + _originalTicketInfo["IssueID"];
                if (!IsPostBack)
                {
                    ddlRepeatType.SelectedValue = _originalTicketInfo["FreqType"].ToString();
                    // The stored date is shown as yyyy-MM-dd, and btnSave_Click parses it back
                    // with DateTime.Parse.
                    tbDateFrom.Text = ((DateTime)(_originalTicketInfo["FirstRecurrenceDate"])).ToString("yyyy-MM-dd");
                }
            }
        }

        protected void btnSave_Click(object sender, EventArgs e)
        {
            // The selected repeat-type value is cast by number to TicketSchedulePeriod, so the
            // list values must match the enum's numeric values.
            HelpDesk.BusinessLayer.TicketScheduler.AddOrUpdateScheduledTicket(
                HelpDesk.BusinessLayer.Instance.CurrentInstanceID,
                _ticketId,
                DateTime.Parse(tbDateFrom.Text),
                (HelpDesk.BusinessLayer.TicketSchedulePeriod)(int.Parse(ddlRepeatType.SelectedValue)) 
                );
            Response.Redirect("ViewIssue.aspx?IssueID=" + _ticketId);
        }

        protected void btnDelete_Click(object sender, EventArgs e)
        {
            if (_originalTicketInfo != null)
            {
                // The deletion uses the IssueID stored in the schedule row, the same issue that
                // lnkOriginal points to.
                HelpDesk.BusinessLayer.TicketScheduler.DeleteSchedule(Convert.ToInt32(_originalTicketInfo["IssueID"]));
            }
            Response.Redirect("ViewIssue.aspx?IssueID=" + _ticketId);
        }

        protected int _ticketId;
        private Dictionary<string, object> _originalTicketInfo;
    }
}
