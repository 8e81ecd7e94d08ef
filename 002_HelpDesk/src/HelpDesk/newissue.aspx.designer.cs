namespace HelpDesk {
	public partial class NewIssue {
		protected System.Web.UI.ScriptManager ScriptManager1;
		protected System.Web.UI.WebControls.Label lblTitle;
		protected System.Web.UI.HtmlControls.HtmlTableRow trEmail;
		protected System.Web.UI.WebControls.TextBox tbEmail;
		protected System.Web.UI.WebControls.RequiredFieldValidator RequiredFieldValidator4;
		protected System.Web.UI.HtmlControls.HtmlTableRow trBehalf;
		protected System.Web.UI.WebControls.CheckBox cbOnBehalf;
		protected System.Web.UI.WebControls.DropDownList ddlUsers;
		protected System.Web.UI.WebControls.Label lblCat;
		protected System.Web.UI.HtmlControls.HtmlGenericControl spanSelectCategory;
		protected System.Web.UI.WebControls.CustomValidator custval_Category;
		protected System.Web.UI.WebControls.Label lblSubj;
		protected System.Web.UI.WebControls.RequiredFieldValidator RequiredFieldValidator1;
		protected System.Web.UI.WebControls.TextBox tbSubj;
		protected System.Web.UI.WebControls.Label lblBody;
		protected System.Web.UI.WebControls.RequiredFieldValidator RequiredFieldValidator2;
		protected System.Web.UI.WebControls.TextBox tbBody;
		protected System.Web.UI.WebControls.Repeater rptCustomFields;
		protected System.Web.UI.HtmlControls.HtmlTableRow trCaptcha;
		protected System.Web.UI.WebControls.Label lblCode;
		protected System.Web.UI.WebControls.TextBox tbImgCode;
		protected System.Web.UI.WebControls.Button btnAdd;
		protected System.Web.UI.WebControls.Label lblAdvanced;
		protected System.Web.UI.WebControls.Label lblPriority;
		protected System.Web.UI.WebControls.DropDownList ddlPriority;
		protected System.Web.UI.WebControls.Label lblAttachment;
		protected System.Web.UI.WebControls.FileUpload fileUpload;
		protected System.Web.UI.WebControls.CheckBox cbStraightToKB;
		protected System.Web.UI.WebControls.CheckBox cbRepeat;
		protected System.Web.UI.WebControls.DropDownList ddlRepeatType;
		protected System.Web.UI.WebControls.TextBox tbDateFrom;
	}
}
