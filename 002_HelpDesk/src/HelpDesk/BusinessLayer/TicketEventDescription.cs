/*
 * Maps a ticket event to its description text. An application setting of the matching name
 * overrides the built-in resource string.
 */
using System.Web;
using System.Configuration;

namespace HelpDesk.BusinessLayer
{
	public static class TicketEventDescription
	{
		/// <summary>
		/// Gets the event description.
		/// </summary>
		/// <param name="ticketEvent">The event code.</param>
		/// <returns></returns>
		public static string GetEventDescription(TicketEvents ticketEvent)
		{
			// Events not handled below return this empty string.
			string sEventDescription = "";

			switch (ticketEvent)
			{
				// Every case follows the same rule: a key that exists wins even when its value is
				// empty, and only a missing key falls back to the resource. For example, NewTicket
				// reads the NewIssue key and otherwise uses NewTicketMsg.
				case TicketEvents.NewTicket:
					if (ConfigurationManager.AppSettings["NewIssue"] != null)
						sEventDescription = ConfigurationManager.AppSettings["NewIssue"];
					else
						sEventDescription = global::Resources.various.NewTicketMsg;
					break;
				case TicketEvents.UpdateTicket:
					if (ConfigurationManager.AppSettings["UpdateIssue"] != null)
						sEventDescription = ConfigurationManager.AppSettings["UpdateIssue"];
					else
						sEventDescription = global::Resources.various.UpdateTicketMsg;
					break;
				case TicketEvents.ReopenTicket:
					if (ConfigurationManager.AppSettings["ReopenIssue"] != null)
						sEventDescription = ConfigurationManager.AppSettings["ReopenIssue"];
					else
						sEventDescription = global::Resources.various.ReopenTicketMsg;
					break;
				case TicketEvents.CloseTicket:
					if (ConfigurationManager.AppSettings["CloseIssue"] != null)
						sEventDescription = ConfigurationManager.AppSettings["CloseIssue"];
					else
						sEventDescription = global::Resources.various.CloseTicketMsg;
					break;
				case TicketEvents.TakeTicket:
					if (ConfigurationManager.AppSettings["TakeIssue"] != null)
						sEventDescription = ConfigurationManager.AppSettings["TakeIssue"];
					else
						sEventDescription = global::Resources.various.TakeTicketMsg;
					break;
				// The file events use keys equal to the enum names, AddFile and DelFile, while the
				// ticket events use keys ending in Issue.
				case TicketEvents.AddFile:
					if (ConfigurationManager.AppSettings["AddFile"] != null)
						sEventDescription = ConfigurationManager.AppSettings["AddFile"];
					else
						sEventDescription = global::Resources.various.AddFileMsg;
					break;
				case TicketEvents.DelFile:
					if (ConfigurationManager.AppSettings["DelFile"] != null)
						sEventDescription = ConfigurationManager.AppSettings["DelFile"];
					else
						sEventDescription = global::Resources.various.DelFileMsg;
					break;
				// TechAssigned reads a key of the same name and falls back to TechAssignedMsg.
				case TicketEvents.TechAssigned:
					if (ConfigurationManager.AppSettings["TechAssigned"] != null)
						sEventDescription = ConfigurationManager.AppSettings["TechAssigned"];
					else
						sEventDescription = global::Resources.various.TechAssignedMsg;
					break;
			}

			return sEventDescription;
		}
	}
}
