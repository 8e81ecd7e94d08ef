using System.Collections.Generic;

namespace HelpDesk.BusinessLayer
{
	/// <summary>
	/// Stores information about the HelpDesk user (the members read from hdUsers by Dapper and
	/// filled by the MVC code; the older fields are in HelpDeskGlobal.asax.cs)
	/// </summary>
	public partial class UserInfo
	{
		public int UserID { get; set; }

		public int InstanceID { get; set; }

		public string Department { get; set; }

		/// <summary>
		/// Appended to the user's replies
		/// </summary>
		public string Signature { get; set; }

		/// <summary>
		/// Put before the user's replies
		/// </summary>
		public string Greeting { get; set; }

		/// <summary>
		/// A manager sees the tickets of his whole company
		/// </summary>
		public bool IsManager { get; set; }

		public bool TechTutorialShown { get; set; }

		public string AvatarURL { get; set; }

		/// <summary>
		/// The user's latest tickets (filled for the user popup)
		/// </summary>
		public List<TicketBasicInfo> RecentTickets { get; set; }

		/// <summary>
		/// CRM id of the user's company
		/// </summary>
		public int? CRMID { get; set; }

		/// <summary>
		/// Stored password (MD5 hash, or empty)
		/// </summary>
		public string Password { get; set; }

		/// <summary>
		/// Notes of the user's company
		/// </summary>
		public string CompanyNotes { get; set; }

		/// <summary>
		/// Number of unclosed tickets assigned to the user (technician lists)
		/// </summary>
		public int TicketsAssigned { get; set; }

		/// <summary>
		/// Sort key of technician lists: last name, or username when there is none
		/// </summary>
		public string OrderByName { get; set; }

		/// <summary>
		/// True for administrators and users with category permissions (ticket subscriber lists)
		/// </summary>
		public bool IsTech { get; set; }
	}
}
