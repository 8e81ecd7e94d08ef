// What every test of a run shares: the SQL Server stand-in, Xvfb, a copy of the site whose database the product's own
// setup form creates, and (on first use) the copied site hosted by fastcgi-mono-server4 behind nginx.
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using NUnit.Framework;

namespace HelpDesk.Tests
{
    [SetUpFixture]
    public class TestEnvironment
    {
        public static string Repo, Root, SitePath, SqlServerName;
        static readonly List<Process> processes = new List<Process>();
        static string baseUrl;

        [OneTimeSetUp]
        public void Start()
        {
            AppDomain.CurrentDomain.ProcessExit += (s, e) => Stop();
            try
            {
                Repo = Path.GetFullPath(Path.Combine(TestContext.CurrentContext.TestDirectory, "../../.."));
                Root = Path.Combine(Path.GetTempPath(), "helpdesk-tests-" + Guid.NewGuid().ToString("N").Substring(0, 8));
                Directory.CreateDirectory(Root);
                // Integrated Security=SSPI: gss-ntlmssp signs in with this user, which the stand-in accepts
                File.WriteAllText(Path.Combine(Root, "ntlm-users"), "TESTDOM:tester:secret\n");
                Environment.SetEnvironmentVariable("NTLM_USER_FILE", Path.Combine(Root, "ntlm-users"));
                if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY"))) StartXvfb();

                SqlServerName = StartSqlServer("data");
                SitePath = CopySite("site");
                var messages = SetupFormDriver.Run(SitePath, SqlServerName, "rbForms", "btnNext", "rbNewDB", "btnNext");
                if (!messages.Contains("Success: Database created successfully."))
                    throw new Exception("the setup form did not create the database: " + string.Join(" | ", messages));
                // the program's own code that tests call in this process (timers, mail) finds the same database and the site's
                // global resources, and the API's shared secret is set as an existing installation has it (this demo build's
                // settings screen can't set it)
                AppDomain.CurrentDomain.AssemblyResolve += (s, e) => e.Name.Split(',')[0] == "App_GlobalResources" ? typeof(TestEnvironment).Assembly : null;
                System.Configuration.ConfigurationManager.ConnectionStrings.Add(new System.Configuration.ConnectionStringSettings("DBConnectionString", ConnectionString));
                // the SMS sender reads this assembly's App.config once: now, before the program's error log touches System.Web,
                // after which Mono reads appSettings from the web configuration, which doesn't have them
                System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(HelpDesk.BusinessLayer.SendSms).TypeHandle);
                Execute("UPDATE hdSettings SET AutoLoginSharedSecret=@p0 WHERE InstanceID=0", SharedSecret);
            }
            catch
            {
                Stop();
                throw;
            }
        }

        [OneTimeTearDown]
        public void Stop()
        {
            lock (processes)
            {
                foreach (var p in processes.Where(p => !p.HasExited)) Process.Start("kill", "-TERM " + p.Id).WaitForExit();
                foreach (var p in processes) { if (!p.WaitForExit(3000)) p.Kill(); }
                processes.Clear();
            }
            if (Root != null && Directory.Exists(Root)) Directory.Delete(Root, true);
        }

        /// <summary>The copied site's connection string, as the setup form wrote it.</summary>
        public static string ConnectionString => ReadConnectionString(SitePath);

        public static string ReadConnectionString(string sitePath) =>
            XDocument.Load(Path.Combine(sitePath, "web.config")).Descendants("connectionStrings").Elements("add")
                .Single(e => (string)e.Attribute("name") == "DBConnectionString").Attribute("connectionString").Value;

        public static object Scalar(string sql, string connectionString = null)
        {
            using (var cn = new SqlConnection(connectionString ?? ConnectionString))
            using (var cmd = new SqlCommand(sql, cn))
            {
                cn.Open();
                return cmd.ExecuteScalar();
            }
        }

        /// <summary>Runs parameterised SQL (@p0, @p1, ... are the values) on the site's database; returns the first value.</summary>
        public static object Execute(string sql, params object[] values)
        {
            using (var cn = new SqlConnection(ConnectionString))
            using (var cmd = new SqlCommand(sql, cn))
            {
                for (int i = 0; i < values.Length; i++) cmd.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
                cn.Open();
                return cmd.ExecuteScalar();
            }
        }

        /// <summary>hdSettings.AutoLoginSharedSecret of the site's database.</summary>
        public const string SharedSecret = "shared-secret-of-the-tests";

        /// <summary>The SMTP receiver (Debian's aiosmtpd) on 127.0.0.1; started on first use.</summary>
        public static int SmtpPort
        {
            get
            {
                lock (processes)
                    if (smtpPort == 0)
                    {
                        int port = FreePort();
                        Start($"exec /usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:{port} -c aiosmtpd.handlers.Mailbox {Path.Combine(Root, "smtp")}", "smtp.log", port);
                        smtpPort = port;
                    }
                return smtpPort;
            }
        }
        static int smtpPort;

        /// <summary>
        /// The messages the SMTP receiver has got so far, each as its headers (the receiver adds the envelope as X-MailFrom
        /// and X-RcptTo), a blank line and its decoded text.
        /// </summary>
        public static List<string> ReceivedMail()
        {
            string dir = Path.Combine(Root, "smtp", "new");
            return (Directory.Exists(dir) ? Directory.GetFiles(dir) : new string[0]).Select(f => MimeKit.MimeMessage.Load(f))
                .Select(m => string.Join("\n", m.Headers.Select(h => h.Field + ": " + h.Value)) + "\n\n" + (m.TextBody ?? m.HtmlBody)).ToList();
        }

        /// <summary>Waits up to 20 s for the first message at the SMTP receiver that has all these strings; null when none comes.</summary>
        public static string WaitForMail(params string[] parts)
        {
            for (int i = 0; i < 200; i++)
            {
                var found = ReceivedMail().FirstOrDefault(m => parts.All(m.Contains));
                if (found != null) return found;
                Thread.Sleep(100);
            }
            return null;
        }

        /// <summary>Mailboxes of dovecot's passwd-file, each with the password MailboxPassword.</summary>
        public static readonly string[] Mailboxes = { "pop@localhost", "imap@localhost" };
        public const string MailboxPassword = "mailbox-password";

        /// <summary>Dovecot (POP3 and IMAP, plain text, on 127.0.0.1) with a private config; started on first use.</summary>
        public static int Pop3Port { get { StartDovecot(); return pop3Port; } }
        public static int ImapPort { get { StartDovecot(); return imapPort; } }
        static int pop3Port, imapPort;

        static void StartDovecot()
        {
            lock (processes)
            {
                if (pop3Port != 0) return;
                string dir = Path.Combine(Root, "dovecot"), mail = Path.Combine(Root, "mail");
                Directory.CreateDirectory(dir);
                Directory.CreateDirectory(mail);
                File.WriteAllLines(Path.Combine(dir, "users"), Mailboxes.Select(u => u + ":{PLAIN}" + MailboxPassword));
                int pop3 = FreePort(), imap = FreePort();
                // mail is read and written as nobody (dovecot refuses root), in maildirs under the run's folder
                File.WriteAllText(Path.Combine(dir, "dovecot.conf"), $@"base_dir = {dir}/run
state_dir = {dir}/state
log_path = {dir}/dovecot.log
protocols = pop3 imap
listen = 127.0.0.1
ssl = no
disable_plaintext_auth = no
mail_location = maildir:{mail}/%u
passdb {{
  driver = passwd-file
  args = {dir}/users
}}
userdb {{
  driver = static
  args = uid=nobody gid=nogroup home={mail}/%u
}}
service pop3-login {{
  inet_listener pop3 {{
    port = {pop3}
  }}
  inet_listener pop3s {{
    port = 0
  }}
}}
service imap-login {{
  inet_listener imap {{
    port = {imap}
  }}
  inet_listener imaps {{
    port = 0
  }}
}}
");
                Process.Start("chown", "nobody:nogroup " + mail).WaitForExit();
                Start($"exec dovecot -F -c {dir}/dovecot.conf", "dovecot.out", pop3);
                pop3Port = pop3;
                imapPort = imap;
            }
        }

        /// <summary>Delivers a message (MIME text) to a mailbox of dovecot, as a new file of its maildir (LF line ends).</summary>
        public static void DeliverMail(string mailbox, string mime)
        {
            StartDovecot();
            string dir = Path.Combine(Root, "mail", mailbox);
            foreach (var sub in new[] { "tmp", "new", "cur" }) Directory.CreateDirectory(Path.Combine(dir, sub));
            string name = Guid.NewGuid().ToString("N") + ".test";
            File.WriteAllText(Path.Combine(dir, "tmp", name), mime.Replace("\r\n", "\n"));
            File.Move(Path.Combine(dir, "tmp", name), Path.Combine(dir, "new", name));
            Process.Start("chown", "-R nobody:nogroup " + dir).WaitForExit();
        }

        /// <summary>http://127.0.0.1:PORT/ of the copied site; started on first use.</summary>
        public static string BaseUrl
        {
            get
            {
                if (baseUrl != null) return baseUrl;
                int fcgi = FreePort(), http = FreePort();
                string conf = Path.Combine(Root, "nginx.conf"), temp = Path.Combine(Root, "nginx");
                Directory.CreateDirectory(temp);
                File.WriteAllText(conf, $@"daemon off; master_process off; pid {temp}/nginx.pid; error_log {temp}/error.log;
events {{}}
http {{
  access_log off; client_max_body_size 20m; client_body_temp_path {temp}; fastcgi_temp_path {temp}; proxy_temp_path {temp};
  uwsgi_temp_path {temp}; scgi_temp_path {temp};
  server {{
    listen 127.0.0.1:{http};
    location / {{ root {SitePath}; fastcgi_pass 127.0.0.1:{fcgi}; include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO """"; fastcgi_param SCRIPT_FILENAME $document_root$fastcgi_script_name; }}
  }}
}}");
                Start($"exec fastcgi-mono-server4 /applications=/:{SitePath} /socket=tcp:127.0.0.1:{fcgi}", "fastcgi.log", fcgi);
                Start($"exec nginx -c {conf}", "nginx.log", http);
                return baseUrl = $"http://127.0.0.1:{http}/";
            }
        }

        /// <summary>Starts a SQL Server stand-in with its own data folder under the run's temp folder; returns its server name.</summary>
        public static string StartSqlServer(string dataFolder)
        {
            int port = FreePort();
            string dll = Path.Combine(Repo, "stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll");
            Start($"exec dotnet {dll} {Path.Combine(Root, dataFolder)} {port}", "sql-" + dataFolder + ".log", port);
            return "127.0.0.1," + port;
        }

        /// <summary>Copies the site folder (without obj/) under the run's temp folder, so the tracked web.config stays as it is.</summary>
        public static string CopySite(string name)
        {
            string from = Path.Combine(Repo, "002_HelpDesk/src/HelpDesk"), to = Path.Combine(Root, name);
            foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                string rel = file.Substring(from.Length + 1);
                if (rel.StartsWith("obj/")) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(to, rel)));
                File.Copy(file, Path.Combine(to, rel));
            }
            return to;
        }

        static void StartXvfb()
        {
            string fd = Path.Combine(Root, "display");
            var p = Start($"exec Xvfb -displayfd 3 -screen 0 1024x768x24 -nolisten tcp 3>{fd}", "xvfb.log");
            for (int i = 0; i < 100 && !(File.Exists(fd) && File.ReadAllText(fd).EndsWith("\n")); i++) Thread.Sleep(100);
            if (p.HasExited || !File.ReadAllText(fd).EndsWith("\n")) throw new Exception("Xvfb did not start: " + Log("xvfb.log"));
            Environment.SetEnvironmentVariable("DISPLAY", ":" + File.ReadAllText(fd).Trim());
        }

        // Runs the command under sh with its output in a log file, and waits for its port if one is given.
        static Process Start(string command, string log, int port = 0)
        {
            var p = Process.Start(new ProcessStartInfo("/bin/sh", "-c \"" + command + " >" + Path.Combine(Root, log) + " 2>&1\"") { UseShellExecute = false });
            lock (processes) processes.Add(p);
            for (int i = 0; port != 0; i++)
            {
                try { using (var c = new TcpClient()) { c.Connect(IPAddress.Loopback, port); return p; } }
                catch (SocketException) { }
                if (p.HasExited || i == 300) throw new Exception(command + " did not start: " + Log(log));
                Thread.Sleep(100);
            }
            return p;
        }

        static string Log(string name) => File.Exists(Path.Combine(Root, name)) ? File.ReadAllText(Path.Combine(Root, name)) : "";

        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }

    /// <summary>
    /// Runs the setup form as a user would: on its own STA thread, a timer on the UI thread performs the steps on the
    /// form's named controls ("rbWin", "tbAdminUsername=DOM\user", "btnNext"), answers the server-name dialog with
    /// serverName (Cancel when null) and every MessageBox with OK, and closes the wizard when the steps are done and it
    /// is still open. Returns what it saw: "Caption: text" of each MessageBox, "server prompt" when the dialog was
    /// cancelled, "exception: ..." for an unhandled exception.
    /// </summary>
    public static class SetupFormDriver
    {
        public static List<string> Run(string sitePath, string serverName, params string[] steps)
        {
            var seen = new List<string>();
            var thread = new Thread(() =>
            {
                var form = new HDCustomAction.SetupForm { InstalledAppPath = sitePath };
                var todo = new Queue<string>(steps);
                bool busy = false;
                var deadline = DateTime.Now.AddSeconds(60);
                ThreadExceptionEventHandler onError = (s, e) => { seen.Add("exception: " + e.Exception.Message); form.Close(); };
                Application.ThreadException += onError;
                var timer = new System.Windows.Forms.Timer { Interval = 50 };
                timer.Tick += (s, e) =>
                {
                    if (form.IsDisposed) return;
                    var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form);
                    if (dialog != null && dialog.GetType().Name == "MessageBoxForm")
                    {
                        seen.Add(dialog.Text + ": " + dialog.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(dialog));
                        dialog.DialogResult = DialogResult.OK;
                    }
                    else if (dialog is HDCustomAction.SQLServerInputForm)
                    {
                        if (serverName == null) seen.Add("server prompt");
                        else dialog.Controls["tbServerName"].Text = serverName;
                        ((Button)dialog.Controls[serverName == null ? "btnCancel" : "btnOK"]).PerformClick();
                    }
                    else if (DateTime.Now > deadline) { seen.Add("timeout"); foreach (var f in Application.OpenForms.Cast<Form>().Reverse().ToList()) f.Close(); }
                    else if (dialog == null && !busy && todo.Count == 0) form.Close();
                    else if (dialog == null && !busy)
                    {
                        // a click may open modal dialogs, which this timer answers only once its own Tick has returned
                        string[] step = todo.Dequeue().Split(new[] { '=' }, 2);
                        var control = form.Controls.Find(step[0], true).Single();
                        busy = true;
                        form.BeginInvoke((Action)(() =>
                        {
                            if (step.Length == 2) control.Text = step[1];
                            else if (control is RadioButton rb) rb.PerformClick();
                            else ((Button)control).PerformClick();
                            busy = false;
                        }));
                    }
                };
                timer.Start();
                Application.Run(form);
                timer.Dispose();
                Application.ThreadException -= onError;
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            return seen;
        }
    }
}
