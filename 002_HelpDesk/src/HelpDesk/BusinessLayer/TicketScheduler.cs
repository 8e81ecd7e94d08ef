/*
 * Creates recurring copies of tickets on a timer and keeps the schedule tables in step. Start
 * builds one instance whose timer fires one hour after start and then hourly. Each tick runs
 * CreateScheduledTickets under a lock on the type. It loads every ticket joined with its
 * hdIssueSchedule row and computes the next due date as FirstRecurrenceDate plus PrevRepeatsCount
 * periods. For each due row it adds a copy, raises the count and links copy to original in
 * hdScheduledIssues. GetScheduledTicketOriginal follows that link back from a copy, and
 * DeleteSchedule removes the links and the schedule row.
 */
using NorviNix;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Threading;
using System.Collections.Generic;


namespace HelpDesk.BusinessLayer {
	public class TicketScheduler {
		/// <summary>
		/// Shape shared by the Get*Incrementation helpers: moves date forward by toIncrement whole
		/// periods, so each period switch picks one and calls it once.
		/// </summary>
		private delegate DateTime GetIncrementedDate(DateTime date, int toIncrement);
		/// <summary>
		/// Set while a check runs so an overlapping tick can return at once instead of waiting on
		/// the lock; volatile so the unlocked read in OnTimer sees writes from other threads.
		/// </summary>
		private volatile bool _checkInProgress;
		/// <summary>
		/// Kept in a field so the timer stays referenced through the static _instance and keeps
		/// firing.
		/// </summary>
		private Timer _timer;

		/// <summary>
		/// Non-null once Start has run, which is what IsStarted reports.
		/// </summary>
		private static TicketScheduler _instance;

		public static bool IsStarted {
			get { return _instance != null; }
		}

		public static void Start() {
			if (IsStarted)
				return;

			lock (typeof(TicketScheduler))
				_instance = new TicketScheduler();
		}

		/// <summary>
		/// Stores no schedule: inside a web request it writes a notice and ends the response, and
		/// outside one it returns with no effect.
		/// </summary>
		public static void AddOrUpdateScheduledTicket(int instanceId, int ticketId, DateTime firstRecurrence,
		                                              TicketSchedulePeriod period) {
			// NOT SUPPORTED...
			if (System.Web.HttpContext.Current != null) {
				System.Web.HttpContext.Current.Response.Write("Sorry, adding recurring tickets not supported in trial/demo version.");
				System.Web.HttpContext.Current.Response.End();
			}
		}

		public static void DeleteSchedule(int originalTicketId) {
			using (SqlCommand cmd = DBUtils.GetNewCommandObject()) {
				cmd.Connection.Open();
				cmd.CommandText = "DELETE FROM hdScheduledIssues WHERE OriginalIssueID=@IssueID";
				cmd.Parameters.AddWithValue("@IssueID", originalTicketId);
				cmd.ExecuteNonQuery();

				cmd.CommandText = "DELETE FROM hdIssueSchedule WHERE IssueID=@IssueID";
				cmd.ExecuteNonQuery();

				cmd.Connection.Close();
			}
		}

		/// <summary>
		/// Private, so instances come only from Start.
		/// </summary>
		private TicketScheduler() {
			TimeSpan dueTime = TimeSpan.FromHours(1);
			_timer = new Timer(OnTimer, null, dueTime, dueTime);
		}

		/// <summary>
		/// The flag lets a tick that arrives during a running check skip this round; the finally
		/// clears it even when the check throws.
		/// </summary>
		public void OnTimer(object state) {
			if (_checkInProgress)
				return;

			lock (typeof(TicketScheduler)) {
				_checkInProgress = true;

				try {
					CreateScheduledTickets();
				} catch (Exception ex) {
					// A failed check is logged and reported, and the next tick checks again.
					ExceptionHandler.LogException("Error in scheduling job", ex);
					ExceptionHandler.SendErrorReport(ex);
				} finally {
					_checkInProgress = false;
				}
			}
		}

		private void CreateScheduledTickets() {
			using (SqlCommand cmd = DBUtils.GetNewCommandObject()) {
				try {
					// A connection failure is logged and reported here and the tick ends; the next
					// tick tries again.
					cmd.Connection.Open();

				} catch (Exception ex) {
					ExceptionHandler.LogException("Error in scheduling job", ex);
					ExceptionHandler.SendErrorReport(ex);
					return;
				}

				cmd.CommandText =
					@"SELECT hdIssues.IssueID, hdIssues.Priority, hdIssues.InstanceID, hdIssues.UserID,
						hdIssues.CategoryID, hdIssues.Subject, hdIssues.Body,
						hdIssueSchedule.FreqType, hdIssueSchedule.FirstRecurrenceDate, hdIssueSchedule.PrevRepeatsCount
					FROM hdIssues
					INNER JOIN hdIssueSchedule ON hdIssues.IssueID = hdIssueSchedule.IssueID";

				SqlDataReader dr = cmd.ExecuteReader();
				// The rows are loaded into memory and the connection closed before the loop, so it
				// is not held open while copies are created.
				DataTable dt = new DataTable();
				dt.Load(dr);
				dr.Close();
				cmd.Connection.Close();

				foreach (DataRow dRow in dt.Rows) {
					int prevRepeatsCount = (int)dRow["PrevRepeatsCount"];
					DateTime firstRecurrenceDate = (DateTime)dRow["FirstRecurrenceDate"];
					TicketSchedulePeriod period = (TicketSchedulePeriod)Convert.ToInt32(dRow["FreqType"]);
					// Example: monthly period, PrevRepeatsCount 2 gives FirstRecurrenceDate plus
					// two months. Once the instance's current time reaches that date, one copy is
					// made and the count becomes 3, which moves the next date one month on.
					DateTime nextCreationDate = AddPeriodsToDate(firstRecurrenceDate, period, prevRepeatsCount);
					int instanceId = Convert.ToInt32(dRow["InstanceID"]);

					// Period None is skipped because AddPeriodsToDate returns the first date
					// unchanged for it, which would leave the row due on every tick. At most one
					// copy per row is made per tick, so a schedule several periods behind catches
					// up one period per hour.
					if (nextCreationDate <= VariousUtils.GetCurrTime(instanceId) && period != TicketSchedulePeriod.None)
						AddScheduledTicket(Convert.ToInt32(dRow["IssueID"]), instanceId, Convert.ToInt32(dRow["CategoryID"]),
						                   (TicketPriority)Convert.ToInt32(dRow["Priority"]), dRow["Subject"].ToString(), dRow["Body"].ToString(),
						                   Convert.ToInt32(dRow["UserID"]));
				}
			}
		}

		#region Static helpers

		/// <summary>
		/// Accepts a copy's id or an original's id and returns the original's schedule fields, or
		/// null when the original has no hdIssueSchedule row.
		/// </summary>
		public static Dictionary<string, object> GetScheduledTicketOriginal(int ticketId) {
			Dictionary<string, object> original = null;

			using (SqlCommand cmd = DBUtils.GetNewCommandObject()) {
				cmd.CommandText = "SELECT OriginalIssueID FROM hdScheduledIssues WHERE ScheduledIssueID=@IssueID OR OriginalIssueID=@IssueID";
				cmd.Parameters.AddWithValue("@IssueID", ticketId);
				cmd.Connection.Open();

				// ExecuteScalar yields null when no link row matches; the cast keeps it null so
				// the id itself is taken as the original.
				int originalId = (cmd.ExecuteScalar() as int?) ?? ticketId;

				// Cleared so that AddWithValue does not add a second @IssueID.
				cmd.Parameters.Clear();
				cmd.CommandText = "SELECT IssueID, FreqType, FirstRecurrenceDate FROM hdIssueSchedule WHERE IssueID=@IssueID";
				cmd.Parameters.AddWithValue("@IssueID", originalId);
				SqlDataReader dr = cmd.ExecuteReader();
				if (dr.Read())
					original = DBUtils.GetFieldsFromDataReaderCurrentPosition(dr);

				cmd.Connection.Close();
			}
			return original;
		}

		/// <summary>
		/// Stops if the new ticket id is 0, so the count and the link change only when a copy was
		/// really created.
		/// </summary>
		private static void AddScheduledTicket(int originalTicketId, int instanceId, int categoryId, TicketPriority priority, string subject,
		                                      string body, int userId) {
			int newTicketId = TicketUtils.AddNewTicket(userId, categoryId, subject, body, priority, instanceId, null);
			if (newTicketId == 0)
				return;

			using (SqlCommand cmd = DBUtils.GetNewCommandObject()) {
				cmd.CommandText = @"UPDATE hdIssueSchedule SET PrevRepeatsCount=PrevRepeatsCount+1 WHERE IssueID=@IssueID";
				cmd.Parameters.AddWithValue("@IssueID", originalTicketId);
				cmd.Connection.Open();
				cmd.ExecuteNonQuery();

				cmd.CommandText = @"INSERT INTO hdScheduledIssues (ScheduledIssueID, OriginalIssueID)
					VALUES (@ScheduledIssueID, @OriginalIssueID)";
				cmd.Parameters.AddWithValue("@ScheduledIssueID", newTicketId);
				cmd.Parameters.AddWithValue("@OriginalIssueID", originalTicketId);
				cmd.ExecuteNonQuery();

				cmd.Connection.Close();
			}
		}

		#endregion

		#region Date helpers

		/// <summary>
		/// Adds all periods in one step from the start date instead of chaining single steps, so
		/// month ends don't drift. A monthly schedule from the 31st gives the 30th in a 30-day
		/// month and the 31st again in the next 31-day month. An undefined period throws.
		/// </summary>
		public static DateTime AddPeriodsToDate(DateTime date, TicketSchedulePeriod period, int repeats) {
			GetIncrementedDate incrementationMethod;
			switch (period) {
				case TicketSchedulePeriod.None:
					return date;

				case TicketSchedulePeriod.Day:
					incrementationMethod = GetDayIncrementation;
					break;

				case TicketSchedulePeriod.Week:
					incrementationMethod = GetWeekIncrementation;
					break;

				case TicketSchedulePeriod.Month:
					incrementationMethod = GetMonthIncrementation;
					break;

				case TicketSchedulePeriod.Quarter:
					incrementationMethod = GetQuarterIncrementation;
					break;

				case TicketSchedulePeriod.HalfYear:
					incrementationMethod = GetHalfYearIncrementation;
					break;

				case TicketSchedulePeriod.Year:
					incrementationMethod = GetYearIncrementation;
					break;

				default:
					throw new ArgumentOutOfRangeException();
			}

			return incrementationMethod(date, repeats);
		}

		/// <summary>
		/// Returns 0 for None or a future date; otherwise it returns the smallest n of at least 1
		/// whose n-th increment lies after now, which counts the occurrences up to now including
		/// date itself. Example: daily from 3.5 days ago, increments 1 to 3 are past and 4 is
		/// future, so the result is 4.
		/// </summary>
		private static int GetRepeatCountSinceDate(DateTime date, TicketSchedulePeriod period, int instanceId) {
			GetIncrementedDate incrementationMethod;
			switch (period) {
				case TicketSchedulePeriod.None:
					return 0;

				case TicketSchedulePeriod.Day:
					incrementationMethod = GetDayIncrementation;
					break;

				case TicketSchedulePeriod.Week:
					incrementationMethod = GetWeekIncrementation;
					break;

				case TicketSchedulePeriod.Month:
					incrementationMethod = GetMonthIncrementation;
					break;

				case TicketSchedulePeriod.Quarter:
					incrementationMethod = GetQuarterIncrementation;
					break;

				case TicketSchedulePeriod.HalfYear:
					incrementationMethod = GetHalfYearIncrementation;
					break;

				case TicketSchedulePeriod.Year:
					incrementationMethod = GetYearIncrementation;
					break;

				default:
					throw new ArgumentOutOfRangeException();
			}

			DateTime now = VariousUtils.GetCurrTime(instanceId);
			if (date > now)
				return 0;

			int repeats = 1;
			while (true) {
				DateTime next = incrementationMethod(date, repeats);
				if (next > now)
					break;
				repeats++;
			}
			return repeats;
		}

		private static DateTime GetDayIncrementation(DateTime date, int toIncrement) {
			return date.AddDays(toIncrement);
		}

		private static DateTime GetWeekIncrementation(DateTime date, int toIncrement) {
			return date.AddDays(7 * toIncrement);
		}

		private static DateTime GetMonthIncrementation(DateTime date, int toIncrement) {
			return date.AddMonths(toIncrement);
		}

		/// <summary>
		/// Quarter and half-year are 3 and 6 calendar months through AddMonths, so they clamp to
		/// the month's last day as Month does.
		/// </summary>
		private static DateTime GetQuarterIncrementation(DateTime date, int toIncrement) {
			return date.AddMonths(3 * toIncrement);
		}

		private static DateTime GetHalfYearIncrementation(DateTime date, int toIncrement) {
			return date.AddMonths(6 * toIncrement);
		}

		private static DateTime GetYearIncrementation(DateTime date, int toIncrement) {
			return date.AddYears(toIncrement);
		}
		#endregion
	}
}
