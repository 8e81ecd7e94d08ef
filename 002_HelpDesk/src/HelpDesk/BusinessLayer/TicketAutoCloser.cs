/*
 * Runs a once-per-process background job that closes help desk tickets left idle too long. Start
 * creates the single instance, whose timer calls OnTimer an hour later and then daily; OnTimer
 * serializes runs under a type-wide lock and FindAndCloseTickets selects stale tickets and closes
 * them one at a time.
 */
using NorviNix;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Threading;
using ActiveUp.Net.Mail;

namespace HelpDesk.BusinessLayer
{
    public class TicketAutoCloser
    {
        /// <summary>
        /// Set during a run so a timer callback arriving meanwhile returns at once instead of
        /// waiting on the lock.
        /// </summary>
        private bool _checkInProgress;
        private Timer _timer;
        private static TicketAutoCloser _instance;
        
        private TicketAutoCloser()
        {
            _timer = new Timer(OnTimer, null, TimeSpan.FromHours(1), TimeSpan.FromDays(1));
        }
        
        public static bool IsStarted
        {
            get { return _instance != null; }
        }

        public static void Start()
        {
            // Once an instance exists this does nothing, so repeated calls keep a single timer.
            if (!IsStarted)
                lock (typeof(TicketAutoCloser))
                    _instance = new TicketAutoCloser();
        }

        private void OnTimer(object state)
        {
            if (_checkInProgress)
                return;
            lock (typeof(TicketAutoCloser))
            {
                _checkInProgress = true;
                FindAndCloseTickets();
                _checkInProgress = false;
            }
        }

        private void FindAndCloseTickets()
        {
            SqlCommand cm;
            try
            {
                cm = DBUtils.GetNewCommandObject();
                // If the connection cannot be opened, the error is logged and reported and this
                // run ends; the next daily tick tries again.
                cm.Connection.Open();
            }
            catch (Exception exc)
            {
                ExceptionHandler.LogException("Error in autoclose job", exc);
                ExceptionHandler.SendErrorReport(exc);
                return;
            }
            
            try
            {
                // Selects tickets with StatusID below 3, not updated by a user, in instances with
                // a positive DaysToCloseAfter, idle longer than that: with 7 days, a ticket last
                // updated 10 days ago qualifies, one updated 5 days ago does not.
                cm.CommandText = @"SELECT hdIssues.IssueID, hdIssues.InstanceID, datediff(day, hdIssues.LastUpdated, getdate()) as days
                    FROM hdIssues INNER JOIN
                    hdSettings ON hdIssues.InstanceID = hdSettings.InstanceID
                    WHERE hdSettings.DaysToCloseAfter>0
                    AND hdIssues.StatusID<3
                    AND hdIssues.LastUpdated < dateadd(day, -hdSettings.DaysToCloseAfter, getdate())
					AND hdIssues.UpdatedByUser=0";

                SqlDataReader dr = cm.ExecuteReader();
                DataTable dt = new DataTable();
                // Buffers every row so the reader is closed before any ticket is closed.
                dt.Load(dr);
                dr.Close();

                int issueId, instanceId;
                foreach (DataRow row in dt.Rows)
                {
                    issueId = Convert.ToInt32(row["IssueID"]);
                    instanceId = Convert.ToInt32(row["InstanceID"]);

                    try
                    {
                        // An ApplicationException skips only this ticket; any other exception ends
                        // the loop and is handled below.
                        TicketUtils.CloseIssue(issueId, 0, instanceId, false);
                    }
                    catch (ApplicationException)
                    {
                        // do nothing..
                    }
                    Thread.Sleep(100); 
                }
            }
            catch (Exception exc)
            {
                ExceptionHandler.LogException("Error in autoclose job", exc);
                ExceptionHandler.SendErrorReport(exc);

            }
            finally
            {
                // Runs whether the query succeeded or failed, releasing the connection opened
                // above.
                cm.Connection.Close();
                cm.Dispose();
            }
        }
    }
}
