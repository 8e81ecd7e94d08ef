/*
 * Searches the current instance's users when the search button is clicked. The query matches the
 * input as a substring of user name, first and last name, phone, company name, location and notes.
 * The matching rows are bound straight to a grid.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using HelpDesk.BusinessLayer;
using System.Data.SqlClient;
using System.Net.Mail;

namespace HelpDesk
{
	public partial class UserSearch : HDPage
	{
		protected void Page_Load(object sender, EventArgs e)
		{

		}

		protected void btnSearch_Click(object sender, EventArgs e)
		{
			if (tbSearch.Text.Trim() == "")
				return;

			// Input with fewer than three characters after trimming is ignored, and the grid keeps
			// what it showed before.
			if (tbSearch.Text.Trim().Length<3)
				return;

			cmd.CommandText = @"SELECT hdUsers.UserID, hdUsers.UserName, hdUsers.FirstName, hdUsers.LastName,
					hdUsers.CompanyID, hdCompanies.Name as Company, case when hdUsers.SendEmail=1 then 'yes' else 'no' end as SendEmail, hdUsers.LastSeen
                FROM hdUsers
                LEFT JOIN hdCompanies ON hdUsers.CompanyID=hdCompanies.CompanyID
                WHERE hdUsers.InstanceID=" + Instance.CurrentInstanceID +
				@"
				AND (hdUsers.UserName like @query OR hdUsers.FirstName like @query OR hdUsers.LastName like @query OR hdUsers.Phone like @query OR hdCompanies.Name like @query OR hdUsers.Location like @query OR hdUsers.Notes like @query)
				ORDER BY UserName";

			// The untrimmed text is wrapped in %, so "  abc" searches for "%  abc%". Any % or _
			// the user types also acts as a LIKE wildcard.
			cmd.Parameters.AddWithValue("@query", "%" + tbSearch.Text + "%");

			cn.Open();
			// The grid reads the open data reader during DataBind, so the connection must stay
			// open until binding finishes.
			gridUsers.DataSource = cmd.ExecuteReader();
			gridUsers.DataBind();
			cn.Close();
		}
	}
}
