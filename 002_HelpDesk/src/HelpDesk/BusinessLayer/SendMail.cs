/*
 * Builds and sends notification e-mail for a helpdesk instance. Send picks SMTP settings either
 * from application settings or from the instance's own settings, cleans the subject, settles the
 * sender name, and converts BBCode in the body to HTML or strips it. It then hands everything to
 * an AsyncSendMail. That object sends either on the calling thread, where errors reach the caller,
 * or on a new thread that logs and reports them. Recipients go into Bcc, and invalid ones are
 * dropped without failing the message.
 */
using NorviNix;
using System;
using System.Configuration;
using System.Net.Mail;
using System.Threading;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Text;

namespace HelpDesk.BusinessLayer
{
	public static class SendMail
	{
		/// <summary>
		/// Smart one-liner sender. A non-empty fromOverride (e.g. the FromAddress of a ticket's
		/// category) replaces the sender address the instance's settings give.
		/// </summary>
		public static void Send(string[] to, string subject, string body, string fromName, int? instanceId = null, bool sendSynchronously = false, List<Attachment> attachments = null, string fromOverride = null)
		{
			// A null or empty list returns before any settings are read or any message is built.
			if (to == null || to.Length == 0)
				return;

			if (instanceId == null)
				instanceId = Instance.CurrentInstanceID;

			//just in case
			subject = subject.Replace(Environment.NewLine, " ");
			// Replaces the remaining control characters (codes 0 to 31), such as a lone line feed,
			// so the subject stays a single header line.
			subject = Regex.Replace(subject, @"[\x00-\x1f]", " ");

			string smtpServerName;
			bool smtpAuth;
			string smtpUsername;
			string smtpPassword;
			int smtpPort;
			bool useSSL;
			string fromAddress;

			var instanceSettings = Settings.GetParticularInstanceSettingsObject(instanceId.Value);
			// Instance 0 always uses its own settings. Any other instance with UseDefaultSmtp
			// switches to the server-wide EmailError* application settings, including their From
			// address.
			if (instanceId != 0 && instanceSettings.UseDefaultSmtp)
			{
				smtpServerName = ConfigurationManager.AppSettings["EmailErrorSMTPHost"];
				// Authentication is on whenever the configured user name is not the empty string.
				smtpAuth = ConfigurationManager.AppSettings["EmailErrorSMTPUser"] != "";
				smtpUsername = ConfigurationManager.AppSettings["EmailErrorSMTPUser"];
				smtpPassword = ConfigurationManager.AppSettings["EmailErrorSMTPPassword"];
				smtpPort = int.Parse(ConfigurationManager.AppSettings["EmailErrorSMTPPort"]);
				useSSL = ConfigurationManager.AppSettings["EmailErrorUseSSL"] == "true";
				fromAddress = ConfigurationManager.AppSettings["EmailErrorFrom"];
			}
			else
			{
				smtpServerName = instanceSettings.SMTPServer;
				smtpAuth = instanceSettings.SMTPAuth;
				smtpUsername = instanceSettings.SMTPUser;
				smtpPassword = instanceSettings.SMTPPassword;
				smtpPort = instanceSettings.SMTPPort;
				useSSL = instanceSettings.SMTPUseSSL;
				fromAddress = instanceSettings.FromAddress;
			}
			if (!string.IsNullOrEmpty(fromOverride))
				fromAddress = fromOverride;

			// The caller's name is kept only when the instance does not force its own name and the
			// caller supplied one. For example, a technician's name with the flag off is kept,
			// while a null name becomes the instance FromName.
			if (instanceSettings.UseFromNameForUserOriginatedMsgs || string.IsNullOrEmpty(fromName))
			{
				fromName = instanceSettings.FromName;
			}
			var replyTo = instanceSettings.ReplyToAddress;
			var sendHtmlEmails = instanceSettings.SendHtmlEmails;
			if (sendHtmlEmails)
			{
				body = StringUtils.BBCode2HTML(body);
			}
			else
			{
				body = StringUtils.StripBBCode(body);
				// Plain-text bodies drop the arrow entity, which would otherwise appear as literal
				// text.
				body = body.Replace("&rarr;", "");
			}

			var asm = new AsyncSendMail(smtpServerName, smtpAuth, smtpUsername, smtpPassword, smtpPort, useSSL, to, fromAddress, fromName, subject, body, replyTo, sendHtmlEmails, attachments);

			// The async path returns at once and never throws from sending, while the sync path
			// lets SMTP exceptions reach the caller.
			if (!sendSynchronously)
			{
				asm.SendAsynchronously();
			}
			else
			{
				asm.SendSynchronously();
			}
		}
	}

		#region Async

		public class AsyncSendMail
		{
			private string _smtpServerAddress, _smtpLogin, _smtpPassword;
			private int _smtpPort;
			private bool _smtpAuthentication, _smtpUseSSL;
			private string[] _recipients;
			private string _subject, _fromEmail, _fromName, _body, _replyto;
			private bool _htmlBody;
			private List<Attachment> _attachments;

			/// <summary>
			/// True when the string is an e-mail address System.Net.Mail accepts, with or without
			/// a display name ("John <john@example.com>").
			/// </summary>
			public static bool MailAddressTryParse(string address)
			{
				if (string.IsNullOrWhiteSpace(address))
					return false;
				try
				{
					new MailAddress(address);
					return true;
				}
				catch (FormatException)
				{
					return false;
				}
			}

			public AsyncSendMail(string smtpServerAddress, bool smtpAuthentication, string smtpLogin, string smtpPassword, int smtpPort,
				bool smtpUseSSL, string[] recipients, string from, string fromName, string subject, string body,
				string replyto, bool htmlBody, List<Attachment> attachments = null)
			{
				_smtpServerAddress = smtpServerAddress;
				_smtpAuthentication = smtpAuthentication;
				_smtpLogin = smtpLogin;
				_smtpPassword = smtpPassword;
				_smtpUseSSL = smtpUseSSL;
				_recipients = recipients;
				_subject = subject;
				_fromEmail = from;
				_fromName = fromName;
				_body = body;
				_smtpPort = smtpPort;
				_replyto = replyto;
				_htmlBody = htmlBody;
				_attachments = attachments;
			}

			/// <summary>
			/// Starts a new foreground thread for each message, and the caller does not wait for
			/// it.
			/// </summary>
			public void SendAsynchronously()
			{
				ThreadStart ts = new ThreadStart(SendThreadProc);
				Thread t = new Thread(ts);
				t.Priority = ThreadPriority.Normal;
				t.Start();
			}
			public void SendSynchronously()
			{
				SendEmails();
			}
			/// <summary>
			/// Catches failures on the worker thread and logs and reports them with server, port
			/// and login, instead of letting an unhandled exception end the process.
			/// </summary>
			private void SendThreadProc()
			{
				try
				{
					SendEmails();
				}
				catch (Exception ex)
				{
					var exp = new Exception(string.Format("Error sending email from server {0}, port {1}, login {2}", _smtpServerAddress, _smtpPort, _smtpLogin), ex);
					ExceptionHandler.LogException("", exp);
					ExceptionHandler.SendErrorReport(exp);
				}
			}

			private void SendEmails()
			{
				// An invalid From address makes MailAddress throw, and the message is then dropped
				// silently with nothing logged.
				try
				{
					if (_fromName != null)
						new MailAddress(_fromEmail, _fromName);
					else
						new MailAddress(_fromEmail);
				}
				catch
				{
					return;
				}

				var em = new MailMessage();

				//split recipients into addresses and BCC them (without recipient's email visible to other recipients)
				foreach (var emailStr in _recipients)
				{
					// Blank entries and addresses that MailAddress rejects are skipped one at a
					// time, so one bad address does not stop the others.
					if (emailStr.Trim().Length == 0) continue;
					try
					{
						new MailAddress(emailStr);
					}
					catch
					{
						continue;
					}
					em.Bcc.Add(emailStr);
				}

				if (!string.IsNullOrEmpty(_fromName))
					em.From = new MailAddress(_fromEmail, _fromName);
				else
					em.From = new MailAddress(_fromEmail);

				// The subject goes through EncodedWord so that non-ASCII characters survive in the
				// header.
				em.Subject = EncodedWord(_subject);
				em.IsBodyHtml = _htmlBody;
				em.Body = _body;
				em.BodyEncoding = Encoding.UTF8;
				em.Headers.Add("X-Mailer", "JitbitHelpdesk");

				//Attach attachments (if any)
				if (_attachments != null)
				{
					foreach (var att in _attachments)
						em.Attachments.Add(att);
				}

				//replyto
				if (_replyto != null && _replyto.Trim().Length > 0)
				{
					try
					{
						// A Reply-To that fails to parse is ignored, and the message goes out
						// without one.
						em.ReplyTo = new MailAddress(_replyto);
					}
					catch
					{
					}
				}

				//send it
				using (var smtpClient = new SmtpClient())
				{
					// Credentials are set only when authentication is on; otherwise the client
					// connects without them.
					if (_smtpAuthentication)
					{
						smtpClient.Credentials = new System.Net.NetworkCredential(_smtpLogin, _smtpPassword);
					}
					smtpClient.DeliveryMethod = SmtpDeliveryMethod.Network;
					smtpClient.Host = _smtpServerAddress;
					smtpClient.Port = _smtpPort;
					smtpClient.EnableSsl = _smtpUseSSL;
					smtpClient.Send(em);
				}
			}

			/// <summary>
			/// Returns the subject unchanged when every character is code 127 or below. Otherwise
			/// the whole string becomes one MIME encoded-word: =?UTF-8?b?, then the Base64 of its
			/// UTF-8 bytes, then ?=. For example, "Hello" stays as it is, while a subject
			/// containing an accented letter is encoded in full.
			/// </summary>
			private string EncodedWord(string s)
			{
				bool needEncode = false;
				foreach (var ch in s)
				{
					if (Convert.ToInt32(ch) > 127)
					{
						needEncode = true;
						break;
					}
				}
				if (!needEncode) return s;
				return @"=?UTF-8?b?" + Convert.ToBase64String(new UTF8Encoding().GetBytes(s)) + @"?=";
			}
		}

		#endregion

}
