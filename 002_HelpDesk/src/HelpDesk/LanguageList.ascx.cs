/*
 * Wraps a language drop-down whose Locale is the selected value; an empty entry is available only
 * while AllowEmpty is true.
 */
using System;

namespace HelpDesk
{
	public class LanguageList : System.Web.UI.UserControl
	{
		protected System.Web.UI.WebControls.DropDownList ddlLang;

		bool _allowEmpty;

		public LanguageList()
		{
			_allowEmpty = false;
		}

		public string Locale
		{
			get
			{
				return ddlLang.SelectedValue;
			}
			set
			{
				// A value not in the list leaves the selection unchanged.
				System.Web.UI.WebControls.ListItem li = ddlLang.Items.FindByValue(value);
				if(li != null)
					ddlLang.SelectedIndex = ddlLang.Items.IndexOf(li);
			}
		}


		protected void Page_Load(object sender, EventArgs e)
		{
			// Reapplied on each load so the empty entry follows the current AllowEmpty setting.
			ddlLang.Items.FindByValue("").Enabled = _allowEmpty;
		}

		public bool AllowEmpty
		{
			get { return _allowEmpty; }
			set
			{
				_allowEmpty = value;
				System.Web.UI.WebControls.ListItem li = ddlLang.Items.FindByValue("");
				if(li != null)
					li.Enabled = _allowEmpty;
			}
		}
	}
}
