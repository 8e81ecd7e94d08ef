using System;
using System.IO;
using System.Windows.Forms;

namespace HDCustomAction
{
	static class Program
	{
		/// <summary>
		/// Shows the setup form for the site folder given as the first argument, or for the site
		/// folder of this source tree when none is given.
		/// </summary>
		[STAThread]
		static void Main(string[] args)
		{
			string sitePath = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../002_HelpDesk/src/HelpDesk");

			Application.EnableVisualStyles();
			SetupForm form = new SetupForm();
			form.InstalledAppPath = Path.GetFullPath(sitePath);
			Application.Run(form);
		}
	}
}
