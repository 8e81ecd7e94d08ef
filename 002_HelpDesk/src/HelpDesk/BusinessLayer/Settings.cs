/*
 * Keeps an in-memory cache of help desk settings per instance and writes it back to the database.
 * A dictionary keyed by instance ID holds one InstanceSettings object per hdSettings row, together
 * with that instance's mail servers from hdPOPServers. The cache is built in the static
 * constructor and rebuilt whole whenever a lookup misses an ID. The static properties below
 * forward to the object of Instance.CurrentInstanceID. Setters only change the cached object;
 * nothing reaches the database until UpdateSettings runs for that instance, and mail server rows
 * are only ever read here.
 */
using NorviNix;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Web;
using System.Collections.Generic;

namespace HelpDesk.BusinessLayer
{
	/// <summary>
	/// This is a collection containing settings for HelpDesk. Lots of static properties here.
    /// Since the settings can be obtained at different instances,
    /// we keep a list of the settings objects here
	/// </summary>
    public static class Settings
    {
        /// <summary>
        /// Default subject: just the ticket's subject placeholder. The InstanceSettings constructor
        /// uses it whenever the stored subject template is empty or whitespace.
        /// </summary>
        public const string DefaultEmailSubjectTemplate = "#Subject#";
        /// <summary>
        /// Default body of notification mails. The constructor substitutes it for a blank
        /// EmailTemplate, and ResetEmailTemplatesToDefault writes it back.
        /// </summary>
        public const string DefaultEmailTemplate = "#What_Happened#\r\n            \r\nWHO DID THIS: #Originator#\r\n\r\n---\r\n\r\n#URL#\r\nTICKET SUBJECT: #Subject#\r\nTICKET BODY: #Body#\r\n\r\nTICKET CATEGORY: #Category#\r\nTICKET PRIORITY: #Priority#\r\nTICKET STATUS: #Status#\r\nFROM: #From# #Company#\r\n#Custom_Fields#\r\n\r\n#Most_recent_message#\r\n---\r\nNOTE: When replying to this email please leave the subject-line intact.";
        // Defaults of the other templates; the placeholders are those of DefaultEmailTemplate, and
        // the welcome message has #username#, #password# and #URL# (see UserUtils.AddNewUser).
        public const string DefaultNewIssueEmailSubject = DefaultEmailSubjectTemplate;
        /// <summary>
        /// Points at the general body text, so until an instance customises it, a new-issue
        /// notification has the same body as other notifications.
        /// </summary>
        public const string DefaultNewIssueEmailTemplate = DefaultEmailTemplate;
        /// <summary>
        /// Confirmation defaults; they replace blank NewIssueConfirmationSubj and
        /// NewIssueConfirmationBody on load.
        /// </summary>
        public const string DefaultNewIssueConfirmationSubj = "#Subject#";
        public const string DefaultNewIssueConfirmationBody = "Your ticket has been received and will be looked at shortly.\r\n\r\nTICKET SUBJECT: #Subject#\r\n#URL#";
        /// <summary>
        /// Welcome defaults; they replace blank WelcomeEmailSubj and WelcomeEmailBody on load.
        /// </summary>
        public const string DefaultWelcomeEmailSubj = "Your help desk account";
        public const string DefaultWelcomeEmailBody = "An account has been created for you in the help desk.\r\n\r\nUsername: #username#\r\nPassword: #password#\r\n\r\n#URL#";

        /// <summary>
        /// Runs once per app domain, before the first use of any member, so the cache is filled
        /// before the first lookup. If the database cannot be read here, the runtime reports a
        /// TypeInitializationException and the class stays unusable for that app domain.
        /// </summary>
        static Settings()
        {
            InitInstancesCollection();
        }

        # region Nested classes and private members
        
        /// <summary>
        /// Instance ID to settings object. Once published, the dictionary is never changed; it is
        /// only swapped for a newly built one, which is why readers can use it without a lock.
        /// </summary>
        private static Dictionary<int, InstanceSettings> _instanceSettingsList;

        /// <summary>
        /// Loads settings for every ID returned by Instance.GetInstanceIDs, sharing one connection.
        /// Each InstanceSettings constructor finds that connection open and leaves it open. A
        /// rebuild replaces every object, so any edit that was set but not saved through
        /// UpdateSettings is dropped for all instances.
        /// </summary>
        private static void InitInstancesCollection()
        {
            // Locking on the type object serialises rebuilds of the collection; the readers of
            // _instanceSettingsList take no lock, so the field is replaced with the new dictionary
            // only once it is filled, and they see either the old one or the new one whole.
            lock (typeof(Settings)) //prevent two threads at once, which could create problems
            {
                // Filled as a local first, so the shared field never points at a half-built
                // dictionary.
                Dictionary<int, InstanceSettings> instanceSettingsList = new Dictionary<int, InstanceSettings>();
                // A single connection is opened for the whole loop. The constructors see it open
                // and skip their own open and close, instead of reconnecting once per instance.
                SqlConnection cn = new SqlConnection(DBUtils._connStr);
                cn.Open();
                // A repeated ID from GetInstanceIDs would make Add throw. If any constructor
                // throws, the close and the assignment below are skipped and the previous
                // dictionary stays in place.
                foreach (int instanceId in Instance.GetInstanceIDs())
                    instanceSettingsList.Add(instanceId, new InstanceSettings(instanceId, cn));
                cn.Close();
                _instanceSettingsList = instanceSettingsList;
            }
        }

        /// <summary>
        /// Saves the cached object of the current instance. Unlike
        /// GetParticularInstanceSettingsObject, this indexes the dictionary directly, so an ID that
        /// is not cached throws KeyNotFoundException instead of triggering a rebuild.
        /// </summary>
        internal static void UpdateSettings()
        {
            _instanceSettingsList[Instance.CurrentInstanceID].UpdateSettings();
        }

        /// <summary>
        /// Returns the cached object for instanceId, or null when the database has no such
        /// instance. A miss rebuilds the whole cache. Example: the cache holds IDs 1 and 2 and
        /// instance 3 was created later. A call with 3 rebuilds from IDs {1, 2, 3} and returns the
        /// new object, and objects for 1 and 2 that callers still hold no longer match the cache.
        /// </summary>
        public static InstanceSettings GetParticularInstanceSettingsObject(int instanceId)
        {
            // The check and the rebuild are not atomic. Two threads that both miss may each
            // rebuild, one after the other under the lock; the result is the same, only the work
            // is repeated.
            if (!_instanceSettingsList.ContainsKey(instanceId)) InitInstancesCollection();
            // Reads the field again, because the rebuild may have replaced the dictionary since
            // the check above.
            if (_instanceSettingsList.ContainsKey(instanceId))
                return _instanceSettingsList[instanceId];
            else
                return null;
        }

        /// <summary>
        /// Can return null when the current ID has no settings even after a rebuild; every static
        /// accessor below then throws NullReferenceException.
        /// </summary>
        public static InstanceSettings GetCurrentInstanceSettingsObject()
        {
            return GetParticularInstanceSettingsObject(Instance.CurrentInstanceID);
        }

        /// <summary>
        /// Holds Settings fields for a particular/each instance
        /// </summary>
        public class InstanceSettings
        {
            /// <summary>
            /// Key of the hdSettings row. It is fixed by the constructor and used in every query's
            /// WHERE clause and in the application-state key that UpdateSettings clears.
            /// </summary>
            private int _instanceId;
            /// <summary>
            /// The fields behind the properties below; the constructor fills them from the
            /// hdSettings row, and UpdateSettings writes them back under the same column names.
            /// </summary>
            private string _fromAddress;
            private string _smtpServer;
            private bool _smtpAuth;
            private int _smtpPort;
            private bool _emailNotificationsEnabled;
            private string _smtpUser;
            private string _smtpPassword;
            private bool _smtpUseSSL;
            private bool _allowUserRegistration;
            private bool _mailCheckerEnabled;
            private bool _restrictIssueDeletion;
            /// <summary>
            /// Seconds; a stored 0 is turned into 600 on load.
            /// </summary>
            private int _mailCheckerInterval;
            private int _mailCheckerNewIssuesCategoryID;
            private bool _mailCheckerAllowUnregisteredUsers;
            /// <summary>
            /// Loaded from and saved to the Lang column.
            /// </summary>
            private string _language;
            private int _maxAttachSize;
            /// <summary>
            /// Never blank right after construction; a blank column is replaced by
            /// DefaultEmailTemplate.
            /// </summary>
            private string _emailTemplate;
            private string _emailSubjectTemplate;
            private bool _restrictIssueClosing;
            private int _newIssuesDefaultCategoryID;
            private bool _allowGuestSubmission;
            private bool _allowAnonymousKBAccess;
            private bool _seeEveryonesIssues;
            private bool _useDefaultSmtp;

            #region Public properties
            /// <summary>
            /// Read-only, because the object is tied to one row for its whole life.
            /// </summary>
            public int InstanceID
            {
                get { return _instanceId; }
            }

            public string FromAddress
            {
                get { return _fromAddress; }
                set { _fromAddress = value; }
            }

            public string SMTPServer
            {
                get { return _smtpServer; }
                set { _smtpServer = value; }
            }

            public bool SMTPAuth
            {
                get { return _smtpAuth; }
                set { _smtpAuth = value; }
            }

            public int SMTPPort
            {
                get { return _smtpPort; }
                set { _smtpPort = value; }
            }


            public bool EmailNotificationsEnabled
            {
                get { return _emailNotificationsEnabled; }
                set { _emailNotificationsEnabled = value; }
            }
            public string SMTPUser
            {
                get { return _smtpUser; }
                set { _smtpUser = value; }
            }

            public string SMTPPassword
            {
                get { return _smtpPassword; }
                set { _smtpPassword = value; }
            }

            public bool SMTPUseSSL
            {
                get { return _smtpUseSSL; }
                set { _smtpUseSSL = value; }
            }

            public bool AllowUserRegistration
            {
                get { return _allowUserRegistration; }
                set { _allowUserRegistration = value; }
            }

            public bool MailCheckerEnabled
            {
                get { return _mailCheckerEnabled; }
                set { _mailCheckerEnabled = value; }
            }

            public bool RestrictIssueDeletion
            {
                get { return _restrictIssueDeletion; }
                set { _restrictIssueDeletion = value; }
            }

            /// <summary>
            /// Time is in seconds
            /// </summary>
            /// <value>The mail checker interval.</value>
            public int MailCheckerInterval
            {
                get { return _mailCheckerInterval; }
                set { _mailCheckerInterval = value; }
            }

            public int MailCheckerNewIssuesCategoryID
            {
                get { return _mailCheckerNewIssuesCategoryID; }
                set { _mailCheckerNewIssuesCategoryID = value; }
            }

            public bool MailCheckerAllowUnregisteredUsers
            {
                get { return _mailCheckerAllowUnregisteredUsers; }
                set { _mailCheckerAllowUnregisteredUsers = value; }
            }

            /// <summary>
            /// Null when the LogoImage column is NULL; UpdateSettings writes null back as a NULL
            /// varbinary value.
            /// </summary>
            public byte[] LogoImage { get; set; }

            /// <summary>
            /// An empty column becomes "000000" on load; the loaded default is saved on the next
            /// UpdateSettings.
            /// </summary>
            public string HeaderBGColor { get; set; }

            /// <summary>
            /// An empty column becomes "FF7700" on load.
            /// </summary>
            public string MenuBarBGColor { get; set; }

            public string Language
            {
                get { return _language; }
                set { _language = value; }
            }

            public int MaxAttachSize
            {
                get { return _maxAttachSize; }
                set { _maxAttachSize = value; }
            }

            public string EmailTemplate
            {
                get { return _emailTemplate; }
                set { _emailTemplate = value; }
            }

            public string EmailSubjectTemplate
            {
                get { return _emailSubjectTemplate; }
                set { _emailSubjectTemplate = value; }
            }

            public bool RestrictIssueClosing
            {
                get { return _restrictIssueClosing; }
                set { _restrictIssueClosing = value; }
            }

            public int NewIssuesDefaultCategoryID
            {
                get { return _newIssuesDefaultCategoryID; }
                set { _newIssuesDefaultCategoryID = value; }
            }

            public bool AllowGuestSubmission
            {
                get { return _allowGuestSubmission; }
                set { _allowGuestSubmission = value; }
            }

            public bool AllowAnonymousKBAccess
            {
                get { return _allowAnonymousKBAccess; }
                set { _allowAnonymousKBAccess = value; }
            }


            public bool SeeEveryonesIssues
            {
                get { return _seeEveryonesIssues; }
                set { _seeEveryonesIssues = value; }
            }

            public bool UseDefaultSmtp
            {
                get { return _useDefaultSmtp; }
                set { _useDefaultSmtp = value; }
            }
            /// <summary>
            /// The block of auto-properties below is filled by the constructor and saved by
            /// UpdateSettings, like the field-backed properties above.
            /// </summary>
            public bool SendTechniciansEmailOnNewIssue { get; set; }

            public int ServerTimeOffset { get; set; }

            public string ReplyToAddress { get; set; }

            public int HoursToEscalateAfter { get; set; }

            public bool DisableWelcomeMessage { get; set; }

            /// <summary>
            /// An empty column becomes "D5783A" on load; MenuBarTextColor, by contrast, gets no
            /// default and may stay empty.
            /// </summary>
            public string MenuBarTabColor { get; set; }

            public bool SendHtmlEmails { get; set; }

            /// <summary>
            /// A blank or whitespace value becomes "Support Team" on load.
            /// </summary>
            public string FromName { get; set; }

            public bool DisableKB { get; set; }

            /// <summary>
            /// Loaded from the column as text; an empty column gives an empty string, never null.
            /// </summary>
            public string AutoLoginSharedSecret { get; set; }

            public string MenuBarTextColor { get; set; }

            public bool DisableCloseNotification { get; set; }

            public string Title { get; set; }

            public bool DisableCaptcha { get; set; }

            public bool DisableAssets { get; set; }

            /// <summary>
            /// Whole days, cast directly from an int column.
            /// </summary>
            public int DaysToCloseAfter { get; set; }

            public string CRMRootUrl { get; set; }

            public string CRMBaseUrl { get; set; }

            public string CRMSharedKey { get; set; }

            public bool DontSendEscalationToSubmitter { get; set; }

            public bool UseFromNameForUserOriginatedMsgs { get; set; }

            public bool SendAdminEmailOnNewIssue { get; set; }

            public bool SendTechSMSOnNewIssue { get; set; }

            public bool NotifyAllTechsOnReply { get; set; }

            public bool DontAddCCToSubscribers { get; set; }

            public bool SameCompanyUserPermission { get; set; }

            /// <summary>
            /// These six template strings are never blank right after construction. A blank column
            /// gets the matching Settings default.
            /// </summary>
            public string NewIssueEmailSubject { get; set; }

            public string NewIssueEmailTemplate { get; set; }

            public string NewIssueConfirmationSubj { get; set; }

            public string NewIssueConfirmationBody { get; set; }

            public string WelcomeEmailSubj { get; set; }

            public string WelcomeEmailBody { get; set; }

            /// <summary>
            /// Rebuilt from hdPOPServers by each constructor call and empty when the instance has
            /// no rows. UpdateSettings does not write it, so changes to the list live only until
            /// the next rebuild.
            /// </summary>
            public List<MailServerSettings> MailServers { get; set; }

            #endregion

            /// <summary>
            /// Reads this instance's hdSettings row, creating one if it is missing, then reads its
            /// mail servers. If cn arrives open, the caller owns it and it is left open; if it
            /// arrives closed, it is opened and closed here. Value columns are cast directly with
            /// (bool) and (int), so a NULL in any of them throws InvalidCastException and the
            /// object is not created.
            /// </summary>
            public InstanceSettings(int instanceId, SqlConnection cn)
            {

                _instanceId = instanceId;

                // One command is reused for all four statements below by swapping CommandText.
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = cn;
                // Remembers whether this constructor opened the connection, so it only closes what
                // it opened.
                bool closeCn = cn.State == ConnectionState.Closed;
                if (closeCn) cn.Open();

                cmd.CommandText =
                    @"SELECT * FROM hdSettings WHERE InstanceID=" + _instanceId;
                SqlDataReader myReader = cmd.ExecuteReader();
                // No row yet for this instance. A row is inserted with notifications off and only
                // the ID set, then read back. Every other column must get a non-NULL value from
                // the table itself, or the casts below fail.
                if (!myReader.HasRows)
                {
                    // The reader is closed first, because the connection allows only one open
                    // reader and the INSERT needs the connection.
                    myReader.Close();
                    cmd.CommandText = @"INSERT INTO hdSettings (EmailNotificationsEnabled, InstanceID) VALUES(0, " + _instanceId + ")";
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = @"SELECT * FROM hdSettings WHERE InstanceID=" + _instanceId;
                    myReader = cmd.ExecuteReader();
                }
                // Only the first row is used; any further rows with the same InstanceID are
                // ignored.
                myReader.Read();

                _emailNotificationsEnabled = (bool)myReader["EmailNotificationsEnabled"];
                // DBNull.ToString() returns an empty string, so every string column read with
                // ToString() yields "" for NULL and never null.
                _fromAddress = myReader["FromAddress"].ToString();
                _smtpServer = myReader["SMTPServer"].ToString();
                _smtpAuth = (bool)myReader["SMTPAuthRequired"];
                _smtpUser = myReader["SMTPUserName"].ToString();
                _smtpPassword = myReader["SMTPPassword"].ToString();
                _smtpPort = (int)myReader["SMTPPort"];
                _smtpUseSSL = (bool)myReader["SMTPUseSSL"];
                _allowUserRegistration = (bool)myReader["AllowUserRegistration"];
                _mailCheckerEnabled = (bool)myReader["MailCheckerEnabled"];
                _mailCheckerInterval = (int)myReader["MailCheckerInterval"];
                // Example: a stored 0 loads as 600, so the mail checker interval is never zero
                // after loading. A negative value is kept as it is.
                if (_mailCheckerInterval == 0) _mailCheckerInterval = 600;
                _mailCheckerNewIssuesCategoryID = (int)myReader["MailCheckerNewIssuesCategoryID"];
                _mailCheckerAllowUnregisteredUsers = (bool)myReader["MailCheckerAllowUnregisteredUsers"];
                _seeEveryonesIssues = (bool)myReader["SeeEveryonesIssues"];
                _useDefaultSmtp = (bool)myReader["UseDefaultSmtp"];
                _restrictIssueDeletion = (bool)myReader["RestrictIssueDeletion"];
                _restrictIssueClosing = (bool)myReader["RestrictIssueClosing"];
                _allowGuestSubmission = (bool)myReader["AllowGuestSubmission"];
                _allowAnonymousKBAccess = (bool)myReader["AllowAnonymousKBAccess"];
                _language = myReader["Lang"].ToString();
                _maxAttachSize = (int)myReader["MaxAttachSize"];
                _newIssuesDefaultCategoryID = (int)myReader["NewIssuesDefaultCategoryID"];
                _emailTemplate = myReader["EmailTemplate"].ToString();
                // Binary columns are tested for DBNull first, because casting DBNull to byte[]
                // would throw.
                LogoImage = myReader["LogoImage"] is DBNull ? null : (byte[])myReader["LogoImage"];
                HeaderBGColor = myReader["HeaderBGColor"].ToString();
                if (string.IsNullOrEmpty(HeaderBGColor)) HeaderBGColor = "000000";
                MenuBarBGColor = myReader["MenuBarBGColor"].ToString();
                if (string.IsNullOrEmpty(MenuBarBGColor)) MenuBarBGColor = "FF7700";
                SendTechniciansEmailOnNewIssue = (bool)myReader["SendTechniciansEmailOnNewIssue"];
                ServerTimeOffset = (int)myReader["ServerTimeOffset"];
                ReplyToAddress = myReader["ReplyToAddress"].ToString();
                HoursToEscalateAfter = (int)myReader["HoursToEscalateAfter"];
                DisableWelcomeMessage = (bool)myReader["DisableWelcomeMessage"];
                MenuBarTabColor = myReader["MenuBarTabColor"].ToString();
                if (string.IsNullOrEmpty(MenuBarTabColor)) MenuBarTabColor = "D5783A";
                SendHtmlEmails = (bool)myReader["SendHtmlEmails"];
                FromName = myReader["FromName"].ToString();
                _emailSubjectTemplate = myReader["EmailSubjectTemplate"].ToString();
                DisableKB = (bool)myReader["DisableKB"];
                AutoLoginSharedSecret = myReader["AutoLoginSharedSecret"].ToString();
                MenuBarTextColor = myReader["MenuBarTextColor"].ToString();
                DisableCloseNotification = (bool)myReader["DisableCloseNotification"];
                Title = myReader["Title"].ToString();
                DisableCaptcha = (bool)myReader["DisableCaptcha"];
                DisableAssets = (bool)myReader["DisableAssets"];
                DaysToCloseAfter = (int)myReader["DaysToCloseAfter"];
                CRMRootUrl = myReader["CRMRootUrl"].ToString();
                CRMBaseUrl = myReader["CRMBaseUrl"].ToString();
                CRMSharedKey = myReader["CRMSharedKey"].ToString();
                DontSendEscalationToSubmitter = (bool)myReader["DontSendEscalationToSubmitter"];
                UseFromNameForUserOriginatedMsgs = (bool)myReader["UseFromNameForUserOriginatedMsgs"];
                SendAdminEmailOnNewIssue = (bool)myReader["SendAdminEmailOnNewIssue"];
                SendTechSMSOnNewIssue = (bool)myReader["SendTechSMSOnNewIssue"];
                NotifyAllTechsOnReply = (bool)myReader["NotifyAllTechsOnReply"];
                DontAddCCToSubscribers = (bool)myReader["DontAddCCToSubscribers"];
                SameCompanyUserPermission = (bool)myReader["SameCompanyUserPermission"];
                NewIssueEmailSubject = myReader["NewIssueEmailSubject"].ToString();
                NewIssueEmailTemplate = myReader["NewIssueEmailTemplate"].ToString();
                NewIssueConfirmationSubj = myReader["NewIssueConfirmationSubj"].ToString();
                NewIssueConfirmationBody = myReader["NewIssueConfirmationBody"].ToString();
                WelcomeEmailSubj = myReader["WelcomeEmailSubj"].ToString();
                WelcomeEmailBody = myReader["WelcomeEmailBody"].ToString();
                

                // Trim is safe here because the ToString() reads above never give null. Example: a
                // FromName of "   " loads as "Support Team". Because the defaults are substituted
                // in memory only, the first UpdateSettings afterwards writes the default text into
                // the row.
                if (FromName.Trim() == string.Empty) FromName = "Support Team";
                if (_emailTemplate.Trim() == string.Empty) _emailTemplate = Settings.DefaultEmailTemplate;
                if (_emailSubjectTemplate.Trim() == string.Empty) _emailSubjectTemplate = Settings.DefaultEmailSubjectTemplate;
                if (NewIssueEmailSubject.Trim() == string.Empty) NewIssueEmailSubject = Settings.DefaultNewIssueEmailSubject;
                if (NewIssueEmailTemplate.Trim() == string.Empty) NewIssueEmailTemplate = Settings.DefaultNewIssueEmailTemplate;
                if (NewIssueConfirmationSubj.Trim() == string.Empty) NewIssueConfirmationSubj = Settings.DefaultNewIssueConfirmationSubj;
                if (NewIssueConfirmationBody.Trim() == string.Empty) NewIssueConfirmationBody = Settings.DefaultNewIssueConfirmationBody;
                if (WelcomeEmailSubj.Trim() == string.Empty) WelcomeEmailSubj = Settings.DefaultWelcomeEmailSubj;
                if (WelcomeEmailBody.Trim() == string.Empty) WelcomeEmailBody = Settings.DefaultWelcomeEmailBody;


                // Closed before the next ExecuteReader, since a second reader cannot open while
                // this one is open on the same connection.
                myReader.Close();
                // Selects the incoming-mail servers of this instance; each row becomes one
                // MailServerSettings.
                cmd.CommandText =
                    "SELECT ServerID,\tHostName, Port, POPLogin, POPPassword, UseSSL, NewTicketsCategoryID, IsImap FROM hdPOPServers WHERE InstanceID=" + _instanceId;
                myReader = cmd.ExecuteReader();
                MailServers = new List<MailServerSettings>();

                while (myReader.Read())
                {
                    
                    // ServerID is cast as a plain int, so a NULL there would throw; only
                    // NewTicketsCategoryID below tolerates NULL.
                    int? id = (int)myReader["ServerID"];
                    string hostname = myReader["HostName"].ToString();
                    int port = (int)myReader["Port"];
                    string login = myReader["POPLogin"].ToString();
                    string pw = myReader["POPPassword"].ToString();
                    bool ssl = (bool)myReader["UseSSL"];
                    int iid = _instanceId;
                    // A NULL category becomes a null int?, which leaves the server without its own
                    // category for new tickets.
                    int? categoryId = !(myReader["NewTicketsCategoryID"] is DBNull) ? (int?)myReader["NewTicketsCategoryID"] : default(int?);
                    // IsImap is cast directly, so a NULL there throws as well.
                    MailServers.Add(new MailServerSettings(id, hostname,  port, login, pw, ssl, iid, categoryId, (bool)myReader["IsImap"]));
                }
                myReader.Close();
                // Closes only a connection this constructor opened; the shared connection from
                // InitInstancesCollection stays open for the next instance.
                if (closeCn) cn.Close();
            }

            /// <summary>
            /// Writes every scalar setting of this object to its hdSettings row on a connection of
            /// its own. Mail servers are not written. Because the constructor replaced blank values
            /// with defaults, saving also stores those defaults. The cached object is not reloaded,
            /// so its in-memory values, rather than re-read ones, remain what readers see.
            /// </summary>
            public void UpdateSettings()
            {
                // Clears the application-state entry keyed "MenuBgImage" plus the instance ID, so
                // the next reader has to build it again from the new settings. Outside a web
                // request HttpContext.Current is null, and the empty catch lets the save continue
                // anyway.
                try
                {
                    HttpContext.Current.Application["MenuBgImage" + _instanceId] = null;
                }
                catch { }

                SqlConnection cn = new SqlConnection(DBUtils._connStr);
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = cn;
                cn.Open();
                // Values are passed as named parameters. SqlClient binds them by name, so the
                // order of the AddWithValue calls below does not have to match the column order.
                cmd.CommandText =
                    @"UPDATE hdSettings SET
                    EmailNotificationsEnabled=@EmailNotificationsEnabled,
                    FromAddress=@FromAddress,
                    SMTPServer=@SMTPServer,
                    SMTPAuthRequired=@SMTPAuthRequired,
                    SMTPUserName=@SMTPUserName,
                    SMTPPassword=@SMTPPassword,
                    SMTPPort=@SMTPPort,
                    SMTPUseSSL=@SMTPUseSSL,
                    AllowUserRegistration=@AllowUserRegistration,
                    MailCheckerEnabled=@MailCheckerEnabled,
                    MailCheckerInterval=@MailCheckerInterval,
                    MailCheckerNewIssuesCategoryID=@MailCheckerNewIssuesCategoryID,
                    MailCheckerAllowUnregisteredUsers=@MailCheckerAllowUnregisteredUsers,
                    RestrictIssueDeletion=@RestrictIssueDeletion,
                    Lang=@Lang,
                    MaxAttachSize=@MaxAttachSize,
                    RestrictIssueClosing=@RestrictIssueClosing,
                    NewIssuesDefaultCategoryID=@NewIssuesDefaultCategoryID,
                    AllowGuestSubmission=@AllowGuestSubmission,
                    AllowAnonymousKBAccess=@AllowAnonymousKBAccess,
                    EmailTemplate=@EmailTemplate,
                    EmailSubjectTemplate=@EmailSubjectTemplate,
                    SeeEveryonesIssues=@SeeEveryonesIssues,
                    UseDefaultSmtp=@UseDefaultSmtp,
                    HeaderBGColor=@HeaderBGColor,
                    MenuBarBGColor=@MenuBarBGColor,
                    LogoImage=@LogoImage,
                    SendTechniciansEmailOnNewIssue=@SendTechniciansEmailOnNewIssue,
                    ServerTimeOffset=@ServerTimeOffset,
                    ReplyToAddress=@ReplyToAddress,
                    HoursToEscalateAfter=@HoursToEscalateAfter,
                    DisableWelcomeMessage=@DisableWelcomeMessage,
                    MenuBarTabColor=@MenuBarTabColor,
                    SendHtmlEmails=@SendHtmlEmails,
                    FromName=@FromName,
                    DisableKB=@DisableKB,
                    AutoLoginSharedSecret=@AutoLoginSharedSecret,
                    MenuBarTextColor=@MenuBarTextColor,
                    DisableCloseNotification=@DisableCloseNotification,
					Title=@Title,
					DisableCaptcha=@DisableCaptcha,
					DisableAssets=@DisableAssets,
					DaysToCloseAfter=@DaysToCloseAfter,
                    CRMRootUrl=@CRMRootUrl,
                    CRMBaseUrl=@CRMBaseUrl,
                    CRMSharedKey=@CRMSharedKey,
					DontSendEscalationToSubmitter=@DontSendEscalationToSubmitter,
					UseFromNameForUserOriginatedMsgs=@UseFromNameForUserOriginatedMsgs,
                    SendAdminEmailOnNewIssue=@SendAdminEmailOnNewIssue,
                    SendTechSMSOnNewIssue=@SendTechSMSOnNewIssue,
                    NotifyAllTechsOnReply=@NotifyAllTechsOnReply,
                    DontAddCCToSubscribers=@DontAddCCToSubscribers,
                    SameCompanyUserPermission=@SameCompanyUserPermission,
                    NewIssueEmailSubject=@NewIssueEmailSubject,
                    NewIssueEmailTemplate=@NewIssueEmailTemplate,
                    NewIssueConfirmationSubj=@NewIssueConfirmationSubj,
                    NewIssueConfirmationBody=@NewIssueConfirmationBody,
                    WelcomeEmailSubj=@WelcomeEmailSubj,
                    WelcomeEmailBody=@WelcomeEmailBody
                    WHERE InstanceID=" + _instanceId;
                // Clears parameters first, because this command must carry exactly the set listed
                // below.
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@EmailNotificationsEnabled", _emailNotificationsEnabled);
                // NullToDBNull is applied to the strings a caller may have set to null, so they
                // reach the column as NULL.
                cmd.Parameters.AddWithValue("@FromAddress", DBUtils.NullToDBNull(_fromAddress));
                cmd.Parameters.AddWithValue("@SMTPServer", DBUtils.NullToDBNull(_smtpServer));
                cmd.Parameters.AddWithValue("@SMTPAuthRequired", _smtpAuth);
                cmd.Parameters.AddWithValue("@SMTPUserName", DBUtils.NullToDBNull(_smtpUser));
                cmd.Parameters.AddWithValue("@SMTPPassword", DBUtils.NullToDBNull(_smtpPassword));
                cmd.Parameters.AddWithValue("@SMTPPort", _smtpPort);
                cmd.Parameters.AddWithValue("@SMTPUseSSL", _smtpUseSSL);
                cmd.Parameters.AddWithValue("@AllowUserRegistration", _allowUserRegistration);
                cmd.Parameters.AddWithValue("@MailCheckerEnabled", _mailCheckerEnabled);
                cmd.Parameters.AddWithValue("@MailCheckerInterval", _mailCheckerInterval);
                cmd.Parameters.AddWithValue("@MailCheckerNewIssuesCategoryID", _mailCheckerNewIssuesCategoryID);
                cmd.Parameters.AddWithValue("@MailCheckerAllowUnregisteredUsers", _mailCheckerAllowUnregisteredUsers);
                cmd.Parameters.AddWithValue("@RestrictIssueDeletion", _restrictIssueDeletion);
                cmd.Parameters.AddWithValue("@Lang", _language);
                cmd.Parameters.AddWithValue("@MaxAttachSize", _maxAttachSize);
                cmd.Parameters.AddWithValue("@RestrictIssueClosing", _restrictIssueClosing);
                cmd.Parameters.AddWithValue("@EmailTemplate", _emailTemplate);
                cmd.Parameters.AddWithValue("@NewIssuesDefaultCategoryID", _newIssuesDefaultCategoryID);
                cmd.Parameters.AddWithValue("@AllowGuestSubmission", _allowGuestSubmission);
                cmd.Parameters.AddWithValue("@AllowAnonymousKBAccess", _allowAnonymousKBAccess);
                cmd.Parameters.AddWithValue("@SeeEveryonesIssues", _seeEveryonesIssues);
                cmd.Parameters.AddWithValue("@UseDefaultSmtp", _useDefaultSmtp);
                cmd.Parameters.AddWithValue("@EmailSubjectTemplate", _emailSubjectTemplate);
                cmd.Parameters.AddWithValue("@HeaderBGColor", DBUtils.NullToDBNull(HeaderBGColor));
                cmd.Parameters.AddWithValue("@MenuBarBGColor", DBUtils.NullToDBNull(MenuBarBGColor));
                cmd.Parameters.AddWithValue("@MenuBarTabColor", DBUtils.NullToDBNull(MenuBarTabColor));
                cmd.Parameters.AddWithValue("@SendTechniciansEmailOnNewIssue", SendTechniciansEmailOnNewIssue);
                cmd.Parameters.AddWithValue("@ServerTimeOffset", ServerTimeOffset);
                cmd.Parameters.AddWithValue("@ReplyToAddress", ReplyToAddress);
                cmd.Parameters.AddWithValue("@HoursToEscalateAfter", HoursToEscalateAfter);
                cmd.Parameters.AddWithValue("@DisableWelcomeMessage", DisableWelcomeMessage);
                cmd.Parameters.AddWithValue("@SendHtmlEmails", SendHtmlEmails);
                cmd.Parameters.AddWithValue("@FromName", FromName);
                cmd.Parameters.AddWithValue("@DisableKB", DisableKB);
                cmd.Parameters.AddWithValue("@AutoLoginSharedSecret", AutoLoginSharedSecret);
                cmd.Parameters.AddWithValue("@MenuBarTextColor", MenuBarTextColor);
                cmd.Parameters.AddWithValue("@DisableCloseNotification", DisableCloseNotification);
				cmd.Parameters.AddWithValue("@Title", Title);
				cmd.Parameters.AddWithValue("@DisableCaptcha", DisableCaptcha);
				cmd.Parameters.AddWithValue("@DisableAssets", DisableAssets);
				cmd.Parameters.AddWithValue("@DaysToCloseAfter", DaysToCloseAfter);
				cmd.Parameters.AddWithValue("@DontSendEscalationToSubmitter", DontSendEscalationToSubmitter);
				cmd.Parameters.AddWithValue("@CRMBaseUrl", CRMBaseUrl);
                cmd.Parameters.AddWithValue("@CRMRootUrl", CRMRootUrl);
                cmd.Parameters.AddWithValue("@CRMSharedKey", CRMSharedKey);
                cmd.Parameters.AddWithValue("@UseFromNameForUserOriginatedMsgs", UseFromNameForUserOriginatedMsgs);
                cmd.Parameters.AddWithValue("@SendAdminEmailOnNewIssue", SendAdminEmailOnNewIssue);
                cmd.Parameters.AddWithValue("@SendTechSMSOnNewIssue", SendTechSMSOnNewIssue);
                cmd.Parameters.AddWithValue("@NotifyAllTechsOnReply", NotifyAllTechsOnReply);
                cmd.Parameters.AddWithValue("@DontAddCCToSubscribers", DontAddCCToSubscribers);
                cmd.Parameters.AddWithValue("@SameCompanyUserPermission", SameCompanyUserPermission);
                // Template values go through NullToDBNull as well. A null set after loading is
                // stored as NULL and turns back into the default on the next load.
                cmd.Parameters.AddWithValue("@NewIssueEmailSubject", DBUtils.NullToDBNull(NewIssueEmailSubject));
                cmd.Parameters.AddWithValue("@NewIssueEmailTemplate", DBUtils.NullToDBNull(NewIssueEmailTemplate));
                cmd.Parameters.AddWithValue("@NewIssueConfirmationSubj", DBUtils.NullToDBNull(NewIssueConfirmationSubj));
                cmd.Parameters.AddWithValue("@NewIssueConfirmationBody", DBUtils.NullToDBNull(NewIssueConfirmationBody));
                cmd.Parameters.AddWithValue("@WelcomeEmailSubj", DBUtils.NullToDBNull(WelcomeEmailSubj));
                cmd.Parameters.AddWithValue("@WelcomeEmailBody", DBUtils.NullToDBNull(WelcomeEmailBody));
                // Typed explicitly as VarBinary with size -1 (MAX). A NULL value then still has a
                // varbinary type, and a large image is sent in full rather than being sized by
                // inference.
                cmd.Parameters.Add(new SqlParameter("@LogoImage", SqlDbType.VarBinary, -1) { Value = DBUtils.NullToDBNull(LogoImage) });
                
                // Updates the row chosen by InstanceID; the constructor has already ensured that
                // this row exists.
                cmd.ExecuteNonQuery();
                cmd.Parameters.Clear();

                
                cn.Close();
            }
        }

        # endregion

        # region Public members


        /// <summary>
        /// Sets the logo image.
        /// </summary>
        /// <param name="postedFile">The posted file.</param>
        public static void SetLogoImage(HttpPostedFile postedFile)
        {
            // A null upload is ignored, and the current logo stays.
            if (postedFile != null)
            {
                // Accepts only non-blank names ending in "png", compared in lower case. Example:
                // "Logo.PNG" is accepted, while "logo.jpg" or an empty name leaves LogoImage
                // unchanged.
                if (postedFile.FileName.Trim() != "" && postedFile.FileName.ToLower().EndsWith("png"))
                {
                    // The buffer is sized to the uploaded byte count that the request reports.
                    int fileSize = postedFile.ContentLength;
                    byte[] buffer = new byte[fileSize];
                    postedFile.InputStream.Read(buffer, 0, fileSize);
                    // Sets the logo only on the cached object of the current instance; it is
                    // stored in the database only when UpdateSettings runs.
                    LogoImage = buffer;
                }
            }

        }

        /// <summary>
        /// Puts every e-mail template of the current instance back to its default and saves the
        /// settings.
        /// </summary>
        public static void ResetEmailTemplatesToDefault()
        {
            // Null when the current instance has no settings, in which case the assignments below
            // throw NullReferenceException.
            InstanceSettings settings = GetCurrentInstanceSettingsObject();
            settings.EmailTemplate = DefaultEmailTemplate;
            settings.EmailSubjectTemplate = DefaultEmailSubjectTemplate;
            // Each template gets the same constant that the constructor uses for a blank value, so
            // the reset gives the same result as clearing every template and reloading.
            settings.NewIssueEmailSubject = DefaultNewIssueEmailSubject;
            settings.NewIssueEmailTemplate = DefaultNewIssueEmailTemplate;
            settings.NewIssueConfirmationSubj = DefaultNewIssueConfirmationSubj;
            settings.NewIssueConfirmationBody = DefaultNewIssueConfirmationBody;
            settings.WelcomeEmailSubj = DefaultWelcomeEmailSubj;
            settings.WelcomeEmailBody = DefaultWelcomeEmailBody;
            // Saves every field of this object, so any other unsaved change to the current
            // instance is persisted at the same time.
            settings.UpdateSettings();
        }

        /// <summary>
        /// Date of the newest ticket of the current instance, read from hdIssues on every call;
        /// DateTime.MinValue when it has none. Ticket lists compare it with the value they saw
        /// last to tell whether new tickets arrived.
        /// </summary>
        public static DateTime LatestTicketDate
        {
            get
            {
                using (SqlConnection cn = new SqlConnection(DBUtils._connStr))
                using (SqlCommand cmd = new SqlCommand("SELECT MAX(IssueDate) FROM hdIssues WHERE InstanceID=@InstanceID", cn))
                {
                    // Parameterised by the current instance, so tickets of other instances never
                    // affect the result.
                    cmd.Parameters.AddWithValue("@InstanceID", Instance.CurrentInstanceID);
                    cn.Open();
                    object result = cmd.ExecuteScalar();
                    // MAX over no rows returns NULL, which ExecuteScalar delivers as DBNull; that
                    // is not a DateTime, so the result is DateTime.MinValue.
                    return result is DateTime ? (DateTime)result : DateTime.MinValue;
                }
            }
        }

        #region Public accessor Properties
        /// <summary>
        /// Each static property looks up the current instance's object on every access, so
        /// consecutive calls follow whatever Instance.CurrentInstanceID returns at that moment.
        /// Setters change the cached object only; UpdateSettings or InstanceSettings.UpdateSettings
        /// must follow to store the change.
        /// </summary>
        public static string FromAddress
        {
            get { return GetCurrentInstanceSettingsObject().FromAddress; }
            set { GetCurrentInstanceSettingsObject().FromAddress = value; }
        }

        public static string SMTPServer
        {
            get { return GetCurrentInstanceSettingsObject().SMTPServer; }
            set { GetCurrentInstanceSettingsObject().SMTPServer = value; }
        }

        public static bool SMTPAuth
        {
            get { return GetCurrentInstanceSettingsObject().SMTPAuth; }
            set { GetCurrentInstanceSettingsObject().SMTPAuth = value; }
        }

        public static int SMTPPort
        {
            get { return GetCurrentInstanceSettingsObject().SMTPPort; }
            set { GetCurrentInstanceSettingsObject().SMTPPort = value; }
        }

        public static bool EmailNotificationsEnabled
        {
            get { return GetCurrentInstanceSettingsObject().EmailNotificationsEnabled; }
            set { GetCurrentInstanceSettingsObject().EmailNotificationsEnabled = value; }
        }
        public static string SMTPUser
        {
            get { return GetCurrentInstanceSettingsObject().SMTPUser; }
            set { GetCurrentInstanceSettingsObject().SMTPUser = value; }
        }

        public static string SMTPPassword
        {
            get { return GetCurrentInstanceSettingsObject().SMTPPassword; }
            set { GetCurrentInstanceSettingsObject().SMTPPassword = value; }
        }

        public static bool SMTPUseSSL
        {
            get { return GetCurrentInstanceSettingsObject().SMTPUseSSL; }
            set { GetCurrentInstanceSettingsObject().SMTPUseSSL = value; }
        }

        public static bool AllowUserRegistration
        {
            get { return GetCurrentInstanceSettingsObject().AllowUserRegistration; }
            set { GetCurrentInstanceSettingsObject().AllowUserRegistration = value; }
        }

        public static bool MailCheckerEnabled
        {
            get { return GetCurrentInstanceSettingsObject().MailCheckerEnabled; }
            set { GetCurrentInstanceSettingsObject().MailCheckerEnabled = value; }
        }

        public static bool RestrictIssueDeletion
        {
            get { return GetCurrentInstanceSettingsObject().RestrictIssueDeletion; }
            set { GetCurrentInstanceSettingsObject().RestrictIssueDeletion = value; }
        }

        /// <summary>
        /// Time is in seconds
        /// </summary>
        /// <value>The mail checker interval.</value>
        public static int MailCheckerInterval
        {
            // Reads the loaded value, which is never 0 after loading; a 0 set here stays 0 in
            // memory and is only turned into 600 after a save and reload.
            get { return GetCurrentInstanceSettingsObject().MailCheckerInterval; }
            set { GetCurrentInstanceSettingsObject().MailCheckerInterval = value; }
        }

        public static int MailCheckerNewIssuesCategoryID
        {
            get { return GetCurrentInstanceSettingsObject().MailCheckerNewIssuesCategoryID; }
            set { GetCurrentInstanceSettingsObject().MailCheckerNewIssuesCategoryID = value; }
        }

        /// <summary>
        /// Read-only. It returns the cached list itself, so changes to it are seen by every reader
        /// of this instance until the next rebuild, and they are never saved.
        /// </summary>
        public static List<MailServerSettings> MailServers
        {
            get { return GetCurrentInstanceSettingsObject().MailServers; }
        }

        public static bool MailCheckerAllowUnregisteredUsers
        {
            get { return GetCurrentInstanceSettingsObject().MailCheckerAllowUnregisteredUsers; }
            set { GetCurrentInstanceSettingsObject().MailCheckerAllowUnregisteredUsers = value; }
        }

        public static string Language
        {
            get { return GetCurrentInstanceSettingsObject().Language; }
            set { GetCurrentInstanceSettingsObject().Language = value; }
        }

        public static int MaxAttachSize
        {
            get { return GetCurrentInstanceSettingsObject().MaxAttachSize; }
            set { GetCurrentInstanceSettingsObject().MaxAttachSize = value; }
        }

        /// <summary>
        /// The getter returns the default text when the column was blank at load time. A blank
        /// value set here stays blank in memory until the next reload.
        /// </summary>
        public static string EmailTemplate
        {
            get { return GetCurrentInstanceSettingsObject().EmailTemplate; }
            set { GetCurrentInstanceSettingsObject().EmailTemplate = value; }
        }

        public static string EmailSubjectTemplate
        {
            get { return GetCurrentInstanceSettingsObject().EmailSubjectTemplate; }
            set { GetCurrentInstanceSettingsObject().EmailSubjectTemplate = value; }
        }


        public static bool RestrictIssueClosing
        {
            get { return GetCurrentInstanceSettingsObject().RestrictIssueClosing; }
            set { GetCurrentInstanceSettingsObject().RestrictIssueClosing = value; }
        }

        public static int NewIssuesDefaultCategoryID
        {
            get { return GetCurrentInstanceSettingsObject().NewIssuesDefaultCategoryID; }
            set { GetCurrentInstanceSettingsObject().NewIssuesDefaultCategoryID = value; }
        }

        public static bool AllowGuestSubmission
        {
            get { return GetCurrentInstanceSettingsObject().AllowGuestSubmission; }
            set { GetCurrentInstanceSettingsObject().AllowGuestSubmission = value; }
        }

        public static bool AllowAnonymousKBAccess
        {
            get { return GetCurrentInstanceSettingsObject().AllowAnonymousKBAccess; }
            set { GetCurrentInstanceSettingsObject().AllowAnonymousKBAccess = value; }
        }


        public static bool SeeEveryonesIssues
        {
            get { return GetCurrentInstanceSettingsObject().SeeEveryonesIssues; }
            set { GetCurrentInstanceSettingsObject().SeeEveryonesIssues = value; }
        }

        public static bool UseDefaultSmtp
        {
            get { return GetCurrentInstanceSettingsObject().UseDefaultSmtp; }
            set { GetCurrentInstanceSettingsObject().UseDefaultSmtp = value; }
        }

        public static string HeaderBGColor
        {
            get { return GetCurrentInstanceSettingsObject().HeaderBGColor; }
            set { GetCurrentInstanceSettingsObject().HeaderBGColor = value; }
        }

        public static string MenuBarBGColor
        {
            get { return GetCurrentInstanceSettingsObject().MenuBarBGColor; }
            set { GetCurrentInstanceSettingsObject().MenuBarBGColor = value; }
        }
        /// <summary>
        /// The array is shared with the cached object; changing its bytes changes the logo for
        /// every reader of this instance.
        /// </summary>
        public static byte[] LogoImage
        {
            get { return GetCurrentInstanceSettingsObject().LogoImage; }
            set { GetCurrentInstanceSettingsObject().LogoImage = value; }
        }
        public static bool SendTechniciansEmailOnNewIssue
        {
            get { return GetCurrentInstanceSettingsObject().SendTechniciansEmailOnNewIssue; }
            set { GetCurrentInstanceSettingsObject().SendTechniciansEmailOnNewIssue = value; }
        }
        /// <summary>
        /// An integer, loaded and saved unchanged; no conversion happens here.
        /// </summary>
        public static int ServerTimeOffset
        {
            get { return GetCurrentInstanceSettingsObject().ServerTimeOffset; }
            set { GetCurrentInstanceSettingsObject().ServerTimeOffset = value; }
        }
        public static string ReplyToAddress
        {
            get { return GetCurrentInstanceSettingsObject().ReplyToAddress; }
            set { GetCurrentInstanceSettingsObject().ReplyToAddress = value; }
        }
        public static int HoursToEscalateAfter
        {
            get { return GetCurrentInstanceSettingsObject().HoursToEscalateAfter; }
            set { GetCurrentInstanceSettingsObject().HoursToEscalateAfter = value; }
        }

        public static bool DisableWelcomeMessage
        {
            get { return GetCurrentInstanceSettingsObject().DisableWelcomeMessage; }
            set { GetCurrentInstanceSettingsObject().DisableWelcomeMessage = value; }
        }

        public static string MenuBarTabColor
        {
            get { return GetCurrentInstanceSettingsObject().MenuBarTabColor; }
            set { GetCurrentInstanceSettingsObject().MenuBarTabColor = value; }
        }


        public static bool SendHtmlEmails
        {
            get { return GetCurrentInstanceSettingsObject().SendHtmlEmails; }
            set { GetCurrentInstanceSettingsObject().SendHtmlEmails = value; }
        }


        public static string FromName
        {
            get { return GetCurrentInstanceSettingsObject().FromName; }
            set { GetCurrentInstanceSettingsObject().FromName = value; }
        }

        public static bool DisableKB
        {
            get { return GetCurrentInstanceSettingsObject().DisableKB; }
            set { GetCurrentInstanceSettingsObject().DisableKB = value; }
        }

        /// <summary>
        /// Stored and returned as plain text. A NULL column reads as an empty string.
        /// </summary>
        public static string AutoLoginSharedSecret
        {
            get { return GetCurrentInstanceSettingsObject().AutoLoginSharedSecret; }
            set { GetCurrentInstanceSettingsObject().AutoLoginSharedSecret = value; }
        }

        public static string MenuBarTextColor
        {
            get { return GetCurrentInstanceSettingsObject().MenuBarTextColor; }
            set { GetCurrentInstanceSettingsObject().MenuBarTextColor = value; }
        }

        public static bool DisableCloseNotification
        {
            get { return GetCurrentInstanceSettingsObject().DisableCloseNotification; }
            set { GetCurrentInstanceSettingsObject().DisableCloseNotification = value; }
        }

		public static string Title
		{
			get { return GetCurrentInstanceSettingsObject().Title; }
			set { GetCurrentInstanceSettingsObject().Title = value; }
		}

		public static bool DisableCaptcha
		{
			get { return GetCurrentInstanceSettingsObject().DisableCaptcha; }
			set { GetCurrentInstanceSettingsObject().DisableCaptcha = value; }
		}

		public static bool DisableAssets
		{
			get { return GetCurrentInstanceSettingsObject().DisableAssets; }
			set { GetCurrentInstanceSettingsObject().DisableAssets = value; }
		}

		public static int DaysToCloseAfter
		{
			get { return GetCurrentInstanceSettingsObject().DaysToCloseAfter; }
			set { GetCurrentInstanceSettingsObject().DaysToCloseAfter = value; }
		}

        /// <summary>
        /// The three CRM values are loaded as text and saved unchanged; a NULL column reads as an
        /// empty string.
        /// </summary>
        public static string CRMRootUrl
        {
            get { return GetCurrentInstanceSettingsObject().CRMRootUrl; }
            set { GetCurrentInstanceSettingsObject().CRMRootUrl = value; }
        }

        public static string CRMBaseUrl
        {
            get { return GetCurrentInstanceSettingsObject().CRMBaseUrl; }
            set { GetCurrentInstanceSettingsObject().CRMBaseUrl = value; }
        }

        public static string CRMSharedKey
        {
            get { return GetCurrentInstanceSettingsObject().CRMSharedKey; }
            set { GetCurrentInstanceSettingsObject().CRMSharedKey = value; }
        }

		public static bool DontSendEscalationToSubmitter
		{
			get { return GetCurrentInstanceSettingsObject().DontSendEscalationToSubmitter; }
			set { GetCurrentInstanceSettingsObject().DontSendEscalationToSubmitter = value; }
		}
		public static bool UseFromNameForUserOriginatedMsgs
		{
			get { return GetCurrentInstanceSettingsObject().UseFromNameForUserOriginatedMsgs; }
			set { GetCurrentInstanceSettingsObject().UseFromNameForUserOriginatedMsgs = value; }
		}

        public static bool SendAdminEmailOnNewIssue
        {
            get { return GetCurrentInstanceSettingsObject().SendAdminEmailOnNewIssue; }
            set { GetCurrentInstanceSettingsObject().SendAdminEmailOnNewIssue = value; }
        }

        public static bool SendTechSMSOnNewIssue
        {
            get { return GetCurrentInstanceSettingsObject().SendTechSMSOnNewIssue; }
            set { GetCurrentInstanceSettingsObject().SendTechSMSOnNewIssue = value; }
        }

        public static bool NotifyAllTechsOnReply
        {
            get { return GetCurrentInstanceSettingsObject().NotifyAllTechsOnReply; }
            set { GetCurrentInstanceSettingsObject().NotifyAllTechsOnReply = value; }
        }

        public static bool DontAddCCToSubscribers
        {
            get { return GetCurrentInstanceSettingsObject().DontAddCCToSubscribers; }
            set { GetCurrentInstanceSettingsObject().DontAddCCToSubscribers = value; }
        }

        public static bool SameCompanyUserPermission
        {
            get { return GetCurrentInstanceSettingsObject().SameCompanyUserPermission; }
            set { GetCurrentInstanceSettingsObject().SameCompanyUserPermission = value; }
        }

        /// <summary>
        /// The new-issue and confirmation templates below are never blank right after loading,
        /// because the constructor fills in Settings defaults.
        /// </summary>
        public static string NewIssueEmailSubject
        {
            get { return GetCurrentInstanceSettingsObject().NewIssueEmailSubject; }
            set { GetCurrentInstanceSettingsObject().NewIssueEmailSubject = value; }
        }

        public static string NewIssueEmailTemplate
        {
            get { return GetCurrentInstanceSettingsObject().NewIssueEmailTemplate; }
            set { GetCurrentInstanceSettingsObject().NewIssueEmailTemplate = value; }
        }

        public static string NewIssueConfirmationSubj
        {
            get { return GetCurrentInstanceSettingsObject().NewIssueConfirmationSubj; }
            set { GetCurrentInstanceSettingsObject().NewIssueConfirmationSubj = value; }
        }

        public static string NewIssueConfirmationBody
        {
            get { return GetCurrentInstanceSettingsObject().NewIssueConfirmationBody; }
            set { GetCurrentInstanceSettingsObject().NewIssueConfirmationBody = value; }
        }

        public static string WelcomeEmailSubj
        {
            get { return GetCurrentInstanceSettingsObject().WelcomeEmailSubj; }
            set { GetCurrentInstanceSettingsObject().WelcomeEmailSubj = value; }
        }

        /// <summary>
        /// As with the other templates, an empty column loads as DefaultWelcomeEmailBody, and
        /// ResetEmailTemplatesToDefault restores that same text.
        /// </summary>
        public static string WelcomeEmailBody
        {
            get { return GetCurrentInstanceSettingsObject().WelcomeEmailBody; }
            set { GetCurrentInstanceSettingsObject().WelcomeEmailBody = value; }
        }


        # endregion
        #endregion
    }
}
