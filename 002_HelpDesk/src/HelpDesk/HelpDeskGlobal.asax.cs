using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;

namespace HelpDesk
{
	/// <summary>
	/// Allows to set an active menu element in the nav bar
	/// </summary>
	public enum MenuElements
	{
		/// <summary>
		/// NONE is used when no nav bar element should be highlighted.
		/// </summary>
		Tickets, KB, Reports, Assets, Admin, NONE
	}
}

namespace HelpDesk.BusinessLayer
{
	/// <summary>
	/// Type of ticket top banner notification
	/// </summary>
	public enum NotificationType
	{
		NewIssueCreated,
		IssueEdited,
		TechnicianAssigned,
		CategoryChanged
	}


	/// <summary>
	/// Defines the type of a custom ticket filed (type of data it stores)
	/// </summary>
	public enum CustomFieldType
	{
		/// <summary>
		/// A normal text box
		/// </summary>
		Text = 1, 
		/// <summary>
		/// A date picker
		/// </summary>
		Date = 2, 
		/// <summary>
		/// A dropdown list box with fixed options
		/// </summary>
		SelectionCombo = 3,
		/// <summary>
		/// A check box
		/// </summary>
		Checkbox = 4
	}

	/// <summary>
	/// Event codes stored in the ticket history log table
	/// </summary>
	public enum TicketEvents
	{
		/// <summary>
		/// These numbers are stored in the ticket history log, so existing values must never
		/// change; new events need new numbers.
		/// </summary>
		NewTicket = 1, 
		UpdateTicket = 2, 
		ReopenTicket = 3, 
		CloseTicket = 4, 
		TakeTicket = 5, 
		AddFile = 6, 
		DelFile = 7, 
		TechAssigned = 8, 
	}

	/// <summary>
	/// Ticket priorities
	/// </summary>
	public enum TicketPriority
	{
		/// <summary>
		/// Normal is 0, so default(TicketPriority) is Normal, and comparing the numbers orders Low
		/// below Normal below High.
		/// </summary>
		Low=-1, Normal=0, High=1
	}

	/// <summary>
	/// Defines the period of repeating tickets
	/// </summary>
	public enum TicketSchedulePeriod
	{
		/// <summary>
		/// Each value is the period length in days, so Month is a fixed 30 days and Quarter 90;
		/// None, 0, means the ticket does not repeat.
		/// </summary>
		None = 0,
		Day = 1, 
		Week = 7, 
		Month = 30, 
		Quarter = 90, 
		HalfYear = 182, 
		Year = 365, 
	}


	/// <summary>
	/// Stores information about the HelpDesk user
	/// </summary>
	public partial class UserInfo
	{
		/// <summary>
		/// Username (login)
		/// </summary>
		public string Username;
		
		/// <summary>
		/// Email address
		/// </summary>
		public string Email;
		
		/// <summary>
		/// First (given) name
		/// </summary>
		public string FirstName;
		
		/// <summary>
		/// Last (family) name
		/// </summary>
		public string LastName;
		
		/// <summary>
		/// Notes about this account
		/// </summary>
		public string Notes;
		
		/// <summary>
		/// Location (address)
		/// </summary>
		public string Location;
		
		/// <summary>
		/// Phone number
		/// </summary>
		public string Phone;
		
		/// <summary>
		/// Name of the company this User belongs to
		/// </summary>
		public string CompanyName;
		
		/// <summary>
		/// IP address where the user is located
		/// </summary>
		public string IPAddress;
		
		/// <summary>
		/// Host name where the user is located
		/// </summary>
		public string HostName;

		/// <summary>
		/// Language ID
		/// </summary>
		public string Lang;
		
		/// <summary>
		/// User agent string from your browser
		/// </summary>
		public string UserAgent;
		
		/// <summary>
		/// ID of the company this User belongs to
		/// </summary>
		public Nullable<int> CompanyId;
		
		/// <summary>
		/// True if User is an administrator
		/// </summary>
		public bool IsAdmin;
		
		/// <summary>
		/// True if User is disabled
		/// </summary>
		public bool Disabled;
		
		/// <summary>
		/// True if notifications are to be sent to User's email address
		/// </summary>
		public bool SendEmail;
		
		/// <summary>
		/// Time this account was last seen at (accessed helpdesk)
		/// </summary>
		public Nullable<DateTime> LastSeen;
	}
}
