/*
 * Runs an hourly background check that escalates stale tickets and then processes overdue and
 * not-updated automation rules. Start creates the single TicketEscalator, whose timer first fires
 * one hour later and then every hour. Each tick finds tickets not updated within their instance's
 * escalation window, raises their escalation count, and adds an escalation comment addressed to
 * subscribers and admins. A flag and a lock on the type keep two ticks from doing the work at the
 * same time.
 */
using NorviNix;
using System;
using System.Data.SqlClient;
using System.Threading;
using System.Data;

namespace HelpDesk.BusinessLayer
{
	public class TicketEscalator
	{
		#region Members

		private bool _checkInProgress = false;

		/// <summary>
		/// The static instance holds the timer, which keeps it from being collected and stopped.
		/// </summary>
		private Timer _timer;
		private static TicketEscalator _instance = null;

		#endregion

		#region Constructors

		private TicketEscalator()
		{
			var interval = TimeSpan.FromHours(1);
			_timer = new Timer(new TimerCallback(OnTimer), null, interval, interval);
		}

		#endregion

		#region Public Methods

		public static bool IsStarted
		{
			get { return _instance != null; }
		}

		public static void Start()
		{
			if (!IsStarted)
			{
				lock (typeof(TicketEscalator))
				{
					_instance = new TicketEscalator();
				}
			}
		}

		#endregion

		#region Private Methods

		/// <summary>
		/// Callback invoked by the Timer object.
		/// </summary>
		/// <param name="state">Always null in our case.</param>
		private void OnTimer(object state)
		{
			// A tick that arrives while the previous one is still running is skipped rather than
			// queued.
			if (_checkInProgress)
				return; //check already in progress

			lock (typeof(TicketEscalator))
			{
				_checkInProgress = true;

				FindAndEscalateIssues();
				AutomationRule.ProcessOverdueAndNotUpdatedRules();

				_checkInProgress = false;
			}
		}
		
		private void FindAndEscalateIssues()
		{
			SqlCommand cmd;
			try
			{
				cmd = DBUtils.GetNewCommandObject(null);
				cmd.Connection.Open();
			}
			catch (Exception e)
			{
				ExceptionHandler.LogException("Error in escalation job", e);
				ExceptionHandler.SendErrorReport(e);
				return;
			}
			try
			{
				// Times use getdate() shifted by ServerTimeOffset. With HoursToEscalateAfter set
				// to 4, a ticket qualifies once LastUpdated is more than 4 hours old and
				// LastEscalated is null or older than 4*(EscalationsCount+1) hours, which is 8
				// hours after one escalation. Rows are excluded when StatusID is 3, the count is 7
				// or more, escalation is disabled, or the instance setting is 0. hoursOverdue
				// counts the hours since the last update.
				cmd.CommandText = @"SELECT hdIssues.IssueID, hdIssues.InstanceID, datediff(hour, hdIssues.LastUpdated, DATEADD(hour, hdSettings.ServerTimeOffset, getdate()) ) as hoursOverdue
                    FROM hdIssues INNER JOIN
                    hdSettings ON hdIssues.InstanceID = hdSettings.InstanceID
                    where hdSettings.HoursToEscalateAfter>0
                    and hdIssues.StatusID<>3
                    and hdIssues.LastUpdated < dateadd(hour, -hdSettings.HoursToEscalateAfter, DATEADD(hour, hdSettings.ServerTimeOffset, getdate()))
                    and (hdIssues.LastEscalated IS NULL OR hdIssues.LastEscalated < dateadd(hour, -(hdSettings.HoursToEscalateAfter*(hdIssues.EscalationsCount+1)), DATEADD(hour, hdSettings.ServerTimeOffset, getdate()) ))
                    and EscalationsCount<7 and EscalationsDisabled=0";

				var reader = cmd.ExecuteReader();
				var dt = new DataTable();
				// Loads the rows into a DataTable and closes the reader, so the same command can
				// run the per-ticket statements.
				dt.Load(reader);
				reader.Close();

				foreach (DataRow dr in dt.Rows)
				{
					var issueId = Convert.ToInt32(dr["IssueID"]);
					var instanceId = Convert.ToInt32(dr["InstanceID"]);
					var hoursOverdue = Convert.ToInt32(dr["hoursOverdue"]);
					SendIssueEscalationEmails(issueId, instanceId, hoursOverdue, cmd);
					Thread.Sleep(100);
				}
			}
			catch (Exception e)
			{
				ExceptionHandler.LogException("Error in escalation job", e);
				ExceptionHandler.SendErrorReport(e);
			}
			finally
			{
				// Runs even when a ticket throws. Such an exception also skips the remaining
				// tickets of this tick.
				cmd.Connection.Close();
				cmd.Dispose();
			}
		}

		private void SendIssueEscalationEmails(int issueId, int instanceId, int hours, SqlCommand cmd)
		{
			var dateTime = VariousUtils.GetCurrTime(instanceId);
			var instanceSettings = Settings.GetParticularInstanceSettingsObject(instanceId);

			//mark the ticket as "escalated"
			cmd.CommandText = "UPDATE hdIssues SET LastEscalated=@CurDate, EscalationsCount=EscalationsCount+1 WHERE IssueID=" + issueId;
			cmd.Parameters.AddWithValue("@CurDate", dateTime);
			cmd.ExecuteNonQuery();

			//collect list of subscribers & admins
			var subscribers = TicketSubscribers.GetTicketSubscribersIds(issueId, cmd);
			var admins = User.GetAdminsIds(instanceId, cmd);
			// Merges the admins into the subscriber list without duplicates, so no ID appears
			// twice.
			foreach (var id in admins) { if (!subscribers.Contains(id)) subscribers.Add(id); }

			//finally, make the comment
			TicketUtils.AddCommentToIssue(issueId, 0, string.Format("Escalation note - ticket not updated within {0} hours.", hours), instanceSettings.DontSendEscalationToSubmitter, false, subscribers, true);
		}

		#endregion
	}
}
