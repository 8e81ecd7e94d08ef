/*
 * Polls the POP3 and IMAP mailboxes configured for each help desk instance and turns incoming mail
 * into tickets, comments and subscribers. A 30-second timer drives OnTimer, which counts down a
 * per-instance interval and, when it runs out, checks every mail server of that instance; when
 * more than one instance exists, a shared error mailbox is polled as well. Each protocol-specific
 * processor filters out bounces and auto-replies, picks the HTML or plain body, and gathers
 * attachments and recipients. It hands them to ProcessEmail, which either comments on the ticket
 * named in the subject or opens a new one. Countdowns, error counters and the in-progress flag are
 * static and shared across ticks; five failures in a row for an instance double its check interval
 * and may notify it. ProcessEmailObject feeds already-parsed messages through the same path.
 */
using NorviNix;
using System;
using System.Text;
using System.Net.Mail;
using System.Web;
using System.Collections.Generic;
using System.Linq;

namespace HelpDesk.BusinessLayer
{
    public static class MailChecker
    {
        /// <summary>
        /// Set for the duration of a tick. A tick that fires while one is still running returns at
        /// once instead of waiting on the lock, so slow mailboxes do not pile up queued callbacks.
        /// </summary>
        static bool _checkInProgress = false;
        /// <summary>
        /// Set by ResetInstanceCollection; the next tick rebuilds _instanceIntervals from the
        /// current instance list and clears this flag again.
        /// </summary>
        static bool _refillInstanceCollection = false;

        /// <summary>
        /// Seconds left until each instance's mailboxes are checked next, keyed by instance id.
        /// Each tick lowers them by 30; the dictionary stays null until the first tick fills it.
        /// </summary>
        static Dictionary<int, int> _instanceIntervals = null;
        /// <summary>
        /// Consecutive failures per instance id. LogMailCheckerError raises the count and a server
        /// check that completes in OnTimer sets it back to 0; the dictionary is created on the
        /// first error.
        /// </summary>
        static Dictionary<int, int> _instanceErrorsCounters = null;
        /// <summary>
        /// True when more than one instance is known; only then is the shared error mailbox polled.
        /// Recomputed only when the collection is refilled.
        /// </summary>
        static bool _isMultiInstance;
        /// <summary>
        /// Ticks since the error mailbox was last due; it grows on every tick but is reset only
        /// when that mailbox is polled.
        /// </summary>
        static int _multiInstanceCounter;
        private static System.Threading.Timer _mailCheckerTimer;

        /// <summary>
        /// Starts (or restarts) the timer that checks the mailboxes of all instances; OnTimer runs
        /// every 30 seconds and checks each instance when its own interval has passed.
        /// </summary>
        public static void StartMailChecker()
        {
            // A running timer is stopped first, so restarting after a settings change leaves one
            // timer.
            StopMailChecker();

            // Only raises the refill flag, so the first tick of the new timer rebuilds the list
            // and, with every countdown at 0, checks each instance right away.
            ResetInstanceCollection();

            TimeSpan interval = TimeSpan.FromSeconds(30);
            _mailCheckerTimer = new System.Threading.Timer(
                                                new System.Threading.TimerCallback(OnTimer),
                                                null,
                                                interval, // first wait 30 seconds
                                                interval); // then repeat every 30 seconds
        }

        public static void StopMailChecker()
        {
            // Stopping twice, or before any start, does nothing.
            if (_mailCheckerTimer != null)
            {
                // Disabling both due time and period first keeps the timer from scheduling further
                // callbacks before it is disposed.
                _mailCheckerTimer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
                _mailCheckerTimer.Dispose();
                // Cleared so a later StartMailChecker or StopMailChecker finds no timer to stop.
                _mailCheckerTimer = null;
            }
        }

        /// <summary>
        /// Timer callback, run every 30 seconds. It walks every known instance, checks the due ones
        /// and, in multi-instance setups, the error mailbox. Any exception outside a single server
        /// check is logged and reported, and the in-progress flag is cleared on every way out.
        /// </summary>
        public static void OnTimer(object state)
        {
            // Read before taking the lock: an overlapping tick simply skips this round.
            if (_checkInProgress) return;

            // Locking on the type serialises ticks, so the shared dictionaries are changed by one
            // tick at a time.
            lock (typeof(MailChecker))
            {
                _checkInProgress = true;
                try
                {   
                    // Built on the first tick and again after ResetInstanceCollection; a refill
                    // puts every countdown back to 0.
                    if (_instanceIntervals == null || _refillInstanceCollection)
                    {                        
                        FillInstanceCollection();
                        _isMultiInstance = _instanceIntervals.Count > 1;
                    }

                    // The keys are copied because the loop writes new countdowns into the
                    // dictionary. Writing through the indexer while enumerating its own Keys
                    // collection would invalidate that enumeration.
                    List<int> instanceIds = new List<int>(_instanceIntervals.Keys);
                    foreach (int instanceId in instanceIds)
                    {
                        // Settings are read on every tick. An instance that is disabled or expired
                        // is skipped and its countdown frozen until it is active again.
                        Settings.InstanceSettings instanceSettings = Settings.GetParticularInstanceSettingsObject(instanceId);
                        if (instanceSettings.MailCheckerEnabled && !Instance.IsInstanceExpired(instanceId))                           
                        {
                            // The countdown is in seconds, one timer period per tick. Example:
                            // with MailCheckerInterval 120, the countdown is reset to 120 and then
                            // reads 90, 60, 30, 0, so mail is checked every fourth tick, i.e.
                            // every 120 seconds. A freshly filled 0 becomes -30 and is due at
                            // once.
                            _instanceIntervals[instanceId] = _instanceIntervals[instanceId] - 30; //minus Timer interval
                            if (_instanceIntervals[instanceId] <= 0)
                            {
                                // Math.Abs turns a negative stored interval into a positive
                                // countdown, so such a value still spaces the checks out.
                                _instanceIntervals[instanceId] = Math.Abs(instanceSettings.MailCheckerInterval);

                                // Each configured server is checked on its own; a failure on one
                                // is logged against the instance and does not stop the others.
                                foreach (HelpDesk.BusinessLayer.MailServerSettings mailServer in instanceSettings.MailServers)
                                {
                                    try
                                    {
                                        if (mailServer.IsImap)
                                        {
                                            // A server's own category for new tickets wins;
                                            // without one, the instance-wide category is used. The
                                            // same rule applies to the POP branch.
                                            CheckImapEmails(
                                                mailServer.HostName, 
                                                mailServer.Port, 
                                                mailServer.UseSSL, 
                                                mailServer.Login, 
                                                mailServer.Password, 
                                                instanceSettings.InstanceID,
                                                instanceSettings.MailCheckerAllowUnregisteredUsers, 
                                                mailServer.NewTicketsCategoryID ?? instanceSettings.MailCheckerNewIssuesCategoryID);
                                        }
                                        else
                                        {
                                            CheckPOPEmails(
                                                mailServer.HostName, 
                                                mailServer.Port, 
                                                mailServer.UseSSL, 
                                                mailServer.Login, 
                                                mailServer.Password, 
                                                instanceSettings.InstanceID,
                                                instanceSettings.MailCheckerAllowUnregisteredUsers,
                                                mailServer.NewTicketsCategoryID ?? instanceSettings.MailCheckerNewIssuesCategoryID);
                                        }

                                        // A server check that returns without an exception ends
                                        // the instance's run of consecutive errors. Errors logged
                                        // for single messages inside the check do not throw, so
                                        // they are cleared here as well.
                                        if (_instanceErrorsCounters != null && _instanceErrorsCounters.ContainsKey(instanceId)) 
                                            _instanceErrorsCounters[instanceId] = 0;
                                    }
                                    catch (Exception ex) 
                                    { 
                                        LogMailCheckerError(instanceId, ex); 
                                    }
                                }
                            }
                        }
                    }

                    //in multiinstance check the error mailbox every 15tiks*30sec=7,5 min
                    _multiInstanceCounter++;
                    // Reached on the tick where the counter passes 15, after which it starts over
                    // at 0.
                    if (_isMultiInstance && _multiInstanceCounter > 15)
                    {
                        _multiInstanceCounter = 0;

                        // Each required setting that is absent ends the tick here; the finally
                        // block still clears the in-progress flag.
                        string popHost = System.Configuration.ConfigurationManager.AppSettings["EmailErrorPOPHost"];
                        if (popHost == null) return;

                        string popPort = System.Configuration.ConfigurationManager.AppSettings["EmailErrorPOPPort"];
                        if (popPort == null) return;

                        string popLogin = System.Configuration.ConfigurationManager.AppSettings["EmailErrorPOPUser"];
                        if (popLogin == null) return;

                        string popPsw = System.Configuration.ConfigurationManager.AppSettings["EmailErrorPOPPsw"];
                        if (popPsw == null) return;

                        // Only the exact string "true" turns SSL on.
                        bool useSSL = System.Configuration.ConfigurationManager.AppSettings["EmailErrorPOPUseSSL"] == "true";

                        // This call passes no instance id, refuses unregistered senders and uses
                        // category 0. ProcessEmail can then only attach such a message to the
                        // ticket named in its subject, and it finds the instance from that ticket.
                        // Other messages are dropped, yet every fetched message is still deleted
                        // from the mailbox.
                        CheckPOPEmails(popHost, Int32.Parse(popPort), useSSL, popLogin, popPsw, null, false, 0);
                    }

                    _checkInProgress = false;
                }
                catch (Exception ex)
                {
                    // Failures that land here come from outside any single server check, such as
                    // reading settings, listing instances or polling the error mailbox.
                    _checkInProgress = false;
                    ExceptionHandler.LogException("Error processing incoming email", ex);
                    ExceptionHandler.SendErrorReport(ex);
                }
                finally
                {
                    _checkInProgress = false;
                }
            }
        }

        /// <summary>
        /// Logs and reports a failed check or message, then counts consecutive failures per
        /// instance. On the fifth in a row, the instance's stored interval is doubled plus one,
        /// written back to its settings, and the count restarts. Example: 300 becomes 601, then
        /// 1203 after five more failures. A null instance id, as from the error mailbox, is logged
        /// but never counted.
        /// </summary>
        private static void LogMailCheckerError(int? instanceId, Exception ex)
        {
            // An empty number in the text marks errors from the shared error mailbox.
            string instanceNum = instanceId.HasValue ? instanceId.ToString() : "";
            ExceptionHandler.LogException("Error processing incoming email for the instance " + instanceNum, ex);
            ExceptionHandler.SendErrorReport(instanceNum + ": " + ex);

            if (_instanceErrorsCounters == null) 
                _instanceErrorsCounters = new Dictionary<int, int>();

            if (!instanceId.HasValue) return;

            if (!_instanceErrorsCounters.ContainsKey(instanceId.Value))
            {
                _instanceErrorsCounters.Add(instanceId.Value, 1);
            } 
            else 
            {
                _instanceErrorsCounters[instanceId.Value]++;

                if (_instanceErrorsCounters[instanceId.Value] > 4) //5 messages of same error
                {
                    //if we have 5 errors in a row, increase the mail check interval of that instance 
                    //and notify client about a problem
                    if (ex != null && !(ex is NullReferenceException) && instanceId.Value != 0)
                    {
                        ExceptionHandler.SendInstanceErrorReport(instanceId.Value, "Error while checking emails. Error text: " + ex.Message + "\n\n" +
                        "Please make sure you have specified the correct inccoming email server address & port, and/or username-password in the helpdesk admin panel - 'general settings' - 'Incoming mail servers'.");
                    }

                    Settings.InstanceSettings instanceSettings = Settings.GetParticularInstanceSettingsObject(instanceId.Value);
                    // The new value only takes effect once the current countdown reaches 0,
                    // because OnTimer reads the interval when it resets the countdown.
                    instanceSettings.MailCheckerInterval = Math.Abs(instanceSettings.MailCheckerInterval) * 2 + 1;
                    instanceSettings.UpdateSettings();

                    _instanceErrorsCounters[instanceId.Value] = 0;
                }
            }
        }

        /// <summary>
        /// Does no work itself; the next tick rebuilds the list inside its lock, so added or
        /// removed instances are picked up within 30 seconds.
        /// </summary>
        public static void ResetInstanceCollection()
        {
            _refillInstanceCollection = true;
        }

        /// <summary>
        /// Every instance starts with a countdown of 0, so each is due on the first tick after a
        /// fill; previous countdowns are discarded.
        /// </summary>
        private static void FillInstanceCollection()
        {
            List<int> ids = Instance.GetInstanceIDs();
            _instanceIntervals = new Dictionary<int, int>(ids.Count);
            for (int i = 0; i < ids.Count; i++)
            {
                _instanceIntervals.Add(ids[i], 0);
            }
            _refillInstanceCollection = false;
        }

        #region ==================  POP  =================================

        /// <summary>
        /// Connects with 10-second timeouts and the certificate check below, logs in, and walks the
        /// messages from the highest number down to 1. Each message is processed and then marked
        /// for deletion whether or not processing succeeded, so a message that fails is logged once
        /// and not fetched again. Connection or login errors propagate to the caller.
        /// </summary>
        private static void CheckPOPEmails(
            string server, 
            int port, 
            bool useSSL, 
            string login, 
            string password, 
            int? instanceId, 
            bool allowEmailsFromUnregisteredUsers, 
            int newIssuesCategoryID)
        {
            OpenPop.Pop3.Pop3Client pClient = new OpenPop.Pop3.Pop3Client();    
            pClient.Connect(server, port, useSSL, 10000, 10000, certificateValidator);
            pClient.Authenticate(login, password);
            int iMessageCount = pClient.GetMessageCount();
            for (int i = iMessageCount; i >= 1; i--)
            {
                try
                {
                    OpenPop.Mime.Message msg = pClient.GetMessage(i);
                    if (msg != null)
                    {
                        ProcessPOPEmail(msg, instanceId, allowEmailsFromUnregisteredUsers, newIssuesCategoryID, login);
                    }
                    else
                    {
                        // A null message is turned into an error so it is logged and counted
                        // against the instance like any other failure. Being a
                        // NullReferenceException, it does not trigger the notice to the instance.
                        throw new System.NullReferenceException("Message number " + i + " from server is null!!");
                    }
                }
                catch (Exception ex)
                {
                    LogMailCheckerError(instanceId, ex);
                }
                pClient.DeleteMessage(i);
            }
            //this command is needed to save messages deletion info on server, don't remove it
            pClient.NoOperation();
            pClient.Disconnect();
        }

        /// <summary>
        /// Opens an IMAP connection, over SSL or plain, logs in and stores the server's capability
        /// reply on the client. The caller owns the returned connection and must disconnect it.
        /// </summary>
        static ActiveUp.Net.Mail.Imap4Client GetImapClient(string server, int port, bool useSSL, string login, string password)
        {
            ActiveUp.Net.Mail.Imap4Client imap4Client = new ActiveUp.Net.Mail.Imap4Client();
            if (useSSL)
                imap4Client.ConnectSsl(server, port);
            else
            imap4Client.Connect(server, port);
            try
            {
                imap4Client.LoginFast(login, password);
                imap4Client.ServerCapabilities = imap4Client.Command("capability");
            }
            catch
            {
                imap4Client.Disconnect(); // a refused login must not leave the connection open
                throw;
            }

            return imap4Client;
        }

        /// <summary>
        /// Reads the inbox by position from 1 upward, hands each message to ProcessImapEmail and
        /// deletes it once it is processed. A message that comes back null or whose processing
        /// throws stays in the mailbox and is tried again on the next check, each failure counting
        /// against the instance. The connection is closed in every case.
        /// </summary>
        private static void CheckImapEmails(
            string server, 
            int port, 
            bool useSSL, 
            string login, 
            string password, 
            int? instanceId, 
            bool allowEmailsFromUnregisteredUsers, 
            int newIssuesCategoryID)
        {
            ActiveUp.Net.Mail.Imap4Client imap4Client = GetImapClient(server, port, useSSL, login, password);
            try
            {
                ActiveUp.Net.Mail.Mailbox mailbox = imap4Client.SelectMailbox("inbox");
                int count = mailbox.MessageCount;
                for (int i = 0; i < count; i++)
                {
                    try
                    {
                        int uid = i + 1;
                        ActiveUp.Net.Mail.Message message = mailbox.Fetch.MessageObject(uid);
                        if (message == null) continue;

                        ProcessImapEmail(message, instanceId, allowEmailsFromUnregisteredUsers, newIssuesCategoryID, login);
                        mailbox.DeleteMessage(uid, true);
                        // Index and count step back together, so the next pass reads the same
                        // position again, which now holds the message that followed the deleted
                        // one. Example: with 3 messages, processing position 1 leaves a count of
                        // 2, and position 1 is read next.
                        i--;
                        count--;
                    }
                    catch (Exception ex)
                    {
                        LogMailCheckerError(instanceId, ex);
                    }
                }
            }
            finally
            {
                imap4Client.Disconnect(); // an open session per check would soon reach the server's connection limit
            }
        }

        /// <summary>
        /// Common path for every fetched or posted message. It finds a ticket number in the
        /// subject, cleans the body to BBCode-style plain text, and resolves the instance and the
        /// sender, registering an unknown sender only when allowed. It then either adds the text as
        /// a comment to the existing ticket or creates a new ticket with the recipients as
        /// subscribers. A message whose instance or sender cannot be resolved produces nothing.
        /// </summary>
        static void ProcessEmail(
            string fromAddress, 
            string subject, 
            string body, 
            List<TicketAttachment> attachments, 
            int? instanceId, 
            bool allowEmailsFromUnregisteredUsers, 
            int newIssuesCategoryID, 
            bool isHtml,
            IEnumerable<string> recipients = null,
            MailPriority priority = MailPriority.Normal)
        {
            // Example: subject "Re: Printer #ticket#911: broken" gives 911; a subject with no
            // marker gives 0, meaning a new ticket.
            int ticketId = ExtractTicketIdFromSubject(subject);

            // In some cases HTML body add with help tags without reference to the content type
            if (isHtml || StringUtils.HasCommonHtmlTags(body))
            {
                if (ticketId != 0) body = RemoveQuotedReplyFromHTMLBody(body); //remove the quoted sh*t first, we can recognize that shit only in HTML
                body = body.Replace("\r", " ").Replace("\n", " "); //remove CRLFs - they are irrelevant in HTML
                body = StringUtils.HTML2BBCode(body);
                body = StringUtils.StripHTML(body); //remove whatever html left (some tags can't be trussted into BBCode). Don't comment this! We don't store the HTML
            }
            //Do this in all cases, we need clean texts in notifications!
            body = StringUtils.RemoveRepeatingCRLFs(body);

            int userId = 0; // temp Id for a user - from email address, if he's been searched by email

            if (ticketId != 0)
            {
                // Quoted text is cut again on the converted text, which also covers plain-text
                // replies that never had HTML quote markup.
                body = RemoveQuotedReplyFromBBCodeBody(body);
                // Mail from the shared error mailbox arrives without an instance, so the instance
                // is taken from the ticket instead.
                if(!instanceId.HasValue)
                    instanceId = TicketUtils.GetInstanceIdByTicketId(ticketId);

            }

            // Without an instance there is nowhere to store the message, so it is dropped. This is
            // the case for error-mailbox mail with no ticket number.
            if (!instanceId.HasValue) return;

            // A result of 0 means no user with this address exists in the instance.
            userId = User.GetUserIDByEmail(fromAddress, instanceId.Value);

            if(userId == 0)
            {
                if(allowEmailsFromUnregisteredUsers)
                {
                    // An unknown sender is registered only when the instance allows it; otherwise
                    // userId stays 0 and the message leads to nothing below.
                    userId = User.AddNewUser(fromAddress, CryptoUtils.GenerateRandomCode(6), fromAddress, "", "", "", "", "", instanceId.Value, false, null, null, null);
                }
            }

            //Done processing the system stuff, let's fetch the ticket
            //We've extracted a ticket ID?
            if (ticketId != 0)
            {
                ticketId = TicketUtils.FindMergedTicketId(ticketId); //if the ticket was merged after this reply was sent!

                //Do we have the user?
                if (userId != 0)
                {
                    //OK, this is a valid user - add a comment to the existing ticket
                    //Automaticlly re-open the ticket, if any admin responds in a closed ticket
                    TicketUtils.ReOpenIssue(ticketId, userId, true);

                    //Add the user to ticket's subscribers (observers)! The guy continues the conversation! Thank add him to the subscribers! To hell with Rule 34!
                    TicketSubscribers.AddSubscriber(ticketId, userId, null);

                    //subject is always empty here!
                    TicketComments.AddCommentToTicket(ticketId, userId, body, false, false, null, false, null, false, attachments);
                }
                // A reply from an unknown, unregistered sender also ends here, so it is neither
                // added as a comment nor turned into a new ticket.
                return; //we already have a ticket, no need in creating 
            }
            //Okay, we have no ticket ID - a new ticket is arriving, need to create it, BUT only if the sender exists!
            else if(userId != 0)
            {
                //OK, the sender exists
                //Create a ticket.
                //Pass in the instanceId because no categoryid is passed along from the email notificaiton

                ticketId = TicketUtils.AddNewTicket(userId, newIssuesCategoryID, subject, body, priority == MailPriority.High ? TicketPriority.High : TicketPriority.Normal, instanceId.Value, attachments);

                // add all to-recipients as subscribers, but only if the user already exists in helpdesk
                // (none when the instance is set not to add the other recipients of the mail)
                if (recipients == null || Settings.GetParticularInstanceSettingsObject(instanceId.Value).DontAddCCToSubscribers)
                    recipients = Enumerable.Empty<string>();
                // Each recipient is looked up in the same instance and registered under the same
                // rule as the sender; recipients that end up without a user id are skipped.
                foreach (var recipient in recipients)
                {
                    var recipientId = User.GetUserIDByEmail(recipient, instanceId.Value);
                    if (recipientId == 0)
                    {
                        if (allowEmailsFromUnregisteredUsers)
                        {
                            recipientId = User.AddNewUser(recipient, CryptoUtils.GenerateRandomCode(6), recipient, "", "", "", "", "", instanceId.Value, false, null, null, null);
                        }
                    }
                    if (recipientId != 0)
                    {
                        TicketSubscribers.AddSubscriber(ticketId, recipientId, null);
                    }
                 }
            }

        } //of the ProcessEmail method

        //ticketID in long form looks like this: Lorem ipsum #ticket#911:;
        static int ExtractTicketIdFromSubject(string subject)
        {
            // Searched in lower case, so the marker matches in any letter case; "#ticket#" is
            // tried before "#issue#".
            int pos = subject.ToLower().IndexOf("#ticket#", 0);
            //just in case some administration expect different format with # before the ticket's number
            if(pos < 0) { pos = subject.ToLower().IndexOf("#issue#", 0); }
            if (pos < 0) return 0; 

            // Substring(pos + 7) fits both markers: "#ticket#" is eight characters, so its closing
            // '#' is left over and stripped below, while "#issue#" is seven. Example: "Re:
            // #ticket#911: hi" gives "#911: hi", then "911: hi", then "911".
            string numberStr = subject.Substring(pos + 7);
            //issue
            if (numberStr.StartsWith("#")) { numberStr = numberStr.Substring(1); }

            pos = numberStr.IndexOf(":"); //the closing ":"
            // Without the closing colon there is no number to read.
            if (pos < 0) return 0;

            numberStr = numberStr.Substring(0, pos);
            int ticketID;
            // A part that is not a number leaves ticketID at 0, the same as no marker; for example
            // "#ticket#abc:" gives 0.
            Int32.TryParse(numberStr, out ticketID);
            return ticketID;
        }

        /// <summary>
        /// Returns true for messages no ticket should come from: delivery reports and out-of-office
        /// auto-replies by subject, mailer daemons and postmaster by sender, a mail delivery
        /// subsystem by display name, a failed-recipients header, or a particular X-Mailer value.
        /// Each test first checks its value for null or empty, so missing fields count as not
        /// useless.
        /// </summary>
        static bool IsUselessMessage(string from, string fromName, string subject, System.Collections.Specialized.NameValueCollection unknownHeaders)
        {
            bool res = !string.IsNullOrEmpty(subject) &&
                (
                    subject.ToLower().IndexOf("delivery status") > -1 ||
		            subject.ToLower().IndexOf("out of office auto") > -1
                );

            res |= !string.IsNullOrEmpty(from) &&
                (
                    from.ToLower().IndexOf("mailer-daemon") > -1 ||
                    from.ToLower().StartsWith("postmaster@")
                );

            res |= !string.IsNullOrEmpty(fromName) &&
                (fromName.ToLower().IndexOf("mail delivery subsystem") > -1);

            res |= null != unknownHeaders &&
                ((null != unknownHeaders["X-Failed-Recipients"])              
                || unknownHeaders["X-Mailer"] == "JitbitHelpdesk");
            
            return res;
        }

        static IEnumerable<string> DeriveRecipientList(IEnumerable<string> to, IEnumerable<string> cc, string ownEmail)
        {
            var addresses = cc;
            if (ownEmail.Contains('@'))
                addresses = addresses.Concat(to.Where(x => string.Compare(x, ownEmail, true) != 0));
            return addresses.Distinct();
        }

        /// <summary>
        /// Adapts an OpenPop message. It skips useless mail, prefers the first HTML part over the
        /// first plain-text part, turns every attachment into a TicketAttachment and passes the
        /// header importance on as the priority. The mailbox login arrives as ownEmail.
        /// </summary>
        static void ProcessPOPEmail(OpenPop.Mime.Message msg, int? instanceId, bool allowEmailsFromUnregisteredUsers, int newIssuesCategoryID, string ownEmail)
        {
            if (IsUselessMessage(msg.Headers.From.Address, msg.Headers.From.DisplayName, msg.Headers.Subject, msg.Headers.UnknownHeaders))
                return;

            // We need to know whether or not body is HTML of plain text - load the right one into body variable
            bool isHtml = false;
            string body = "";
            var htmlPart = msg.FindFirstHtmlVersion();
            if (htmlPart != null)
            {
                isHtml = true;
                body = htmlPart.GetBodyAsText();
            }
            else
            {
                var plainTextPart = msg.FindFirstPlainTextVersion();
                if (plainTextPart != null) body = plainTextPart.GetBodyAsText();
            }

            var attachments = msg.FindAllAttachments().Select(att => new TicketAttachment(att.FileName, att.Body)).ToList();

            var ccAddresses = msg.Headers.Cc.Select(x => x.Address);
            var toAddresses = msg.Headers.To.Select(x => x.Address);
            var recipients = DeriveRecipientList(toAddresses, ccAddresses, ownEmail);
            ProcessEmail(msg.Headers.From.Address, msg.Headers.Subject, body, attachments, instanceId, 
                allowEmailsFromUnregisteredUsers, newIssuesCategoryID, isHtml, recipients, msg.Headers.Importance);
        }

        /// <summary>
        /// Processes one e-mail handed over already parsed (e.g. posted to the API) like a message
        /// fetched from a mailbox. With no instanceId the instance is taken from the ticket number
        /// in the subject (or the ticket it was merged into), or else is the instance of the current
        /// request (the API the message was posted to); outside a request a message without one is
        /// dropped. The instance's mail checker settings decide whether unknown senders are
        /// registered and, unless newIssuesCategoryId is given, the category of new tickets.
        /// </summary>
        public static void ProcessEmailObject(LumiSoft.Net.Mail.Mail_Message msg, int? instanceId, string ownEmail, int? newIssuesCategoryId)
        {
            // With no From entry the address is empty, so the sender lookup in ProcessEmail runs
            // with an empty address.
            var from = msg.From.FirstOrDefault();
            string fromAddress = from != null ? from.Address : "";
            string fromName = from != null ? from.DisplayName : null;
            if (IsUselessMessage(fromAddress, fromName, msg.Subject, msg.Header))
                return;

            if (!instanceId.HasValue)
            {
                // A null subject is treated as empty so the extraction does not fail on it.
                int ticketId = ExtractTicketIdFromSubject(msg.Subject ?? "");
                if (ticketId != 0)
                    instanceId = TicketUtils.GetInstanceIdByTicketId(TicketUtils.FindMergedTicketId(ticketId)); // a ticket merged away names the kept one's instance
                else if (HttpContext.Current != null)
                    instanceId = Instance.CurrentInstanceID; // posted to this instance's API, with its shared secret
            }

            // Defaults when no instance or settings are found: unknown senders are not registered,
            // and the category is the one given, or 0.
            bool allowEmailsFromUnregisteredUsers = false;
            int newIssuesCategoryID = newIssuesCategoryId ?? 0;
            if (instanceId.HasValue)
            {
                Settings.InstanceSettings instanceSettings = Settings.GetParticularInstanceSettingsObject(instanceId.Value);
                if (instanceSettings != null)
                {
                    allowEmailsFromUnregisteredUsers = instanceSettings.MailCheckerAllowUnregisteredUsers;
                    newIssuesCategoryID = newIssuesCategoryId ?? instanceSettings.MailCheckerNewIssuesCategoryID;
                }
            }

            // We need to know whether or not body is HTML of plain text - load the right one into body variable
            bool isHtml = false;
            string body = "";
            // An empty HTML body falls back to the plain text; a message with neither keeps an
            // empty body.
            if (!string.IsNullOrEmpty(msg.BodyHtmlText))
            {
                isHtml = true;
                body = msg.BodyHtmlText;
            }
            else if (msg.BodyText != null)
            {
                body = msg.BodyText;
            }

            // attached files, and images sent inline or embedded in the HTML body
            var files = msg.GetAttachments(false, false).ToList();
            // Inline images are added only when not already in the list, so a part returned by
            // both calls is not attached twice.
            files.AddRange(msg.GetAttachments(true, true).Where(att => !files.Contains(att) && att.ContentType.StartsWith("image/")));
            var attachments = files.Select(att => new TicketAttachment(att.FileName, att.Data)).ToList();

            var ccAddresses = msg.Cc.Select(x => x.Address);
            var toAddresses = msg.To.Select(x => x.Address);
            // A null ownEmail becomes empty, which has no '@', so only Cc addresses become
            // subscribers.
            var recipients = DeriveRecipientList(toAddresses, ccAddresses, ownEmail ?? "");
            ProcessEmail(fromAddress, msg.Subject ?? "", body, attachments, instanceId,
                allowEmailsFromUnregisteredUsers, newIssuesCategoryID, isHtml, recipients, msg.Importance);
        }

        #endregion
        #region==========================   IMAP  ==============================================

        /// <summary>
        /// Adapts an ActiveUp message the same way as ProcessPOPEmail, with attachments gathered
        /// from three collections and the message priority mapped onto MailPriority.
        /// </summary>
        static void ProcessImapEmail(ActiveUp.Net.Mail.Message msg, int? instanceId, bool allowEmailsFromUnregisteredUsers, int newIssuesCategoryID, string ownEmail)
        {
            if (IsUselessMessage(msg.From.Email, msg.From.Name, msg.Subject, msg.HeaderFields))
                return;

            //we need to know whether or not body is HTML of plain text - load the right one into body variable
            bool isHtml = false;
            string body = "";
            // Body text that is null or empty counts as missing, so an empty HTML part falls back
            // to the plain text.
            if (msg.BodyHtml != null && !string.IsNullOrEmpty(msg.BodyHtml.Text))
            {
                isHtml = true;
                body = msg.BodyHtml.Text;
            }
            else
            {
                if (msg.BodyText != null && !string.IsNullOrEmpty(msg.BodyText.Text))
                {
                    body = msg.BodyText.Text;
                }
            }

            List<TicketAttachment> attachments = new List<TicketAttachment>();

            foreach (ActiveUp.Net.Mail.MimePart item in msg.Attachments)
            {
                attachments.Add(new TicketAttachment(item.Filename, item.BinaryContent));
            }
            //some clients send inline attachments (images) as regular attachments
            foreach (ActiveUp.Net.Mail.MimePart item in msg.UnknownDispositionMimeParts)
            {
                // Only image parts are taken from these collections; other parts are ignored.
                if (item.ContentType.MimeType.StartsWith("image/"))
                    attachments.Add(new TicketAttachment(item.Filename, item.BinaryContent));
            }
            //embed images
            foreach (ActiveUp.Net.Mail.MimePart item in msg.EmbeddedObjects)
            {
                if (item.ContentType.MimeType.StartsWith("image/"))
                    attachments.Add(new TicketAttachment(item.Filename, item.BinaryContent));
            }

            var ccAddresses = msg.Cc.Select(x => x.Email);
            var toAddresses = msg.To.Select(x => x.Email);
            var recipients = DeriveRecipientList(toAddresses, ccAddresses, ownEmail);

            MailPriority priority = MailPriority.Normal;
            // Only High changes the ticket, since ProcessEmail maps every other priority to
            // normal.
            switch (msg.Priority)
            {
                case ActiveUp.Net.Mail.MessagePriority.Low: priority = MailPriority.Low; break;
                case ActiveUp.Net.Mail.MessagePriority.High: priority = MailPriority.High; break;
                default: priority = MailPriority.Normal; break;
            }

            ProcessEmail(msg.From.Email, msg.Subject, body, attachments, instanceId, allowEmailsFromUnregisteredUsers, newIssuesCategoryID, isHtml, recipients, priority);
        }

        /// <summary>
        /// Matches a separator such as "----- Original Message -----" in any letter case.
        /// </summary>
        static System.Text.RegularExpressions.Regex rOriginalMessage = new System.Text.RegularExpressions.Regex(@"-+\s*Original Message\s*-+", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
        /// <summary>
        /// Matches a reply header line of the form "On &lt;date&gt;, &lt;name&gt; wrote:" at the
        /// start of a line, up to its line break.
        /// </summary>
        static System.Text.RegularExpressions.Regex rOnXxxWrote = new System.Text.RegularExpressions.Regex(@"^^On\s.+,.+\swrote:\r?\n", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Multiline | System.Text.RegularExpressions.RegexOptions.Compiled);
        static System.Text.RegularExpressions.Regex rFromXXX = new System.Text.RegularExpressions.Regex(@"[A-Z]+:(\[/b\])?[^\n]+\[mailto:[^\]]+\]", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Multiline | System.Text.RegularExpressions.RegexOptions.Compiled);
        static System.Text.RegularExpressions.Regex rFromXXXPlainText = new System.Text.RegularExpressions.Regex(@"^[A-Z]+:[^\[]+\[[A-Z0-9._%-]+@[A-Z0-9.-]+\.[A-Z]{2,4}\]", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Multiline | System.Text.RegularExpressions.RegexOptions.Compiled);

        /// <summary>
        /// Cuts a reply down to its new text. Each marker, checked in order, truncates the text at
        /// its first match; the plain-text header form is tried only when the BBCode one is absent.
        /// The rest is split into non-empty trimmed lines, and copying stops after the second
        /// consecutive line starting with '&gt;', which is still kept. Example: "Thanks", "&gt;
        /// old", "&gt; older", "&gt; more" keeps the first three. Blank lines are gone from the
        /// rejoined result.
        /// </summary>
        static string RemoveQuotedReplyFromBBCodeBody(string input)
        {
            string result = input;

            var m = rOriginalMessage.Match(result);
            if (m.Success) { result = result.Substring(0, m.Index); }

            m = rOnXxxWrote.Match(result);
            if (m.Success) { result = result.Substring(0, m.Index); }

            m = rFromXXX.Match(result);
            if (m.Success) { result = result.Substring(0, m.Index); }
            else { m = rFromXXXPlainText.Match(result); if (m.Success) { result = result.Substring(0, m.Index); } }

            var splitResult = result.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);

            if (splitResult.Length > 0)
            {
                List<string> lines = new List<string>(splitResult.Length);
                int counter = 0;

                foreach (var s in splitResult)
                {
                    var t = s.Trim();
                    lines.Add(t);
                    if (t.StartsWith(">")) counter++;
                    else counter = 0;
                    if (counter == 2) break;
                }

                StringBuilder sb = new StringBuilder();

                foreach (string s in lines)
                {
                    sb.AppendLine(s);
                }

                result = sb.ToString();
            }

            return result;
        }

        static string RemoveQuotedReplyFromHTMLBody(string input)
        {
            string result = input;
            int n = result.ToLower().IndexOf("class=\"gmail_quote\"");
            // Also tries the quoted-printable form, where '=' is encoded as =3D and lower-casing
            // has turned it into 3d.
            if (n == -1) 
            {
                n = result.ToLower().IndexOf("class=3d\"gmail_quote\"");
            }
            if (n > -1)
            {
                result = result.Substring(0, n);
                // Cuts back to the last '<' so the opening tag holding the class attribute goes
                // too. Example: "<p>Hi</p><div class="gmail_quote">..." becomes "<p>Hi</p><div "
                // and then "<p>Hi</p>".
                n = result.LastIndexOf("<");
                result = result.Substring(0, n);
            }
             
            return result;
        }


        #endregion
        
        /// <summary>
        /// Accepts the server certificate only when the platform reports no SSL policy error; the
        /// POP3 connections use it.
        /// </summary>
        public static bool certificateValidator(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslpolicyerrors)
        {
            return sslpolicyerrors == System.Net.Security.SslPolicyErrors.None;
        }

        /// <summary>
        /// Checks POP3 settings by connecting with 3-second timeouts, logging in and reading the
        /// message count, without fetching or deleting anything. Any failure surfaces as an
        /// exception to the caller.
        /// </summary>
        internal static void TestPop3(string server, int port, string login, string password, bool useSSL)
        {
            OpenPop.Pop3.Pop3Client pClient = new OpenPop.Pop3.Pop3Client();
            pClient.Connect(server, port, useSSL, 3000, 3000, MailChecker.certificateValidator);
            pClient.Authenticate(login, password);
            int iMessageCount = pClient.GetMessageCount();
            pClient.NoOperation();
            pClient.Disconnect();
        }

        /// <summary>
        /// Checks IMAP settings by logging in, selecting the inbox and fetching the first message
        /// if there is one, deleting nothing. Failures surface as exceptions to the caller.
        /// </summary>
        internal static void TestImap(string server, int port, string login, string password, bool useSSL)
        {
            ActiveUp.Net.Mail.Imap4Client imap4Client = GetImapClient(server, port, useSSL, login, password);
            ActiveUp.Net.Mail.Mailbox mailbox = imap4Client.SelectMailbox("inbox");
            int count = mailbox.MessageCount;
            if(count > 0)
                mailbox.Fetch.MessageObject(1);
            imap4Client.Noop();
            imap4Client.Disconnect();
        }
    }
}
