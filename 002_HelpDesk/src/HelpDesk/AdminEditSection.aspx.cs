/*
 * Shows a section's current name for editing: Page_Load parses SectionID from the query string and
 * ends the response when it is missing or not an integer, then, on first load only, fills tbName
 * from hdSections. The rename button redirects to trial.aspx without renaming.
 */
using System;
using HelpDesk.BusinessLayer;

namespace HelpDesk {
	public partial class AdminEditSection : HDAdminPage {
		private int sectionID;

		protected void Page_Load(object sender, EventArgs e) {
			try {
				sectionID = int.Parse(Request.QueryString["SectionID"]);
			} catch {
				Response.End();
				return;
			}

			if (!IsPostBack)
				GetSectionName();
		}

		private void GetSectionName() {
			cmd.CommandText = "SELECT Name FROM hdSections WHERE SectionID=" + sectionID;
			cn.Open();
			object o = cmd.ExecuteScalar();
			if (o != null)
				tbName.Text = o.ToString();
			cn.Close();
		}

		protected void btnRename_Click(object sender, EventArgs e) {
			#region Trial Restrictions
			Response.Redirect("trial.aspx");
			Response.End();
			#endregion
		}
	}
}
