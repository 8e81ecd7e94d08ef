/*
 * Shows the profile of the user named by the UserID query string. Contact and connection details
 * are hidden unless the viewer is a technician or is viewing their own profile. Profile fields
 * come from the business layer and are HTML-encoded into labels. Ticket counts link to filtered
 * ticket lists, and the user's assets are loaded where allowed. The edit link's target is chosen
 * last, by the viewer's role.
 */
using System;
using System.Data.SqlClient;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using HelpDesk.BusinessLayer;

namespace HelpDesk
{
    public class ViewUser : HDPage
    {
        #region Protected members

        protected System.Web.UI.WebControls.Label lblTitle;
        protected System.Web.UI.HtmlControls.HtmlAnchor lnkEdit;
        protected System.Web.UI.WebControls.Label lblEdit;
        protected System.Web.UI.WebControls.Label lblUsernameTitle;
        protected System.Web.UI.WebControls.Label lblUsername;
        protected System.Web.UI.WebControls.Label lblFirstNameTitle;
        protected System.Web.UI.WebControls.Label lblFirstName;
        protected System.Web.UI.WebControls.Label lblLastNameTitle;
        protected System.Web.UI.WebControls.Label lblLastName;
        protected System.Web.UI.WebControls.Label lblIssueCount;
        protected System.Web.UI.HtmlControls.HtmlAnchor lnkUserIssues;
        protected System.Web.UI.WebControls.Label lblTicketsHandled;
        protected System.Web.UI.HtmlControls.HtmlAnchor lnkTicketsHandled;
        protected System.Web.UI.WebControls.Label lblEmailTitle;
        protected System.Web.UI.HtmlControls.HtmlAnchor lnkEmail;
        protected System.Web.UI.WebControls.Label lblPhone;
        protected System.Web.UI.WebControls.Label lblPhoneValue;
        protected System.Web.UI.WebControls.Label lblCompany;
        protected System.Web.UI.HtmlControls.HtmlAnchor lnkCompany;
        protected System.Web.UI.WebControls.Label lblLocation;
        protected System.Web.UI.WebControls.Label lblLocationValue;
        protected System.Web.UI.WebControls.Label lblNotesTitle;
        protected System.Web.UI.WebControls.Label lblNotes;
        protected System.Web.UI.WebControls.Label lblLastSeenTitle;
        protected System.Web.UI.WebControls.Label lblLastSeen;
        protected System.Web.UI.WebControls.Label lblIP;
        protected System.Web.UI.WebControls.Label lblUserAgent;
        protected System.Web.UI.WebControls.Label lblLangTitle;
        protected System.Web.UI.WebControls.Label lblLang;
        protected System.Web.UI.HtmlControls.HtmlTableRow trAssets;
        protected System.Web.UI.HtmlControls.HtmlAnchor lnkAssets;
        protected System.Web.UI.WebControls.Label lblAssetsTitle;
        protected Repeater rptAssets;
        #endregion

        /// <value>user ID of the page being viewed</value>
        int _viewedUserID;

        protected void Page_Load(object sender, EventArgs e)
        {
            try
            {
                // A missing or non-numeric UserID makes int.Parse throw. The catch writes a
                // message and ends the response, so nothing below runs for bad input.
                _viewedUserID = int.Parse(Request.QueryString["UserID"]);
            }
            catch
            {
                Response.Write("Wrong user id passed");
                Response.End();
                return;
            }

            // True when the viewer is looking at their own profile; this opens the same details a
            // technician sees.
            bool isSelf = _viewedUserID == CurrentUserID;

            UserInfo model = HelpDesk.BusinessLayer.User.GetUserInfoById(_viewedUserID);

            lblUsername.Text = HttpUtility.HtmlEncode(model.Username);
            lblFirstName.Text = HttpUtility.HtmlEncode(model.FirstName);
            lblLastName.Text = HttpUtility.HtmlEncode(model.LastName);            
            // Notes are encoded first and newlines are turned into <br/> afterwards, so line
            // breaks render while any markup in the notes shows as plain text.
            lblNotes.Text = HttpUtility.HtmlEncode(model.Notes).Replace("\n", "<br/>");
            lblLastSeen.Text = model.LastSeen.ToString();
            // A null or empty language is shown as a dash.
            lblLang.Text = string.IsNullOrEmpty(model.Lang) ? "-" : HttpUtility.HtmlEncode(model.Lang);

            // The company link is filled only for technicians, and only when the viewed user
            // belongs to a company. Otherwise the link keeps its markup defaults.
            if (model.CompanyId.HasValue && IsTech)
            {
                lnkCompany.InnerHtml = HttpUtility.HtmlEncode(model.CompanyName);
                lnkCompany.HRef = "ActiveTickets.aspx?FromCompanyID=" + model.CompanyId;
            }


            // Phone, location, user agent, email and IP are shown to technicians and to the user
            // themself. Everyone else sees asterisks and a disabled email link.
            if (IsTech || isSelf)
            {
                lblPhoneValue.Text = HttpUtility.HtmlEncode(model.Phone);
                lblLocationValue.Text = HttpUtility.HtmlEncode(model.Location);
                lblUserAgent.Text = HttpUtility.HtmlEncode(model.UserAgent);
                
                lnkEmail.InnerHtml = HttpUtility.HtmlEncode(model.Email);
                lnkEmail.HRef =  string.Format("mailto:{0}", model.Email);

                // The host name is appended in parentheses only when it differs from the IP. For
                // example, IP a with host h shows "a (h)", while matching values show the IP
                // alone.
                lblIP.Text = HttpUtility.HtmlEncode(model.IPAddress + (model.HostName == model.IPAddress ? "" : " (" + model.HostName + ")"));
            }
            else
            {
                lblPhoneValue.Text=lblLocationValue.Text=lnkEmail.InnerHtml=lblUserAgent.Text = "******";
                lnkEmail.Disabled = true;
                lblIP.Text = "***.***.***.***";
            }

            // The page connection opens before the ticket counts and stays open for the asset
            // query below. It is closed once the asset section is done.
            cn.Open();
            lnkUserIssues.HRef = "ActiveTickets.aspx?FromUserID=" + _viewedUserID;
            lnkUserIssues.InnerText = HelpDesk.BusinessLayer.User.GetSubmittedTicketsCount(_viewedUserID).ToString();

            lnkTicketsHandled.HRef = "ActiveTickets.aspx?HandledByUserID=" + _viewedUserID;
            lnkTicketsHandled.InnerText = HelpDesk.BusinessLayer.User.GetAssignedTicketsCount(_viewedUserID).ToString();

            // Assets follow the same rule as the contact details: for other users who are not
            // technicians, the whole table row is hidden.
            bool showAssets = IsTech || isSelf;
            trAssets.Visible = showAssets;
            if (showAssets)
            {
                // Only assets linked to the viewed user through hdAssetUsers are returned. The
                // inner joins also drop assets that lack a matching manufacturer or type row.
                cmd.CommandText = @"SELECT hdAssets.ModelName, hdAssetManufacturers.Name as Manufacturer, hdAssetTypes.Name as Type, hdAssets.SerialNumber
                FROM hdAssets
                INNER JOIN hdAssetManufacturers ON hdAssetManufacturers.ManufacturerID=hdAssets.ManufacturerID
                INNER JOIN hdAssetTypes ON hdAssetTypes.TypeID=hdAssets.TypeID
                INNER JOIN hdAssetUsers ON hdAssetUsers.ItemID = hdAssets.ItemID
                WHERE hdAssetUsers.UserID=" + _viewedUserID;
                SqlDataReader dr = cmd.ExecuteReader();
                rptAssets.DataSource = dr;
                rptAssets.DataBind();
                dr.Close();
            }

            // Non-technicians viewing their own profile still see their asset list, but the link
            // to asset details is blanked.
            if (!IsTech)
                // do not allow to see assets details
                lnkAssets.HRef = "";

            cn.Close();

            // Admins edit any user through the admin page, and other users can edit only their own
            // profile. For everyone else the edit link is hidden.
            if (IsAdmin)
                lnkEdit.HRef = "AdminEditUser.aspx?UserID=" + _viewedUserID;
            else if (isSelf)
                lnkEdit.HRef = "~/User/Profile";
            else
                lnkEdit.Visible = false;
        }
    }
}
